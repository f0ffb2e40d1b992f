/*
 * Verifies downloaded setup data before it is used, and draws a progress bar.
 * ManifestSignature.Open parses a JSON envelope and looks up the named public key in an embedded
 * resource, which it loads once and caches. It then checks an RSA SHA-256 signature over the
 * base64 payload and returns the decoded payload bytes. InstallerSignature.Check asks
 * WinVerifyTrust about an installer file's Authenticode signature, then matches the signer's
 * simple name or organization against Config.TrustedPublishers. Rejections are thrown as
 * SignatureException. Bar is a custom-painted control that shows either a clamped fraction or a
 * sliding marquee segment, and BuildInfo holds compile-time settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyneRex.WebSetup {
    /// <summary>Подпись манифеста или установщика не прошла проверку.</summary>
    internal sealed class SignatureException : Exception {
        public SignatureException(string message) : base(message) { }
    }

    /// <summary>
    /// Манифест приходит в подписанной обертке; публичные ключи для проверки
    /// вшиты в сборку ресурсом manifest-keys.txt.
    /// </summary>
    internal static class ManifestSignature {
        /// <summary>
        /// The envelope's format field must equal this text exactly; the comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        private const string Format = "cynerex-websetup-signed";
        /// <summary>
        /// Provider type handed to CspParameters for the RSA object that Open creates.
        /// </summary>
        private const int RsaAesProvider = 24;
        /// <summary>
        /// Stays null until the first Keys() call fills it; it maps a key id to public key XML
        /// text.
        /// </summary>
        private static Dictionary<string, string> keys;

        /// <summary>
        /// Returns the decoded payload only after its signature verifies against the key named by
        /// keyId. The signature and payload fields are both base64.
        /// </summary>
        public static byte[] Open(byte[] envelope) {
            Dictionary<string, object> signed;
            try {
                // A JSON array or scalar makes the as-cast yield null, and invalid JSON throws
                // ArgumentException; both end in the same not-signed rejection below.
                signed = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(envelope))
                    as Dictionary<string, object>;
            } catch (ArgumentException) {
                signed = null;
            }
            object format;
            // A format value that is not a string becomes null through the as-cast and fails the
            // comparison.
            if (signed == null || !signed.TryGetValue("format", out format) || format as string != Format)
                throw new SignatureException("the manifest is not signed");

            object keyId, signatureText, payloadText;
            if (!signed.TryGetValue("keyId", out keyId) || !signed.TryGetValue("signature", out signatureText)
                || !signed.TryGetValue("payload", out payloadText))
                throw new SignatureException("the signed manifest is incomplete");

            string publicKey;
            // Keys() stores only ids with at least one character before the tab, so a missing or
            // non-string keyId can never match and is rejected here.
            if (!Keys().TryGetValue(keyId as string ?? "", out publicKey))
                throw new SignatureException("the manifest is signed with an unknown key " + keyId);

            byte[] payload, signature;
            try {
                // The casts throw InvalidCastException for non-string fields; the broad catch
                // reports that, and bad base64, as a damaged manifest.
                payload = Convert.FromBase64String((string)payloadText);
                signature = Convert.FromBase64String((string)signatureText);
            } catch (Exception) {
                throw new SignatureException("the signed manifest is damaged");
            }
            // PersistKeyInCsp = false keeps the imported public key from being saved in a provider
            // key container.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(
                new CspParameters(RsaAesProvider)) { PersistKeyInCsp = false }) {
                rsa.FromXmlString(publicKey);
                // VerifyData hashes the payload with SHA-256 itself and checks the PKCS#1
                // signature against that hash.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new SignatureException("the manifest signature is not valid");
            }
            Log.Write("manifest signature ok (key {0})", keyId);
            return payload;
        }

        /// <summary>
        /// Lines are trimmed, and blank lines and lines starting with # are skipped. Text before
        /// the first tab becomes the key id and the rest becomes the key XML, so
        /// "k1&lt;tab&gt;&lt;RSAKeyValue&gt;…" gives keys["k1"]. A line without a tab is ignored,
        /// and a repeated id keeps the last value.
        /// </summary>
        private static Dictionary<string, string> Keys() {
            if (keys != null) return keys;
            Dictionary<string, string> set = new Dictionary<string, string>(StringComparer.Ordinal);
            Assembly assembly = typeof(ManifestSignature).Assembly;
            using (Stream stream = assembly.GetManifestResourceStream("CyneRex.WebSetup.manifest-keys.txt")) {
                // The cache is still null after this throw, so every later Open call fails the
                // same way.
                if (stream == null) throw new SignatureException("this build has no manifest keys");
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        line = line.Trim();
                        int tab = line.IndexOf('\t');
                        if (line.Length > 0 && !line.StartsWith("#") && tab > 0)
                            set[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                }
            }
            // An empty resource still caches an empty dictionary, after which every Open call
            // fails with an unknown key.
            return keys = set;
        }
    }

    /// <summary>
    /// Проверка Authenticode-подписи установщика через WinVerifyTrust и
    /// сверка издателя со списком доверенных.
    /// </summary>
    internal static class InstallerSignature {
        /// <summary>
        /// Result code that Check treats as an unsigned file instead of an invalid signature.
        /// </summary>
        private const int NoSignature = unchecked((int)0x800B0100);
        /// <summary>
        /// Field values that Verify writes into WintrustData.
        /// </summary>
        private const uint UiNone = 2;
        private const uint RevokeNone = 0;
        private const uint ChoiceFile = 1;
        private const uint StateVerify = 1;
        private const uint StateClose = 2;
        private const uint DisableMd2Md4 = 0x00002000;
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Copied to unmanaged memory by StructureToPtr, so the field order and types must match
        /// the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustFileInfo {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WintrustData {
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

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WintrustData data);

        /// <summary>
        /// A call ends in one of three ways. The NoSignature result logs and returns. Any other
        /// nonzero result throws, with the code in hex. A zero result continues to the publisher
        /// match, which accepts either the certificate's simple name or its O= value.
        /// </summary>
        public static void Check(string path) {
            int trust = Verify(path);
            if (trust == NoSignature) {
                Log.Write("warning: the installer is not signed; relying on the signed manifest that pins its SHA-256");
                return;
            }
            if (trust != 0)
                throw new SignatureException(string.Format("the installer signature is not valid (0x{0:X8})", trust));

            X509Certificate2 cert;
            try {
                // If the signer certificate cannot be extracted from the file, that is reported as
                // an unsigned installer.
                cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            } catch (CryptographicException) {
                throw new SignatureException("the installer is not signed");
            }
            // The comparisons are ordinal, so case and spacing must match the configured entries
            // exactly. A null organization matches no non-null entry.
            string simple = cert.GetNameInfo(X509NameType.SimpleName, false);
            string org = OrganizationOf(cert);
            foreach (string trusted in Config.TrustedPublishers)
                if (string.Equals(simple, trusted, StringComparison.Ordinal)
                    || string.Equals(org, trusted, StringComparison.Ordinal)) {
                    Log.Write("installer signed by {0} ({1}, valid to {2:yyyy-MM-dd})",
                        simple, cert.Thumbprint, cert.NotAfter);
                    return;
                }
            throw new SignatureException("the installer is signed by an unexpected publisher: " + simple);
        }

        /// <summary>
        /// Decodes the subject with one name part per line and returns the first part that starts
        /// with O=, with surrounding quotes removed. For example, O="A, B" gives A, B. Returns null
        /// when the subject has no O= part.
        /// </summary>
        private static string OrganizationOf(X509Certificate2 cert) {
            string dn = cert.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines);
            foreach (string part in dn.Split('\n')) {
                string trimmed = part.Trim();
                if (trimmed.StartsWith("O="))
                    return trimmed.Substring(2).Trim('"');
            }
            return null;
        }

        /// <summary>
        /// Copies the file info to unmanaged memory because WintrustData refers to it by pointer.
        /// Runs the verify action, then repeats the call with the close action to release the state
        /// that the first call kept, and returns the first call's result.
        /// </summary>
        private static int Verify(string path) {
            WintrustFileInfo info = new WintrustFileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(WintrustFileInfo)), pcwszFilePath = path };
            IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
            try {
                Marshal.StructureToPtr(info, infoPtr, false);
                WintrustData data = new WintrustData {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WintrustData)),
                    dwUIChoice = UiNone,
                    fdwRevocationChecks = RevokeNone,
                    dwUnionChoice = ChoiceFile,
                    pFile = infoPtr,
                    dwStateAction = StateVerify,
                    dwProvFlags = DisableMd2Md4
                };
                // A local copy is needed because WinVerifyTrust takes the GUID by ref, and a
                // static readonly field cannot be passed by ref here.
                Guid generic = GenericVerifyV2;
                int result = WinVerifyTrust(IntPtr.Zero, ref generic, ref data);
                data.dwStateAction = StateClose;
                WinVerifyTrust(IntPtr.Zero, ref generic, ref data);
                return result;
            } finally {
                // DestroyStructure frees the unmanaged path string created by StructureToPtr
                // before the block itself is freed.
                Marshal.DestroyStructure(infoPtr, typeof(WintrustFileInfo));
                Marshal.FreeHGlobal(infoPtr);
            }
        }
    }

    internal interface IByteSink {
        void Write(byte[] buffer, int offset, int count);
    }

    /// <summary>Simple progress bar that animates in marquee mode.</summary>
    internal sealed class Bar : Control {
        private double value;
        private bool marquee;
        private float phase;
        public Color Fill;
        public Color Track;

        public Bar() {
            // OnPaint draws everything, into a double buffer, and ResizeRedraw repaints the
            // control after a resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public double Value {
            get { return value; }
            set {
                // Clamped to the range 0 to 1: 1.3 becomes 1 and -0.2 becomes 0.
                this.value = Math.Max(0, Math.Min(1, value));
                marquee = false;
                Invalidate();
            }
        }

        public bool Marquee {
            get { return marquee; }
            set {
                marquee = value;
                Invalidate();
            }
        }

        public void Tick() {
            if (!marquee) return;
            // Phase wraps within 0 to 1.4 in steps of 0.04, so one sweep takes 35 ticks.
            phase = (phase + 0.04f) % 1.4f;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Clearing to the parent's background hides the corners outside the rounded shapes.
            g.Clear(Parent != null ? Parent.BackColor : Color.White);
            using (SolidBrush track = new SolidBrush(Track)) Round(g, track, 0, Width);
            using (SolidBrush fill = new SolidBrush(Fill)) {
                if (marquee) {
                    // The segment is 0.4 of the width and enters from beyond the left edge, with
                    // its ends clipped to the control. With Width 200 and phase 0.2, start is -40
                    // and the segment spans 0 to 40.
                    float start = (phase - 0.4f) * Width;
                    Round(g, fill, Math.Max(0, start), Math.Min(Width, start + 0.4f * Width));
                } else if (value > 0) {
                    Round(g, fill, 0, (float)(Width * value));
                }
            }
        }

        /// <summary>
        /// Draws a pill shape from two half-circle arcs whose diameter is Height. The width is at
        /// least Height, so a zero or tiny span still draws a full circle at x0.
        /// </summary>
        private void Round(Graphics g, Brush b, float x0, float x1) {
            float d = Height;
            float w = Math.Max(d, x1 - x0);
            using (System.Drawing.Drawing2D.GraphicsPath p = new System.Drawing.Drawing2D.GraphicsPath()) {
                p.AddArc(x0, 0, d, d - 1, 90, 180);
                p.AddArc(x0 + w - d, 0, d, d - 1, 270, 180);
                p.CloseFigure();
                g.FillPath(b, p);
            }
        }
    }

    internal static class BuildInfo {
        public const string Edition = "Lite";
        /// <summary>Язык интерфейса этой сборки.</summary>
        public const string Locale = "en";
        /// <summary>Адрес манифеста. Подпись манифеста проверяется независимо
        /// от адреса (ManifestSignature.Open).</summary>
        public const string ManifestUrl = "https://downloads.example/release/websetup/lite/en/latest.json";

        public const bool RequireSignedInstaller = false;
        public const bool TestOptions = false;
    }
}
