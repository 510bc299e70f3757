/*
 * Checks SendMailNewOutlook, which starts whatever the current user's App Paths entry for olk.exe
 * names. One test registers the olk file from a stubs folder and looks for the handed-over mail in
 * the folder given by OLK_INBOX; the other registers a path that does not exist and expects the
 * error text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using MimeKit;
using Xunit;
using static briveTra.Tests.Mail;

namespace briveTra.Tests
{
    public class SendMailNewOutlookTest
    {
        const string c_strAppPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\App Paths\olk.exe";

        static unsafe bool Outlook(briveTra Mail, string strSubject, string strAttachments)
        {
            return Mail.SendMailNewOutlook(S("!a@example.org;b@example.org"), S("c@example.org"), S(strSubject), S("Hallo"),
                S(strAttachments), S(""), S(""));
        }

        [Fact]
        public void HandsAnUnsentMailToOutlook()
        {
            string strStub = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the base directory until a stubs/olk file turns up; at the root
            // GetDirectoryName returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(strStub, "stubs", "olk")))
            {
                strStub = Path.GetDirectoryName(strStub);
            }
            Registry.SetValue(c_strAppPath, "", Path.Combine(strStub, "stubs", "olk"));
            string strInbox = Path.Combine(Run, "olk");
            Environment.SetEnvironmentVariable("OLK_INBOX", strInbox);
            string strAttachment = NewAttachment();
            string strSubject = Unique("Outlook");
            string strTempFolders = Path.Combine(Path.GetTempPath(), "briveTra");

            using (briveTra Mail = new briveTra())
            {
                Assert.True(Outlook(Mail, strSubject, strAttachment), Mail.QueryLastError());
                // Polls up to 50 times at 100 ms, about five seconds; the temp folders must still
                // exist while the briveTra instance is alive.
                for (int i = 0; i < 50 && Received(strInbox, strSubject).Length == 0; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.NotEmpty(Directory.GetDirectories(strTempFolders));
            }
            // Disposing the instance removes the temp folders it created for Outlook.
            Assert.Empty(Directory.GetDirectories(strTempFolders));

            MimeMessage message = Received(strInbox, strSubject).Single();
            // The mail must carry X-Unsent set to 1 so it opens as unsent.
            Assert.Equal("1", message.Headers["X-Unsent"]);
            Assert.Equal("a@example.org,b@example.org", Addresses(message.To));
            Assert.Equal("c@example.org", Addresses(message.Cc));
            Assert.Single(message.Attachments);
            Assert.DoesNotContain("unknown@mailvendor.example", File.ReadAllText(Directory.GetFiles(strInbox).Single(f => MimeMessage.Load(f).Subject == strSubject)));
        }

        [Fact]
        public void FailsWithoutOutlook()
        {
            // A path that does not exist makes the call fail with the error text checked below.
            Registry.SetValue(c_strAppPath, "", "/nicht/da/olk.exe");

            using (briveTra Mail = new briveTra())
            {
                Assert.False(Outlook(Mail, "Ohne Outlook", ""));
                Assert.StartsWith("Es konnte kein Outlook gefunden werden!", Mail.QueryLastError());
            }
        }
    }
}
