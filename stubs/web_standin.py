#!/usr/bin/env python3
"""Stand-in for the Renmeza web site www.renmeza.example (no part of the program).

An HTTP proxy on 127.0.0.1:PORT: start the program with http_proxy=http://127.0.0.1:PORT and
its requests arrive with absolute URLs; they are served by path (the host is ignored) from the
plain files under DATADIR (default: web/ beside this file), re-read at every request:
  /product-check/firmware-search?field_part_number_value=<product>
      a page whose first <section> holds DATADIR/products/<product>.txt ('#' lines dropped);
      an unknown product gives a page without VER:
  any other path
      the file DATADIR/<path> (e.g. software_update/terminal/current_version.txt), else 404;
      304 with no body when If-Modified-Since is not older than the file
Usage: web_standin.py PORT [DATADIR]
"""
import email.utils
import os
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1])
DATA = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "web"))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        path = urllib.parse.unquote(url.path)
        if path == "/product-check/firmware-search":
            product = urllib.parse.parse_qs(url.query).get("field_part_number_value", [""])[0]
            found = os.path.join(DATA, "products", os.path.basename(product) + ".txt")
            if product and os.path.isfile(found):
                with open(found) as data:
                    text = "".join(line for line in data if not line.lstrip().startswith("#"))
                section = "<section>\n" + text + "</section>"
            else:
                section = "<section>\n<p>No firmware found for " + product + "</p>\n</section>"
            self.answer(200, ("<html><body><h1>Firmware search</h1>\n" + section + "\n</body></html>\n").encode(), "text/html")
            return
        found = os.path.normpath(os.path.join(DATA, path.lstrip("/")))
        since = self.headers.get("If-Modified-Since")
        if not (found.startswith(DATA + os.sep) and os.path.isfile(found)):
            self.answer(404, b"Not Found\n", "text/plain")
        elif since and os.path.getmtime(found) <= email.utils.parsedate_to_datetime(since).timestamp():
            self.answer(304, b"", "application/octet-stream")
        else:
            with open(found, "rb") as data:
                self.answer(200, data.read(), "application/octet-stream")

    def answer(self, code, body, kind):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        sys.stderr.write("web_standin: " + (format % args) + "\n")


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
