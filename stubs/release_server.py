#!/usr/bin/env python3
"""Stand-in for GitHub: the raw .service files, the latest-release API with its zip, and a tiny
test site on / and /site/*. Serves on 127.0.0.1 only.

  release_server.py [--port P] [--version V]       serve; first stdout line is the base URL
  release_server.py --make DIR [--version V] [--port P]   write the sample release into DIR
"""
import argparse, http.server, json, os, re, shutil, signal, subprocess, sys, tempfile, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))

IPSET = b'198.51.100.0/24\r\n203.0.113.0/24\r\n192.0.2.0/24\r\n'
HOSTS = b'127.0.0.1 voice1.example.test\r\n127.0.0.1 voice2.example.test\r\n127.0.0.1 media.example.test\r\n'


def make(dest, version, port):
    """Sample release (a ready tool folder) in dest, its test targets pointing at port."""
    shutil.copytree(os.path.join(HERE, 'release'), dest, dirs_exist_ok=True)
    subprocess.run(['gcc', '-Wall', '-O2', '-o', os.path.join(dest, 'bin', 'winws.exe'),
                    os.path.join(HERE, 'winws.c')], check=True)
    svc = os.path.join(dest, 'service.bat')
    with open(svc, newline='') as f:
        text = re.sub(r'LOCAL_VERSION=[^"\s]+', 'LOCAL_VERSION=' + version, f.read())
    with open(svc, 'w', newline='') as f:
        f.write(text)
    os.makedirs(os.path.join(dest, 'utils'), exist_ok=True)
    with open(os.path.join(dest, 'utils', 'targets.txt'), 'w', newline='') as f:
        f.write(f'LocalSite = "http://127.0.0.1:{port}/"\r\n'
                f'LocalTls = "http://127.0.0.1:{port}/site/tls"\r\n'
                'LocalPing = "PING:127.0.0.1"\r\n')


def zip_dir(src, zip_path, root_name):
    """Zip src under one root folder; ZipFile.write keeps the mode bits (winws.exe stays executable)."""
    with zipfile.ZipFile(zip_path, 'w', zipfile.ZIP_DEFLATED) as z:
        for dirpath, dirs, files in os.walk(src):
            rel = os.path.relpath(dirpath, src)
            z.write(dirpath, root_name if rel == '.' else root_name + '/' + rel)
            for name in sorted(files):
                z.write(os.path.join(dirpath, name), os.path.normpath(os.path.join(root_name, rel, name)))


def serve(port, version):
    server = http.server.ThreadingHTTPServer(('127.0.0.1', port), None)
    base = 'http://127.0.0.1:%d' % server.server_port
    tmp = tempfile.mkdtemp(prefix='release-server-')
    name = 'zapret-' + version
    make(os.path.join(tmp, name), version, server.server_port)
    zip_dir(os.path.join(tmp, name), os.path.join(tmp, name + '.zip'), name)
    with open(os.path.join(tmp, name + '.zip'), 'rb') as f:
        zip_bytes = f.read()
    latest = {'tag_name': version, 'name': version, 'assets': [
        {'name': name + '.zip', 'browser_download_url': base + '/download/' + name + '.zip'}]}
    routes = {
        '/.service/version.txt': (version.encode() + b'\n', 'text/plain'),
        '/.service/ipset-service.txt': (IPSET, 'text/plain'),
        '/.service/hosts': (HOSTS, 'text/plain'),
        '/releases/latest': (json.dumps(latest, indent=2).encode(), 'application/json'),
        '/download/' + name + '.zip': (zip_bytes, 'application/zip'),
    }

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self, body=True):
            path = self.path.split('?')[0]
            site = path == '/' or path.startswith('/site/')
            data, ctype = routes.get(path) or ((b'ok\n', 'text/plain') if site else (b'not found\n', 'text/plain'))
            self.send_response(200 if path in routes or site else 404)
            self.send_header('Content-Type', ctype)
            self.send_header('Content-Length', str(len(data)))
            self.end_headers()
            if body:
                self.wfile.write(data)

        def do_HEAD(self):
            self.do_GET(body=False)

    server.RequestHandlerClass = Handler
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print(base, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        shutil.rmtree(tmp, ignore_errors=True)


if __name__ == '__main__':
    ap = argparse.ArgumentParser()
    ap.add_argument('--port', type=int)
    ap.add_argument('--version', default='1.8.0')
    ap.add_argument('--make', metavar='DIR')
    a = ap.parse_args()
    if a.make:
        make(a.make, a.version, 8642 if a.port is None else a.port)
    else:
        serve(a.port or 0, a.version)
