#!/usr/bin/env python3
"""Stand-in for the clan web server (chest-tracker.example, api.chest-tracker.example,
api.chests.example, new.guildportal.example) and for the internet check
(clients3.google.com/generate_204). It answers what the program calls, in the shapes the program
sends and reads, and keeps its data in memory. get_clans is the licence check: it always refuses.

Usage: server.py CERT KEY  (HTTPS on 443 and HTTP on 80, all names on 127.0.0.1; see setup.sh)
"""
import datetime, json, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

chests = {}    # (avtor, date, chest_type, clan_id) -> row
synonyms = {}  # clan_id -> {false_name: true_name}
clans = {}     # id -> fields sent by update_clan
files = {}     # filename -> content


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body=None, kind="application/json"):
        data = b"" if body is None else (body if isinstance(body, bytes) else json.dumps(body, ensure_ascii=False).encode())
        self.send_response(status)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/generate_204":
            return self.reply(204)
        if url.path == "/api/chests.php" and q.get("action") == "get_clans":
            return self.reply(200, {"data": []})
        if url.path == "/api/chests.php" and q.get("action") == "get_chests":
            clan, days = int(q.get("clanId", 0)), int(q.get("days", 7))
            since = (datetime.date.today() - datetime.timedelta(days=days - 1)).isoformat()
            rows = [r for (a, d, t, c), r in chests.items() if c == clan and d >= since]
            return self.reply(200, {"data": rows})
        if url.path == "/api/synonyms.php":
            pairs = synonyms.get(int(q.get("clan_id", 0)), {})
            return self.reply(200, {"success": True, "data": [{"avtor_false": f, "avtor": t} for f, t in pairs.items()]})
        if url.path.startswith("/assets/json/"):
            name = url.path[len("/assets/json/"):]
            if name in files:
                return self.reply(200, files[name].encode(), "application/json")
            return self.reply(404, {"error": "not found"})
        self.reply(404, {"error": "unknown path"})

    def do_POST(self):
        url = urlparse(self.path)
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"null")
        if url.path == "/api/chests.php" and isinstance(body, list):
            for r in body:
                row = {"avtor": r["avtor"], "date": r["date"], "chest_type": r["chest_type"], "value": r["value"],
                       "clan_id": r["clanId"], "gos": r["gos"], "batch_id": r.get("batch_id")}
                chests[(r["avtor"], r["date"], r["chest_type"], r["clanId"])] = row
            return self.reply(200, {"success": True, "count": len(body)})
        if url.path == "/api/clans.php" and body.get("action") == "update_clan":
            clans[body["clan"]["id"]] = body["clan"]
            return self.reply(200, {"success": True})
        if url.path == "/api/synonyms.php":
            pairs = synonyms.setdefault(int(body["clan_id"]), {})
            for s in body["synonyms"]:
                pairs[s["false_name"]] = s["true_name"]
            return self.reply(200, {"success": True, "count": len(body["synonyms"])})
        if url.path == "/api/upload_json.php":
            files[body["filename"]] = body["content"]
            return self.reply(200, {"success": True, "filename": body["filename"]})
        self.reply(404, {"error": "unknown path"})

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.command, self.path))


def main():
    cert, key = sys.argv[1], sys.argv[2]
    plain = ThreadingHTTPServer(("127.0.0.1", 80), Handler)
    secure = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    secure.socket = context.wrap_socket(secure.socket, server_side=True)
    threading.Thread(target=plain.serve_forever, daemon=True).start()
    secure.serve_forever()


if __name__ == "__main__":
    main()
