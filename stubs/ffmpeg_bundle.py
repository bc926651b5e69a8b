#!/usr/bin/python3
"""Stand-in for the Windows FFmpeg zip download, which can't be had here: serves, on 127.0.0.1, a
zip with ffmpeg.exe and ffprobe.exe in a nested bin/ folder like the real bundle. Both are the
managed stand-in built from stubs/ffmpeg-bundle, which execs Debian's ffmpeg or ffprobe.
--without NAME leaves that tool out of the zip."""
import argparse
import io
import os
import zipfile
from http.server import BaseHTTPRequestHandler, HTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))


def build_zip(exe, without):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as bundle:
        for tool in ("ffmpeg", "ffprobe"):
            if tool not in without:
                bundle.write(exe, f"ffmpeg-essentials_build/bin/{tool}.exe")
    return buffer.getvalue()


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8081)
    parser.add_argument("--exe", default=os.path.join(HERE, "ffmpeg-bundle", "bin", "Debug", "net48", "FfmpegShim.exe"))
    parser.add_argument("--without", action="append", default=[], choices=["ffmpeg", "ffprobe"])
    args = parser.parse_args()
    payload = build_zip(args.exe, args.without)

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            self.send_response(200)
            self.send_header("Content-Type", "application/zip")
            self.send_header("Content-Length", str(len(payload)))
            self.end_headers()
            self.wfile.write(payload)

    print(f"FFmpeg bundle stand-in on http://127.0.0.1:{args.port}/ffmpeg-release-essentials.zip", flush=True)
    HTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
