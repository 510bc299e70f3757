using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MimeKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace briveTra.Tests
{
    /// <summary>
    /// Calls briveTra as the client does, against the servers of .ci/servers, and drives its
    /// dialogs as a user would.
    /// </summary>
    static class Mail
    {
        public static readonly string Run = Environment.GetEnvironmentVariable("BRIVETRA_RUN") ?? "/tmp/briveTra-run";
        public static readonly string SentFolder = Path.Combine(Run, "imap", "tester", ".Gesendete Objekte");

        // null-terminated ANSI string, as the client hands it over
        public static unsafe sbyte* S(string strValue)
        {
            return (sbyte*)Marshal.StringToHGlobalAnsi(strValue);
        }

        public static unsafe bool Smtp(briveTra Mail, string Subject, string MailTo = "a@example.org", string CC = "",
            string Body = "Hallo", string Attachments = "", string IMAPServer = "", string User = "tester", string PW = "geheim",
            string Account = "", int SMTPPort = 10025, int SMTPLogin = 1, string Sender = "tester@example.org", int Dialog = 0)
        {
            return Guarded(() => Mail.SendMailSMTP(S(Account), S(MailTo), S(CC), S(Subject), S(Body), S(Attachments), S(IMAPServer), 10143, 0,
                S(User), S(PW), S(""), S("127.0.0.1"), SMTPPort, 0, SMTPLogin, S(""), S(""), S(Sender), Dialog, 0));
        }

        /// <summary>
        /// Runs a call whose dialogs no test may close: open for ten seconds, they are closed, so
        /// that the call fails instead of waiting. The timer ticks only while a dialog is open.
        /// </summary>
        public static bool Guarded(Func<bool> Call)
        {
            int nTicks = 0;
            using (Timer timer = new Timer())
            {
                timer.Interval = 200;
                timer.Tick += delegate
                {
                    if (++nTicks % 50 == 0)
                    {
                        foreach (Form form in Application.OpenForms.OfType<Form>().ToArray())
                        {
                            form.Close();
                        }
                    }
                };
                timer.Start();
                return Call();
            }
        }

        /// <summary>
        /// The mails with this subject in a Maildir or a folder of .eml files.
        /// </summary>
        public static MimeMessage[] Received(string strFolder, string strSubject)
        {
            if (!Directory.Exists(strFolder))
            {
                return new MimeMessage[0];
            }
            return Directory.GetFiles(strFolder, "*", SearchOption.AllDirectories)
                .Where(f => !Path.GetFileName(f).StartsWith("dovecot") && Path.GetFileName(f) != "maildirfolder")
                .Select(f => MimeMessage.Load(f)).Where(m => m.Subject == strSubject).ToArray();
        }

        public static string Addresses(InternetAddressList List)
        {
            return string.Join(",", List.Mailboxes.Select(m => m.Address));
        }

        /// <summary>
        /// A new temp file holding "Anhang".
        /// </summary>
        public static string NewAttachment()
        {
            string strAttachment = Path.GetTempFileName();
            File.WriteAllText(strAttachment, "Anhang");
            return (strAttachment);
        }

        public static string Unique(string strText)
        {
            return strText + " " + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Once a form of type T is open, hands it to Act. Returns a check that it was.
        /// </summary>
        public static Func<bool> OnDialog<T>(Action<T> Act) where T : Form
        {
            bool blSeen = false;
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form != null)
                {
                    timer.Dispose();
                    blSeen = true;
                    Act(form);
                }
            };
            timer.Start();
            return () => blSeen;
        }

        public static void Press(IButtonControl Button)
        {
            ((Button)Button).PerformClick();
        }
    }
}
