#!/usr/bin/env python3
# Stand-in for the account service, a sign-in service that is not rebuilt here. It answers the
# launcher's and the game handler's calls from the files it is given, bound to 127.0.0.1:
#   python3 stubs/account_service.py PORT ACCOUNTS_JSON SERVERS_JSON
# ACCOUNTS_JSON maps account names to passwords (a sign-up adds one and writes the file back);
# SERVERS_JSON is the server list answer, returned as it stands to a signed-in account.
import json, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, accounts_file, servers_file = int(sys.argv[1]), sys.argv[2], sys.argv[3]


def accounts():
    with open(accounts_file, encoding="utf-8") as f:
        return json.load(f)


def known(name, password):
    return name is not None and accounts().get(name) == password


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        path = self.path.rstrip("/")
        if path == "/signin":
            answer = {"Success": known(body.get("username"), body.get("password"))}
        elif path == "/game/signin":
            ok = known(body.get("AccountName"), body.get("Password"))
            answer = {"Success": ok, "Ticket": secrets.token_hex(16) if ok else None}
        elif path == "/game/signup":
            found = accounts()
            ok = bool(body.get("Uid")) and body.get("Uid") not in found
            if ok:
                found[body["Uid"]] = body.get("Pwd")
                with open(accounts_file, "w", encoding="utf-8") as f:
                    json.dump(found, f)
            answer = {"Success": ok}
        elif path == "/servers":
            if not known(body.get("AccountName"), body.get("Password")):
                return self.send_error(403)
            with open(servers_file, encoding="utf-8") as f:
                answer = json.load(f)
        else:
            return self.send_error(404)
        data = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
