#!/usr/bin/env python3
"""Stand-in for an Exchange server's Exchange Web Services endpoint, which can't be had here.
Usage: ews.py PORT USER PASSWORD FOLDER
Serves HTTP on 127.0.0.1:PORT. A request without Basic credentials for USER and PASSWORD (a
"DOMAIN\\" before the user is passed over) gets 401 with a Basic challenge. A CreateItem request
has the base64 MimeContent of its message written as one .eml into FOLDER and is answered with a
CreateItemResponse (Success, NoError, an ItemId); one without MimeContent gets an error response."""
import base64
import sys
import uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT, USER, PASSWORD, FOLDER = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
TYPES = "http://schemas.microsoft.com/exchange/services/2006/types"
RESPONSE = """<?xml version="1.0" encoding="utf-8"?>
<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body>
<m:CreateItemResponse xmlns:m="http://schemas.microsoft.com/exchange/services/2006/messages" xmlns:t="%s">
<m:ResponseMessages><m:CreateItemResponseMessage ResponseClass="%s">%s<m:ResponseCode>%s</m:ResponseCode>
<m:Items>%s</m:Items></m:CreateItemResponseMessage></m:ResponseMessages></m:CreateItemResponse>
</s:Body></s:Envelope>"""


class Handler(BaseHTTPRequestHandler):
    def authorized(self):
        scheme, _, value = self.headers.get("Authorization", "").partition(" ")
        if scheme.lower() != "basic":
            return False
        user, _, password = base64.b64decode(value).decode("utf-8").partition(":")
        return user.rpartition("\\")[2] == USER and password == PASSWORD

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not self.authorized():
            self.send_response(401)
            self.send_header("WWW-Authenticate", 'Basic realm="EWS"')
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        mime = ET.fromstring(body).find(".//{%s}MimeContent" % TYPES)
        if mime is None or not (mime.text or "").strip():
            answer = RESPONSE % (TYPES, "Error", "<m:MessageText>MimeContent fehlt.</m:MessageText>",
                                 "ErrorInvalidRequest", "")
        else:
            item = uuid.uuid4().hex
            with open("%s/%s.eml" % (FOLDER, item), "wb") as f:
                f.write(base64.b64decode(mime.text))
            answer = RESPONSE % (TYPES, "Success", "", "NoError",
                                 '<t:Message><t:ItemId Id="%s" ChangeKey="1"/></t:Message>' % item)
        data = answer.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
