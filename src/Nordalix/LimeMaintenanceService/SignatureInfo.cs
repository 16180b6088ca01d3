/*
 * Checks a file's Authenticode signature through WinVerifyTrust. For a trusted file it also pulls
 * out the signing certificate and, when a valid countersignature exists, the signing time. Read
 * copies the path and a file-info struct into unmanaged memory and runs a verify action that
 * leaves provider state open. ReadSigner reads from that state, and then the state is closed and
 * the memory freed. SignedRecently later judges the timestamp against a fixed 90-day window.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Nordalix.LimeMaintenanceService
{
    public sealed class SignatureInfo
    {
        /// <summary>
        /// The bound is inclusive, so a signature exactly 90 days old still counts as recent.
        /// </summary>
        public static readonly TimeSpan RecentWindow = TimeSpan.FromDays(90);

        public bool Trusted { get; private set; }

        public uint TrustResult { get; private set; }

        public X509Certificate2 Signer { get; private set; }

        public DateTime? TimestampUtc { get; private set; }

        /// <summary>
        /// Reason reports whole days rounded down. An age of 90.5 days gives "signed 90 days ago"
        /// and returns false, because 90.5 days exceeds the window. A timestamp later than nowUtc
        /// gives a negative age, which returns true.
        /// </summary>
        public bool SignedRecently(DateTime nowUtc, out string reason)
        {
            if (!TimestampUtc.HasValue)
            {
                reason = "no trusted timestamp";
                return false;
            }

            var age = nowUtc - TimestampUtc.Value;
            reason = string.Format("signed {0} days ago", (int)Math.Floor(age.TotalDays));
            return age <= RecentWindow;
        }

        public static SignatureInfo Read(string path)
        {
            var info = new SignatureInfo();
            // The path is copied as UTF-16 into COM task memory. The finally block frees it on
            // every path.
            var filePathPtr = Marshal.StringToCoTaskMemUni(path);
            var fileInfoPtr = IntPtr.Zero;
            var data = new WinTrustData();

            try
            {
                var fileInfo = new WinTrustFileInfo
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                    pcwszFilePath = filePathPtr
                };

                // pFile must point at unmanaged memory, so the struct is copied into a fresh
                // block. Passing false skips destroying old contents, since the block is freshly
                // allocated.
                fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                // The native side uses cbStruct to decide which fields of the struct it may read.
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
                data.dwUIChoice = UiNone;
                data.fdwRevocationChecks = RevokeNone;
                data.dwUnionChoice = ChoiceFile;
                data.pFile = fileInfoPtr;
                // The verify action keeps provider state alive in hWVTStateData so that ReadSigner
                // can still inspect the signer after the call. That state must later be released
                // with the close action.
                data.dwStateAction = StateActionVerify;
                data.dwProvFlags = RevocationCheckChainExcludeRoot | DisableMd2AndMd4;
                data.dwUIContext = UiContextExecute;

                // new IntPtr(-1) is INVALID_HANDLE_VALUE as the window handle, which tells
                // WinVerifyTrust there is no interactive user.
                info.TrustResult = WinVerifyTrust(
                    new IntPtr(-1),
                    GenericVerifyV2,
                    ref data);

                // Only a zero result counts as trusted. Any other code is kept in TrustResult, and
                // the signer is left unread.
                info.Trusted = info.TrustResult == 0;
                if (info.Trusted)
                {
                    ReadSigner(data.hWVTStateData, info);
                }

                return info;
            }
            finally
            {
                // The close runs even when ReadSigner throws. It reuses data, whose pFile still
                // points at fileInfoPtr, so it has to come before that block is freed.
                if (data.hWVTStateData != IntPtr.Zero)
                {
                    data.dwStateAction = StateActionClose;
                    WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);
                }

                if (fileInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(fileInfoPtr);
                }

                Marshal.FreeCoTaskMem(filePathPtr);
            }
        }

        /// <summary>
        /// Reads signer index 0 and the first certificate of its chain. It throws if the native
        /// helpers return nothing for a file already judged trusted. TimestampUtc is set only when
        /// a countersigner exists and reports no error.
        /// </summary>
        private static void ReadSigner(IntPtr stateData, SignatureInfo info)
        {
            var providerData = WTHelperProvDataFromStateData(stateData);
            if (providerData == IntPtr.Zero)
            {
                throw new InvalidOperationException("WinVerifyTrust returned no provider data for a trusted file.");
            }

            var signerPtr = WTHelperGetProvSignerFromChain(providerData, 0, false, 0);
            if (signerPtr == IntPtr.Zero)
            {
                throw new InvalidOperationException("WinVerifyTrust returned no signer for a trusted file.");
            }

            var signer = (CryptProviderSigner)Marshal.PtrToStructure(signerPtr, typeof(CryptProviderSigner));
            // The first certificate of the signer's chain is read as the signing certificate
            // itself.
            var certPtr = WTHelperGetProvCertFromChain(signerPtr, 0);
            if (certPtr == IntPtr.Zero)
            {
                throw new InvalidOperationException("WinVerifyTrust returned no signer certificate for a trusted file.");
            }

            var cert = (CryptProviderCert)Marshal.PtrToStructure(certPtr, typeof(CryptProviderCert));
            // from the encoded bytes: Mono can't take a certificate from a native handle
            var context = (CertContext)Marshal.PtrToStructure(cert.pCert, typeof(CertContext));
            var encoded = new byte[context.cbCertEncoded];
            Marshal.Copy(context.pbCertEncoded, encoded, 0, encoded.Length);
            info.Signer = new X509Certificate2(encoded);

            // When there are no countersigners, TimestampUtc stays null, and SignedRecently
            // reports "no trusted timestamp".
            if (signer.csCounterSigners == 0)
            {
                return;
            }

            var countersignerPtr = WTHelperGetProvSignerFromChain(providerData, 0, true, 0);
            if (countersignerPtr == IntPtr.Zero)
            {
                return;
            }

            var countersigner = (CryptProviderSigner)Marshal.PtrToStructure(countersignerPtr, typeof(CryptProviderSigner));
            // A countersigner that carries an error code yields no timestamp, and the signature
            // itself stays trusted.
            if (countersigner.dwError != 0)
            {
                return;
            }

            // The time is a FILETIME split into two 32-bit halves. For example, high 1 and low 5
            // combine to 4294967301. The low half is a uint, so it widens without sign extension
            // before the OR.
            var filetime = ((long)signer.sftVerifyAsOfHigh << 32) | signer.sftVerifyAsOfLow;
            info.TimestampUtc = DateTime.FromFileTimeUtc(filetime);
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr providerData, uint signerIndex, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certIndex);

        /// <summary>
        /// These structs are marshalled with the default sequential layout, so their field order
        /// must match the native definitions exactly.
        /// </summary>
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        private struct CryptProviderCert
        {
            public uint cbStruct;
            public IntPtr pCert;
        }

        private struct CertContext
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        private struct CryptProviderSigner
        {
            public uint cbStruct;
            public uint sftVerifyAsOfLow;
            public uint sftVerifyAsOfHigh;
            public uint csCertChain;
            public IntPtr pasCertChain;
            public uint dwSignerType;
            public IntPtr psSigner;
            public uint dwError;
            public uint csCounterSigners;
            public IntPtr pasCounterSigners;
        }

        /// <summary>
        /// This action GUID is passed to both the verify call and the close call.
        /// </summary>
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint UiNone = 2;
        private const uint RevokeNone = 0;
        private const uint ChoiceFile = 1;
        private const uint StateActionVerify = 1;
        private const uint StateActionClose = 2;
        /// <summary>
        /// These two provider flags are ORed together into dwProvFlags.
        /// </summary>
        private const uint RevocationCheckChainExcludeRoot = 0x00000080;
        private const uint DisableMd2AndMd4 = 0x00002000;
        private const uint UiContextExecute = 0;
    }
}
