#!/usr/bin/env python3
"""Stand-in for the internet endpoint that MainForm's connectivity probe asks for a 204.
A local HTTP server that answers every request with 204 No Content. The program reaches it as its
proxy: Mono's WebClient takes http_proxy. Usage: python3 stubs/probe_endpoint.py PORT"""
import http.server, sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(204)
        self.end_headers()

    do_HEAD = do_POST = do_CONNECT = do_GET


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
