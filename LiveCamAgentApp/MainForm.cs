/*
 * Windows Forms window for a remote camera agent. The user finds a camera with an ONVIF scan or
 * types its connection details, pairs the agent with a code, submits a share request, checks
 * approval, and starts or stops publishing through FFmpeg. All real work goes to one
 * AgentCoordinator, which owns the settings: the form copies those settings into its controls on
 * load and copies the controls back with ApplyFormToSettings before any action that needs current
 * camera or share data. Async button handlers run through RunBusyAsync, which disables the action
 * buttons, logs a failure's message instead of throwing, and then re-enables them. Submit, refresh
 * and publish need pairing first, and an unpaired agent is offered the pairing dialog once, when
 * the form is first shown.
 */
using LiveCam.Agent.Core.Models;
using LiveCam.Agent.Core.Services;

namespace LiveCam.Agent.App;

public sealed class MainForm : Form
{
    private const string BuildStamp = "2026.03.09i";

    private readonly AgentCoordinator _coordinator;
    /// <summary>
    /// The same instance is passed to the coordinator, so installs started from the buttons here
    /// and work done inside the coordinator share one bootstrap object.
    /// </summary>
    private readonly FfmpegBootstrapService _ffmpegBootstrap;

    private readonly TextBox _siteUrl;
    private readonly TextBox _agentLabel;
    private readonly Button _managePairingButton;

    private readonly Button _discoverButton;
    private readonly ListBox _discoveredList;
    private readonly Button _applyDiscoveredButton;

    private readonly TextBox _cameraLabel;
    private readonly TextBox _cameraHost;
    private readonly NumericUpDown _cameraPort;
    private readonly TextBox _cameraUsername;
    private readonly TextBox _cameraPassword;
    private readonly TextBox _cameraRtspPath;
    private readonly ComboBox _vendorHint;
    private readonly Button _installFfmpegButton;
    private readonly Button _testCameraButton;

    private readonly TextBox _displayName;
    private readonly TextBox _city;
    private readonly TextBox _state;
    private readonly TextBox _street;
    private readonly TextBox _notes;

    private readonly Button _submitButton;
    private readonly Button _refreshApprovalButton;
    private readonly Button _startPublishButton;
    private readonly Button _stopPublishButton;
    private readonly Label _approvalState;
    private readonly Label _publishState;
    private readonly TextBox _log;
    /// <summary>
    /// Keeps the automatic pairing prompt in OnMainFormShown to a single showing for the life of
    /// the form.
    /// </summary>
    private bool _startupPairPromptShown;

    public MainForm()
    {
        _ffmpegBootstrap = new FfmpegBootstrapService();
        // Read-only with no tab stop, so ApplyFormToSettings writes back the same site URL that
        // LoadSettings put here.
        _siteUrl = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, TabStop = false };
        _agentLabel = new TextBox { Dock = DockStyle.Fill };
        _managePairingButton = new Button { Text = "Pair Agent", AutoSize = true };
        _discoverButton = new Button { Text = "Scan ONVIF", AutoSize = true };
        _discoveredList = new ListBox { Dock = DockStyle.Fill, Height = 120 };
        _applyDiscoveredButton = new Button { Text = "Use Selected Camera", AutoSize = true };
        _cameraLabel = new TextBox { Dock = DockStyle.Fill };
        _cameraHost = new TextBox { Dock = DockStyle.Fill };
        // Defaults to 554, and the control only accepts ports 1 to 65535; LoadSettings uses 554
        // again when the stored port is zero or below.
        _cameraPort = new NumericUpDown { Dock = DockStyle.Fill, Minimum = 1, Maximum = 65535, Value = 554 };
        _cameraUsername = new TextBox { Dock = DockStyle.Fill };
        _cameraPassword = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        _cameraRtspPath = new TextBox { Dock = DockStyle.Fill };
        _vendorHint = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        _installFfmpegButton = new Button { Text = "Install FFmpeg Tools", AutoSize = true };
        _testCameraButton = new Button { Text = "Test Camera", AutoSize = true };
        _displayName = new TextBox { Dock = DockStyle.Fill };
        _city = new TextBox { Dock = DockStyle.Fill };
        // Two characters at most; ApplyFormToSettings also upper-cases it.
        _state = new TextBox { Dock = DockStyle.Fill, MaxLength = 2 };
        _street = new TextBox { Dock = DockStyle.Fill };
        _notes = new TextBox { Dock = DockStyle.Fill, Multiline = true, Height = 70 };
        _submitButton = new Button { Text = "Submit Share Request", AutoSize = true };
        _refreshApprovalButton = new Button { Text = "Refresh Approval", AutoSize = true };
        _startPublishButton = new Button { Text = "Start Publish", AutoSize = true };
        _stopPublishButton = new Button { Text = "Stop Publish", AutoSize = true };
        _approvalState = new Label { AutoSize = true, Text = "Approval: not submitted" };
        _publishState = new Label { AutoSize = true, Text = "Publish: idle" };
        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 90 };

        Text = $"LiveCam Remote Agent // {BuildStamp}";
        MinimumSize = new Size(1024, 760);
        StartPosition = FormStartPosition.CenterScreen;

        // Every service is created here and owned by the coordinator, apart from the shared FFmpeg
        // bootstrap; it is all released in OnFormClosed through DisposeAsync.
        _coordinator = new AgentCoordinator(
            new AgentStateStore(),
            new LiveCamApiClient(),
            new OnvifDiscoveryService(),
            new RtspProbeService(),
            new PublishSessionSupervisor(),
            _ffmpegBootstrap);
        // Status also comes from heartbeat and ffmpeg threads, so those lines are handed to the UI
        // thread before they touch the log box.
        _coordinator.StatusChanged += (_, message) =>
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => AppendLog(message)));
            }
            else
            {
                AppendLog(message);
            }
        };

        // Index 0 ("generic") is selected first, so the combo stays on "generic" when the stored
        // hint is not one of these items.
        _vendorHint.Items.AddRange(new object[] { "generic", "amcrest", "hikvision", "dahua", "reolink" });
        _vendorHint.SelectedIndex = 0;

        // Order matters: the controls must be in the layout before LoadSettings fills them, and
        // handlers are attached only after the values are loaded.
        BuildLayout();
        LoadSettings();
        WireEvents();
        // The heartbeat loop only starts for an agent that is already paired. This runs after
        // LoadSettings, so it uses the stored token.
        if (!string.IsNullOrWhiteSpace(_coordinator.Settings.AgentToken))
        {
            _coordinator.StartHeartbeatLoop(30);
            AppendLog("Loaded existing paired-agent state.");
        }
        AppendLog($"Agent UI build {BuildStamp} loaded.");
        UpdatePairingStatus();
        Shown += OnMainFormShown;
    }

    /// <summary>
    /// The coordinator is awaited to dispose (stopping its loops and sessions) before the base
    /// close handling runs.
    /// </summary>
    protected override async void OnFormClosed(FormClosedEventArgs e)
    {
        await _coordinator.DisposeAsync();
        base.OnFormClosed(e);
    }

    private void BuildLayout()
    {
        // A 2-column, 3-row grid: discovery and camera on the top row, share details and actions
        // in the middle, and the log across both columns at the bottom. AutoScroll lets the window
        // scroll when it is shrunk below the room the groups need.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            Padding = new Padding(12)
        };
        root.AutoScroll = true;
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 38f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));

        var discoveryGroup = BuildDiscoveryPanel();
        var cameraGroup = BuildCameraPanel();
        var shareGroup = BuildSharePanel();
        var actionsGroup = BuildActionsPanel();
        var logGroup = BuildLogPanel();

        root.Controls.Add(discoveryGroup, 0, 0);
        root.Controls.Add(cameraGroup, 1, 0);
        root.Controls.Add(shareGroup, 0, 1);
        root.Controls.Add(actionsGroup, 1, 1);
        root.Controls.Add(logGroup, 0, 2);
        // The log group sits in column 0 and spans into column 1, so it takes the full width of
        // the last row.
        root.SetColumnSpan(logGroup, 2);
        Controls.Add(root);
    }

    private Control BuildDiscoveryPanel()
    {
        var group = CreateGroup("ONVIF Discovery");
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        buttons.Controls.Add(_discoverButton);
        buttons.Controls.Add(_applyDiscoveredButton);

        // WinForms docks controls in reverse order of addition, so the Top-docked button row added
        // second takes the top edge first, and the Fill list gets the rest of the group.
        group.Controls.Add(_discoveredList);
        group.Controls.Add(buttons);
        return group;
    }

    private Control BuildCameraPanel()
    {
        var group = CreateGroup("Camera Connection");
        group.Controls.Add(BuildLabeledGrid(
            ("Camera Label", _cameraLabel),
            ("Host / IP", _cameraHost),
            ("RTSP Port", _cameraPort),
            ("Username", _cameraUsername),
            ("Password", _cameraPassword),
            ("RTSP Path", _cameraRtspPath),
            ("Vendor Hint", _vendorHint)));

        // Added after the Fill grid, so this Bottom-docked row claims the bottom edge first and
        // the grid cannot cover the buttons.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        buttons.Controls.Add(_installFfmpegButton);
        buttons.Controls.Add(_testCameraButton);
        group.Controls.Add(buttons);
        return group;
    }

    private Control BuildSharePanel()
    {
        var group = CreateGroup("Share Details");
        group.Controls.Add(BuildLabeledGrid(
            ("Display Name", _displayName),
            ("City", _city),
            ("State", _state),
            ("Street", _street),
            ("Notes", _notes)));
        return group;
    }

    private Control BuildActionsPanel()
    {
        var group = CreateGroup("Submission + Publish");
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false
        };
        flow.Controls.Add(_managePairingButton);
        flow.Controls.Add(_submitButton);
        flow.Controls.Add(_refreshApprovalButton);
        flow.Controls.Add(_startPublishButton);
        flow.Controls.Add(_stopPublishButton);
        flow.Controls.Add(_approvalState);
        flow.Controls.Add(_publishState);
        group.Controls.Add(flow);
        return group;
    }

    private Control BuildLogPanel()
    {
        var group = CreateGroup("Agent Log");
        group.Controls.Add(_log);
        return group;
    }

    private static GroupBox CreateGroup(string title) =>
        new()
        {
            Text = title,
            Dock = DockStyle.Fill,
            Padding = new Padding(12)
        };

    /// <summary>
    /// Lays out (caption, editor) pairs in a two-column table, 34% for captions and 66% for
    /// editors. Controls are added without positions, so each pair fills the left and right cell of
    /// a new auto-sized row in the order given.
    /// </summary>
    internal static Control BuildLabeledGrid(params (string Label, Control Control)[] items)
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            AutoSize = true
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66f));

        foreach (var (label, control) in items)
        {
            // One auto-sized row style per pair, so rows grow to fit taller editors such as the
            // multiline notes box.
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The 8-pixel top and bottom margin keeps the caption roughly level with the editor
            // beside it.
            grid.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Margin = new Padding(0, 8, 8, 8)
            });
            grid.Controls.Add(control);
        }

        return grid;
    }

    private void LoadSettings()
    {
        var settings = _coordinator.Settings;
        _siteUrl.Text = settings.SiteBaseUrl;
        _agentLabel.Text = settings.AgentLabel;
        _displayName.Text = settings.DisplayName;
        _city.Text = settings.City;
        _state.Text = settings.State;
        _street.Text = settings.Street;
        _notes.Text = settings.Notes;
        _cameraLabel.Text = settings.Camera.Label;
        _cameraHost.Text = settings.Camera.Host;
        // Stored ports of zero or below (for example an unset 0) show as 554; other values go into
        // the control as stored.
        _cameraPort.Value = settings.Camera.Port > 0 ? settings.Camera.Port : 554;
        _cameraUsername.Text = settings.Camera.Username;
        _cameraPassword.Text = settings.Camera.Password;
        _cameraRtspPath.Text = settings.Camera.RtspPath;
        if (_vendorHint.Items.Contains(settings.Camera.VendorHint))
        {
            _vendorHint.SelectedItem = settings.Camera.VendorHint;
        }

        // Only shows whether a request id is stored; the live review status appears after Submit
        // or Refresh Approval.
        _approvalState.Text = string.IsNullOrWhiteSpace(settings.ShareRequestId)
            ? "Approval: not submitted"
            : "Approval: request " + settings.ShareRequestId;
        // Restores a manual stop across restarts; any other stored state shows as idle.
        _publishState.Text = settings.ManualPublishPaused ? "Publish: manually stopped" : "Publish: idle";
        UpdatePairingStatus();
    }

    /// <summary>
    /// Every text field is trimmed except the password, so leading or trailing spaces in a password
    /// are kept.
    /// </summary>
    private void ApplyFormToSettings()
    {
        _coordinator.UpdateSettings(settings =>
        {
            settings.SiteBaseUrl = _siteUrl.Text.Trim();
            settings.AgentLabel = _agentLabel.Text.Trim();
            settings.DisplayName = _displayName.Text.Trim();
            settings.City = _city.Text.Trim();
            // For example " ny " is stored as "NY".
            settings.State = _state.Text.Trim().ToUpperInvariant();
            settings.Street = _street.Text.Trim();
            settings.Notes = _notes.Text.Trim();
            settings.Camera.Label = _cameraLabel.Text.Trim();
            settings.Camera.Host = _cameraHost.Text.Trim();
            settings.Camera.Port = (int)_cameraPort.Value;
            settings.Camera.Username = _cameraUsername.Text.Trim();
            settings.Camera.Password = _cameraPassword.Text;
            settings.Camera.RtspPath = _cameraRtspPath.Text.Trim();
            // Falls back to "generic" when nothing is selected.
            settings.Camera.VendorHint = _vendorHint.SelectedItem?.ToString() ?? "generic";
        });
    }

    private void WireEvents()
    {
        _managePairingButton.Click += async (_, _) => await RunBusyAsync(PromptForPairingAsync);
        _discoverButton.Click += async (_, _) => await RunBusyAsync(async token =>
        {
            var cameras = await _coordinator.DiscoverAsync(token);
            // The list gets a copy of the results and shows each camera by its Name property; the
            // Use Selected Camera button reads items back as DiscoveredCamera.
            _discoveredList.DataSource = cameras.ToList();
            _discoveredList.DisplayMember = nameof(DiscoveredCamera.Name);
            AppendLog($"Discovery complete. Found {cameras.Count} camera(s).");
        });
        // Runs without RunBusyAsync because it only copies values into the form. Port, username
        // and password are left unchanged, and nothing reaches the settings until a later action
        // calls ApplyFormToSettings.
        _applyDiscoveredButton.Click += (_, _) =>
        {
            if (_discoveredList.SelectedItem is not DiscoveredCamera camera)
            {
                return;
            }

            _cameraLabel.Text = camera.Name;
            _cameraHost.Text = camera.Host;
            // A blank stream hint keeps the path already typed instead of clearing it.
            if (!string.IsNullOrWhiteSpace(camera.StreamUriHint))
            {
                _cameraRtspPath.Text = camera.StreamUriHint;
            }

            AppendLog($"Loaded discovered camera {camera.Host} into the form.");
        };
        _installFfmpegButton.Click += async (_, _) => await RunBusyAsync(async token =>
        {
            var installDir = await _ffmpegBootstrap.EnsureInstalledAsync(token);
            AppendLog($"FFmpeg tools ready at {installDir}");
        });
        _testCameraButton.Click += async (_, _) => await RunBusyAsync(async token =>
        {
            // FFmpeg is made ready before the test, and the form is applied only after that, so
            // the coordinator tests the values currently on screen rather than the last saved
            // ones.
            var installDir = await _ffmpegBootstrap.EnsureInstalledAsync(token);
            AppendLog($"Using FFmpeg tools from {installDir}");
            ApplyFormToSettings();
            var result = await _coordinator.TestCameraAsync(token);
            AppendLog(result.Message);
            _publishState.Text = result.Success ? "Publish: local RTSP test passed" : "Publish: local RTSP test failed";
        });
        _submitButton.Click += async (_, _) => await RunBusyAsync(async token =>
        {
            // Checked before ApplyFormToSettings, so clicking while unpaired throws into
            // RunBusyAsync's log and leaves the settings as they were.
            EnsurePaired();
            ApplyFormToSettings();
            var response = await _coordinator.SubmitShareAsync(token);
            _approvalState.Text = $"Approval: {response.ReviewStatus}";
        });
        _refreshApprovalButton.Click += async (_, _) => await RunBusyAsync(async token =>
        {
            EnsurePaired();
            // Does not apply the form first; it only asks the server about the stored request.
            var (request, session) = await _coordinator.RefreshApprovalAsync(token);
            _approvalState.Text = request is null
                ? "Approval: not submitted"
                : $"Approval: {request.ReviewStatus} / {request.PublishState}";
            // The session may be null, so the check is "== true" to treat a null result as not
            // allowed.
            if (session?.Allowed == true)
            {
                AppendLog($"Publish session ready on {session.Ingest.Host}:{session.Ingest.Port}.");
            }
        });
        _startPublishButton.Click += async (_, _) => await RunBusyAsync(async token =>
        {
            EnsurePaired();
            // Same order as the test: FFmpeg tools first, then the current form values, then the
            // publish session. If any step throws, the label stays as it was and the message is
            // logged.
            var installDir = await _ffmpegBootstrap.EnsureInstalledAsync(token);
            AppendLog($"Using FFmpeg tools from {installDir}");
            ApplyFormToSettings();
            var publishUrl = await _coordinator.StartPublishingAsync(token);
            _publishState.Text = "Publish: live";
            AppendLog("Publishing to " + publishUrl);
        });
        // Synchronous and outside RunBusyAsync, and ToggleButtons never disables this button, so
        // publishing can be stopped while another action is busy.
        _stopPublishButton.Click += (_, _) =>
        {
            _coordinator.StopPublishing();
            _publishState.Text = "Publish: manually stopped";
        };
    }

    private async Task RunBusyAsync(Func<CancellationToken, Task> action)
    {
        // Each action gets its own token source, disposed when the action ends.
        using var cts = new CancellationTokenSource();
        try
        {
            ToggleButtons(false);
            await action(cts.Token);
        }
        catch (Exception exception)
        {
            // Any failure, including EnsurePaired's InvalidOperationException, only reaches the
            // user as a line in the log.
            AppendLog(exception.Message);
        }
        finally
        {
            ToggleButtons(true);
        }
    }

    /// <summary>
    /// Stop Publish is deliberately left out, so it stays clickable while a busy action runs.
    /// </summary>
    private void ToggleButtons(bool enabled)
    {
        _managePairingButton.Enabled = enabled;
        _discoverButton.Enabled = enabled;
        _applyDiscoveredButton.Enabled = enabled;
        _installFfmpegButton.Enabled = enabled;
        _testCameraButton.Enabled = enabled;
        _submitButton.Enabled = enabled;
        _refreshApprovalButton.Enabled = enabled;
        _startPublishButton.Enabled = enabled;
    }

    /// <summary>
    /// Uses a 12-hour clock with AM/PM, for example "[03:07:09 PM] Discovery complete. Found 2
    /// camera(s)." Callers from other threads go through the marshalling in the StatusChanged
    /// handler.
    /// </summary>
    private void AppendLog(string message) =>
        _log.AppendText($"[{DateTime.Now:hh:mm:ss tt}] {message}{Environment.NewLine}");

    private void EnsurePaired()
    {
        if (!IsPaired())
        {
            throw new InvalidOperationException("Pair the agent first using the code from streams.example/share.");
        }

    }

    /// <summary>
    /// Pairing is judged only by a non-blank stored agent token.
    /// </summary>
    private bool IsPaired() => !string.IsNullOrWhiteSpace(_coordinator.Settings.AgentToken);

    /// <summary>
    /// Called after loading and after a successful pair, so the caption matches the current token.
    /// </summary>
    private void UpdatePairingStatus() =>
        _managePairingButton.Text = IsPaired() ? "Re-pair Agent" : "Pair Agent";

    private async void OnMainFormShown(object? sender, EventArgs e)
    {
        // Skips the prompt when the agent is already paired; the flag stops a second automatic
        // showing.
        if (_startupPairPromptShown || IsPaired())
        {
            return;
        }

        _startupPairPromptShown = true;
        await RunBusyAsync(PromptForPairingAsync);
    }

    private async Task PromptForPairingAsync(CancellationToken cancellationToken)
    {
        // Re-pairing pauses the current agent first and reflects that in the publish label; the
        // pause stays in place if the dialog is then cancelled.
        if (IsPaired())
        {
            _coordinator.PauseForRePair();
            _publishState.Text = "Publish: paused for re-pair";
        }

        // Repeats until the dialog is cancelled or a pairing attempt finishes; a blank code brings
        // the dialog back after a warning.
        while (true)
        {
            // A new dialog is built on each pass from the current settings, so it shows any label
            // saved on an earlier pass.
            using var dialog = new PairingDialog(
                _coordinator.Settings.SiteBaseUrl,
                _coordinator.Settings.AgentLabel,
                IsPaired());
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                break;
            }

            if (string.IsNullOrWhiteSpace(dialog.PairingCode))
            {
                MessageBox.Show(
                    this,
                    "Enter the pairing code from streams.example/share.",
                    "Pair Agent",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                continue;
            }

            // The label is saved before PairAsync, so it is kept even if pairing then throws; that
            // exception leaves the loop and is logged by RunBusyAsync.
            _coordinator.UpdateSettings(settings => settings.AgentLabel = dialog.AgentLabel);
            _agentLabel.Text = dialog.AgentLabel;
            // The code is trimmed, so stray spaces around a pasted code do not reach the server.
            var response = await _coordinator.PairAsync(dialog.PairingCode.Trim(), cancellationToken);
            UpdatePairingStatus();
            _approvalState.Text = $"Approval: paired as {response.Agent.AgentLabel}";
            break;
        }
    }
}
