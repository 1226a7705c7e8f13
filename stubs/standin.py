#!/usr/bin/env python3
"""Stand-in for the servers AfwPubSubService talks to, none of which can be reached here:
Google's OAuth token server (a plain sign-in stand-in), the Google Play EMM API and the
customers' MDM servers.

It listens on 127.0.0.1 as an HTTP proxy. On CONNECT host:443 it answers 200 and serves TLS
itself on that connection, with a certificate for that host signed by the local CA in CERTS
(made there with openssl on first use), then answers by Host:
  oauth2.googleapis.com            POST /token: an access token bound to the JWT's iss
  androidenterprise.googleapis.com pullNotificationSet, acknowledgeNotificationSet, devices.list
  any other host                   POST /api/pubsubnewdevice: records it, answers true or false
Plain HTTP on the same port is the control:
  POST /notifications {"serviceAccount": ..., "notification": {...}} queues a notification
  GET /received lists what the MDM servers received.

Usage: standin.py PORT CERTS APIKEY   (CERTS holds ca.pem, ca.key and server.key)
"""
import base64, itertools, json, os, re, ssl, subprocess, sys, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

lock = threading.Lock()
tokens = {}        # access token -> service account
pending = {}       # service account -> notifications not yet acknowledged
sets = {}          # notificationSetId -> (service account, notifications)
devices = {}       # (enterpriseId, userId) -> device ids
received = []      # what the MDM servers received
set_ids = itertools.count(1)
contexts = {}      # host -> TLS context with a certificate for that host


def tls_context(host):
    with lock:
        if host not in contexts:
            cert = os.path.join(certs, host + '.pem')
            if not os.path.exists(cert):
                subprocess.run(['openssl', 'req', '-x509', '-new', '-days', '825', '-subj', '/CN=' + host,
                                '-key', os.path.join(certs, 'server.key'),
                                '-CA', os.path.join(certs, 'ca.pem'), '-CAkey', os.path.join(certs, 'ca.key'),
                                '-addext', 'subjectAltName=DNS:' + host, '-addext', 'basicConstraints=CA:FALSE',
                                '-out', cert], check=True, capture_output=True)
            contexts[host] = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            contexts[host].load_cert_chain(cert, os.path.join(certs, 'server.key'))
        return contexts[host]


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    host = None    # the host of the CONNECT, once TLS is served

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.wfile.flush()
        self.host = self.path.split(':')[0]
        self.connection = tls_context(self.host).wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile('rb')
        self.wfile = self.connection.makefile('wb')

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def answer(self, status, body):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)
        self.wfile.flush()

    def route(self):
        url = urlsplit(self.path)
        length = int(self.headers.get('Content-Length') or 0)
        body = self.rfile.read(length) if length else b''
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        with lock:
            if self.host is None:
                return self.control(url.path, body)
            if self.host == 'oauth2.googleapis.com':
                return self.token(url.path, body)
            if self.host == 'androidenterprise.googleapis.com':
                return self.emm(url.path, query)
            return self.mdm(url.path, body)

    def control(self, path, body):
        if self.command == 'POST' and path == '/notifications':
            request = json.loads(body)
            notification = request['notification']
            pending.setdefault(request['serviceAccount'], []).append(notification)
            event = notification.get('newDeviceEvent')
            if event:
                key = (notification.get('enterpriseId'), event.get('userId'))
                devices.setdefault(key, []).append(event.get('deviceId'))
            return self.answer(200, {})
        if self.command == 'GET' and path == '/received':
            return self.answer(200, received)
        self.answer(404, {'error': 'not found'})

    def token(self, path, body):
        form = {k: v[0] for k, v in parse_qs(body.decode()).items()}
        if self.command != 'POST' or path != '/token' or 'assertion' not in form:
            return self.answer(400, {'error': 'invalid_request'})
        claims = form['assertion'].split('.')[1]
        claims = json.loads(base64.urlsafe_b64decode(claims + '=' * (-len(claims) % 4)))
        token = 'standin-' + uuid.uuid4().hex
        tokens[token] = claims['iss']
        self.answer(200, {'access_token': token, 'token_type': 'Bearer', 'expires_in': 3600})

    def emm(self, path, query):
        account = tokens.get(self.headers.get('Authorization', '').replace('Bearer ', '', 1))
        if account is None:
            return self.answer(401, {'error': {'code': 401, 'message': 'Invalid Credentials'}})
        path = path.replace('/androidenterprise/v1/', '', 1)
        listing = re.fullmatch(r'enterprises/([^/]+)/users/([^/]+)/devices', path)
        if self.command == 'POST' and path == 'enterprises/pullNotificationSet':
            notifications = list(pending.get(account, []))
            if not notifications:
                return self.answer(200, {})
            set_id = str(next(set_ids))
            sets[set_id] = (account, notifications)
            return self.answer(200, {'kind': 'androidenterprise#notificationSet',
                                     'notificationSetId': set_id, 'notification': notifications})
        if self.command == 'POST' and path == 'enterprises/acknowledgeNotificationSet':
            owner, notifications = sets.pop(query.get('notificationSetId'), (None, []))
            if owner == account:
                acknowledged = set(map(id, notifications))
                pending[account] = [n for n in pending.get(account, []) if id(n) not in acknowledged]
            return self.answer(204, b'')
        if self.command == 'GET' and listing:
            ids = devices.get(listing.groups(), [])
            return self.answer(200, {'kind': 'androidenterprise#devicesListResponse',
                                     'device': [{'androidId': d} for d in ids]})
        self.answer(404, {'error': {'code': 404, 'message': 'Not Found'}})

    def mdm(self, path, body):
        if self.command != 'POST' or path != '/api/pubsubnewdevice':
            return self.answer(404, {'error': 'not found'})
        key = self.headers.get('APIKey')
        received.append({'host': self.headers.get('Host'), 'apiKey': key, 'body': json.loads(body)})
        self.answer(200, b'true' if key == api_key else b'false')


if __name__ == '__main__':
    port, certs, api_key = sys.argv[1:4]
    ThreadingHTTPServer(('127.0.0.1', int(port)), Handler).serve_forever()
