// Stand-in for the signature checks of Evritra.CertificateValidation (XMLFileValidator, FileValidator, TrustStatus):
// XML-DSig with SignedXml, Authenticode with Mono.Security; the signer must be O=Evritra (root trust aside).
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Mono.Security.Authenticode;

namespace Evritra.CertificateValidation
{
    public enum TrustStatus
    {
        Success,
        NotSigned,
        InvalidSignature,
        OtherPublisher
    }

    public class XMLFileValidator
    {
        // Success for a valid enveloped signature over the whole document by a certificate in its KeyInfo whose subject has O=Evritra.
        public TrustStatus GetTrustStatus(string file)
        {
            try
            {
                var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                document.Load(file);
                XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count != 1)
                {
                    return TrustStatus.NotSigned;
                }

                var signedXml = new SignedXml(document);
                signedXml.LoadXml((XmlElement)signatures[0]);
                X509Certificate2 certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>()
                    .SelectMany(data => data.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
                bool wholeDocument = signedXml.SignedInfo.References.Cast<Reference>().Any(reference => reference.Uri == string.Empty);
                if (certificate == null || !wholeDocument || !signedXml.CheckSignature(certificate, true))
                {
                    return TrustStatus.InvalidSignature;
                }

                return Signer.IsEvritra(certificate.SubjectName) ? TrustStatus.Success : TrustStatus.OtherPublisher;
            }
            catch (Exception)
            {
                return TrustStatus.InvalidSignature;
            }
        }
    }

    public static class FileValidator
    {
        // Success for a PE file whose Authenticode signature verifies and whose signer's subject has O=Evritra.
        public static TrustStatus GetTrustStatus(string file)
        {
            try
            {
                var deformatter = new AuthenticodeDeformatter(file);
                if (deformatter.SigningCertificate == null)
                {
                    return TrustStatus.NotSigned;
                }

                // Reason: 0 trusted, 6 signature and hash good but the root is not trusted here; others are bad signatures.
                if (deformatter.Reason != 0 && deformatter.Reason != 6)
                {
                    return TrustStatus.InvalidSignature;
                }

                return Signer.IsEvritra(new X509Certificate2(deformatter.SigningCertificate.RawData).SubjectName)
                    ? TrustStatus.Success : TrustStatus.OtherPublisher;
            }
            catch (Exception)
            {
                return TrustStatus.NotSigned;
            }
        }
    }

    internal static class Signer
    {
        public static bool IsEvritra(X500DistinguishedName subject)
        {
            return subject.Decode(X500DistinguishedNameFlags.UseNewLines).Split('\n').Any(part => part.Trim() == "O=Evritra");
        }
    }
}
