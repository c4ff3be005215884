/*
 * Checks that RPS.AssinarRPS finds a certificate by serial in the test store and signs COD and
 * CODEH documents under the expected parent. It also checks that the COD control code is stamped
 * with the certificate's expiry and that each failure comes back as a returned message, a message
 * box or a log line. Signatures are verified against TestStore.Valid, and RemoveControlCharacters
 * is tested on its own.
 */
using DLLNFE;
using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace Security.Tests
{
    public class RPSTests
    {
        /// <summary>
        /// COD sample whose CODExporter element should receive the signature.
        /// </summary>
        const string Cod = "<CODDocument><COD id=\"C1\"><CertificateControlCode>ABC123</CertificateControlCode><CODExporter><Name>Exportador</Name></CODExporter></COD></CODDocument>";
        /// <summary>
        /// CODEH sample under a prefixed root, which itself should receive the signature.
        /// </summary>
        const string Codeh = "<ns1:CertOrigin xmlns:ns1=\"urn:cod\"><CODEH id=\"E1\"><CertificateControlCode>ABC-123</CertificateControlCode></CODEH></ns1:CertOrigin>";

        readonly IRPS rps = new RPS();

        public RPSTests()
        {
            // Sets up the test store before RPS first opens one, also in tests that use no certificate.
            Assert.NotNull(TestStore.Valid);
        }

        /// <summary>
        /// Inserts a colon after every two characters, so "0A1B2C" becomes "0A:1B:2C". It needs an
        /// even length of at least two, because each Substring(i, 2) takes two characters.
        /// </summary>
        static string WithColons(string serial)
        {
            string result = serial.Substring(0, 2);
            for (int i = 2; i < serial.Length; i += 2)
                result += ":" + serial.Substring(i, 2);
            return result;
        }

        /// <summary>
        /// Requires that the first Signature sits under the given parent and carries exactly one
        /// X509Data and one RSAKeyValue. The parsed document is returned so callers can inspect the
        /// signed content.
        /// </summary>
        static XmlDocument CheckedSignature(string signed, string parent)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(signed);
            XmlElement signature = (XmlElement)doc.GetElementsByTagName("Signature")[0];
            Assert.Equal(parent, signature.ParentNode.Name);
            Assert.Equal(1, signature.GetElementsByTagName("X509Data").Count);
            Assert.Equal(1, signature.GetElementsByTagName("RSAKeyValue").Count);
            SignedXml signedXml = new SignedXml(doc);
            signedXml.LoadXml(signature);
            // With verifySignatureOnly set to true, only the signature is checked against the
            // certificate's public key, not the certificate chain.
            Assert.True(signedXml.CheckSignature(TestStore.Valid, true));
            return doc;
        }

        [Fact]
        public void SignsCodWithSeparatedSerialAndDatesTheControlCode()
        {
            // The colon-separated form of the serial must still find the same certificate.
            string signed = rps.AssinarRPS(WithColons(TestStore.Valid.SerialNumber), Cod, "COD");
            XmlDocument doc = CheckedSignature(signed, "CODExporter");
            // The control code gains "-" followed by the certificate's NotAfter as text, so
            // "ABC123" becomes "ABC123-" plus that date.
            Assert.Equal("ABC123-" + TestStore.Valid.NotAfter, doc.GetElementsByTagName("CertificateControlCode")[0].InnerText);
        }

        [Fact]
        public void SignsCodehIntoCertOriginWithoutSecondDate()
        {
            string signed = rps.AssinarRPS(TestStore.Valid.SerialNumber, Codeh, "CODEH");
            XmlDocument doc = CheckedSignature(signed, "ns1:CertOrigin");
            // The CODEH control code must come back exactly as given.
            Assert.Equal("ABC-123", doc.GetElementsByTagName("CertificateControlCode")[0].InnerText);
        }

        [Theory]
        [InlineData(" ")]
        [InlineData("0123")]
        public void UnknownOrBlankSerialIsNotFound(string serial)
        {
            string result = null;
            // A blank serial and one that is too short both fail the lookup. The box is captioned
            // "Erro", and its message is also returned.
            string caption = MessageBoxes.Answer(DialogResult.OK, () => result = rps.AssinarRPS(serial, Cod, "COD"));
            Assert.Equal("Erro", caption);
            Assert.StartsWith("Erro ao Assinar XML: Certificado não localizado", result);
        }

        [Fact]
        public void ExpiredCertificateIsRefused()
        {
            string result = null;
            string caption = MessageBoxes.Answer(DialogResult.OK, () => result = rps.AssinarRPS(TestStore.Expired.SerialNumber, Cod, "COD"));
            Assert.Equal("Certificado inválido", caption);
            // An expired certificate gets its own caption and an exact returned message.
            Assert.Equal("Erro ao Assinar XML: Certificado selecionado expirou", result);
        }

        /// <summary>
        /// Cases: a CODExporter tag, a COD without a CODExporter child, and an unknown tag. The
        /// last gets only the generic message, with no detail.
        /// </summary>
        [Theory]
        [InlineData("CODExporter", "<COD id=\"C1\"><CertificateControlCode>A</CertificateControlCode><CODExporter id=\"X\" /></COD>", "Erro ao identificar tag raiz de assinatura")]
        [InlineData("COD", "<COD id=\"C1\"><CertificateControlCode>A</CertificateControlCode></COD>", "Erro ao identificar tag raiz de assinatura")]
        [InlineData("NFE", Cod, "Erro ao Assinar XML")]
        public void TagWithoutSignatureParent(string tag, string xml, string expected)
        {
            Assert.Equal(expected, rps.AssinarRPS(TestStore.Valid.SerialNumber, xml, tag));
        }

        [Theory]
        [InlineData("<COD id=\"C1\"><CODExporter /></COD>")]
        [InlineData("<COD ID=\"C1\"><CertificateControlCode>A</CertificateControlCode><CODExporter /></COD>")]
        public void FailureIsReturnedAndLogged(string xml)
        {
            // The log is expected beside the RPS assembly. Its length is read before the call (0
            // if the file is absent), and any growth proves a line was written.
            string log = Path.Combine(Path.GetDirectoryName(typeof(RPS).Assembly.Location), "log.txt");
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            string result = rps.AssinarRPS(TestStore.Valid.SerialNumber, xml, "COD");
            Assert.StartsWith("Erro ao Assinar XML:", result);
            Assert.True(new FileInfo(log).Length > before);
        }

        [Fact]
        public void RemoveControlCharactersDropsThemAndKeepsNull()
        {
            // Tab, NUL, CR and LF are all dropped, and a null input returns null instead of
            // throwing.
            Assert.Equal("abc", rps.RemoveControlCharacters("a\tb\u0000c\r\n"));
            Assert.Null(rps.RemoveControlCharacters(null));
        }
    }
}
