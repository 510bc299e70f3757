/*
 * Sends a mail built from caller-supplied native strings in one of three ways: through
 * briveTraExchange, through SMTP with a copy stored in an IMAP folder, or as an unsent .eml file
 * opened by the program registered under the olk.exe App Paths key. Each public entry point
 * converts null-terminated byte pointers to strings and builds a MailMessage, either through
 * CreateMail or inline. Failure is reported by returning false, with the error text kept for
 * QueryLastError. Missing credentials are read from per-account HKCU subkeys; after a failed login
 * they are asked for in the Login dialog and written back. Temp folders holding .eml files stay on
 * disk until Dispose. MailMessageExt turns a MailMessage into MIME bytes for the IMAP append.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using InternetMail.Imap;

/// <summary>
/// SendMailSMTP uses this extension to get the raw message text that is appended to the IMAP
/// folder.
/// </summary>
static public class MailMessageExt
{
    /// <summary>
    /// Writes the complete MIME text of the message into the stream without sending it, by calling
    /// the framework's internal MailWriter and MailMessage.Send through reflection. Where the
    /// runtime has no MailWriter (Mono), SmtpClient writes the message into a temp pickup folder
    /// and that file is copied into the stream.
    /// </summary>
    public static void Save(this MailMessage Message, MemoryStream stream)
    {
        // The MailWriter type is looked up in the assembly that holds SmtpClient, because it is
        // internal and cannot be named directly.
        Type _smtpclient = typeof(SmtpClient);
        Type _mailwriter = _smtpclient.Assembly.GetType("System.Net.Mail.MailWriter");
        if (_mailwriter == null)
        {
            // A fresh GUID-named folder guarantees that the one file found after the send is this
            // message's file.
            string strTempFolder = Path.Combine(Path.GetTempPath(), "briveTra", Guid.NewGuid().ToString());
            Directory.CreateDirectory(strTempFolder);
            try
            {
                SmtpClient client = new SmtpClient();
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = strTempFolder;
                // With a pickup directory, Send writes the message as a single file into the
                // folder and contacts no server.
                client.Send(Message);
                // the attachments are read again by the real send
                foreach (Attachment attachment in Message.Attachments)
                {
                    // The pickup send reads each attachment stream to its end, so each stream is
                    // rewound before the real send.
                    attachment.ContentStream.Position = 0;
                }
                // Index 0 is the only file, because the folder was created empty just above.
                byte[] data = File.ReadAllBytes(Directory.GetFiles(strTempFolder)[0]);
                stream.Write(data, 0, data.Length);
            }
            finally
            {
                // The folder is removed even when the send or the read throws, so temp space is
                // not leaked.
                Directory.Delete(strTempFolder, true);
            }
            return;
        }
        object _mailwriter1;
        object[] _params;
        // The non-public constructor taking a Stream binds the writer to the caller's
        // MemoryStream, so all output lands there.
        ConstructorInfo _mailwritercontructor = _mailwriter.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(Stream) }, null);
        _params = new Object[]{stream};
        _mailwriter1 = _mailwritercontructor.Invoke(_params);

        MethodInfo _sendmethod = typeof(MailMessage).GetMethod("Send", BindingFlags.Instance | BindingFlags.NonPublic);
        // The internal Send has either two or three parameters depending on the runtime. The count
        // is checked so that Invoke gets a matching argument array; the third argument is passed
        // as false.
        if (_sendmethod.GetParameters().Length == 2)
        {
            _params = new Object[]{_mailwriter1,true};
            _sendmethod.Invoke(Message, BindingFlags.Instance | BindingFlags.NonPublic, null, _params, null);
        }
        else
        {

            _params = new Object[]{ _mailwriter1, true, false };
            _sendmethod.Invoke(Message, BindingFlags.Instance | BindingFlags.NonPublic, null, _params, null);
        }
        // Close is called through reflection as well, and it must run last so that all buffered
        // output reaches the stream before the caller reads it.
        MethodInfo _closemethod = _mailwriter1.GetType().GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic);
        _params = new Object[0];
        _closemethod.Invoke(_mailwriter1, BindingFlags.Instance | BindingFlags.NonPublic, null, _params, null);
    }
}

namespace briveTra
{
	/// <summary>
	/// briveTra internal implementation
	/// </summary>
	public class briveTra : System.IDisposable
	{
		private System.ComponentModel.Container components;
		/// <summary>
		/// Holds the text of the last failure, or "" after the constructor. SendMailNewOutlook
		/// clears it at its start and SendMailExchange overwrites it after every call; the other
		/// paths set it only when they fail or are cancelled.
		/// </summary>
		protected string m_strError;
		/// <summary>
		/// Written only by MailItemInspector_Close, under m_locker.
		/// </summary>
		protected bool m_blMailClosed;
		/// <summary>
		/// Lock object used by MailItemInspector_Close around its write of m_blMailClosed.
		/// </summary>
		protected object m_locker;
		/// <summary>
		/// Folders created by SendMailNewOutlook. They cannot be deleted on return because the
		/// started program opens the .eml file from them later, so Dispose deletes them.
		/// </summary>
		protected List<string> m_strTempFolder;

		public briveTra()
		{
			m_strError = "";
			m_locker = new object();
            m_strTempFolder = new List<string>();
        }

		protected virtual void Dispose( bool disposing )
		{
			// Managed cleanup runs only for an explicit Dispose call, which passes true.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}

                // delete temp directorys
                if (m_strTempFolder != null)
                {
                    foreach (string strTempFolder in m_strTempFolder)
                    {
                        try
                        {
                            // The delete is recursive so that the .eml file inside is removed too.
                            // A failure, for example while the mail program still holds the file
                            // open, is swallowed so that the remaining folders are still tried.
                            Directory.Delete(strTempFolder, true);
                        }
                        catch (Exception)
                        {
                            // ignore
                        }
                    }
                }
            }
		}

		private void InitializeComponent()
		{
		}


		private void MailItemInspector_Close()
		{
			try
			{
				// The flag is set under the lock so that code reading it under the same lock sees
				// the change.
				Monitor.Enter(m_locker);
				m_blMailClosed = true;
			}
			finally
			{
				Monitor.Exit(m_locker);
			}
		}

		public string QueryLastError()
		{
			// Returns the text of the last failure. After a caught exception this is the full
			// exception text, including the stack trace.
			return m_strError;
		}

		/// <summary>
		/// Each string is read from a null-terminated byte buffer in the system ANSI code page; a
		/// null pointer gives an empty string. Nonzero ints count as true. The work is done by
		/// briveTraExchange.
		/// </summary>
		public unsafe Boolean SendMailExchange(
			sbyte* pszAccount, 
			sbyte* pszMailTo,
			sbyte* pszCC,
			sbyte* pszSubject,
			sbyte* pszBody,
			sbyte* pszAttachments,
			sbyte* pszUser,
			sbyte* pszPW,
			sbyte* pszDomain,
			sbyte* pszUrl,
			sbyte* pszSender,
			int blDialog,
            int blTLS12,
            int blOAuth2,
            sbyte* pszAppId,
			sbyte* pszMandant
            )
		{
            // A new exchange object is created for each call, so no state carries over between
            // sends.
            briveTraExchange briveTra = new briveTraExchange();

            bool blResult = briveTra.SendMailExchange(
                new string(pszAccount),
                new string(pszMailTo),
                new string(pszCC),
                new string(pszSubject),
                new string(pszBody),
                new string(pszAttachments),
                new string(pszUser),
                new string(pszPW),
                new string(pszDomain),
                new string(pszUrl),
                new string(pszSender),
                blDialog != 0,
                blTLS12 != 0,
                blOAuth2 != 0,
                new string(pszAppId),
                new string(pszMandant));

            // The error is copied after every call, success or not, so QueryLastError reflects
            // this send.
            m_strError = briveTra.Error;

            return (blResult);
		}

        /// <summary>
        /// Fills the mail from the caller's strings and shows NewMail when blDialog is set or no To
        /// address is left. Returns false with m_strError set when the user cancels.
        /// </summary>
        protected bool CreateMail(
            MailMessage Message,
            string strSender,
            string strSubject,
            string strBody,
            string strMailTo,
            string strCC,
            string strAttachments,
            bool blDialog)
        {
            char[] pszSeparator = null;
            string[] pszTo = null;
            string[] pszCCa = null;
            string[] pszAttach = null;

            // UTF-8 is set for both subject and body so that characters outside ASCII are encoded
            // in the headers and body.
            Message.SubjectEncoding = System.Text.Encoding.UTF8;
            Message.Subject = strSubject;
            // HTML is detected only by the literal, case-sensitive substring "<html". For example,
            // "<html><body>Hi</body></html>" is sent as HTML, while "<HTML>..." or "Hi" is sent as
            // plain text.
            if (strBody.Length > 0 && strBody.Contains("<html"))
            {
                Message.IsBodyHtml = true;
            }
            else
            {
                Message.IsBodyHtml = false;
            }
            Message.BodyEncoding = System.Text.Encoding.UTF8;
            Message.Body = strBody;
            // MailAddress throws on an empty or malformed sender. The exception reaches the
            // caller's catch, which stores it as the error.
            Message.From = new MailAddress(strSender);

            // set recipients
            if (strMailTo.Length > 0)
            {
                pszSeparator = new char[] { ',', ';' };
                pszTo = strMailTo.Split(pszSeparator);

                foreach (string strMail in pszTo)
                {
                    if (strMail.Contains("@"))
                    {
                        Message.To.Add(strMail);
                    }
                }
            }
            if (strCC.Length > 0)
            {
                pszSeparator = new char[] { ',', ';' };
                pszCCa = strCC.Split(pszSeparator);

                foreach (string strMail in pszCCa)
                {
                    if (strMail.Contains("@"))
                    {
                        Message.CC.Add(strMail);
                    }
                }
            }

            // set attachments
            if (strAttachments.Length > 0)
            {
                pszSeparator = new char[] { ',', ';' };
                pszAttach = strAttachments.Split(pszSeparator);

                foreach (string strAttach in pszAttach)
                {
                    // The Attachment constructor opens the file at that path, so a missing file
                    // throws here before any dialog or server work.
                    Attachment attachment = new Attachment(strAttach);
                    // Only the file name is kept as the attachment name, so the receiver never
                    // sees the local directory.
                    attachment.Name = Path.GetFileName(strAttach);
                    Message.Attachments.Add(attachment);
                }
            }

            // dialog
            if (blDialog || Message.To.Count == 0)
            {
                // check if form exists
                NewMail NewMailForm = new NewMail();

                NewMailForm.SendHTML = Message.IsBodyHtml;
                NewMailForm.body = Message.Body;
                NewMailForm.from = Message.From.Address;
                foreach (MailAddress tmp in Message.To)
                {
                    NewMailForm.to = NewMailForm.to + tmp.Address + ";";
                }
                if (!String.IsNullOrEmpty(NewMailForm.to))
                {
                    NewMailForm.to = NewMailForm.to.TrimEnd(new char[] { ';' });
                }
                foreach (MailAddress tmp in Message.CC)
                {
                    NewMailForm.cc = NewMailForm.cc + tmp.Address + ";";
                }
                if (!String.IsNullOrEmpty(NewMailForm.cc))
                {
                    NewMailForm.cc = NewMailForm.cc.TrimEnd(new char[] { ';' });
                }
                foreach (MailAddress tmp in Message.Bcc)
                {
                    NewMailForm.bcc = NewMailForm.bcc + tmp.Address + ";";
                }
                if (!String.IsNullOrEmpty(NewMailForm.bcc))
                {
                    NewMailForm.bcc = NewMailForm.bcc.TrimEnd(new char[] { ';' });
                }

                // set attachments
                if (strAttachments.Length > 0)
                {
                    pszSeparator = new char[] { ',', ';' };
                    pszAttach = strAttachments.Split(pszSeparator);

                    // The form gets the original path strings, not the Attachment objects; after
                    // OK the attachments are rebuilt from the form's list.
                    foreach (string strAttach in pszAttach)
                    {
                        NewMailForm.attach.Add(strAttach);
                    }
                }

                NewMailForm.subject = Message.Subject;
                // Cancel ends the call before any server is contacted.
                if (NewMailForm.ShowDialog() != DialogResult.OK)
                {
                    // Setting the error here lets the caller return false with a readable reason,
                    // without an exception.
                    m_strError = "Der Mailversandt wurde vom Benutzer abgebrochen!";

                    // dispose attachments
                    if (Message != null)
                    {
                        foreach (Attachment attachment in Message.Attachments)
                        {
                            // The open attachment file handles are released because the message is
                            // abandoned.
                            attachment.Dispose();
                        }
                    }

                    return (false);
                }

                // update
                Message.Subject = NewMailForm.subject;
                Message.Body = NewMailForm.body;
                if (NewMailForm.SendHTML)
                {
                    Message.IsBodyHtml = true;
                }
                else
                {
                    Message.IsBodyHtml = false;
                }

                // clear recipients
                Message.To.Clear();
                Message.CC.Clear();
                Message.Bcc.Clear();

                // clear attachments 
                if (Message != null)
                {
                    // The old attachments are disposed to close their files before Clear drops
                    // them. Files kept in the dialog are opened again below.
                    foreach (Attachment attachment in Message.Attachments)
                    {
                        attachment.Dispose();
                    }
                }
                Message.Attachments.Clear();

                // set recipients
                strMailTo = NewMailForm.to;
                strCC = NewMailForm.cc;
                string strBCC = NewMailForm.bcc;
                if (strMailTo.Length > 0)
                {
                    pszSeparator = new char[] { ',', ';' };
                    pszTo = strMailTo.Split(pszSeparator);

                    foreach (string tmp in pszTo)
                    {
                        if (tmp.Contains("@"))
                        {
                            Message.To.Add(tmp);
                        }
                    }
                }
                if (strCC.Length > 0)
                {
                    pszSeparator = new char[] { ',', ';' };
                    pszCCa = strCC.Split(pszSeparator);

                    foreach (string tmp in pszCCa)
                    {
                        if (tmp.Contains("@"))
                        {
                            Message.CC.Add(tmp);
                        }
                    }
                }
                if (strBCC.Length > 0)
                {
                    pszSeparator = new char[] { ',', ';' };
                    // The Bcc string is parsed the same way as To: separated by ',' or ';', and
                    // only parts containing '@' are kept.
                    pszTo = strBCC.Split(pszSeparator);

                    foreach (string tmp in pszTo)
                    {
                        if (tmp.Contains("@"))
                        {
                            Message.Bcc.Add(tmp);
                        }
                    }
                }

                // attachments
                foreach (string attachment in NewMailForm.attach)
                {
                    // Each path the form returns is opened again, so a file that was deleted while
                    // the dialog was open throws here.
                    Attachment attach = new Attachment(attachment);
                    attach.Name = Path.GetFileName(attachment);
                    Message.Attachments.Add(attach);
                }
            }

            return (true);
        }

        /// <summary>
        /// Reads an empty user or password from HKCU\strPath. The key is returned only when one of
        /// them had to be read; only then are the credentials from the login dialog written back.
        /// </summary>
        protected static RegistryKey ReadLogin(string strPath, ref string strUser, ref string strPW)
        {
            RegistryKey key = null;

            // read default data from registry
            if (strUser.Length == 0)
            {
                try
                {
                    // CreateSubKey opens the key, creating it if it is missing, with write access
                    // so the same handle can store the credentials later.
                    key = Registry.CurrentUser.CreateSubKey(strPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    // A missing User value gives "". Any registry failure is ignored and leaves
                    // strUser empty.
                    strUser = (string)key.GetValue("User", "");
                }
                catch (Exception)
                {
                    // ignore
                }
            }
            if (strPW.Length == 0)
            {
                try
                {
                    // The key is reused if the user branch already opened it, so at most one
                    // handle is created.
                    key = key ?? Registry.CurrentUser.CreateSubKey(strPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    Byte[] value = (Byte[])key.GetValue("PW");
                    // The stored bytes are turned back into the password by
                    // Security.UnProtectString. If this throws, strPW stays as it was.
                    Security.UnProtectString(value, ref strPW);
                }
                catch (Exception)
                {
                    // ignore
                }
            }

            // The key is null when both values were passed in. For example, if the user is given
            // but the password is empty, only the password branch opens the key and a non-null key
            // is returned; the caller must close it.
            return (key);
        }

        /// <summary>
        /// Shows the Login dialog; false on Cancel. After OK the new user, domain and password are
        /// returned and, where key is set, kept there.
        /// </summary>
        protected static bool AskLogin(RegistryKey key, string strMessage, ref string strUser, ref string strDomain, ref string strPW, bool blEditDomain)
        {
            // get new login data
            Login LoginForm = new Login();

            LoginForm.message = strMessage;
            LoginForm.user = strUser;
            LoginForm.domain = strDomain;
            LoginForm.password = strPW;
            // The user name is always editable, while the domain field is editable only when
            // blEditDomain is set.
            LoginForm.edit_user = true;
            LoginForm.edit_domain = blEditDomain;

            if (LoginForm.ShowDialog() != DialogResult.OK)
            {
                return (false);
            }

            // get new parameter
            strUser = LoginForm.user;
            strDomain = LoginForm.domain;
            strPW = LoginForm.password;

            // update
            if (key != null)
            {
                Byte[] oHex = null;

                // The password is stored in protected form via Security.ProtectString, not as
                // plain text, so only the bytes produced there are written to PW.
                Security.ProtectString(strPW, ref oHex);

                try
                {
                    key.SetValue("User", strUser, RegistryValueKind.String);
                    key.SetValue("PW", oHex, RegistryValueKind.Binary);
                }
                catch (Exception exc_2)
                {
                    // Any write failure propagates to the caller's retry loop, which treats it
                    // like a failed send or login.
                    throw exc_2;
                }
            }

            return (true);
        }

        public unsafe Boolean SendMailSMTP(
            sbyte* pszAccount,
            sbyte* pszMailTo,
            sbyte* pszCC,
            sbyte* pszSubject,
            sbyte* pszBody,
            sbyte* pszAttachments,
            sbyte* pszIMAPServer,
            int lIMAPPort,
            int blIMAPSSL,
            sbyte* pszUser,
            sbyte* pszPW,
            sbyte* pszSentFolder,
            sbyte* pszSMTPServer,
            int lSMTPPort,
            int blSMTPSSL,
            int blSMTPLogin,
            sbyte* pszSMTPUser,
            sbyte* pszSMTPPW,
            sbyte* pszSender,
            int blDialog,
            int blTLS12)
        {
            string strAccount;
            string strSubject;
            string strIMAPServer;
            string strUser;
            string strPW;
            string strSentFolder;
            string strSMTPServer;
            string strSMTPUser;
            string strSMTPPW;
            string strSender;
            MailMessage Message = null;
            InternetMail.Message newMessage = null;
            Client client = null;
            SmtpClient smtpClient = null;

            try
            {
                strAccount = new string(pszAccount);
                strIMAPServer = new string(pszIMAPServer);
                strUser = new string(pszUser);
                strPW = new string(pszPW);
                strSentFolder = new string(pszSentFolder);
                strSMTPServer = new string(pszSMTPServer);
                strSMTPUser = new string(pszSMTPUser);
                strSMTPPW = new string(pszSMTPPW);
                strSender = new string(pszSender);

                if (blTLS12 != 0)
                {
                    // This setting applies to the whole process, not only this call, because
                    // ServicePointManager is global.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                // create mail
                Message = new MailMessage();
                newMessage = new InternetMail.Message();

                if (strAccount.Length == 0)
                {
                    // The account name becomes part of the registry path, so a call without an
                    // account shares the "(default)" subkey with every other such call.
                    strAccount = "(default)";
                }

                // add message id
                Guid id = Guid.NewGuid();
                // The Message-ID is a new GUID at the SMTP server's name, for example
                // "<guid@server>". It is set before the IMAP copy is made, so the stored copy and
                // the sent mail carry the same ID.
                string strMessageId = "<" + id + "@" + strSMTPServer + ">";
                Message.Headers.Add("Message-ID", strMessageId);

                // On a cancelled dialog CreateMail has already set m_strError and disposed the
                // attachments, so the method can return at once.
                if (!CreateMail(Message, strSender, new string(pszSubject), new string(pszBody), new string(pszMailTo), new string(pszCC), new string(pszAttachments), blDialog != 0))
                {
                    return (false);
                }

                // save to inbox
                if (strIMAPServer.Length > 0)
                {
                    // set standard port
                    if (lIMAPPort == 0)
                    {
                        // Port 0 means "use the default": 143 for plain IMAP, or 993 when SSL is
                        // on. Any other value is used as given.
                        lIMAPPort = 143;
                        if (blIMAPSSL != 0)
                        {
                            lIMAPPort = 993;
                        }
                    }

                    // set sent folder
                    if (strSentFolder.Length == 0)
                    {
                        // The default folder name is used only when the caller gives none, so
                        // SelectFolder fails if the server has no folder of that name.
                        strSentFolder = "Gesendete Objekte";
                    }

                    // connect
                    client = new Client(strIMAPServer, lIMAPPort, blIMAPSSL != 0, blTLS12 != 0);

                    // login
                    bool blRetry = true;
                    // IMAP credentials are kept per account, separately from the SMTP subkey used
                    // further down.
                    string strPath = @"Software\infra.NET\Client\briveTra\IMAP\" + strAccount;
                    RegistryKey key = ReadLogin(strPath, ref strUser, ref strPW);

                    // loop until login succeeds !!!!
                    while (blRetry)
                    {
                        try
                        {
                            // login
                            client.Capability();
                            client.Login(strUser, strPW);
                            blRetry = false;
                        }
                        catch (Exception exc_1)
                        {
                            string strMessage = "Auf den Mailserver (IMAP) konnte nicht zugegriffen werden. Bitte geben Sie die korrekten Zugangsdaten an oder wenden Sie sich an den Systemadministrator.";

                            // The IMAP server name is passed into the domain field, which the user
                            // cannot edit here.
                            blRetry = AskLogin(key, strMessage, ref strUser, ref strIMAPServer, ref strPW, false);
                            if (!blRetry)
                            {
                                // canceled
                                throw exc_1;
                            }
                        }
                    }

                    if (key != null)
                    {
                        // The key is closed once login has succeeded, because it is not needed
                        // after the retry loop.
                        key.Close();
                    }

                    // select folder
                    client.SelectFolder(strSentFolder);

                    // create message from message
                    var stream = new MemoryStream();
                    // Serialised after the dialog edits so that the stored copy matches what is
                    // sent.
                    Message.Save(stream);
                    // A new stream over the bytes starts at position 0. The stream just written is
                    // left positioned at its end, so reading it directly would yield nothing.
                    var streamReader = new MemoryStream(stream.ToArray());
                    newMessage.Load(streamReader);

                    // append message
                    client.AppendMail(newMessage);
                }

                // send per SMTP
                smtpClient = new SmtpClient(strSMTPServer);

                if (blSMTPSSL != 0)
                {
                    smtpClient.EnableSsl = true;
                }
                else
                {
                    smtpClient.EnableSsl = false;
                }
                // A port of 0 or less keeps the SmtpClient default port.
                if (lSMTPPort > 0)
                {
                    smtpClient.Port = lSMTPPort;
                }

                // login
                bool blSMTPRetry = true;

                // With SMTP login requested and no SMTP user given, the IMAP user is taken, so the
                // registry user below is then not read.
                if (blSMTPLogin != 0)
                {
                    if (strSMTPUser.Length == 0)
                    {
                        strSMTPUser = strUser;
                    }
                }

                RegistryKey smtpKey = null;
                string strSMTPPath = @"Software\infra.NET\Client\briveTra\SMTP\" + strAccount;

                // read default data from registry
                if (strSMTPUser.Length == 0)
                {
                    try
                    {
                        smtpKey = Registry.CurrentUser.CreateSubKey(strSMTPPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                        strSMTPUser = (string)smtpKey.GetValue("User", "");
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                }
                if (strSMTPPW.Length == 0)
                {
                    try
                    {
                        smtpKey = smtpKey ?? Registry.CurrentUser.CreateSubKey(strSMTPPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                        Byte[] value = (Byte[])smtpKey.GetValue("PW");
                        Security.UnProtectString(value, ref strSMTPPW);
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                }

                // set defaults
                if (blSMTPLogin != 0)
                {
                    if (strSMTPUser.Length == 0)
                    {
                        strSMTPUser = strUser;
                    }
                    if (strSMTPPW.Length == 0)
                    {
                        strSMTPPW = strPW;
                    }
                }

                // loop until login succeeds !!!!
                while (blSMTPRetry)
                {
                    try
                    {
                        // login at server ?
                        if (strSMTPUser.Length > 0 && blSMTPLogin != 0)
                        {
                            smtpClient.UseDefaultCredentials = false;
                            smtpClient.Credentials = new NetworkCredential(strSMTPUser, strSMTPPW);
                        }
                        else
                        {
                            // Mono has no integrated login: its default credentials are empty and
                            // would be sent as AUTH, so there none are set.
                            smtpClient.Credentials = Type.GetType("Mono.Runtime") == null ? CredentialCache.DefaultNetworkCredentials : null;
                        }

                        // send message
                        smtpClient.Send(Message);
                        blSMTPRetry = false;
                    }
                    catch (Exception exc_1)
                    {
                        // get new login data
                        Login LoginForm = new Login();

                        LoginForm.message = "Auf den Mail-Ausgangsserver (SMTP) konnte nicht zugegriffen werden. Bitte geben Sie die korrekten Zugangsdaten an oder wenden Sie sich an den Systemadministrator.";
                        LoginForm.user = strSMTPUser;
                        LoginForm.domain = strSMTPServer;
                        LoginForm.password = strSMTPPW;
                        LoginForm.edit_user = true;
                        LoginForm.edit_domain = false;

                        // On Cancel the send exception is rethrown to the outer catch. That
                        // deletes the IMAP copy and records the error.
                        blSMTPRetry = LoginForm.ShowDialog() == DialogResult.OK;
                        if (blSMTPRetry == false)
                        {
                            // canceled
                            throw exc_1;
                        }

                        // get new parameter
                        strSMTPUser = LoginForm.user;
                        strSMTPPW = LoginForm.password;

                        // update
                        if (smtpKey != null)
                        {
                            Byte[] oHex = null;

                            Security.ProtectString(strSMTPPW, ref oHex);

                            try
                            {
                                smtpKey.SetValue("User", strSMTPUser, RegistryValueKind.String);
                                smtpKey.SetValue("PW", oHex, RegistryValueKind.Binary);
                            }
                            catch (Exception exc_2)
                            {
                                throw exc_2;
                            }
                        }
                    }
                }

                // release the SMTP connection and the registry key
                smtpClient.Dispose();
                if (smtpKey != null)
                {
                    smtpKey.Close();
                }

                // logout
                if (client != null)
                {
                    // The IMAP session is closed only after SMTP succeeded, so the appended copy
                    // is kept.
                    client.Logout();
                    client = null;
                }

                // dispose attachments
                if (Message != null)
                {
                    foreach (Attachment attachment in Message.Attachments)
                    {
                        // Disposing the attachments releases their file handles so the caller can
                        // move or delete the files.
                        attachment.Dispose();
                    }
                }

                return (true);
            }
            catch (Exception exc)
            {
                // The full exception text, including the stack trace, becomes the error for
                // QueryLastError.
                m_strError = exc.ToString();
            }

            try
            {
                if (client != null)
                {
                    // The appended copy is removed only if newMessage carries a non-empty Uid, so
                    // a failure before or during the append deletes nothing.
                    if (newMessage != null && newMessage.Uid.Length > 0)
                    {
                        client.DeleteMessage(newMessage.Uid);
                    }

                    // Errors during this cleanup are swallowed, so the first failure stays the
                    // reported error.
                    client.Logout();
                }
            }
            catch (Exception)
            {
                // ignore
            }

            // dispose attachments and the SMTP client
            try
            {
                if (Message != null)
                {
                    foreach (Attachment attachment in Message.Attachments)
                    {
                        attachment.Dispose();
                    }
                }
                if (smtpClient != null)
                {
                    smtpClient.Dispose();
                }
            }
            catch (Exception)
            {
                // ignore
            }

            return (false);
        }

        public unsafe Boolean SendMailNewOutlook(
			sbyte* pszMailTo,
			sbyte* pszCC,
			sbyte* pszSubject,
			sbyte* pszBody,
			sbyte* pszAttachments,
			sbyte* pszAccount,
			sbyte* pszSender)
		{
			// The error is cleared first, so a stale message from an earlier call is not returned
			// after a success.
			m_strError = "";

            string strMailTo;
            string strCC;
            string strSubject;
            string strBody;
            string strAttachments;
            string strAccount;
            string strSender;
            bool blResend = false;
            char[] pszSeparator = null;
            string[] pszTo = null;
            string[] pszCCa = null;
            string[] pszAttach = null;
            MailMessage Message = null;

            try
            {
                strAccount = new string(pszAccount);
                strSender = new string(pszSender);
                // The sender falls back to the account name, and then to a fixed address. That
                // address is stripped from the file text later, so the mail program can fill in
                // its own sender.
                if (strSender.Length == 0)
                {
                    strSender = strAccount;
                }
                if (strSender.Length == 0)
                {
                    strSender = "unknown@mailvendor.example";
                }

                // find outlook executable
                string strDefaultValue = "";
                // Reads the default value of the App Paths key for olk.exe. A missing value gives
                // "", and a missing key gives null; in both cases File.Exists fails and the method
                // reports that no program was found.
                string strOutlookPath = (string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\olk.exe", strDefaultValue, strDefaultValue);

                if (strOutlookPath != "")
                {
                    if (File.Exists(strOutlookPath))
                    {
                        // create mail
                        Message = new MailMessage();

                        Message.SubjectEncoding = System.Text.Encoding.UTF8;
                        Message.Subject = new string(pszSubject);
                        strBody = new string(pszBody);
                        if (strBody.Length > 0 && strBody.Contains("<html"))
                        {
                            Message.IsBodyHtml = true;
                        }
                        else
                        {
                            Message.IsBodyHtml = false;
                        }
                        Message.BodyEncoding = System.Text.Encoding.UTF8;
                        Message.Body = strBody;
                        // The fallbacks above leave the sender non-empty, so From is set on every
                        // path that reaches this line.
                        if (strSender.Length > 0)
                        {
                            Message.From = new MailAddress(strSender);
                        }

                        // add marker to set flag
                        Guid idFolder = Guid.NewGuid();
                        // The same GUID is used in the Message-ID and as the temp folder name,
                        // tying the .eml file to its header.
                        string id = idFolder.ToString();

                        // workaround to set the Unsent flag
                        string strMessageId = "<" + id + "@infra.net.mail>";
                        Message.Headers.Add("Message-ID", strMessageId);

                        // set recipients
                        strMailTo = new string(pszMailTo);
                        strCC = new string(pszCC);
                        if (strMailTo.StartsWith("!"))
                        {
                            blResend = true;
                            strMailTo = strMailTo.Substring(1);
                        }
                        if (strMailTo.Length == 0)
                        {
                            // An empty To gets the fixed address, so the message has a recipient
                            // when it is written; the address is removed from the file text below.
                            strMailTo = "unknown@mailvendor.example";
                        }
                        if (strMailTo.Length > 0)
                        {
                            pszSeparator = new char[] { ',', ';' };
                            pszTo = strMailTo.Split(pszSeparator);

                            foreach (string strMail in pszTo)
                            {
                                if (strMail.Contains("@"))
                                {
                                    Message.To.Add(strMail);
                                }
                            }
                        }
                        if (strCC.Length > 0)
                        {
                            pszSeparator = new char[] { ',', ';' };
                            pszCCa = strCC.Split(pszSeparator);

                            foreach (string strMail in pszCCa)
                            {
                                if (strMail.Contains("@"))
                                {
                                    Message.CC.Add(strMail);
                                }
                            }
                        }

                        // set attachments
                        strAttachments = new string(pszAttachments);
                        if (strAttachments.Length > 0)
                        {
                            pszSeparator = new char[] { ',', ';' };
                            pszAttach = strAttachments.Split(pszSeparator);

                            foreach (string strAttach in pszAttach)
                            {
                                Attachment attachment = new Attachment(strAttach);
                                attachment.Name = Path.GetFileName(strAttach);
                                Message.Attachments.Add(attachment);
                            }
                        }

                        // add temp folder
                        string strTempFolder = Path.Combine(Path.GetTempPath(), "briveTra", id);
                        Directory.CreateDirectory(strTempFolder);
                        // The folder is recorded so that Dispose deletes it; it is not removed
                        // here because the program still has to open the file.
                        m_strTempFolder.Add(strTempFolder);

                        // store as unsent local
                        Message.Headers.Add("X-Unsent", "1");
                        SmtpClient client = new SmtpClient();
                        client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                        client.PickupDirectoryLocation = strTempFolder;
                        // The pickup delivery writes the message into the folder and contacts no
                        // server.
                        client.Send(Message);

                        // load file
                        string strEmlPath = Directory.GetFiles(strTempFolder)[0];
                        string strEml = File.ReadAllText(strEmlPath);

                        // remove sender to allow to select a different from address
                        strEml = strEml.Replace("unknown@mailvendor.example", "");
                        File.WriteAllText(strEmlPath, strEml);

                        // create process                      
                        ProcessStartInfo newProcessInfo = new ProcessStartInfo(strOutlookPath, "\"" + strEmlPath + "\"");

                        // start executable
                        Process.Start(newProcessInfo);

                        // dispose attachments
                        if (Message != null)
                        {
                            foreach (Attachment attachment in Message.Attachments)
                            {
                                // The attachment content is already encoded into the .eml file, so
                                // the source files can be released now.
                                attachment.Dispose();
                            }
                        }

                        return (true);
                    }
                }

                // m_strError was cleared at the start, so this yields only the fixed text followed
                // by two line breaks.
                m_strError = "Es konnte kein Outlook gefunden werden!" + "\n\n" + m_strError;
                return (false);
            }
            catch (Exception exc)
            {
                m_strError = exc.ToString();
            }

            // dispose attachments
            try
            {
                if (Message != null)
                {
                    foreach (Attachment attachment in Message.Attachments)
                    {
                        // The attachments are disposed on the failure path too, so their files are
                        // not left locked; errors here are ignored.
                        attachment.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }

			return (false);
		}

		#region IDisposable Members
		public void Dispose()
		{
			// Runs the managed cleanup, including deleting the temp folders, and then tells the
			// garbage collector that no finalization is needed.
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
