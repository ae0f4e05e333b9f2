#!/usr/bin/env python3
"""Stand-in servers for trying Hostbar on this machine.

  server.py ip PORT              the public-IP service: on 127.0.0.1:PORT, answers a GET
                                 with the caller's address as plain text
  server.py updates DIR PEM      the update server (vendor.example, downloads.example):
                                 serves the files in DIR over https on 127.0.0.1:443, with
                                 the certificate and key in PEM
"""
import functools, http.server, ssl, sys


class EchoAddress(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = self.client_address[0].encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if sys.argv[1] == "ip":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), EchoAddress)
else:
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[2])
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[3])
    server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
