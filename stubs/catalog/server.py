#!/usr/bin/env python3
"""Stand-in for the Windows Server catalog web service, for runs without internet.

Serves on 127.0.0.1 at the port given as argument:
  /data/windows-server-processor-models.json  the processor list, from the file beside this one
  /api/products?search=TEXT                   the products of products.json whose name or company
                                              contains TEXT (case-insensitive), as {list, total}
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))


def read(name):
    with open(os.path.join(HERE, name), encoding='utf-8') as f:
        return f.read()


class Catalog(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == '/data/windows-server-processor-models.json':
            body = read('windows-server-processor-models.json')
        elif url.path == '/api/products':
            text = parse_qs(url.query).get('search', [''])[0].casefold()
            found = [p for p in json.loads(read('products.json'))
                     if text in p['name'].casefold() or text in p['companyName'].casefold()]
            body = json.dumps({'list': found, 'total': len(found)})
        else:
            self.send_error(404)
            return
        data = body.encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Catalog).serve_forever()
