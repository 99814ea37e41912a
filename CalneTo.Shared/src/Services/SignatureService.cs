/*
 * Checks an update manifest against an RSA signature using SHA-256 and a public key embedded in
 * the assembly as an XML resource. The signature may arrive as Base64 text or as raw bytes, and
 * DecodeSignature picks between them before verification. VerifyManifest returns false on a
 * mismatch, and throws when an argument is null or the key resource is absent or empty.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace CalneTo.Launcher.Services
{
    internal static class SignatureService
    {
        private const string EmbeddedPublicKeyResourceName = "CalneTo.Shared.update-public-key.xml";

        public static bool VerifyManifest(byte[] manifestBytes, byte[] signaturePayload)
        {
            if (manifestBytes == null)
            {
                throw new ArgumentNullException("manifestBytes");
            }

            if (signaturePayload == null)
            {
                throw new ArgumentNullException("signaturePayload");
            }

            byte[] signature = DecodeSignature(signaturePayload);
            string publicKeyXml = LoadEmbeddedPublicKeyXml();

            CspParameters cspParameters = new CspParameters();
            cspParameters.ProviderType = 24;

            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider(cspParameters))
            {
                // With PersistKeyInCsp false, the imported key is not kept in a key container once
                // the provider is disposed.
                provider.PersistKeyInCsp = false;
                provider.FromXmlString(publicKeyXml);
                // RSACryptoServiceProvider verifies PKCS#1 v1.5 signatures. VerifyData hashes the
                // manifest bytes itself, so the signature must cover exactly these bytes.
                return provider.VerifyData(manifestBytes, CryptoConfig.MapNameToOID("SHA256"), signature);
            }
        }

        /// <summary>
        /// The launcher always uses the public key compiled into the assembly so an attacker who
        /// replaces files on the patch host cannot swap the validation key for a spoofed build.
        /// </summary>
        private static string LoadEmbeddedPublicKeyXml()
        {
            Assembly assembly = typeof(SignatureService).Assembly;
            // If no resource has exactly this name, GetManifestResourceStream returns null and the
            // method throws instead of verifying.
            using (Stream stream = assembly.GetManifestResourceStream(EmbeddedPublicKeyResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException(
                        "The embedded update public key is missing from the launcher build.");
                }

                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string xml = reader.ReadToEnd();
                    if (string.IsNullOrWhiteSpace(xml))
                    {
                        throw new InvalidOperationException("The embedded update public key is empty.");
                    }

                    return xml;
                }
            }
        }

        private static byte[] DecodeSignature(byte[] payload)
        {
            // Decoding as ASCII and trimming lets a Base64 text signature end with a newline. If
            // the text is empty or not valid Base64, the original bytes are returned and used as a
            // binary signature.
            string text = Encoding.ASCII.GetString(payload).Trim();
            if (text.Length > 0)
            {
                try
                {
                    return Convert.FromBase64String(text);
                }
                catch (FormatException)
                {
                }
            }

            return payload;
        }
    }
}
