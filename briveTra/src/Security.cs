using System;
using System.Security.Cryptography;
using System.Text;

namespace briveTra
{
    /// <summary>
    /// Keeps a password DPAPI-protected for the current user, as stored per account in the
    /// registry. A null or foreign value throws.
    /// </summary>
    public class Security
    {
        public static void ProtectString(string strValue, ref Byte[] oProtected)
        {
            oProtected = ProtectedData.Protect(Encoding.UTF8.GetBytes(strValue), null, DataProtectionScope.CurrentUser);
        }

        public static void UnProtectString(Byte[] oProtected, ref string strValue)
        {
            strValue = Encoding.UTF8.GetString(ProtectedData.Unprotect(oProtected, null, DataProtectionScope.CurrentUser));
        }
    }
}
