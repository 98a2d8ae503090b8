/*
 * Reads a CryptoAPI provider parameter through two advapi32 imports. GetLicenseStatus acquires a
 * context, calls CryptGetProvParam twice, first with a null buffer so size receives the needed
 * length, then with a StringBuilder, and returns whether the first call succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PrineLix.Clasess
{
    public static class TestImport
    {
        internal const string Advapi32 = "advapi32.dll";

        [Flags]
        internal enum CryptAcquireContextFlags : uint
        {
            /// <summary>
            /// Requests a context without a persisted key container.
            /// </summary>
            CRYPT_VERIFYCONTEXT = 0xF0000000,
        }

        internal enum CryptGetKeyParamFlags
        {
            CRYPT_EXPORT = 0x00000004,
        }

        internal enum CryptProvParam
        {
            PP_LICENSE = 158,
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after a false result.
        /// </summary>
        [DllImport(Advapi32, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool CryptAcquireContext(
             out IntPtr hProv,
             string szContainer,
             string szProvider,
             int dwProvType,
             uint dwFlags);

        [DllImport(Advapi32, SetLastError = true)]
        public static extern bool CryptGetProvParam(
             IntPtr safeProvHandle,
             int dwParam,
             [MarshalAs(UnmanagedType.LPStr)] StringBuilder pbData,
             ref int dwDataLen,
             int dwFlags);

        public static bool GetLicenseStatus()
        {
            IntPtr safeProvHandle;
            // A failed acquire throws a plain Exception carrying no message or error code.
            if (!CryptAcquireContext(out safeProvHandle, null, null, 80, (uint)CryptAcquireContextFlags.CRYPT_VERIFYCONTEXT))
                throw new Exception();

            StringBuilder sbuf = new StringBuilder();
            int size = 0;
            bool rr = CryptGetProvParam(safeProvHandle, (int)CryptProvParam.PP_LICENSE, null, ref size, 0);
            CryptGetProvParam(safeProvHandle, (int)CryptProvParam.PP_LICENSE, sbuf, ref size, 0);
            string license = sbuf.ToString();

            return rr;
        }
    }
}
