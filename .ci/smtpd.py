"""aiosmtpd on 127.0.0.1:PORT keeping each mail in the Maildir DIR; AUTH PLAIN/LOGIN is offered
without TLS and checked against USER and PASSWORD, a send without AUTH is taken too.
Usage: smtpd.py PORT DIR USER PASSWORD"""
import sys
import time

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

port, folder, user, password = sys.argv[1:5]


def authenticate(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=auth_data.login.decode() == user and auth_data.password.decode() == password,
                      handled=False)


Controller(Mailbox(folder), hostname="127.0.0.1", port=int(port), authenticator=authenticate,
           auth_required=False, auth_require_tls=False).start()
while True:
    time.sleep(3600)
