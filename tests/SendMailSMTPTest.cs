using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using MimeKit;
using Xunit;
using static briveTra.Tests.Mail;

namespace briveTra.Tests
{
    public class SendMailSMTPTest
    {
        static readonly string c_strSmtp = Path.Combine(Run, "smtp");

        /// <summary>
        /// Writes the account's login where briveTra reads it: User as a string, PW as the
        /// Security.ProtectString bytes stored as REG_BINARY so they read back as byte[].
        /// </summary>
        static void StoreLogin(string strAccount, string strPW)
        {
            byte[] oPW = null;
            Security.ProtectString(strPW, ref oPW);
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\infra.NET\Client\briveTra\IMAP\" + strAccount);
            key.SetValue("User", "tester");
            key.SetValue("PW", oPW, RegistryValueKind.Binary);
        }

        [Fact]
        public void SendsTheMailWithoutLogin()
        {
            string strAttachment = NewAttachment();
            string strSubject = Unique("Grüße äöü");

            using (briveTra Mail = new briveTra())
            {
                // The To list mixes ";" and "," and holds an entry without "@"; only the two real
                // addresses may arrive, with the HTML body, the attachment under its file name and
                // a Message-Id of a GUID at the SMTP host.
                Assert.True(Smtp(Mail, strSubject, MailTo: "a@example.org;b@example.org,ohne-at", CC: "c@example.org",
                    Body: "<html><body>Hallo</body></html>", Attachments: strAttachment, SMTPLogin: 0), Mail.QueryLastError());
            }

            MimeMessage message = Received(c_strSmtp, strSubject).Single();
            Assert.Equal("a@example.org,b@example.org", Addresses(message.To));
            Assert.Equal("c@example.org", Addresses(message.Cc));
            Assert.Contains("<body>Hallo</body>", message.HtmlBody);
            Assert.Equal(Path.GetFileName(strAttachment), message.Attachments.Single().ContentDisposition.FileName);
            Assert.Equal("Anhang", Content(message));
            Assert.Matches(new Regex("^[0-9a-f-]{36}@127\\.0\\.0\\.1$"), message.MessageId);
        }

        static string Content(MimeMessage Message)
        {
            // Reads the decoded content of the single attachment; Single throws unless there is
            // exactly one.
            return new StreamReader(((MimePart)Message.Attachments.Single()).Content.Open()).ReadToEnd();
        }

        [Fact]
        public void KeepsACopyInTheSentFolder()
        {
            string strAttachment = NewAttachment();
            string strSubject = Unique("Kopie");

            using (briveTra Mail = new briveTra())
            {
                Assert.True(Smtp(Mail, strSubject, IMAPServer: "127.0.0.1", Attachments: strAttachment), Mail.QueryLastError());
            }

            // the copy is written first: the sent mail still has the whole attachment
            Assert.Equal("Anhang", Content(Received(c_strSmtp, strSubject).Single()));
            Assert.Equal("Anhang", Content(Received(SentFolder, strSubject).Single()));
        }

        [Fact]
        public void FailedSendAsksForLoginAndDeletesTheCopy()
        {
            string strSubject = Unique("Fehlschlag");
            bool blCopyAtLogin = false;
            // Port 10099 makes the send fail; the handler checks that the Sent-folder copy already
            // exists when the Login dialog opens, then cancels it.
            Func<bool> Seen = OnDialog<Login>(f => { blCopyAtLogin = Received(SentFolder, strSubject).Length == 1; Press(f.CancelButton); });

            using (briveTra Mail = new briveTra())
            {
                Assert.False(Smtp(Mail, strSubject, IMAPServer: "127.0.0.1", SMTPPort: 10099));
                Assert.Contains("SmtpException", Mail.QueryLastError());
            }

            Assert.True(Seen());
            Assert.True(blCopyAtLogin);
            // After the failure the copy must be gone from the Sent folder.
            Assert.Empty(Received(SentFolder, strSubject));
        }

        [Fact]
        public void UsesAndUpdatesTheStoredLogin()
        {
            string strAccount = Guid.NewGuid().ToString("N");
            string strSubject = Unique("Gespeichert");
            // A fresh account name keeps each run's registry key apart; User and PW are passed
            // empty so the stored login is used.
            StoreLogin(strAccount, "geheim");

            using (briveTra Mail = new briveTra())
            {
                Assert.True(Smtp(Mail, strSubject, IMAPServer: "127.0.0.1", User: "", PW: "", Account: strAccount), Mail.QueryLastError());
            }
            Assert.Single(Received(SentFolder, strSubject));

            // A wrong stored password forces the Login dialog; after the right one is entered the
            // send succeeds, and the registry must then hold the new password.
            StoreLogin(strAccount, "falsch");
            Func<bool> Seen = OnDialog<Login>(f => { f.password = "geheim"; Press(f.AcceptButton); });
            using (briveTra Mail = new briveTra())
            {
                Assert.True(Smtp(Mail, strSubject, IMAPServer: "127.0.0.1", User: "", PW: "", Account: strAccount), Mail.QueryLastError());
            }
            Assert.True(Seen());
            // Both sends share the subject, so the smtp folder holds two mails.
            Assert.Equal(2, Received(c_strSmtp, strSubject).Length);
            string strPW = null;
            Security.UnProtectString((byte[])Registry.CurrentUser.OpenSubKey(@"Software\infra.NET\Client\briveTra\IMAP\" + strAccount).GetValue("PW"), ref strPW);
            Assert.Equal("geheim", strPW);
        }

        [Fact]
        public void NewMailEditsOrCancelsTheMail()
        {
            string strSubject = Unique("Entwurf");
            string strTo = null;
            Func<bool> Seen = OnDialog<NewMail>(f => { strTo = f.to; f.to = "d@example.org"; f.subject = strSubject; Press(f.AcceptButton); });

            using (briveTra Mail = new briveTra())
            {
                Assert.True(Smtp(Mail, "Vorher", MailTo: "a@example.org;b@example.org", Dialog: 1), Mail.QueryLastError());
                Assert.True(Seen());
                Assert.Equal("a@example.org;b@example.org", strTo);
                Assert.Equal("d@example.org", Addresses(Received(c_strSmtp, strSubject).Single().To));

                // no To address left: the dialog opens without the flag
                Seen = OnDialog<NewMail>(f => Press(f.CancelButton));
                // Cancelling the dialog makes the call return false with the user-abort message.
                Assert.False(Smtp(Mail, strSubject, MailTo: "ohne-at"));
                Assert.True(Seen());
                Assert.Equal("Der Mailversandt wurde vom Benutzer abgebrochen!", Mail.QueryLastError());
            }
        }

        [Fact]
        public void EmptySenderFails()
        {
            using (briveTra Mail = new briveTra())
            {
                // An empty sender must make the call fail and leave some error text.
                Assert.False(Smtp(Mail, Unique("Ohne Absender"), Sender: ""));
                Assert.NotEmpty(Mail.QueryLastError());
            }
        }
    }
}
