#!/usr/bin/env python3
"""Stand-in HTTPS server for LanvaNo's support service (support-portal.example), exit-IP service
(api64.ipify.org) and product site (www.product-site.example), used for development and tests.

It listens on 127.0.0.1 only (port 443, or LANVANO_STUB_PORT) and routes by the Host header.
setup.sh makes its certificate and maps the three names to 127.0.0.1. Every answer is computed
from the request and the stored state: tickets in $LANVANO_STUB_STATE/tickets.json, releases in
$LANVANO_STUB_RELEASES (default $LANVANO_STUB_STATE/releases/<version>/LanvaNo-Setup-<version>.exe).

By hand:
  curl -X POST https://support-portal.example/admin/support/<id>/reply -d '{"message":"..."}'
  curl -X POST https://www.product-site.example/admin/releases/publish
"""

import datetime
import hashlib
import json
import os
import re
import ssl
import sys
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STATE = os.environ.get("LANVANO_STUB_STATE") or "/var/lib/lanvano-stub"
RELEASES = os.environ.get("LANVANO_STUB_RELEASES") or os.path.join(STATE, "releases")
PORT = int(os.environ.get("LANVANO_STUB_PORT") or 443)
TICKETS_FILE = os.path.join(STATE, "tickets.json")

SUPPORT_HOST = "support-portal.example"
IP_HOST = "api64.ipify.org"
SITE_HOST = "www.product-site.example"
SITE_URL = "https://" + SITE_HOST + ("" if PORT == 443 else ":%d" % PORT)

CATEGORIES = ("technical", "account", "billing", "plan_upgrade", "feedback")
MAX_BODY = 1024 * 1024
VERSION_RE = re.compile(r"^\d+(\.\d+){1,3}$")
SHA256_RE = re.compile(r"^[0-9a-fA-F]{64}$")


class ApiError(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status
        self.message = message


def now_iso():
    return datetime.datetime.now().astimezone().isoformat(timespec="milliseconds")


# --- support tickets ------------------------------------------------------------------------

class TicketStore:
    """Tickets and the idempotency keys they were created under, saved on every change."""

    def __init__(self, path):
        self.path = path
        self.lock = threading.Lock()
        self.tickets = []
        self.keys = {}
        if os.path.exists(path):
            with open(path, encoding="utf-8") as f:
                data = json.load(f)
            self.tickets = data.get("tickets", [])
            self.keys = data.get("idempotencyKeys", {})

    def _save(self):
        tmp = self.path + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump({"tickets": self.tickets, "idempotencyKeys": self.keys}, f, ensure_ascii=False, indent=1)
        os.replace(tmp, self.path)

    def _find(self, ticket_id):
        for ticket in self.tickets:
            if ticket["id"] == ticket_id:
                return ticket
        raise ApiError(404, "工单不存在")

    def _next_id(self, stamp):
        # Ids run on from the highest sequence number stored, so they survive restarts.
        seq = max((int(t["id"].rsplit("-", 1)[1]) for t in self.tickets), default=0) + 1
        return "T%s-%04d" % (stamp[:10].replace("-", ""), seq)

    def listing(self):
        with self.lock:
            return sorted(self.tickets, key=lambda t: (t["createdAt"], t["id"]), reverse=True)

    def create(self, key, category, subject, message, diagnostic):
        """Returns (ticket, created); a key seen before gives the ticket made under it."""
        with self.lock:
            if key in self.keys:
                return self._find(self.keys[key]), False
            stamp = now_iso()
            ticket_id = self._next_id(stamp)
            ticket = {
                "id": ticket_id,
                "category": category,
                "subject": subject,
                "message": message,
                "status": "open",
                "adminReply": None,
                "messages": [{"id": ticket_id + "-M1", "sender": "user", "content": message, "createdAt": stamp}],
                "userReadAt": stamp,
                "adminReadAt": None,
                "createdAt": stamp,
                "updatedAt": stamp,
                "diagnostic": diagnostic,
            }
            self.tickets.append(ticket)
            self.keys[key] = ticket_id
            self._save()
            return ticket, True

    def append(self, ticket_id, sender, content):
        with self.lock:
            ticket = self._find(ticket_id)
            stamp = now_iso()
            ticket["messages"].append({
                "id": "%s-M%d" % (ticket_id, len(ticket["messages"]) + 1),
                "sender": sender,
                "content": content,
                "createdAt": stamp,
            })
            ticket["updatedAt"] = stamp
            if sender == "user":
                ticket["status"] = "open"
                ticket["userReadAt"] = stamp
            else:
                ticket["status"] = "answered"
                ticket["adminReply"] = content
                ticket["adminReadAt"] = stamp
            self._save()
            return ticket


def text_field(body, name):
    value = body.get(name)
    return value.strip() if isinstance(value, str) else ""


def validate_ticket(body):
    category = body.get("category")
    if category not in CATEGORIES:
        raise ApiError(400, "问题类型无效")
    subject = text_field(body, "subject")
    if len(subject) < 4:
        raise ApiError(400, "工单标题至少需要 4 个字")
    if len(subject) > 120:
        raise ApiError(400, "工单标题不能超过 120 个字")
    message = text_field(body, "message")
    if len(message) < 10:
        raise ApiError(400, "问题描述至少需要 10 个字")
    if len(message) > 3000:
        raise ApiError(400, "问题描述不能超过 3000 个字")
    diagnostic = body.get("diagnostic")
    if diagnostic is not None:
        if (not isinstance(diagnostic, dict)
                or not isinstance(diagnostic.get("id"), str) or not diagnostic["id"].strip()
                or not isinstance(diagnostic.get("sha256"), str) or not SHA256_RE.match(diagnostic["sha256"])
                or not isinstance(diagnostic.get("summary", ""), str)):
            raise ApiError(400, "诊断信息格式无效")
        diagnostic = {"id": diagnostic["id"].strip(), "sha256": diagnostic["sha256"].lower(),
                      "summary": diagnostic.get("summary", "")}
    return category, subject, message, diagnostic


def validate_reply(body, minimum):
    message = text_field(body, "message")
    if len(message) < minimum:
        raise ApiError(400, "回复内容至少需要 %d 个字符" % minimum)
    if len(message) > 4000:
        raise ApiError(400, "回复内容不能超过 4000 个字符")
    return message


# --- releases -------------------------------------------------------------------------------

class ReleaseShelf:
    """The published manifest: computed from the release folder at start and on publish only."""

    def __init__(self, folder):
        self.folder = folder
        self.lock = threading.Lock()
        self.manifest = None

    def latest_file(self):
        try:
            names = os.listdir(self.folder)
        except FileNotFoundError:
            return None
        versions = []
        for name in names:
            path = os.path.join(self.folder, name, "LanvaNo-Setup-%s.exe" % name)
            if VERSION_RE.match(name) and os.path.isfile(path):
                versions.append((tuple(int(p) for p in name.split(".")), name, path))
        return max(versions)[1:] if versions else None

    def publish(self):
        latest = self.latest_file()
        manifest = None
        if latest:
            version, path = latest
            digest = hashlib.sha256()
            size = 0
            with open(path, "rb") as f:
                for chunk in iter(lambda: f.read(65536), b""):
                    digest.update(chunk)
                    size += len(chunk)
            manifest = {
                "version": version,
                "installerUrl": "%s/downloads/%s/%s" % (SITE_URL, version, os.path.basename(path)),
                "pageUrl": "%s/releases/%s" % (SITE_URL, version),
                "sha256": digest.hexdigest(),
                "size": size,
                "publishedAt": now_iso(),
            }
        with self.lock:
            self.manifest = manifest
        return manifest

    def current(self):
        with self.lock:
            return self.manifest


# --- HTTP -----------------------------------------------------------------------------------

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "LanvaNoStub/1"
    timeout = 60

    # Errors raised by http.server itself (bad request line, unknown method) are JSON too.
    def send_error(self, code, message=None, explain=None):
        self.close_connection = True
        self.send_json(code, {"error": message or self.responses.get(code, ("错误",))[0]})

    def send_bytes(self, status, content_type, data, extra=None):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for name, value in (extra or {}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def send_json(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_bytes(status, "application/json; charset=utf-8", data)

    def read_body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            self.close_connection = True
            raise ApiError(411, "请求需要 Content-Length")
        try:
            length = int(self.headers.get("Content-Length") or 0)
        except ValueError:
            self.close_connection = True
            raise ApiError(400, "Content-Length 无效")
        if length < 0 or length > MAX_BODY:
            self.close_connection = True
            raise ApiError(413, "请求内容过大")
        return self.rfile.read(length) if length else b""

    def json_body(self, raw):
        try:
            body = json.loads(raw.decode("utf-8")) if raw.strip() else None
        except (UnicodeDecodeError, ValueError):
            raise ApiError(400, "请求内容不是有效的 JSON")
        if not isinstance(body, dict):
            raise ApiError(400, "请求内容必须是 JSON 对象")
        return body

    def do_GET(self):
        self.dispatch()

    def do_POST(self):
        self.dispatch()

    def dispatch(self):
        raw = b""
        try:
            # The body is read first so an error reply leaves the connection usable.
            raw = self.read_body()
            host = re.sub(r":\d+$", "", (self.headers.get("Host") or "").strip().lower())
            url = urllib.parse.urlsplit(self.path)
            route = {SUPPORT_HOST: self.support, IP_HOST: self.exit_ip, SITE_HOST: self.site}.get(host)
            if route is None:
                raise ApiError(404, "未知主机：%s" % (host or "(无)"))
            route(url.path, raw)
        except ApiError as e:
            self.send_json(e.status, {"error": e.message})
        except (ConnectionError, ssl.SSLError):
            self.close_connection = True  # the client went away, e.g. mid-download
        except Exception as e:  # a stub should answer, not drop the connection
            self.log_error("internal error: %r", e)
            self.send_json(500, {"error": "服务器内部错误"})

    # support-portal.example
    def support(self, path, raw):
        parts = [p for p in path.split("/") if p]
        if parts == ["api", "support-config"]:
            self.send_json(200, {"support": {"telegramLabel": "Telegram 客服群（测试）",
                                             "telegramUrl": "https://t.me/lanvano_stub_support"}})
        elif parts == ["api", "support"]:
            if self.command == "POST":
                self.create_ticket(raw)
            else:
                self.send_json(200, {"tickets": TICKETS.listing()})
        elif len(parts) == 4 and parts[:2] == ["api", "support"] and parts[3] == "messages":
            message = validate_reply(self.json_body(raw), 2)
            self.send_json(200, TICKETS.append(parts[2], "user", message))
        elif len(parts) == 4 and parts[:2] == ["admin", "support"] and parts[3] == "reply":
            message = validate_reply(self.json_body(raw), 1)
            self.send_json(200, TICKETS.append(parts[2], "admin", message))
        else:
            raise ApiError(404, "未找到：%s" % path)

    def create_ticket(self, raw):
        key = (self.headers.get("Idempotency-Key") or "").strip()
        if not key:
            raise ApiError(400, "缺少 Idempotency-Key 请求头")
        fields = validate_ticket(self.json_body(raw))
        ticket, created = TICKETS.create(key, *fields)
        self.send_json(201 if created else 200, ticket)

    # api64.ipify.org
    def exit_ip(self, path, raw):
        if path not in ("", "/"):
            raise ApiError(404, "未找到：%s" % path)
        self.send_json(200, {"ip": self.client_address[0]})

    # www.product-site.example
    def site(self, path, raw):
        parts = [p for p in path.split("/") if p]
        manifest = RELEASES_SHELF.current()
        if parts == ["releases", "latest.json"]:
            if manifest is None:
                raise ApiError(404, "暂无发布版本")
            self.send_json(200, manifest)
        elif parts == ["admin", "releases", "publish"]:
            manifest = RELEASES_SHELF.publish()
            if manifest is None:
                raise ApiError(404, "暂无发布版本")
            self.send_json(200, manifest)
        elif len(parts) == 3 and parts[0] == "downloads":
            self.download(parts[1], urllib.parse.unquote(parts[2]))
        else:
            raise ApiError(404, "未找到：%s" % path)

    def download(self, version, name):
        # Only a plain file directly inside a version folder; no path tricks.
        if not VERSION_RE.match(version) or name in ("", ".", "..") or "/" in name or "\\" in name:
            raise ApiError(404, "文件不存在")
        path = os.path.join(RELEASES, version, name)
        try:
            f = open(path, "rb")
        except OSError:
            raise ApiError(404, "文件不存在")
        with f:
            size = os.fstat(f.fileno()).st_size
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(size))
            self.send_header("Content-Disposition", "attachment; filename=\"%s\"" % name)
            self.end_headers()
            sent = 0
            for chunk in iter(lambda: f.read(65536), b""):
                chunk = chunk[:size - sent]
                self.wfile.write(chunk)
                sent += len(chunk)
                if sent >= size:
                    break

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s [%s] %s\n" % (now_iso(), self.client_address[0],
                                              self.headers.get("Host", "-") if hasattr(self, "headers") and self.headers else "-",
                                              fmt % args))


class TlsServer(ThreadingHTTPServer):
    daemon_threads = True
    request_queue_size = 64

    def __init__(self, address, context):
        super().__init__(address, Handler)
        self.context = context

    # The TLS handshake runs in the connection's own thread, so a slow client blocks no one.
    def finish_request(self, request, client_address):
        request.settimeout(Handler.timeout)
        try:
            request = self.context.wrap_socket(request, server_side=True)
        except ssl.SSLEOFError:
            return  # a bare connect-and-close, e.g. start-server.sh probing the port
        except (ssl.SSLError, OSError) as e:
            sys.stderr.write("%s %s TLS handshake failed: %s\n" % (now_iso(), client_address[0], e))
            return
        super().finish_request(request, client_address)


TICKETS = None
RELEASES_SHELF = None


def main():
    global TICKETS, RELEASES_SHELF
    os.makedirs(STATE, exist_ok=True)
    TICKETS = TicketStore(TICKETS_FILE)
    RELEASES_SHELF = ReleaseShelf(RELEASES)
    published = RELEASES_SHELF.publish()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(STATE, "server.crt"), os.path.join(STATE, "server.key"))
    server = TlsServer(("127.0.0.1", PORT), context)
    sys.stderr.write("%s listening on https://127.0.0.1:%d (state %s, releases %s, published %s)\n" % (
        now_iso(), PORT, STATE, RELEASES, published["version"] if published else "nothing"))
    sys.stderr.flush()
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
