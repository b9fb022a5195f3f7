/*
 * Produces and checks detached RSA signatures. Data is hashed with SHA-256 and signed with PKCS#1
 * v1.5 using the private key from a password-protected PFX file. The file-based CreateSign writes
 * a sidecar file named after the input plus ".sig". It holds three Base64 lines in a fixed order:
 * the signature, the signer's DER certificate, and a caller-supplied auth string. The file-based
 * VerifySign reads that exact layout back. The byte-array overloads form a separate pair for
 * in-memory data, and they report through return values and console messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace Calibrator
{
    internal class Certificates
    {
        public static void CreateSign(string fileName, string auth, string pkcs11FileName, string password)
        {
            if (!System.IO.File.Exists(fileName))
            {
                // A missing input file returns without writing any .sig file.
                return;
            }

            // The hash covers the UTF-8 re-encoding of the file's text, not its raw bytes. The
            // file-based VerifySign repeats these same two steps, which is why the hashes match.
            string fileData = System.IO.File.ReadAllText(fileName);

            byte[] data = System.Text.Encoding.UTF8.GetBytes(fileData);

            string signFileName = fileName + ".sig";

            // The three slots are filled in the order signature, certificate, auth. VerifySign
            // reads them back by index 0, 1 and 2.
            string[] lines = new string[3];

            //sign data with private key(in pkcs12 .pfx file!)
            byte[] signedHash = System.Security.Cryptography.SHA256.Create().ComputeHash(data);

            byte[] arrSignedHash;

            //load cert from pfx file
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate =
            new System.Security.Cryptography.X509Certificates.X509Certificate2(pkcs11FileName, password);

            //Get RSA keys
            System.Security.Cryptography.RSA myRSAKey =
            System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPrivateKey(certificate);

            DateTime CertBeginDate = certificate.NotBefore;
            DateTime CertEndDate = certificate.NotAfter;

            // The signature is made only while the local clock lies inside the certificate's
            // NotBefore to NotAfter window, with both ends inclusive.
            if (DateTime.Now >= CertBeginDate && DateTime.Now <= CertEndDate)
            {
                System.Security.Cryptography.RSAPKCS1SignatureFormatter myRSAFormatter = new System.Security.Cryptography.RSAPKCS1SignatureFormatter(myRSAKey);
                myRSAFormatter.SetHashAlgorithm("SHA256");
                arrSignedHash = myRSAFormatter.CreateSignature(signedHash);
            }
            else
            {
                Console.WriteLine("The cert is out of date.");
                // Outside that window the signature becomes a single zero byte, and the .sig file
                // is still written with it.
                arrSignedHash = new byte[1];
            }

            byte[] arrAuthData = System.Text.Encoding.UTF8.GetBytes(auth);

            lines[0] = System.Convert.ToBase64String(arrSignedHash);
            // Only the public DER certificate is embedded. This lets the verifier rebuild the
            // public key without the PFX file or its password.
            lines[1] = System.Convert.ToBase64String(certificate.GetRawCertData());
            lines[2] = System.Convert.ToBase64String(arrAuthData);

            // WriteAllLines replaces any earlier .sig file for the same input.
            System.IO.File.WriteAllLines(signFileName, lines);
        }

        /// <summary>
        /// Follows the same hash, validity-window and signing steps as the file overload, but
        /// returns the signature instead of writing it. Outside the window it returns a one-byte
        /// zero array.
        /// </summary>
        public static byte[] CreateSign(byte[] data, string pkcs11FileName, string password)
        {
            //sign data with private key(in pkcs12 .pfx file!)
            byte[] signedHash = System.Security.Cryptography.SHA256.Create().ComputeHash(data);

            byte[] arrSignedHash;

            //load cert from pfx file
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate =
            new System.Security.Cryptography.X509Certificates.X509Certificate2(pkcs11FileName, password);

            //Get RSA keys
            System.Security.Cryptography.RSA myRSAKey =
            System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPrivateKey(certificate);

            DateTime CertBeginDate = certificate.NotBefore;
            DateTime CertEndDate = certificate.NotAfter;

            if (DateTime.Now >= CertBeginDate && DateTime.Now <= CertEndDate)
            {
                System.Security.Cryptography.RSAPKCS1SignatureFormatter myRSAFormatter = new System.Security.Cryptography.RSAPKCS1SignatureFormatter(myRSAKey);
                myRSAFormatter.SetHashAlgorithm("SHA256");
                arrSignedHash = myRSAFormatter.CreateSignature(signedHash);
            }
            else
            {
                Console.WriteLine("The cert is out of date.");
                arrSignedHash = new byte[1];
            }

            return arrSignedHash;
        }

        //Verify a signature with the public key of the signer.
        public static bool VerifySign(byte[] data, byte[] signedHash, string pkcs11FileName, string password)
        {
            bool res = false;

            //verify signature with public key (in .cer file!)
            byte[] hash = System.Security.Cryptography.SHA256.Create().ComputeHash(data);

            // The PFX is opened again here only for its public key. No chain check is made, so any
            // signature produced by the same key pair verifies.
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificatePublicKey =
                new System.Security.Cryptography.X509Certificates.X509Certificate2(pkcs11FileName, password);

            //Create a new instance of RSAPKCS1SignatureDeformatter based
            // on the key in certificatePublicKey.
            System.Security.Cryptography.RSAPKCS1SignatureDeformatter rsaDeformatter =
                new System.Security.Cryptography.RSAPKCS1SignatureDeformatter(
                    System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPublicKey(certificatePublicKey));

            rsaDeformatter.SetHashAlgorithm("SHA256");

            if (rsaDeformatter.VerifySignature(hash, signedHash))
            {
                res = true;
                Console.WriteLine("The signature is valid.");
            }
            else
            {
                res = false;
                Console.WriteLine("The signature is not valid.");
            }
            return res;
        }

        /// <summary>
        /// Returns false and leaves auth unchanged when either file is missing or the .sig file
        /// does not have exactly three lines. Otherwise auth is set from the third line whether or
        /// not the signature checks out, so callers must test the return value before relying on
        /// auth.
        /// </summary>
        public static bool VerifySign(string fileName, ref string auth)
        {
            bool res = false;

            if (!System.IO.File.Exists(fileName))
            {
                return res;
            }

            string signFileName = fileName + ".sig";

            if (!System.IO.File.Exists(signFileName))
            {
                return res;
            }

            string fileData = System.IO.File.ReadAllText(fileName);

            byte[] data = System.Text.Encoding.UTF8.GetBytes(fileData);

            List<byte[]> arrLines = new List<byte[]>();

            foreach (var line in System.IO.File.ReadLines(signFileName))
            {
                // A line that is not valid Base64 makes FromBase64String throw a FormatException.
                // It is not caught here.
                byte[] lineData = System.Convert.FromBase64String(line);
                arrLines.Add(lineData);
            }

            // The count is taken after every line is decoded, so a four-line file returns false.
            if (arrLines.Count() != 3)
            {
                return res;
            }

            byte[] cert, signedHash, authData;

            signedHash = arrLines[0];
            cert = arrLines[1];
            authData = arrLines[2];

            byte[] hash = System.Security.Cryptography.SHA256.Create().ComputeHash(data);

            // The public key comes from the certificate stored in the .sig file itself, not from a
            // local key file.
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificatePublicKey =
                new System.Security.Cryptography.X509Certificates.X509Certificate2(cert);

            //Create a new instance of RSAPKCS1SignatureDeformatter based
            // on the key in certificatePublicKey.
            System.Security.Cryptography.RSAPKCS1SignatureDeformatter rsaDeformatter =
                new System.Security.Cryptography.RSAPKCS1SignatureDeformatter(
                    System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPublicKey(certificatePublicKey));

            rsaDeformatter.SetHashAlgorithm("SHA256");

            // The certificate comes with the signature, so it counts only when it chains to a
            // root that this machine trusts.
            if (certificatePublicKey.Verify() && rsaDeformatter.VerifySignature(hash, signedHash))
            {
                res = true;
                Console.WriteLine("The signature is valid.");
            }
            else
            {
                res = false;
                Console.WriteLine("The signature is not valid.");
            }

            // This runs on both the valid and the invalid path.
            auth = System.Text.Encoding.UTF8.GetString(authData);

            return res;
        }
    }
}
