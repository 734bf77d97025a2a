#!/usr/bin/env python3
"""Stand-in for the servers the code downloads from (the abuse.ch lists, the WinPcap installer).

Usage: mirror.py FOLDER PORT   (PORT 0 takes a free one; the port is printed on the first line)
Serves GET /HOST/PATH?QUERY on 127.0.0.1 from the file FOLDER/HOST/PATH?QUERY, and 404 otherwise.
"""
import http.server
import os
import sys
import urllib.parse

folder = sys.argv[1]


class Handler(http.server.BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def do_GET(self):
        path = os.path.join(folder, urllib.parse.unquote(self.path.lstrip('/')))
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, 'rb') as f:
            body = f.read()
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2])), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
