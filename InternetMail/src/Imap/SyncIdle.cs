/*
 * Two public flags, both false at start, for an IMAP idle.
 */
namespace InternetMail.Imap {
    public class SyncIdle {
        public bool _Idling = false;
        public bool _IdleTerminate = false;
    }
}
