using System;
using System.IO;
using System.Linq;
using MimeKit;
using Xunit;
using static briveTra.Tests.Mail;

namespace briveTra.Tests
{
    public class SendMailExchangeTest
    {
        static readonly string c_strEws = Path.Combine(Run, "ews");

        /// <summary>
        /// The three zeros after the sender are Dialog, TLS12 and OAuth2, in the order Program
        /// passes them, so this is a password login over plain http.
        /// </summary>
        static unsafe bool Exchange(briveTra Mail, string strSubject, string strPW, string strAttachments)
        {
            return Guarded(() => Mail.SendMailExchange(S(""), S("a@example.org;b@example.org"), S("c@example.org"), S(strSubject), S("Hallo"),
                S(strAttachments), S("tester"), S(strPW), S(""), S("http://127.0.0.1:10080/EWS/Exchange.asmx"),
                S("tester@example.org"), 0, 0, 0, S(""), S("")));
        }

        [Fact]
        public void SendsTheMailThroughEws()
        {
            string strAttachment = NewAttachment();
            string strSubject = Unique("Exchange");

            using (briveTra Mail = new briveTra())
            {
                Assert.True(Exchange(Mail, strSubject, "geheim", strAttachment), Mail.QueryLastError());
            }

            MimeMessage message = Received(c_strEws, strSubject).Single();
            Assert.Equal("a@example.org,b@example.org", Addresses(message.To));
            Assert.Equal("c@example.org", Addresses(message.Cc));
            Assert.Equal(Path.GetFileName(strAttachment), message.Attachments.Single().ContentDisposition.FileName);
        }

        [Fact]
        public void RefusedLoginAsksAgain()
        {
            string strSubject = Unique("Exchange Anmeldung");
            bool blEditDomain = false;
            // With the wrong password the Login dialog must appear; the handler records whether
            // its domain field is editable, enters the right password and accepts, after which the
            // mail must arrive exactly once.
            Func<bool> Seen = OnDialog<Login>(f => { blEditDomain = f.edit_domain; f.password = "geheim"; Press(f.AcceptButton); });

            using (briveTra Mail = new briveTra())
            {
                Assert.True(Exchange(Mail, strSubject, "falsch", ""), Mail.QueryLastError());
            }

            Assert.True(Seen());
            Assert.True(blEditDomain);
            Assert.Single(Received(c_strEws, strSubject));
        }
    }
}
