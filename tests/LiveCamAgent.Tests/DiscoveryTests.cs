using LiveCam.Agent.Core.Services;

namespace LiveCam.Agent.Tests;

public sealed class DiscoveryTests
{
    [Fact]
    public async Task Scan_lists_each_camera_once_by_name_with_its_device_service()
    {
        using var camera = new StandIn("camera.py", "--onvif-port", "8000");
        // Two replies for the same host check that a camera is listed only once.
        using var sameCameraAgain = new StandIn("camera.py", "--onvif-port", "8000");
        using var cameraWithoutXAddrs = new StandIn("camera.py", "--host", "127.0.0.2", "--no-xaddrs");

        var found = await new OnvifDiscoveryService().DiscoverAsync(CancellationToken.None);

        // "ONVIF Camera" sorts before "ONVIF Device". The camera without XAddrs is named after its
        // sender address.
        Assert.Equal(
            new[] { ("ONVIF Camera 127.0.0.2", "127.0.0.2", null), ("ONVIF Device 127.0.0.1", "127.0.0.1", "http://127.0.0.1:8000/onvif/device_service") },
            found.Select(match => (match.Name, match.Host, match.DeviceServiceUrl)));
    }
}
