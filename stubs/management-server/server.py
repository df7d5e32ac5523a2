#!/usr/bin/env python3
"""Stand-in for the management server that the daemon's "talsario" service talks to.

A loopback HTTPS server with a self-signed certificate made at start. It serves the files under
DIRECTORY for HEAD and GET, like a static file server, and answers the two SOAP posts the daemon
sends: registerDevice (a RegistrationResponse naming the device by the host name it sent) and
logEvent (a logEventResponse), and the update server's XML-RPC rcserver.activate, a licence check
that it always refuses with a fault, whatever the key. Every request is appended to
DIRECTORY/server.log, one line each, fields separated by tabs:

    GET     /path
    POST    /path   registerDevice  <GUID>  <RegistrationCode>  <OS>  <DeviceType>
    POST    /path   logEvent        <component>  <severity>  <message id>
    POST    /path   activate        <device id>  <key>  <hostname>

Usage: server.py DIRECTORY [PORT]. It prints the port it listens on (PORT 0 or none: any free
port) as its first line of output, and runs until SIGTERM.
"""
import http.server
import os
import signal
import ssl
import subprocess
import sys
import tempfile
import threading
import xmlrpc.client
import xml.etree.ElementTree as ET

SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
REGISTRATION = "http://www.novell.com/talsario/webservice/registration"
LOGGER = "http://www.novell.com/nrm/logger"

log_lock = threading.Lock()


def envelope(body):
    return ('<?xml version="1.0" encoding="utf-8"?>'
            '<soap:Envelope xmlns:soap="%s"><soap:Body>%s</soap:Body></soap:Envelope>'
            % (SOAP, body)).encode("utf-8")


def fault(message):
    return envelope("<soap:Fault><faultcode>soap:Client</faultcode><faultstring>%s</faultstring>"
                    "</soap:Fault>" % escape(message))


def escape(text):
    return (text or "").replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;")


def text(element, path, ns):
    found = element.find(path, {"n": ns})
    return found.text if found is not None and found.text is not None else ""


class Handler(http.server.SimpleHTTPRequestHandler):

    def record(self, *fields):
        with log_lock:
            with open(os.path.join(self.directory, "server.log"), "a") as f:
                f.write("\t".join((self.command, self.path) + fields) + "\n")

    def do_GET(self):
        self.record()
        super().do_GET()

    def do_HEAD(self):
        self.record()
        super().do_HEAD()

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        if self.path.endswith("/RPC2/redcarpet-client.php"):
            return self.activate(self.rfile.read(length))
        try:
            body = ET.fromstring(self.rfile.read(length)).find("{%s}Body" % SOAP)
            request = body[0]
        except (ET.ParseError, TypeError, IndexError) as e:
            self.record("invalid")
            return self.reply(500, fault("Not a SOAP request: %s" % e))

        if request.tag == "{%s}RegistrationRequest" % REGISTRATION:
            info = "n:DeviceInformation/n:"
            fields = [text(request, info + name, REGISTRATION)
                      for name in ("GUID", "RegistrationCode", "OS", "DeviceType")]
            self.record("registerDevice", *fields)
            host = text(request, info + "HostName", REGISTRATION)
            self.reply(200, envelope('<RegistrationResponse xmlns="%s"><DeviceName>%s</DeviceName>'
                                     '</RegistrationResponse>' % (REGISTRATION, escape(host))))
        elif request.tag == "{%s}logEventRequest" % LOGGER:
            message = text(request, "n:arg0", LOGGER)
            try:
                message_id = ET.fromstring(message).findtext("MessageID") or ""
            except ET.ParseError:
                message_id = ""
            self.record("logEvent", text(request, "n:arg1", LOGGER), text(request, "n:arg2", LOGGER),
                        message_id)
            self.reply(200, envelope('<logEventResponse xmlns="%s"><result>0</result>'
                                     '</logEventResponse>' % LOGGER))
        else:
            self.record("unknown", request.tag)
            self.reply(500, fault("Unknown request %s" % request.tag))

    def activate(self, data):
        (device, _password, info), _method = xmlrpc.client.loads(data)
        self.record("activate", device, info.get("key", ""), info.get("hostname", ""))
        answer = xmlrpc.client.Fault(1, "Invalid activation key")
        self.reply(200, xmlrpc.client.dumps(answer, methodresponse=True).encode("utf-8"))

    def reply(self, status, data):
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


def main():
    directory = os.path.abspath(sys.argv[1])
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 0

    with tempfile.TemporaryDirectory() as tmp:
        cert, key = os.path.join(tmp, "cert.pem"), os.path.join(tmp, "key.pem")
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1",
                        "-subj", "/CN=127.0.0.1", "-keyout", key, "-out", cert],
                       check=True, capture_output=True)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, key)

        server = http.server.ThreadingHTTPServer(
            ("127.0.0.1", port), lambda *a: Handler(*a, directory=directory))
        server.socket = context.wrap_socket(server.socket, server_side=True)
        print(server.server_address[1], flush=True)
        # SIGTERM ends it through SystemExit, so the certificate's directory is removed.
        signal.signal(signal.SIGTERM, lambda *args: sys.exit(0))
        server.serve_forever()


if __name__ == "__main__":
    main()
