using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using briveTra;

/// <summary>
/// Stands in for the desktop client and calls briveTra as it does:
///   example.exe smtp|exchange|outlook Name=Value ...
/// Names are the parameters of SendMailSMTP, SendMailExchange and SendMailNewOutlook without their
/// psz, bl or l prefix (MailTo=..., SMTPServer=..., SMTPPort=..., Dialog=1); missing ones are empty
/// or 0.
/// </summary>
static class Program
{
    static Dictionary<string, string> m_Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // null-terminated ANSI string, as the client hands it over
    static unsafe sbyte* S(string strName)
    {
        string strValue;
        m_Values.TryGetValue(strName, out strValue);
        return (sbyte*)Marshal.StringToHGlobalAnsi(strValue ?? "");
    }

    static int I(string strName)
    {
        string strValue;
        return m_Values.TryGetValue(strName, out strValue) ? int.Parse(strValue) : 0;
    }

    [STAThread]
    static unsafe int Main(string[] args)
    {
        if (args.Length == 0 || Array.IndexOf(new string[] { "smtp", "exchange", "outlook" }, args[0]) < 0)
        {
            Console.WriteLine("Aufruf: example smtp|exchange|outlook Name=Wert ...");
            return 2;
        }
        for (int i = 1; i < args.Length; i++)
        {
            int nPos = args[i].IndexOf('=');
            m_Values[args[i].Substring(0, nPos)] = args[i].Substring(nPos + 1);
        }

        using (LockMail Lock = new LockMail())
        {
            if (!Lock.TryLock())
            {
                Console.WriteLine("Es wird bereits eine Mail versandt.");
                return 1;
            }
            using (briveTra.briveTra Mail = new briveTra.briveTra())
            {
                bool blResult;
                if (args[0] == "smtp")
                {
                    blResult = Mail.SendMailSMTP(S("Account"), S("MailTo"), S("CC"), S("Subject"), S("Body"), S("Attachments"),
                        S("IMAPServer"), I("IMAPPort"), I("IMAPSSL"), S("User"), S("PW"), S("SentFolder"),
                        S("SMTPServer"), I("SMTPPort"), I("SMTPSSL"), I("SMTPLogin"), S("SMTPUser"), S("SMTPPW"),
                        S("Sender"), I("Dialog"), I("TLS12"));
                }
                else if (args[0] == "exchange")
                {
                    blResult = Mail.SendMailExchange(S("Account"), S("MailTo"), S("CC"), S("Subject"), S("Body"), S("Attachments"),
                        S("User"), S("PW"), S("Domain"), S("Url"), S("Sender"), I("Dialog"), I("TLS12"), I("OAuth2"),
                        S("AppId"), S("Mandant"));
                }
                else
                {
                    blResult = Mail.SendMailNewOutlook(S("MailTo"), S("CC"), S("Subject"), S("Body"), S("Attachments"),
                        S("Account"), S("Sender"));
                }
                Console.WriteLine(blResult ? "OK" : "Fehler: " + Mail.QueryLastError());
                if (blResult && args[0] == "outlook")
                {
                    // as a client that stays open: Dispose deletes the file handed to Outlook
                    Console.WriteLine("Enter beendet und löscht die Mail im Temp-Ordner.");
                    Console.ReadLine();
                }
                return blResult ? 0 : 1;
            }
        }
    }
}
