#!/usr/bin/python3
"""Stand-in for the LiveCam site, which can't be had here: its agent API, exactly as
LiveCamApiClient calls it, and a small reviewer side (issue a pairing code, approve or reject a
share request, show what the agents reported). For an approved request it hands out SRT ingest
details from its settings and runs Debian's ffmpeg as the SRT listener for that request, appending
what arrives to INGEST_DIR/<request id>.ts.

Reviewer calls: POST /review/pairing-codes, POST /review/share-requests/<id>/approve (or /reject),
GET /review/state.
"""
import argparse
import json
import os
import secrets
import signal
import subprocess
import sys
import threading
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Site:
    def __init__(self, settings):
        self.settings = settings
        self.lock = threading.Lock()
        self.pairing_codes = set()
        self.agents = {}
        self.tokens = {}
        self.requests = {}
        self.listeners = {}

    def latest_request(self, agent):
        owned = [r for r in self.requests.values() if r["agentId"] == agent["id"]]
        return owned[-1] if owned else None

    def ensure_listener(self, request):
        listener = self.listeners.get(request["id"])
        if listener is not None and listener.poll() is None:
            return
        s = self.settings
        url = (f"srt://{s.ingest_listen_host}:{s.ingest_port}?mode=listener&transtype=live"
               f"&latency={s.latency_ms}&passphrase={request['secret']}&pbkeylen=16")
        os.makedirs(s.ingest_dir, exist_ok=True)
        with open(os.path.join(s.ingest_dir, request["id"] + ".ts"), "ab") as output:
            self.listeners[request["id"]] = subprocess.Popen(
                ["ffmpeg", "-hide_banner", "-loglevel", "error", "-nostdin", "-i", url,
                 "-c", "copy", "-f", "mpegts", "pipe:1"], stdout=output)

    def stop_listeners(self):
        for listener in self.listeners.values():
            if listener.poll() is None:
                listener.terminate()


def public_request(request):
    if request is None:
        return None
    return {key: request[key] for key in ("id", "reviewStatus", "publishState", "publicDisplayName",
                                          "publicCity", "publicState", "cameraLabel", "remoteStream")}


class Handler(BaseHTTPRequestHandler):
    site: Site

    def reply(self, status, payload):
        body = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        data = b""
        while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return json.loads(data or b"{}")

    def agent(self):
        header = self.headers.get("Authorization", "")
        return self.site.tokens.get(header[len("Bearer "):]) if header.startswith("Bearer ") else None

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        site = self.site
        path = self.path.split("?")[0].rstrip("/")
        with site.lock:
            if path.startswith("/review/"):
                return self.review(method, path)
            if (method, path) == ("POST", "/api/agent/pair"):
                return self.pair(self.body())
            agent = self.agent()
            if agent is None:
                return self.reply(401, {"error": "Missing or unknown agent token."})
            if (method, path) == ("POST", "/api/agent/share-requests"):
                return self.create_request(agent, self.body())
            if (method, path) == ("GET", "/api/agent/share-request"):
                return self.reply(200, {"request": public_request(site.latest_request(agent))})
            if (method, path) == ("POST", "/api/agent/publish-session"):
                return self.publish_session(agent, self.body())
            if (method, path) == ("POST", "/api/agent/heartbeat"):
                return self.heartbeat(agent, self.body())
        self.reply(404, {"error": f"No route for {method} {path}."})

    def pair(self, body):
        site = self.site
        code = (body.get("pairingCode") or "").strip()
        if code not in site.pairing_codes:
            return self.reply(400, {"error": "Pairing code is invalid or was already used."})
        site.pairing_codes.discard(code)
        agent = {"id": str(uuid.uuid4()), "agentLabel": body.get("agentLabel") or "",
                 "platform": body.get("platform") or "", "agentVersion": body.get("version") or "",
                 "status": "paired", "publishState": None, "lastHeartbeatAt": None, "heartbeats": 0}
        token = secrets.token_urlsafe(24)
        site.agents[agent["id"]] = agent
        site.tokens[token] = agent
        identity = {key: agent[key] for key in ("id", "agentLabel", "platform", "agentVersion")}
        self.reply(200, {"agent": identity, "agentToken": token,
                         "heartbeatIntervalSeconds": site.settings.heartbeat_seconds})

    def create_request(self, agent, body):
        camera = body.get("camera") or {}
        request = {"id": str(uuid.uuid4()), "agentId": agent["id"], "reviewStatus": "pending",
                   "publishState": "not_started", "publicDisplayName": body.get("display_name"),
                   "publicCity": body.get("city"), "publicState": body.get("state"),
                   "street": body.get("street"), "notes": body.get("notes"),
                   "cameraLabel": camera.get("label"), "camera": camera, "remoteStream": None,
                   "secret": None}
        self.site.requests[request["id"]] = request
        self.reply(201, {"request": public_request(request)})

    def publish_session(self, agent, body):
        site = self.site
        request = site.requests.get(body.get("requestId") or "")
        if request is None or request["agentId"] != agent["id"]:
            return self.reply(200, {"allowed": False, "reason": "No share request of this agent was found."})
        if request["reviewStatus"] != "approved":
            return self.reply(200, {"allowed": False, "reason": f"Share request is {request['reviewStatus']}."})
        site.ensure_listener(request)
        hosts = [host.strip() for host in site.settings.ingest_hosts.split(",") if host.strip()]
        self.reply(200, {"allowed": True, "ingest": {
            "streamId": request["remoteStream"]["id"], "protocol": "srt", "host": hosts[0],
            "alternateHosts": hosts[1:], "port": site.settings.ingest_port,
            "secret": request["secret"], "latencyMs": site.settings.latency_ms}})

    def heartbeat(self, agent, body):
        agent.update(status=body.get("status"), publishState=body.get("publishState"),
                     errorMessage=body.get("errorMessage"), heartbeats=agent["heartbeats"] + 1,
                     lastHeartbeatAt=datetime.now(timezone.utc).isoformat())
        request = self.site.latest_request(agent)
        if request is not None:
            request["publishState"] = body.get("publishState") or request["publishState"]
            if request["remoteStream"] is not None:
                request["remoteStream"]["isPublished"] = body.get("publishState") == "publishing"
        self.reply(200, {"agent": {"id": agent["id"], "status": agent["status"]},
                         "request": public_request(request)})

    def review(self, method, path):
        site = self.site
        if (method, path) == ("POST", "/review/pairing-codes"):
            code = secrets.token_hex(4).upper()
            site.pairing_codes.add(code)
            return self.reply(201, {"code": code})
        if (method, path) == ("GET", "/review/state"):
            return self.reply(200, {"agents": list(site.agents.values()),
                                    "requests": [dict(r, secret=None) for r in site.requests.values()]})
        parts = path.split("/")
        if method == "POST" and len(parts) == 5 and parts[2] == "share-requests" and parts[4] in ("approve", "reject"):
            request = site.requests.get(parts[3])
            if request is None:
                return self.reply(404, {"error": "No such share request."})
            if parts[4] == "approve":
                request.update(reviewStatus="approved", secret=secrets.token_hex(16), remoteStream={
                    "id": str(uuid.uuid4()), "ingestProtocol": "srt", "ingestPort": site.settings.ingest_port,
                    "ingestState": "ready", "isPublished": False})
            else:
                request.update(reviewStatus="rejected", remoteStream=None)
                listener = site.listeners.pop(request["id"], None)
                if listener is not None:
                    listener.terminate()
            return self.reply(200, {"request": public_request(request)})
        self.reply(404, {"error": f"No route for {method} {path}."})


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--heartbeat-seconds", type=int, default=30)
    parser.add_argument("--ingest-hosts", default="127.0.0.1", help="comma-separated, primary first")
    parser.add_argument("--ingest-listen-host", default="127.0.0.1")
    parser.add_argument("--ingest-port", type=int, default=9000)
    parser.add_argument("--latency-ms", type=int, default=120)
    parser.add_argument("--ingest-dir", default="ingest")
    settings = parser.parse_args()
    Handler.site = Site(settings)
    server = ThreadingHTTPServer(("127.0.0.1", settings.port), Handler)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print(f"LiveCam site stand-in on http://127.0.0.1:{settings.port}", flush=True)
    try:
        server.serve_forever()
    finally:
        Handler.site.stop_listeners()


if __name__ == "__main__":
    main()
