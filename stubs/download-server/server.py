#!/usr/bin/env python3
"""Stand-in for the driver download server, for tests and local runs.

Serves the folder data/ as the program's RemoteFiles reads it:
  /index.json            the list of driver versions (data/index.json)
  /{key}.json            {"files": [[path, size], ...]}: every file of data/{key}/, plus
                         ".nvc/{F}.nvc" for each top-level folder F
  /{key}/{path}          that file's bytes
  /{key}/.nvc/{F}.nvc    a zip of folder F, entry names beginning "F/"
Usage: server.py [PORT]   (0 or nothing: a free port). Listens on 127.0.0.1 and prints its port.
"""
import io, json, os, sys, zipfile
from http.server import HTTPServer, BaseHTTPRequestHandler

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'data')


def package_zip(root, folder):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, 'w', zipfile.ZIP_DEFLATED) as z:
        for dirpath, _, names in sorted(os.walk(os.path.join(root, folder))):
            for name in sorted(names):
                path = os.path.join(dirpath, name)
                z.write(path, os.path.relpath(path, root).replace(os.sep, '/'))
    return buffer.getvalue()


def file_list(root):
    files = []
    for dirpath, _, names in sorted(os.walk(root)):
        for name in sorted(names):
            path = os.path.join(dirpath, name)
            files.append([os.path.relpath(path, root).replace(os.sep, '/'), os.path.getsize(path)])
    for folder in sorted(os.listdir(root)):
        if os.path.isdir(os.path.join(root, folder)):
            files.append(['.nvc/%s.nvc' % folder, len(package_zip(root, folder))])
    return json.dumps({'files': files}).encode()


def content(path):
    parts = [p for p in path.split('?')[0].split('/') if p]
    if not parts or '..' in parts:
        return None
    if len(parts) == 1 and parts[0].endswith('.json') and parts[0] != 'index.json':
        root = os.path.join(DATA, parts[0][:-len('.json')])
        return file_list(root) if os.path.isdir(root) else None
    if len(parts) == 3 and parts[1] == '.nvc' and parts[2].endswith('.nvc'):
        root = os.path.join(DATA, parts[0])
        folder = parts[2][:-len('.nvc')]
        return package_zip(root, folder) if os.path.isdir(os.path.join(root, folder)) else None
    path = os.path.join(DATA, *parts)
    if os.path.isfile(path):
        with open(path, 'rb') as f:
            return f.read()
    return None


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = content(self.path)
        self.send_response(200 if body is not None else 404)
        body = body if body is not None else b'not found'
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    server = HTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
