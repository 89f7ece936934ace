#!/usr/bin/env python3
# Stands in for the remote server (the workspace host / S3 bucket), and answers the app's network checks offline.
"""Usage: serve.py DIR [--port N] [--s3 REGION:ACCESS_KEY:SECRET_KEY] [--delay SECONDS]

Serves DIR on 127.0.0.1 (port 8000 by default, 0 for a free one) and prints its address as one line.
A proxy-form request for another host (e.g. GET http://www.google.com/) is answered 200.
With --s3, a file request must carry a valid AWS Signature V4, else 403.
With --delay, each artifact is answered that much later, as over a slow link.
"""
import argparse
import os
import re
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

SIGNED_HEADERS = 'host;x-amz-content-sha256;x-amz-date'


def signature_is_valid(method, host, raw_path, headers, s3):
    """Re-signs the request with botocore at the client's own timestamp and compares signatures."""
    from botocore.auth import S3SigV4Auth
    from botocore.awsrequest import AWSRequest
    from botocore.credentials import Credentials
    region, access_key, secret_key = s3
    auth = headers.get('Authorization', '')
    amz_date = headers.get('x-amz-date', '')
    content_sha = headers.get('x-amz-content-sha256', '')
    m = re.match(r'AWS4-HMAC-SHA256 Credential=([^/,]+)/(\d{8})/[^,]*,\s*SignedHeaders=([^,]+),\s*Signature=([0-9a-f]+)$',
                 auth.strip())
    if not (m and host and amz_date and content_sha):
        return False
    if m.group(1) != access_key or m.group(2) != amz_date[:8] or m.group(3) != SIGNED_HEADERS:
        return False
    request = AWSRequest(method=method, url='http://%s%s' % (host, raw_path),
                         headers={'Host': host, 'X-Amz-Date': amz_date, 'X-Amz-Content-SHA256': content_sha})
    request.context['timestamp'] = amz_date
    signer = S3SigV4Auth(Credentials(access_key, secret_key), 's3', region)
    # add_auth would take the current time; run its steps at the request's own timestamp instead.
    string_to_sign = signer.string_to_sign(request, signer.canonical_request(request))
    return signer.signature(string_to_sign, request) == m.group(4)


class Handler(BaseHTTPRequestHandler):
    root = '.'
    s3 = None
    delay = 0.0
    own_hosts = ()

    def log_message(self, fmt, *args):
        pass

    def log_error(self, fmt, *args):
        sys.stderr.write('serve.py: %s %s\n' % (self.requestline, fmt % args))

    def do_HEAD(self):
        self.do_GET(head=True)

    def do_GET(self, head=False):
        raw_path = self.path
        if not raw_path.startswith('/'):
            url = urlsplit(raw_path)
            if url.netloc.lower() not in self.own_hosts:
                return self.answer(200, b'OK\n', head)  # network check sent through the proxy
            raw_path = url.path or '/'
            if url.query:
                raw_path += '?' + url.query
        if self.s3 and not signature_is_valid(self.command, self.headers.get('Host', ''), raw_path, self.headers,
                                              self.s3):
            return self.answer(403, b'Forbidden: bad or missing signature\n', head)
        rel = unquote(urlsplit(raw_path).path).lstrip('/')
        full = os.path.realpath(os.path.join(self.root, rel))
        if not (full == self.root or full.startswith(self.root + os.sep)) or not os.path.isfile(full):
            return self.answer(404, b'Not found\n', head)
        if '/artifacts/' in rel:
            time.sleep(self.delay)
        with open(full, 'rb') as f:
            data = f.read()
        status = 200
        m = re.fullmatch(r'bytes=(\d+)-(\d*)', self.headers.get('Range', '').strip())
        if m and int(m.group(1)) < len(data):
            start = int(m.group(1))
            end = min(int(m.group(2)) if m.group(2) else len(data) - 1, len(data) - 1)
            self.content_range = 'bytes %d-%d/%d' % (start, end, len(data))
            data, status = data[start:end + 1], 206
        self.answer(status, data, head)

    def answer(self, status, body, head, content_type='application/octet-stream'):
        self.send_response(status)
        if self.path.endswith('.json'):
            content_type = 'application/json'
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        if status == 206:
            self.send_header('Content-Range', self.content_range)
        self.end_headers()
        if not head:
            self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument('dir')
    parser.add_argument('--port', type=int, default=8000)
    parser.add_argument('--s3', help='REGION:ACCESS_KEY:SECRET_KEY')
    parser.add_argument('--delay', type=float, default=0.0, help='seconds to wait before answering an artifact')
    args = parser.parse_args()
    if args.s3:
        parts = args.s3.split(':', 2)
        if len(parts) != 3:
            parser.error('--s3 wants REGION:ACCESS_KEY:SECRET_KEY')
        Handler.s3 = tuple(parts)
    Handler.root = os.path.realpath(args.dir)
    Handler.delay = args.delay
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    server.daemon_threads = True
    port = server.server_address[1]
    Handler.own_hosts = ('127.0.0.1:%d' % port, 'localhost:%d' % port) + (('127.0.0.1', 'localhost') if port == 80 else ())
    print('http://127.0.0.1:%d/' % port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
