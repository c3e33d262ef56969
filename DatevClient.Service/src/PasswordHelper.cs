/*
 * Converts passwords between plain strings and read-only SecureString values; null input, and for
 * the first method also empty input, gives null.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace DatevClient.Service
{
    public class PasswordHelper
    {
        public static unsafe SecureString ConvertToSecureString(string unsecurePassword)
        {
            if (string.IsNullOrEmpty(unsecurePassword))
                return null;
            // fixed pins the string so its characters can be copied into the SecureString;
            // MakeReadOnly then blocks later changes.
            fixed (char* value = unsecurePassword)
            {
                var password = new SecureString(value, unsecurePassword.Length);
                password.MakeReadOnly();
                return password;
            }
        }

        public static string ConvertToUnsecureString(SecureString securePassword)
        {
            if (securePassword == null)
                return null;
            IntPtr unmanagedPassword = IntPtr.Zero;
            try
            {
                unmanagedPassword = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedPassword);
            }
            finally
            {
                // Runs even when conversion throws; the unmanaged copy is zeroed before it is
                // freed, so only the returned managed string keeps the plain text.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedPassword);
            }
        }
    }
}
