/*
 * Wraps a MimeKit MimeMessage. Uid reads and writes its Message-ID header, and Load replaces the
 * whole message with one parsed from a stream.
 */
using MimeKit;

namespace InternetMail {
    public class Message {
        public MimeMessage mimeMessage;

        public Message() {
            mimeMessage = new MimeMessage();
        }

        public string Uid {
            get {
                return mimeMessage.MessageId;
            }

            set {
                mimeMessage.MessageId = value;
            }
        }

        public void Load(System.IO.Stream Msg) {
            mimeMessage = MimeMessage.Load(Msg, true);
        }
    }
}
