#!/usr/bin/env python3
"""Stand-in for the servers MELDEMEX reaches on the network (the CyveLia dispatchers and its
AC/RT servers, the vendor's support site and reporting service, its web site, and a proxy that
asks for credentials). It listens on loopback only, logs each request, and answers from what it
is sent:

  central dispatchers (--dispatchers)  ConnTest.htm, RequestServerXML.aspx (the RT servers below)
  dispatcher.example (http/https)      RT/ConnTest.htm, RequestRouting.aspx and
                                       RequestDefaultConfiguration.aspx (the AC servers below as
                                       JSON), RT/DataStream.aspx (a data stream)
  AC and RT servers (--ac, --rt)       TCP listeners
  --resolver ADDRESS                   a DNS resolver on ADDRESS:53 (UDP) that answers A queries
                                       for ac.dispatcher.example with 127.0.0.1, and the AC module
                                       that lists it as its resolver
  support.vendor.example (https)       CaltaLio/version.xml, the log upload URL (keeps the zip in
                                       STATE/uploads), MeldemexReportingService.svc (SOAP 1.2;
                                       each reported action is appended to STATE/reports.jsonl)
  www.vendor.example (http)            a page
  --proxy PORT                         an HTTP proxy that answers 407 until it gets the
                                       credentials of --proxy-user, then forwards to this server
"""
import argparse
import base64
import datetime
import email.parser
import email.policy
import http.server
import json
import os
import re
import socket
import socketserver
import ssl
import sys
import threading
import urllib.parse
import xml.etree.ElementTree as ET

BIND = "127.0.0.1"
SOAP = "http://www.w3.org/2003/05/soap-envelope"
WSA = "http://www.w3.org/2005/08/addressing"
CONTRACT = "http://tempuri.org/IMeldemexReportingService/"
ITEM_NS = "http://schemas.datacontract.org/2004/07/MDTS.Support.WebService.MELDEMEX"
STREAM_CHUNK = 64 * 1024
STREAM_BYTES = 4 * 1024 * 1024

args = None
lock = threading.Lock()


def log(text):
    with lock:
        line = "%s %s" % (datetime.datetime.now().strftime("%H:%M:%S"), text)
        print(line, flush=True)
        with open(os.path.join(args.state, "requests.log"), "a") as f:
            f.write(line + "\n")


def record(kind, entry):
    entry = dict(entry, kind=kind, time=datetime.datetime.now().isoformat(timespec="seconds"))
    with lock:
        with open(os.path.join(args.state, "reports.jsonl"), "a") as f:
            f.write(json.dumps(entry) + "\n")


def local_name(tag):
    return tag.rsplit("}", 1)[-1]


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *a):
        pass

    def reply(self, status, body, content_type="text/plain; charset=utf-8", headers=()):
        data = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = {k.lower(): v for k, v in urllib.parse.parse_qsl(url.query)}
        page = url.path.rsplit("/", 1)[-1].lower()
        log("%s %s %s" % (self.command, self.headers.get("Host"), self.path))
        if page == "conntest.htm":
            self.reply(200, "<html><body>Connection Test OK</body></html>", "text/html")
        elif page == "requestserverxml.aspx":
            self.server_list(query)
        elif page in ("requestrouting.aspx", "requestdefaultconfiguration.aspx"):
            self.modules(query)
        elif page == "datastream.aspx":
            self.data_stream()
        elif url.path.lower() == "/caltalio/version.xml":
            self.reply(200, "<?xml version=\"1.0\"?>\n<CaltaLio><version3_5>%s</version3_5><url>https://support.vendor.example/CaltaLio/</url></CaltaLio>" % args.latest_version, "text/xml")
        elif url.path == "/":
            self.reply(200, "<html><body><h1>%s</h1></body></html>" % self.headers.get("Host", ""), "text/html")
        else:
            self.reply(404, "Not found")

    do_HEAD = do_GET

    def server_list(self, query):
        if not query.get("username") or not query.get("serialno"):
            self.reply(400, "UserName and SerialNo are required")
            return
        servers = "".join(
            "<ServerInfo><ServerIP>%s</ServerIP><ServerName>RT%d</ServerName><ServerPort>%d</ServerPort></ServerInfo>" % (BIND, i + 1, port)
            for i, port in enumerate(args.rt))
        self.reply(200, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ServerList>%s</ServerList>" % servers, "text/xml")

    def modules(self, query):
        if not query.get("username") or not query.get("serial"):
            self.reply(400, "UserName and Serial are required")
            return
        modules = [{"name": "AC%d" % (i + 1), "host": args.ac_host, "port": port, "dns": "local"} for i, port in enumerate(args.ac)]
        if args.resolver:
            modules.append({"name": "AC-DNS", "host": "ac.dispatcher.example", "port": args.ac[0], "dns": "list", "dns_server_list": [args.resolver]})
        self.reply(200, json.dumps(modules), "application/json")

    def data_stream(self):
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(STREAM_BYTES))
        self.end_headers()
        chunk = os.urandom(STREAM_CHUNK)
        try:
            for _ in range(STREAM_BYTES // STREAM_CHUNK):
                self.wfile.write(chunk)
        except OSError:
            pass

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        data = self.body()
        log("POST %s %s (%d bytes)" % (self.headers.get("Host"), self.path, len(data)))
        if url.path.lower().endswith(".svc"):
            self.soap(data)
        elif url.path.lower() == "/caltalio/uploadlog.aspx":
            self.upload(data)
        else:
            self.reply(404, "Not found")

    def upload(self, data):
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + data)
        fields, file_part = {}, None
        for part in message.iter_parts() if message.is_multipart() else []:
            name = part.get_param("name", header="content-disposition")
            if part.get_filename():
                file_part = (part.get_filename(), part.get_payload(decode=True) or b"")
            elif name:
                fields[name] = part.get_content().strip()
        if args.refuse_uploads or not file_part or not file_part[1]:
            reason = "uploads are refused" if args.refuse_uploads else "no log file received"
            self.reply(200, "status=0;message=Upload failed: %s" % reason)
            return
        os.makedirs(os.path.join(args.state, "uploads"), exist_ok=True)
        stamp = datetime.datetime.now().strftime("%Y%m%d%H%M%S%f")
        path = os.path.join(args.state, "uploads", "%s_%s_%s" % (fields.get("Username", "unknown"), stamp, os.path.basename(file_part[0])))
        with open(path, "wb") as f:
            f.write(file_part[1])
        record("upload", dict(fields, file=path, bytes=len(file_part[1])))
        self.reply(200, "status=1;message=Log file received (%d bytes)" % len(file_part[1]))

    def soap(self, data):
        try:
            envelope = ET.fromstring(data)
            action = envelope.find("{%s}Header/{%s}Action" % (SOAP, WSA)).text.strip()
            message_id = envelope.find("{%s}Header/{%s}MessageID" % (SOAP, WSA))
            operation = envelope.find("{%s}Body" % SOAP)[0]
        except (ET.ParseError, AttributeError, IndexError):
            self.reply(400, "Not a SOAP 1.2 message")
            return
        name = action[len(CONTRACT):] if action.startswith(CONTRACT) else ""
        values = {local_name(child.tag): (child.text or "") for child in operation}
        if name == "ReportMELDEMEXActionTaken":
            for item in operation.iter("{%s}ActionHistoryItem" % ITEM_NS):
                record("action", {local_name(c.tag): (c.text or "") for c in item})
        elif name in ("LogCertificateInfo", "LogHttpTest"):
            record(name, values)
        else:
            self.reply(500, "Unknown action " + action)
            return
        relates = "<a:RelatesTo>%s</a:RelatesTo>" % message_id.text if message_id is not None else ""
        response = ('<s:Envelope xmlns:s="%s" xmlns:a="%s"><s:Header>'
                    '<a:Action s:mustUnderstand="1">%s%sResponse</a:Action>%s</s:Header>'
                    '<s:Body><%sResponse xmlns="http://tempuri.org/"/></s:Body></s:Envelope>'
                    % (SOAP, WSA, CONTRACT, name, relates, name))
        self.reply(200, response, "application/soap+xml; charset=utf-8")


class ProxyHandler(http.server.BaseHTTPRequestHandler):
    """Answers 407 until the request carries the expected Basic credentials, then forwards it."""
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *a):
        pass

    def authorized(self):
        expected = "Basic " + base64.b64encode(args.proxy_user.encode()).decode()
        if self.headers.get("Proxy-Authorization") == expected:
            return True
        log("proxy 407 %s %s" % (self.command, self.path))
        self.send_response(407)
        self.send_header("Proxy-Authenticate", 'Basic realm="MELDEMEX stand-in proxy"')
        self.send_header("Content-Length", "0")
        self.end_headers()
        return False

    def do_CONNECT(self):
        if not self.authorized():
            return
        log("proxy CONNECT %s" % self.path)
        upstream = socket.create_connection((BIND, args.https))
        self.send_response(200, "Connection established")
        self.end_headers()
        pipe(self.connection, upstream)

    def forward(self):
        if not self.authorized():
            return
        url = urllib.parse.urlsplit(self.path)
        log("proxy %s %s" % (self.command, self.path))
        upstream = socket.create_connection((BIND, args.http))
        head = "%s %s HTTP/1.0\r\n" % (self.command, urllib.parse.urlunsplit(("", "", url.path or "/", url.query, "")))
        head += "".join("%s: %s\r\n" % (k, v) for k, v in self.headers.items() if k.lower() not in ("proxy-authorization", "proxy-connection", "connection"))
        upstream.sendall((head + "Connection: close\r\n\r\n").encode() + self.rfile.read(int(self.headers.get("Content-Length") or 0)))
        while True:
            data = upstream.recv(65536)
            if not data:
                break
            self.wfile.write(data)
        upstream.close()
        self.close_connection = True

    do_GET = do_POST = do_HEAD = forward


class DnsHandler(socketserver.BaseRequestHandler):
    """Answers a DNS query: 127.0.0.1 for an A query of ac.dispatcher.example, else no such name."""

    def handle(self):
        data, sock = self.request
        labels, i = [], 12
        while data[i]:
            labels.append(data[i + 1:i + 1 + data[i]].decode())
            i += 1 + data[i]
        name, question = ".".join(labels), data[12:i + 5]
        log("DNS query %s from %s" % (name, self.client_address[0]))
        known = name.lower() == "ac.dispatcher.example" and question[-4:] == b"\0\1\0\1"
        answer = b"\xc0\x0c\0\1\0\1\0\0\0\x3c\0\4" + socket.inet_aton(BIND) if known else b""
        header = data[:2] + (b"\x81\x80" if known else b"\x81\x83") + b"\0\1" + (b"\0\1" if known else b"\0\0") + b"\0\0\0\0"
        sock.sendto(header + question + answer, self.client_address)


def pipe(a, b):
    def copy(src, dst):
        try:
            while True:
                data = src.recv(65536)
                if not data:
                    break
                dst.sendall(data)
        except OSError:
            pass
        finally:
            for s in (src, dst):
                try:
                    s.shutdown(socket.SHUT_RDWR)
                except OSError:
                    pass
    t = threading.Thread(target=copy, args=(b, a), daemon=True)
    t.start()
    copy(a, b)
    t.join()


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True
    allow_reuse_address = True

    def handle_error(self, request, client_address):
        # A client that drops its connection (a cancelled data stream) is no error.
        if not isinstance(sys.exc_info()[1], OSError):
            super().handle_error(request, client_address)


class TcpServer(socketserver.ThreadingMixIn, socketserver.TCPServer):
    """An AC or RT server: accepts the connection, logs it and closes it."""
    daemon_threads = True
    allow_reuse_address = True

    def __init__(self, port):
        class Accept(socketserver.BaseRequestHandler):
            def handle(inner):
                log("TCP connection on port %d from %s:%d" % ((port,) + inner.client_address))
        super().__init__((BIND, port), Accept)


def serve(server, name):
    log("listening on %s:%d (%s)" % (server.server_address[0], server.server_address[1], name))
    threading.Thread(target=server.serve_forever, daemon=True).start()


def ports(text):
    return [int(p) for p in text.split(",") if p]


def main():
    global args
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--state", required=True, help="folder for the log, the reports and the uploads")
    parser.add_argument("--http", type=int, default=80)
    parser.add_argument("--https", type=int, default=443)
    parser.add_argument("--cert", help="PEM certificate and key for https (no https without it)")
    parser.add_argument("--dispatchers", type=ports, default=[8049, 8050], help="ports of the central dispatchers")
    parser.add_argument("--ac", type=ports, default=[6670], help="ports of the AC servers")
    parser.add_argument("--ac-host", default="ac.dispatcher.example", help="host name the AC modules carry")
    parser.add_argument("--rt", type=ports, default=[6672, 6673], help="ports of the RT servers")
    parser.add_argument("--latest-version", default="1.0.0.0", help="version that version.xml offers")
    parser.add_argument("--refuse-uploads", action="store_true", help="answer status=0 to every upload")
    parser.add_argument("--proxy", type=int, help="port of the proxy that asks for credentials")
    parser.add_argument("--proxy-user", default="proxyuser:proxypass", help="user:password the proxy accepts")
    parser.add_argument("--resolver", help="loopback address of a DNS resolver (port 53) for the AC module that lists it")
    parser.add_argument("--lifetime", type=float, help="seconds after which it stops by itself")
    args = parser.parse_args()
    os.makedirs(args.state, exist_ok=True)

    serve(Server((BIND, args.http), Handler), "http")
    if args.cert:
        https = Server((BIND, args.https), Handler)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.cert)
        https.socket = context.wrap_socket(https.socket, server_side=True)
        serve(https, "https")
    for port in args.dispatchers:
        serve(Server((BIND, port), Handler), "central dispatcher")
    for port in args.ac + args.rt:
        serve(TcpServer(port), "AC/RT server")
    if args.proxy:
        serve(Server((BIND, args.proxy), ProxyHandler), "proxy")
    if args.resolver:
        serve(socketserver.ThreadingUDPServer((args.resolver, 53), DnsHandler), "DNS resolver")
    print("ready", flush=True)
    try:
        threading.Event().wait(args.lifetime)
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
