#!/usr/bin/python3
"""Stand-in for an IP camera, a device that is not rebuilt: an RTSP test stream served with
GStreamer's RTSP server (optionally behind a user and password that it checks, and with as many
silent audio streams beside the video as --audio-streams asks for), and a WS-Discovery responder
that answers a Probe to 239.255.255.250:3702 with a ProbeMatch, by unicast to the
sender, whose XAddrs name its ONVIF device service on loopback (--no-xaddrs leaves them out).
Needs Debian's python3-gi, gir1.2-gst-rtsp-server-1.0 and gstreamer1.0-plugins-base/good/ugly."""
import argparse
import socket
import struct
import threading
import uuid
import xml.etree.ElementTree as ElementTree

import gi

gi.require_version("Gst", "1.0")
gi.require_version("GstRtspServer", "1.0")
from gi.repository import GLib, Gst, GstRtspServer  # noqa: E402

DISCOVERY_GROUP, DISCOVERY_PORT = "239.255.255.250", 3702
PIPELINE = ("( videotestsrc is-live=true pattern=ball ! video/x-raw,width=320,height=240,framerate=15/1"
            " ! x264enc tune=zerolatency speed-preset=ultrafast key-int-max=15 ! rtph264pay name=pay0 pt=96{audio} )")
AUDIO_STREAM = " audiotestsrc is-live=true wave=silence ! audio/x-raw,rate=8000,channels=1 ! rtpL16pay name=pay{index} pt=97"
PROBE_MATCH = """<?xml version="1.0" encoding="UTF-8"?>
<e:Envelope xmlns:e="http://www.w3.org/2003/05/soap-envelope" xmlns:w="http://schemas.xmlsoap.org/ws/2004/08/addressing" xmlns:d="http://schemas.xmlsoap.org/ws/2005/04/discovery" xmlns:dn="http://www.onvif.org/ver10/network/wsdl">
  <e:Header>
    <w:MessageID>uuid:{message_id}</w:MessageID>
    <w:RelatesTo>{relates_to}</w:RelatesTo>
    <w:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</w:To>
    <w:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches</w:Action>
  </e:Header>
  <e:Body>
    <d:ProbeMatches>
      <d:ProbeMatch>
        <w:EndpointReference><w:Address>urn:uuid:{device_id}</w:Address></w:EndpointReference>
        <d:Types>dn:NetworkVideoTransmitter</d:Types>{xaddrs}
        <d:MetadataVersion>1</d:MetadataVersion>
      </d:ProbeMatch>
    </d:ProbeMatches>
  </e:Body>
</e:Envelope>"""


def serve_rtsp(args):
    server = GstRtspServer.RTSPServer()
    server.set_address(args.host)
    server.set_service(str(args.port))
    factory = GstRtspServer.RTSPMediaFactory()
    factory.set_launch(PIPELINE.format(audio="".join(AUDIO_STREAM.format(index=index)
                                                     for index in range(1, args.audio_streams + 1))))
    factory.set_shared(True)
    if args.user:
        auth = GstRtspServer.RTSPAuth()
        token = GstRtspServer.RTSPToken()
        token.set_string("media.factory.role", "viewer")
        auth.add_basic(GstRtspServer.RTSPAuth.make_basic(args.user, args.password), token)
        server.set_auth(auth)
        permissions = GstRtspServer.RTSPPermissions()
        permissions.add_permission_for_role("viewer", "media.factory.access", True)
        permissions.add_permission_for_role("viewer", "media.factory.construct", True)
        factory.set_permissions(permissions)
    server.get_mount_points().add_factory("/" + args.path.strip("/"), factory)
    if server.attach(None) == 0:
        raise SystemExit(f"RTSP port {args.host}:{args.port} is not free")


def answer_probes(args):
    listener = socket.socket(socket.AF_INET, socket.SOCK_DGRAM, socket.IPPROTO_UDP)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind((DISCOVERY_GROUP, DISCOVERY_PORT))
    membership = struct.pack("4s4s", socket.inet_aton(DISCOVERY_GROUP), socket.inet_aton("127.0.0.1"))
    listener.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, membership)
    replier = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    replier.bind((args.host, 0))
    device_id = uuid.uuid4()
    xaddrs = "" if args.no_xaddrs else f"\n        <d:XAddrs>http://{args.host}:{args.onvif_port}/onvif/device_service</d:XAddrs>"
    while True:
        data, sender = listener.recvfrom(65535)
        try:
            envelope = ElementTree.fromstring(data)
        except ElementTree.ParseError:
            continue
        names = {element.tag.rsplit("}", 1)[-1]: element.text or "" for element in envelope.iter()}
        if "Probe" not in names or "NetworkVideoTransmitter" not in names.get("Types", "NetworkVideoTransmitter"):
            continue
        reply = PROBE_MATCH.format(message_id=uuid.uuid4(), relates_to=names.get("MessageID", ""),
                                   device_id=device_id, xaddrs=xaddrs)
        replier.sendto(reply.encode(), sender)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8554, help="RTSP port")
    parser.add_argument("--path", default="live")
    parser.add_argument("--user", default="")
    parser.add_argument("--password", default="")
    parser.add_argument("--onvif-port", type=int, default=8000, help="port named in XAddrs")
    parser.add_argument("--no-xaddrs", action="store_true")
    parser.add_argument("--audio-streams", type=int, default=0, help="silent audio streams beside the video")
    args = parser.parse_args()
    Gst.init(None)
    serve_rtsp(args)
    threading.Thread(target=answer_probes, args=(args,), daemon=True).start()
    print(f"Camera stand-in: rtsp://{args.host}:{args.port}/{args.path.strip('/')}", flush=True)
    GLib.MainLoop().run()


if __name__ == "__main__":
    main()
