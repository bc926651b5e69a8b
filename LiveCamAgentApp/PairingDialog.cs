namespace LiveCam.Agent.App;

/// <summary>
/// Asks for the pairing code issued on the site. The site address is shown read-only and the agent
/// label comes prefilled; OK and Cancel set the dialog result, and the caller checks the code.
/// </summary>
public sealed class PairingDialog : Form
{
    private readonly TextBox _agentLabel;
    private readonly TextBox _pairingCode;

    public PairingDialog(string siteBaseUrl, string agentLabel, bool isPaired)
    {
        var siteUrl = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, TabStop = false, Text = siteBaseUrl };
        _agentLabel = new TextBox { Dock = DockStyle.Fill, Text = agentLabel };
        _pairingCode = new TextBox { Dock = DockStyle.Fill };
        var intro = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Padding = new Padding(0, 0, 0, 8),
            Text = isPaired
                ? "This agent is already paired. Pairing again replaces the current pairing."
                : "Enter the pairing code issued by the site to pair this agent."
        };
        var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(okButton);

        Text = isPaired ? "Re-pair Agent" : "Pair Agent";
        ClientSize = new Size(460, 200);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Padding = new Padding(12);
        AcceptButton = okButton;
        CancelButton = cancelButton;

        // Fill is added first so the top and bottom strips are docked before it.
        Controls.Add(MainForm.BuildLabeledGrid(
            ("Site", siteUrl),
            ("Agent Label", _agentLabel),
            ("Pairing Code", _pairingCode)));
        Controls.Add(intro);
        Controls.Add(buttons);
        ActiveControl = _pairingCode;
    }

    public string PairingCode => _pairingCode.Text;

    public string AgentLabel => _agentLabel.Text.Trim();
}
