/*
 * Wraps a MailKit ImapClient so that the constructor connects, Login authenticates and Logout
 * disconnects. SelectFolder only records a folder name. AppendMail and DeleteMessage each look
 * that folder up, open it read-write, act on it and close it again. The expected order is
 * construct, log in, then run folder operations.
 */
using MailKit.Security;
using MailKit.Net.Imap;
using MailKit;
using MailKit.Search;
using System.Security.Authentication;

namespace InternetMail.Imap {
    public class Client {
        protected ImapClient _client; 
	    protected string strSelectedFolder;

        public Client(string strServer, int nIMAPPort, bool blUseSSL, bool blTLS12) {
            _client = new ImapClient();
			SecureSocketOptions SSL = SecureSocketOptions.Auto;
            // Auto lets MailKit choose how to secure the link, while SslOnConnect starts TLS as
            // soon as the socket opens.
            if (blUseSSL) { SSL = SecureSocketOptions.SslOnConnect; }

            _client.CheckCertificateRevocation = false;
            // Exactly one TLS version is allowed, chosen by blTLS12.
            if (blTLS12) {
                _client.SslProtocols = SslProtocols.Tls12;
            } else {
                _client.SslProtocols = SslProtocols.Tls11;
            }

			_client.Connect(strServer, nIMAPPort, SSL);

            // INBOX is selected by default.
            strSelectedFolder = "inbox";
        }

        public void Capability() {
            ImapCapabilities _Capabilities = _client.Capabilities;
        }

        public void Login(string strUser, string strPassword) {
            _client.Authenticate(strUser, strPassword);
        }

		public void SelectFolder(string strFolder) {
            // The name is not checked with the server here and is first used by AppendMail or
            // DeleteMessage.
            strSelectedFolder = strFolder;
        }

        public void AppendMail(Message message) {
            var folder = _client.GetFolder(strSelectedFolder);
            if (folder != null) {
                folder.Open(FolderAccess.ReadWrite);
                // The appended copy is flagged Seen, so it does not show as unread.
                folder.Append(message.mimeMessage, MessageFlags.Seen);
                folder.Close();
            }
        }

        public void DeleteMessage(string strMessageId) {
            var folder = _client.GetFolder(strSelectedFolder);
            if (folder != null) {
                folder.Open(FolderAccess.ReadWrite);
                // Matching is by header contents, so several messages can match one id and all of
                // them are removed.
                var uids = folder.Search(SearchQuery.HeaderContains("Message-ID", strMessageId));
                folder.AddFlags(uids, MessageFlags.Deleted, true);
                // Only the matched uids are expunged.
                folder.Expunge(uids);
                folder.Close();
            }
        }

        public void Logout() {
            _client.Disconnect(true);
        }
    }
}
