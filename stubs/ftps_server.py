# Stand-in for EFI's FTPS server, which can't be had here: pyftpdlib's TLS_FTPHandler with explicit TLS
# on the control and data connections, one user with a password, a home folder, and the client
# certificate required. It stores files and nothing more; the status files in out/ are written by the
# tests, or by hand, as EFI would. Started by start.sh with the settings of ftps.env.
import os
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

authorizer = DummyAuthorizer()
authorizer.add_user(os.environ["FTP_USER"], os.environ["FTP_PASSWORD"], os.environ["FTP_HOME"], perm="elradfmwMT")
TLS_FTPHandler.authorizer = authorizer
TLS_FTPHandler.certfile = os.path.join(os.environ["FTP_CERTS"], "server.crt")
TLS_FTPHandler.keyfile = os.path.join(os.environ["FTP_CERTS"], "server.key")
TLS_FTPHandler.ca_certs_file = os.path.join(os.environ["FTP_CERTS"], "client.crt")
TLS_FTPHandler.tls_control_required = True
TLS_FTPHandler.tls_data_required = True
FTPServer(("localhost", int(os.environ["FTP_PORT"])), TLS_FTPHandler).serve_forever()
