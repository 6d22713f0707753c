#!/usr/bin/env python3
"""Stand-in for the cloud drive service and its sign-in, which can't be reached here.

In memory, one user. Sign-in is a plain stand-in: the authorize page redirects at once with a new
one-time code, and the token address trades a code or refresh token it issued for tokens.
The drive answers under /v5.0/ to the bearer access token. Run: live_server.py --port N
"""
import argparse
import itertools
import json
import secrets
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

QUOTA = 5 * 1024 ** 3
USER = {"id": "user.1", "name": "Drive User"}
lock = threading.Lock()
codes, refresh_tokens, access_tokens = set(), set(), set()
items, contents = {}, {}
ids = itertools.count(1)


def now():
    return time.strftime("%Y-%m-%dT%H:%M:%S+0000", time.gmtime())


def new_item(kind, name, parent_id, description=""):
    item_id = "%s.%d" % (kind, next(ids))
    stamp = now()
    items[item_id] = {"id": item_id, "name": name, "description": description, "type": kind,
                      "parent_id": parent_id, "size": 0, "created_time": stamp, "updated_time": stamp,
                      "client_updated_time": stamp}
    return items[item_id]


ROOT = new_item("folder", "SkyDrive", None)["id"]


class Refused(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code = status, code


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def answer(self, status, body=b"", content_type="application/json", headers=()):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for key, value in headers:
            self.send_header(key, value)
        self.end_headers()
        self.wfile.write(body)

    def handle_any(self):
        url = urlsplit(self.path)
        self.data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            with lock:
                reply = self.route(url)
        except Refused as e:
            reply = (e.status, {"error": {"code": e.code, "message": str(e)}})
        try:
            self.answer(*reply)
        except (BrokenPipeError, ConnectionResetError):
            pass

    do_GET = do_PUT = do_POST = do_MOVE = do_DELETE = handle_any

    def route(self, url):
        if url.path == "/oauth20_authorize.srf":
            code = secrets.token_hex(8)
            codes.add(code)
            return 302, b"", "text/plain", [("Location", parse_qs(url.query)["redirect_uri"][0] + "?code=" + code)]
        if url.path == "/oauth20_token.srf":
            return self.token(parse_qs(self.data.decode()))
        if url.path.startswith("/download/"):
            return 200, contents[self.find(unquote(url.path[len("/download/"):]))["id"]], "application/octet-stream"
        if not url.path.startswith("/v5.0/"):
            raise Refused(404, "request_url_invalid", "unknown address")
        if self.headers.get("Authorization", "")[len("Bearer "):] not in access_tokens:
            raise Refused(401, "request_token_missing", "no valid access token")
        parts = [unquote(p) for p in url.path[len("/v5.0/"):].split("/")]
        return 200, self.drive(parts, parse_qs(url.query))

    def token(self, form):
        grant = form.get("grant_type", [""])[0]
        if grant == "authorization_code" and form.get("code", [""])[0] in codes:
            codes.remove(form["code"][0])
        elif not (grant == "refresh_token" and form.get("refresh_token", [""])[0] in refresh_tokens):
            return 400, {"error": "invalid_grant", "error_description": "the grant was refused"}
        tokens = {"access_token": secrets.token_hex(16), "refresh_token": secrets.token_hex(16),
                  "token_type": "bearer", "expires_in": 3600}
        access_tokens.add(tokens["access_token"])
        refresh_tokens.add(tokens["refresh_token"])
        return 200, tokens

    def find(self, item_id):
        item_id = ROOT if item_id == "me/skydrive" else item_id
        if item_id not in items:
            raise Refused(404, "resource_not_found", "no item %s" % item_id)
        return items[item_id]

    def download_url(self, item):
        return "http://" + self.headers["Host"] + "/download/" + quote(item["id"])

    def show(self, item):
        folder = item["type"] == "folder"
        where = "/files/" if folder else "/content/"
        size = sum(i["size"] for i in self.children(item["id"])) if folder else item["size"]
        return dict(item, size=size, upload_location="http://" + self.headers["Host"] + "/v5.0/" + quote(item["id"]) + where)

    def children(self, folder_id):
        return [i for i in items.values() if i["parent_id"] == folder_id]

    def drive(self, parts, query):
        if parts[:2] == ["me", "skydrive"]:
            parts = [ROOT] + parts[2:]
        if self.command == "GET" and parts == ["me"]:
            return USER
        if self.command == "GET" and parts == [ROOT, "quota"]:
            return {"quota": QUOTA, "available": QUOTA - sum(len(c) for c in contents.values())}
        item = self.find(parts[0])
        rest = parts[1:]
        if self.command == "PUT" and len(rest) == 2 and rest[0] in ("files", "content"):
            return self.upload(item, rest[1], query.get("overwrite", ["false"])[0] == "true")
        if self.command == "GET" and rest == ["files"]:
            return {"data": [self.show(i) for i in self.children(item["id"])]}
        if self.command == "GET" and rest == ["content"]:
            return {"location": self.download_url(item)}
        if rest:
            raise Refused(404, "request_url_invalid", "unknown address")
        if self.command == "GET":
            return self.show(item)
        if item["id"] == ROOT and self.command != "POST":
            raise Refused(403, "request_forbidden", "the root cannot be changed, moved or deleted")
        body = json.loads(self.data or b"{}")
        if self.command == "PUT":
            item.update({k: body[k] for k in ("name", "description", "client_updated_time") if k in body})
            item["updated_time"] = now()
        elif self.command == "POST":
            if item["type"] != "folder" or any(i["name"] == body.get("name") for i in self.children(item["id"])):
                raise Refused(409, "resource_already_exists", "the name is taken")
            return self.show(new_item("folder", body["name"], item["id"], body.get("description", "")))
        elif self.command == "MOVE":
            item["parent_id"] = self.find(body["destination"])["id"]
        elif self.command == "DELETE":
            self.delete(item["id"])
            return {}
        return self.show(item)

    def delete(self, item_id):
        for child in self.children(item_id):
            self.delete(child["id"])
        del items[item_id]
        contents.pop(item_id, None)

    def upload(self, target, name, overwrite):
        data = self.data
        if target["type"] == "folder":
            same = [i for i in self.children(target["id"]) if i["name"] == name]
            if same and not overwrite:
                raise Refused(409, "resource_already_exists", "the name is taken")
            target = same[0] if same else new_item("file", name, target["id"])
        contents[target["id"]] = data
        target.update(size=len(data), updated_time=now())
        return {"id": target["id"], "name": target["name"], "source": self.download_url(target)}


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8700)
    port = parser.parse_args().port
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
