#!/usr/bin/env python3
"""Stand-in for Renmeza module hardware (no part of the program).

Serves modules on TCP ports of 127.0.0.1, one module (or array controller with its
sub-modules) per section of a plain data file:
  [6001,6002]   one module answering on ports 6001 and 6002
  [6010/2.1]    the sub-module at address 2.1 of the controller on port 6010
  KEY: value    the ident? reply lines, in order; USER: <id> (the user id the module wants)
                and LANPIC: YES (it has a separate LAN PIC) are settings, not replied
The file is re-read at every new connection. Each command line is echoed with CRLF, then
answered with reply lines ending in CRLF and the prompt ">":
  hello?                  Hello from <NAME>
  ident?                  the KEY: value lines (MODE: BOOT once "conf mode boot" was sent)
  conf user?              NONE, or REQUIRED until "conf user <USER>" on this connection
  conf user <id>          OK, or ERROR: INVALID USER
  conf mode boot, *rst, conf term user    OK
  conf eth term on|off    OK with LANPIC: YES, else ERROR: NOT SUPPORTED
  anything else           ERROR: UNKNOWN COMMAND
An array controller (CONTROLLER: YES) also answers "conf array list?" (its sub-module addresses,
or NONE) and "conf term port <address>" (OK, or ERROR: NO MODULE); after OK its sub-module
answers every command until "conf term user", answered "<address> DISCONNECTED >" alone.
Usage: module_standin.py [DATAFILE]
"""
import os
import socketserver
import sys
import threading

DATA = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(__file__), "modules.txt")
SETTINGS = ("USER", "LANPIC")
boot_mode = set()   # serial numbers switched to boot mode by "conf mode boot"


def load():
    sections, lines = {}, None
    with open(DATA) as data:
        for raw in data:
            line = raw.strip()
            if line.startswith("[") and line.endswith("]"):
                lines = sections.setdefault(line[1:-1].replace(" ", ""), [])
            elif ":" in line and lines is not None and not line.startswith("#"):
                key, value = line.split(":", 1)
                lines.append((key.strip().upper(), value.strip()))
    return sections


def find(port):
    """The module on a TCP port and its controller's sub-modules by address"""
    module, subs = None, {}
    for name, lines in load().items():
        ports, _, address = name.partition("/")
        if str(port) in ports.split(","):
            if address:
                subs[address] = lines
            else:
                module = lines
    return module, subs


class Module:
    def __init__(self, lines, address=None):
        self.lines, self.address = lines, address
        self.settings = dict((k, v) for k, v in lines if k in SETTINGS)
        self.serial = dict(lines).get("SERIAL", "")
        self.user_ok = "USER" not in self.settings

    def answer(self, command):
        words = command.split()
        if command == "hello?":
            return ["Hello from " + dict(self.lines).get("NAME", "module")]
        if command == "ident?":
            mode = "BOOT" if self.serial in boot_mode else None
            return ["%s: %s" % (k, mode if k == "MODE" and mode else v) for k, v in self.lines if k not in SETTINGS]
        if command == "conf user?":
            return ["NONE" if self.user_ok else "REQUIRED"]
        if words[:2] == ["conf", "user"] and len(words) == 3:
            if words[2] == self.settings.get("USER", words[2]):
                self.user_ok = True
                return ["OK"]
            return ["ERROR: INVALID USER"]
        if command == "conf mode boot":
            boot_mode.add(self.serial)
            return ["OK"]
        if command in ("conf eth term on", "conf eth term off"):
            return ["OK"] if self.settings.get("LANPIC") == "YES" else ["ERROR: NOT SUPPORTED"]
        if command in ("*rst", "conf term user"):
            return ["OK"]
        return ["ERROR: UNKNOWN COMMAND"]


class Link(socketserver.StreamRequestHandler):
    def handle(self):
        lines, subs = find(self.server.server_address[1])
        if lines is None:
            return
        module, port_module = Module(lines), None
        modules = dict((address, Module(sub, address)) for address, sub in subs.items())
        for raw in self.rfile:
            command = raw.decode("ascii", "replace").strip()
            self.wfile.write((command + "\r\n").encode())
            if port_module is not None:
                if command == "conf term user":
                    self.wfile.write(("%s DISCONNECTED >" % port_module.address).encode())
                    port_module = None
                    continue
                reply = port_module.answer(command)
            elif command == "conf array list?" and "CONTROLLER" in dict(lines):
                reply = sorted(modules) or ["NONE"]
            elif command.startswith("conf term port ") and "CONTROLLER" in dict(lines):
                port_module = modules.get(command.split()[-1])
                reply = ["OK"] if port_module else ["ERROR: NO MODULE"]
            else:
                reply = module.answer(command)
            self.wfile.write(("".join(line + "\r\n" for line in reply) + ">").encode())


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    ports = set()
    for name in load():
        ports.update(int(p) for p in name.partition("/")[0].split(","))
    for port in sorted(ports):
        threading.Thread(target=Server(("127.0.0.1", port), Link).serve_forever, daemon=True).start()
    print("modules on ports " + " ".join(map(str, sorted(ports))), flush=True)
    threading.Event().wait()
