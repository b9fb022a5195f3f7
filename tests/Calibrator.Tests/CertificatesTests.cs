/*
 * Tests the config signing in Certificates. Signing a config with a PKCS#12 file leaves a
 * signature beside it, in the config name plus ".sig". The test expects that signature to verify
 * only when the signing certificate is in the current user's root store, and verification then
 * returns the auth text. Any change to the config or loss of the signature file makes verification
 * fail. A byte-array sign and verify pair is checked against the certificate file directly. The
 * root-store entry is removed in the finally block, so the machine's trust is restored even when
 * an assertion fails.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Calibrator;
using Xunit;

namespace Calibrator.Tests
{
    public class CertificatesTests
    {
        [Fact]
        public void SignedConfigVerifiesUntilChanged()
        {
            string dir = Directory.CreateTempSubdirectory("calibrator-sign").FullName;
            string p12 = SelfSigned(dir, "test.p12");
            string config = Path.Combine(dir, "scales.json.conf");
            File.WriteAllText(config, "{\"sn\":\"1\",\"lines\":[]}");

            // A certificate that chains to no trusted root proves nothing about who signed.
            Certificates.CreateSign(config, "test auth", SelfSigned(dir, "other.p12"), "secret");
            // VerifySign takes auth by ref, so it needs a value before the call; only the auth
            // returned by the successful check is asserted.
            string auth = "";
            Assert.False(Certificates.VerifySign(config, ref auth));

            // The signing certificate is trusted on this machine, as the checking machine trusts it.
            var trusted = X509CertificateLoader.LoadPkcs12FromFile(p12, "secret");
            // The current user's root store makes the added certificate a trust anchor, so a chain
            // ending at its key can be built during verification.
            using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Add(trusted);
            try
            {
                // Signing again with the trusted file must replace the earlier signature made with
                // other.p12, or the next check would still see the untrusted one.
                Certificates.CreateSign(config, "test auth", p12, "secret");
                Assert.True(Certificates.VerifySign(config, ref auth));
                Assert.Equal("test auth", auth);

                // One appended space changes the file's bytes, so the stored signature no longer
                // matches.
                File.AppendAllText(config, " ");
                Assert.False(Certificates.VerifySign(config, ref auth));

                File.Delete(config + ".sig");
                Assert.False(Certificates.VerifySign(config, ref auth));

                // This overload checks against the certificate file given, not the trust store;
                // changing the last byte from 3 to 4 must make it fail.
                byte[] data = { 1, 2, 3 };
                byte[] sig = Certificates.CreateSign(data, p12, "secret");
                Assert.True(Certificates.VerifySign(data, sig, p12, "secret"));
                Assert.False(Certificates.VerifySign(new byte[] { 1, 2, 4 }, sig, p12, "secret"));
            }
            finally
            {
                root.Remove(trusted);
            }
        }

        /// <summary>
        /// Both generated certificates carry the same subject, so the trust check cannot pass on
        /// the name alone, only on the certificate itself. The validity runs from a day before now
        /// to a day after, so a small clock difference cannot make it not yet valid.
        /// </summary>
        static string SelfSigned(string dir, string name)
        {
            string p12 = Path.Combine(dir, name);
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Calibrator test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    File.WriteAllBytes(p12, cert.Export(X509ContentType.Pkcs12, "secret"));
                }
            }
            return p12;
        }
    }
}
