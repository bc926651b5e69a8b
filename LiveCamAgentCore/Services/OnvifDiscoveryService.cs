/*
 * Finds ONVIF cameras on the local IPv4 network with a single WS-Discovery probe. DiscoverAsync
 * multicasts the SOAP probe built by BuildProbeEnvelope, then collects replies for about three
 * seconds or until cancelled. Each reply passes through TryParseProbeMatch, and only the first
 * reply for each host is kept. Nothing is re-sent, so a device that misses the one datagram is
 * absent from that call's list. The list is sorted by name and is empty if nothing answers.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using LiveCam.Agent.Core.Models;

namespace LiveCam.Agent.Core.Services;

public sealed class OnvifDiscoveryService
{
    public async Task<IReadOnlyList<DiscoveredCamera>> DiscoverAsync(CancellationToken cancellationToken)
    {
        using var client = new UdpClient(AddressFamily.InterNetwork)
        {
            MulticastLoopback = false,
            EnableBroadcast = true
        };

        client.Client.ReceiveTimeout = 2000;
        client.Client.SendTimeout = 2000;

        var probe = BuildProbeEnvelope();
        var payload = Encoding.UTF8.GetBytes(probe);
        // Standard WS-Discovery multicast group and port, where ONVIF devices listen for probes.
        var endpoint = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 3702);
        await client.SendAsync(payload, payload.Length, endpoint);

        var results = new List<DiscoveredCamera>();
        // Hosts compare without case, so repeated replies from one device add a single entry.
        var seenHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The window is fixed at three seconds from the send, and each wait below gets only what
        // is left of it.
        var deadline = DateTime.UtcNow.AddSeconds(3);

        while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
        {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                break;
            }

            var receiveTask = client.ReceiveAsync(cancellationToken).AsTask();
            // The receive races a delay for the rest of the window. If the delay finishes first,
            // the window is spent and the loop ends.
            var completed = await Task.WhenAny(receiveTask, Task.Delay(remaining, cancellationToken));
            if (completed != receiveTask)
            {
                break;
            }

            var response = await receiveTask;
            var parsed = TryParseProbeMatch(response.Buffer, response.RemoteEndPoint);
            // HashSet.Add returns false for a host already seen, so only the first parsed reply
            // per host is kept. Replies that fail to parse come back null and are skipped.
            if (parsed is not null && seenHosts.Add(parsed.Host))
            {
                results.Add(parsed);
            }
        }

        return results
            .OrderBy(result => result.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string BuildProbeEnvelope()
    {
        return $"""
<?xml version="1.0" encoding="UTF-8"?>
<e:Envelope xmlns:e="http://www.w3.org/2003/05/soap-envelope"
            xmlns:w="http://schemas.xmlsoap.org/ws/2004/08/addressing"
            xmlns:d="http://schemas.xmlsoap.org/ws/2005/04/discovery"
            xmlns:dn="http://www.onvif.org/ver10/network/wsdl">
  <e:Header>
    <w:MessageID>uuid:{Guid.NewGuid()}</w:MessageID>
    <w:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</w:To>
    <w:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</w:Action>
  </e:Header>
  <e:Body>
    <d:Probe>
      <d:Types>dn:NetworkVideoTransmitter</d:Types>
    </d:Probe>
  </e:Body>
</e:Envelope>
""";
    }

    /// <summary>
    /// The host comes from the first non-empty entry of the space-separated XAddrs element, which
    /// is matched by local name so any namespace prefix works. Without XAddrs, the sender's IP is
    /// used instead. For example, XAddrs listing two URLs yields the first URL's host and the name
    /// "ONVIF Device" plus that host, while a reply with no XAddrs gives "ONVIF Camera" plus the
    /// sender's IP.
    /// </summary>
    private static DiscoveredCamera? TryParseProbeMatch(byte[] buffer, IPEndPoint remoteEndPoint)
    {
        try
        {
            var xml = Encoding.UTF8.GetString(buffer);
            var document = XDocument.Parse(xml);
            var xaddrs = document.Descendants()
                .FirstOrDefault(node => node.Name.LocalName == "XAddrs")?.Value;
            var firstServiceUrl = string.IsNullOrWhiteSpace(xaddrs)
                ? null
                : xaddrs.Split(' ').Select(entry => entry.Trim()).FirstOrDefault(entry => entry.Length > 0);
            var host = firstServiceUrl is null
                ? remoteEndPoint.Address.ToString()
                : new Uri(firstServiceUrl).Host;
            var name = firstServiceUrl is null ? $"ONVIF Camera {host}" : $"ONVIF Device {host}";

            return new DiscoveredCamera
            {
                Name = name,
                Host = host,
                DeviceServiceUrl = firstServiceUrl,
                StreamUriHint = null,
                DetectionMethod = "onvif"
            };
        }
        catch
        {
            // Any failure, such as a reply that is not XML or a first XAddrs entry that is not an
            // absolute URI, drops only that reply and discovery goes on.
            return null;
        }
    }
}
