#!/usr/bin/env python3
"""Stand-in for the lab's access-control (reservation) server (no part of the program).

Answers on 127.0.0.1:PORT the requests of ControllerAbstract.ExternalAccessControl:
  GET /CheckAuthorization                   -> 200 "OK"
  GET /CheckPortPermission?controller_serial=C[&ip=A]&port=N&module_serial=M&username=U
      -> 200 "OK" when a reservation line gives port N of controller C and module M to user U,
         else 403 with the reason as the body
The reservation file has one "user controller_serial port module_serial" per line (# comments)
and is re-read at every request.
Usage: access_standin.py PORT [RESERVATIONS]   (default stubs/access/reservations.txt)
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

PORT = int(sys.argv[1])
DATA = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "access", "reservations.txt")


def reservations():
    with open(DATA) as data:
        return [line.split() for line in data if len(line.split()) == 4 and not line.startswith("#")]


def permission(query):
    controller, port, module, user = (query.get(k, [""])[0] for k in ("controller_serial", "port", "module_serial", "username"))
    holders = [r for r in reservations() if r[1] == controller and r[2] == port]
    if [user, controller, port, module] in holders:
        return 200, "OK"
    if holders:
        return 403, "Port %s of controller %s is reserved by %s for module %s" % (port, controller, holders[0][0], holders[0][3])
    return 403, "Port %s of controller %s is not reserved" % (port, controller)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/CheckAuthorization":
            code, text = 200, "OK"
        elif url.path == "/CheckPortPermission":
            code, text = permission(parse_qs(url.query))
        else:
            code, text = 404, "Unknown request"
        body = text.encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
