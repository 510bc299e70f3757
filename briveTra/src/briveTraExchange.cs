/*
 * Sends one mail through Exchange Web Services. The mail is first built as a MailMessage, then its
 * MIME text is base64-encoded into a SOAP CreateItem request, with Bcc addresses added as separate
 * XML. Stored login data is read from the registry, and with OAuth2 a token is obtained
 * interactively. PostRequest posts the request, retrying after a refused password login once the
 * user enters new access data. Any failure ends in m_strError and a false result, and attachments
 * are always disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Xml;
using Microsoft.Identity.Client;
using Microsoft.Win32;

namespace briveTra
{
    /// <summary>
    /// Sends a mail through Exchange Web Services: its MIME text as the MimeContent of a SOAP
    /// CreateItem request (SendAndSaveCopy), with user, password and domain or an OAuth2 token.
    /// </summary>
    public class briveTraExchange : briveTra
    {
        /// <summary>
        /// The same namespace builds the request and finds the result elements in the response, so
        /// both must stay in step.
        /// </summary>
        private const string c_strMessages = "http://schemas.microsoft.com/exchange/services/2006/messages";

        /// <summary>
        /// Text from the last failure, as QueryLastError gives it.
        /// </summary>
        public string Error
        {
            get { return m_strError; }
        }

        /// <summary>
        /// Returns true only after the server reports Success. It returns false when CreateMail
        /// fails or on any exception, which is recorded for Error.
        /// </summary>
        public bool SendMailExchange(
            string strAccount,
            string strMailTo,
            string strCC,
            string strSubject,
            string strBody,
            string strAttachments,
            string strUser,
            string strPW,
            string strDomain,
            string strUrl,
            string strSender,
            bool blDialog,
            bool blTLS12,
            bool blOAuth2,
            string strAppId,
            string strMandant)
        {
            MailMessage Message = null;

            try
            {
                if (blTLS12)
                {
                    // SecurityProtocol is process-wide, so this choice also applies to later
                    // requests in the same process; when blTLS12 is false the current setting is
                    // kept.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                // create mail
                Message = new MailMessage();
                if (!CreateMail(Message, strSender, strSubject, strBody, strMailTo, strCC, strAttachments, blDialog))
                {
                    return (false);
                }

                // create request: Bcc is not part of the MIME text
                MemoryStream stream = new MemoryStream();
                // Base64 uses no XML special characters, so the MIME text can be concatenated into
                // the envelope without escaping.
                Message.Save(stream);
                StringBuilder strBcc = new StringBuilder();
                // Addresses are escaped because they are pasted into XML as text; with no Bcc the
                // whole BccRecipients element is left out.
                foreach (MailAddress address in Message.Bcc)
                {
                    strBcc.Append("<t:Mailbox><t:EmailAddress>" + SecurityElement.Escape(address.Address) + "</t:EmailAddress></t:Mailbox>");
                }
                string strRequest =
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" xmlns:m=\"" + c_strMessages + "\">" +
                    "<soap:Header><t:RequestServerVersion Version=\"Exchange2010_SP2\"/></soap:Header>" +
                    "<soap:Body><m:CreateItem MessageDisposition=\"SendAndSaveCopy\">" +
                    "<m:SavedItemFolderId><t:DistinguishedFolderId Id=\"sentitems\"/></m:SavedItemFolderId>" +
                    "<m:Items><t:Message><t:MimeContent CharacterSet=\"UTF-8\">" + Convert.ToBase64String(stream.ToArray()) + "</t:MimeContent>" +
                    (strBcc.Length > 0 ? "<t:BccRecipients>" + strBcc + "</t:BccRecipients>" : "") +
                    "</t:Message></m:Items></m:CreateItem></soap:Body></soap:Envelope>";
                // The request is encoded once, matching the utf-8 declaration and content type,
                // and the same bytes are reused on every retry.
                byte[] oRequest = Encoding.UTF8.GetBytes(strRequest);

                // read default data from registry
                if (strAccount.Length == 0)
                {
                    // An empty account name selects the "(default)" subkey under the Exchange key.
                    strAccount = "(default)";
                }
                // ReadLogin may replace user and password through ref. The returned key, which can
                // be null, is later handed to AskLogin and closed after the loop.
                RegistryKey key = ReadLogin(@"Software\infra.NET\Client\briveTra\Exchange\" + strAccount, ref strUser, ref strPW);
                string strToken = "";
                if (blOAuth2)
                {
                    // The token is fetched once before the loop. A non-empty token makes
                    // PostRequest send a Bearer header and ignore the credential.
                    strToken = GetOAuth2Token(strAppId, strMandant, strUser);
                }

                // loop until login succeeds !!!!
                bool blRetry = true;
                // The loop ends only on success or by rethrowing, so it repeats as long as the
                // user keeps confirming new access data after a 401.
                while (blRetry)
                {
                    try
                    {
                        PostRequest(strUrl, oRequest, strToken, new NetworkCredential(strUser, strPW, strDomain));
                        blRetry = false;
                    }
                    catch (WebException exc_1)
                    {
                        HttpWebResponse response = exc_1.Response as HttpWebResponse;
                        string strMessage = "Auf den Exchange-Server konnte nicht zugegriffen werden. Bitte geben Sie die korrekten Zugangsdaten an oder wenden Sie sich an den Systemadministrator.";

                        // only refused access data are asked for again
                        if (blOAuth2 || response == null || response.StatusCode != HttpStatusCode.Unauthorized
                            || !AskLogin(key, strMessage, ref strUser, ref strDomain, ref strPW, true))
                        {
                            throw;
                        }
                    }
                }
                if (key != null)
                {
                    key.Close();
                }

                return (true);
            }
            catch (Exception exc)
            {
                // ToString keeps exception type, message and stack trace, including nested
                // exceptions.
                m_strError = exc.ToString();
                return (false);
            }
            finally
            {
                // dispose attachments
                if (Message != null)
                {
                    // The finally also runs on the early return after CreateMail, so attachment
                    // content streams are released on every path.
                    foreach (Attachment attachment in Message.Attachments)
                    {
                        attachment.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// POSTs the SOAP request to the EWS endpoint. A response whose ResponseClass is not
        /// Success throws with its MessageText.
        /// </summary>
        private static void PostRequest(string strUrl, byte[] oRequest, string strToken, NetworkCredential Credential)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strUrl);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            // A token takes precedence; otherwise the credential is used when the server asks for
            // authentication.
            if (strToken.Length > 0)
            {
                request.Headers.Add("Authorization", "Bearer " + strToken);
            }
            else
            {
                request.Credentials = Credential;
            }
            // The body is written and its stream closed before GetResponse, which sends the
            // request.
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(oRequest, 0, oRequest.Length);
            }

            XmlDocument response = new XmlDocument();
            // An HTTP error status such as 401 makes GetResponse throw WebException, which the
            // caller's retry loop inspects. An HTTP success is still checked below.
            using (WebResponse webResponse = request.GetResponse())
            {
                response.Load(webResponse.GetResponseStream());
            }
            // Indexing an XmlNodeList past its end yields null, so a missing
            // CreateItemResponseMessage counts as failure just like a non-Success ResponseClass.
            XmlElement result = (XmlElement)response.GetElementsByTagName("CreateItemResponseMessage", c_strMessages)[0];
            if (result == null || result.GetAttribute("ResponseClass") != "Success")
            {
                XmlNode text = response.GetElementsByTagName("MessageText", c_strMessages)[0];
                // Without a MessageText element the whole response XML becomes the error text.
                throw new Exception(text != null ? text.InnerText : response.OuterXml);
            }
        }

        /// <summary>
        /// Interactive sign-in for client id strAppId in tenant strMandant with strUser as login
        /// hint. A method of its own, so that a send without OAuth2 doesn't load
        /// Microsoft.Identity.Client.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetOAuth2Token(string strAppId, string strMandant, string strUser)
        {
            IPublicClientApplication app = PublicClientApplicationBuilder.Create(strAppId)
                .WithTenantId(strMandant)
                .WithDefaultRedirectUri()
                .Build();
            // One delegated scope for EWS in Exchange Online is requested.
            string[] strScopes = new string[] { "https://outlook.office365.com/EWS.AccessAsUser.All" };

            // Blocks the calling thread until the interactive sign-in window finishes. Because the
            // application is built anew on each call, its in-memory token cache starts empty, so
            // every send signs in again.
            AuthenticationResult result = app.AcquireTokenInteractive(strScopes).WithLoginHint(strUser).ExecuteAsync().GetAwaiter().GetResult();
            return (result.AccessToken);
        }
    }
}
