#!/usr/bin/env python3
"""Stand-in for the launchers' update server and game server (not the real servers).

Serves CONTENT_DIR on 127.0.0.1 and builds every answer from the real files there:
  /patch/manifest.json  L2Launcher's manifest: patch/common/** and patch/langs/<code>/** with their
                        SHA-256 and size; "launcher" when patch/launcher/L2Launcher.exe and
                        patch/launcher/version.txt are there
  /status.php           {"login", "game", "online"}: TCP probes of the login and game ports, and the
                        clients connected to the game port
  /<folder>/manifest.txt  SyvoTix's manifest of that folder: "sha256|size|path" per file, plus a
                        "delete|path" line for each path listed in <folder>/deletes.txt
  /<folder>.zip         that folder zipped, when no such file exists
  /[<folder>/]jallenex/ticket  a protection ticket bound to ?sha256= (refused without one)
  anything else         the file itself, with HTTP Range support
It also listens on the login and game ports as the game server's stand-in.
Usage: python3 stubs/server.py CONTENT_DIR [--port 8080] [--login-port 2106] [--game-port 7777]
"""
import argparse, hashlib, hmac, io, json, os, re, secrets, socket, threading, zipfile
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlparse, parse_qs, unquote

args = None
game_clients = set()
ticket_key = secrets.token_bytes(32)


def sha256(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            h.update(block)
    return h.hexdigest()


def files_under(folder):
    for dirpath, _, names in os.walk(folder):
        for name in sorted(names):
            full = os.path.join(dirpath, name)
            yield os.path.relpath(full, folder).replace(os.sep, "/"), full


def l2_entries(folder, url_prefix):
    return [{"path": rel, "url": url_prefix + rel, "sha256": sha256(full), "size": os.path.getsize(full)}
            for rel, full in files_under(folder)]


def l2_manifest(patch):
    langs_dir = os.path.join(patch, "langs")
    langs = {code: l2_entries(os.path.join(langs_dir, code), "langs/" + code + "/")
             for code in (sorted(os.listdir(langs_dir)) if os.path.isdir(langs_dir) else [])}
    manifest = {"common": l2_entries(os.path.join(patch, "common"), "common/"), "langs": langs}
    exe, version = os.path.join(patch, "launcher", "L2Launcher.exe"), os.path.join(patch, "launcher", "version.txt")
    if os.path.isfile(exe) and os.path.isfile(version):
        manifest["launcher"] = {"version": open(version).read().strip(), "url": "launcher/L2Launcher.exe", "sha256": sha256(exe)}
    return json.dumps(manifest)


def text_manifest(folder):
    lines = ["# built from " + os.path.basename(folder)]
    for rel, full in files_under(folder):
        if rel not in ("manifest.txt", "deletes.txt"):
            lines.append("%s|%d|%s" % (sha256(full), os.path.getsize(full), rel))
    deletes = os.path.join(folder, "deletes.txt")
    if os.path.isfile(deletes):
        lines += ["delete|" + line.strip() for line in open(deletes) if line.strip()]
    return "\r\n".join(lines) + "\r\n"


def zip_folder(folder):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for rel, full in files_under(folder):
            z.write(full, rel)
    return buf.getvalue()


def port_open(port):
    try:
        socket.create_connection(("127.0.0.1", port), timeout=1).close()
        return True
    except OSError:
        return False


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        rel = unquote(url.path).lstrip("/")
        local = os.path.realpath(os.path.join(args.content, rel))
        if not (local + os.sep).startswith(os.path.realpath(args.content) + os.sep):
            return self.send(403, b"outside the content folder")
        if rel == "patch/manifest.json":
            return self.send(200, l2_manifest(os.path.join(args.content, "patch")).encode(), "application/json")
        if rel == "status.php":
            online = len(game_clients)
            game = port_open(args.game_port)
            status = {"login": port_open(args.login_port), "game": game, "online": online if game else None}
            return self.send(200, json.dumps(status).encode(), "application/json")
        if rel == "jallenex/ticket" or rel.endswith("/jallenex/ticket"):
            query = parse_qs(url.query)
            client = query.get("sha256", [""])[0].lower()
            if not re.fullmatch("[0-9a-f]{64}", client):
                return self.send(403, "Клиент не передал хеш L2.exe".encode())
            bound = client + "|" + query.get("version", [""])[0]
            return self.send(200, (hmac.new(ticket_key, bound.encode(), "sha256").hexdigest() + "|" + bound).encode())
        if rel.endswith("manifest.txt") and not os.path.isfile(local) and os.path.isdir(os.path.dirname(local)):
            return self.send(200, text_manifest(os.path.dirname(local)).encode())
        if rel.endswith(".zip") and not os.path.isfile(local) and os.path.isdir(local[:-4]):
            return self.send(200, zip_folder(local[:-4]), "application/zip")
        if os.path.isfile(local):
            with open(local, "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        self.send(404, b"not found")

    def send(self, code, body, ctype="text/plain; charset=utf-8"):
        start, end = 0, len(body) - 1
        match = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if code == 200 and match:
            start = int(match.group(1))
            end = min(end, int(match.group(2))) if match.group(2) else end
            if start > end:
                self.send_response(416)
                self.send_header("Content-Range", "bytes */%d" % len(body))
                self.send_header("Content-Length", "0")
                return self.end_headers()
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, len(body)))
        else:
            self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Accept-Ranges", "bytes")
        self.send_header("Content-Length", str(end - start + 1))
        self.end_headers()
        self.wfile.write(body[start:end + 1])


def serve_game_port(port, track):
    listener = socket.create_server(("127.0.0.1", port))
    while True:
        conn, _ = listener.accept()
        threading.Thread(target=hold, args=(conn, track), daemon=True).start()


def hold(conn, track):
    if track:
        game_clients.add(conn)
    try:
        while conn.recv(4096):
            pass
    except OSError:
        pass
    finally:
        game_clients.discard(conn)
        conn.close()


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Stand-in update and game server")
    parser.add_argument("content")
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--login-port", type=int, default=2106)
    parser.add_argument("--game-port", type=int, default=7777)
    args = parser.parse_args()
    threading.Thread(target=serve_game_port, args=(args.login_port, False), daemon=True).start()
    threading.Thread(target=serve_game_port, args=(args.game_port, True), daemon=True).start()
    print("serving %s on http://127.0.0.1:%d/" % (args.content, args.port), flush=True)
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
