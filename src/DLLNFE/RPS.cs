/*
 * Signs XML elements with an RSA certificate, chosen by serial number from the current user's
 * personal store. It then attaches an XML-DSig Signature element to a container element and
 * returns the whole document as a string. AssinarRPS uses RemoveControlCharacters to normalise
 * serials while matching, and Log to record exceptions to a file. Problems met inside its main
 * block are shown in message boxes and returned as a string that starts with an error text.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace DLLNFE
{
    /// <summary>
    /// COM clients reach this class only through IRPS, since ClassInterfaceType.None generates no
    /// class interface, and the fixed Guid keeps its class id stable.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("E60CF134-BDF5-458A-B097-C4AE72F45237")]
    public class RPS : IRPS
    {
      
        /// <summary>
        /// Returns a copy that keeps the original order but drops every character that
        /// Char.IsControl flags. Null returns null and an empty string returns empty; for example
        /// "1A\n2B" becomes "1A2B".
        /// </summary>
        public string RemoveControlCharacters(string inString)
        {
            if (inString == null) return null;

            StringBuilder newString = new StringBuilder();
            char ch;

            for (int i = 0; i < inString.Length; i++)
            {

                ch = inString[i];
                if (!Char.IsControl(ch))
                {
                    newString.Append(ch);
                }
            }
            return newString.ToString();
        }

        /// <summary>
        /// Returns the signed document on success, or "Erro ao Assinar XML" with a suffix on
        /// failure. _ATag names the elements to sign and also picks the container that receives the
        /// signature, so only "COD" and "CODEH" can produce a signed result.
        /// </summary>
        public string AssinarRPS(string serial, string _AXML, string _ATag)
        {
            string resultMsg = "Erro ao Assinar XML";

            X509Certificate2 cert = new System.Security.Cryptography.X509Certificates.X509Certificate2();
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);

            X509Certificate2Collection collection = store.Certificates;
            // Two narrower views of the store: the certificates valid now, and of those the ones
            // whose key usage includes digital signature. The matching loops below use them to
            // rank candidates.
            X509Certificate2Collection validtFiltro = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            X509Certificate2Collection assinatFiltro = validtFiltro.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, true);

            bool certEncontrado = false;
            try
            {

                // A blank serial skips all matching, leaving certEncontrado false.
                if (serial.Trim().Length > 0)
                {
                    // The three loops run from the widest to the narrowest set and each match
                    // overwrites cert, so a certificate in the valid, signature-capable set wins;
                    // within one set the last match wins. Both serials are compared after removing
                    // every character that is not a word character or whitespace, so "1A:2B" from
                    // the caller matches a stored "1A2B".
                    foreach (X509Certificate2 c in collection)
                    {
                        if (System.Text.RegularExpressions.Regex.Replace(RemoveControlCharacters(c.SerialNumber.Trim()), "[^\\w\\d\\s]", "").Equals(System.Text.RegularExpressions.Regex.Replace(serial, "[^\\w\\d\\s]", "")))
                        {
                            cert = c;
                            certEncontrado = true;
                        }
                    }
                    foreach (X509Certificate2 c in validtFiltro)
                    {
                        if (System.Text.RegularExpressions.Regex.Replace(RemoveControlCharacters(c.SerialNumber.Trim()), "[^\\w\\d\\s]", "").Equals(System.Text.RegularExpressions.Regex.Replace(serial, "[^\\w\\d\\s]", "")))
                        {
                            cert = c;
                            certEncontrado = true;
                        }
                    }
                    foreach (X509Certificate2 c in assinatFiltro)
                    {
                        if (System.Text.RegularExpressions.Regex.Replace(RemoveControlCharacters(c.SerialNumber.Trim()), "[^\\w\\d\\s]", "").Equals(System.Text.RegularExpressions.Regex.Replace(serial, "[^\\w\\d\\s]", "")))
                        {
                            cert = c;
                            certEncontrado = true;
                        }
                    }
                }

                // The message box gets a topmost owner form so it appears above other windows.
                // resultMsg keeps this suffix, so any later error text is appended after it.
                if (!certEncontrado)
                {
                    using (System.Windows.Forms.Form owner = new System.Windows.Forms.Form() { TopMost = true })
                        System.Windows.Forms.MessageBox.Show(owner, "Certificado não localizado!", "Erro");
                    resultMsg += ": Certificado não localizado";
                }
                
                // Compares the expiration date, parsed back from its local-time string, with the
                // current time. An expired certificate returns here after the message box, and the
                // finally block still closes the store.
                if (DateTime.Parse(cert.GetExpirationDateString()) <= DateTime.Now)
                {
                    using (System.Windows.Forms.Form owner = new System.Windows.Forms.Form() { TopMost = true })
                        System.Windows.Forms.MessageBox.Show(owner, "Certificado selecionado expirou!", "Certificado inválido");
                    resultMsg += ": Certificado selecionado expirou";
                    return resultMsg;
                }

                store.Close();
                XmlDocument doc = new XmlDocument();

                doc.LoadXml(_AXML);

                XmlNodeList nodelist = doc.GetElementsByTagName(_ATag);

                // If the first CertificateControlCode text holds no '-', it gets "-" plus the
                // certificate's NotAfter, so "ABC123" becomes "ABC123-" followed by that date.
                // Text that already has a dash is left alone, so repeated calls do not append
                // again. This runs before signing, so the change is covered when it lies inside a
                // signed element.
                if(doc.GetElementsByTagName("CertificateControlCode").Item(0).InnerText.Split("-".ToArray()).Length <= 1)
                {
                    doc.GetElementsByTagName("CertificateControlCode").Item(0).InnerText = doc.GetElementsByTagName("CertificateControlCode").Item(0).InnerText + "-" + cert.NotAfter.ToString();
                }

                // Each matching element is signed on its own and referenced by its id attribute as
                // "#id". The enveloped transform keeps the Signature element itself out of the
                // digest.
                foreach (XmlElement element in nodelist)
                {
                    string uri = element.Attributes.GetNamedItem("id").InnerText;

                    SignedXml signedxml = new SignedXml(element);
                    signedxml.SigningKey = cert.PrivateKey;
                    Reference reference = new Reference("#" + uri);
                    reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                    signedxml.AddReference(reference);

                    // KeyInfo carries the certificate, its subject name and the RSA key value, so
                    // a verifier can check the signature from the document alone.
                    KeyInfo keyInfo = new KeyInfo();
                    KeyInfoX509Data keyInfoData = new KeyInfoX509Data(cert);
                    keyInfoData.AddSubjectName(cert.SubjectName.Name);
                    keyInfo.AddClause(keyInfoData);
                    keyInfo.AddClause(new RSAKeyValue((System.Security.Cryptography.RSA)cert.PrivateKey));

                    signedxml.KeyInfo = keyInfo;
                    signedxml.ComputeSignature();
                    // The Signature element is assembled by hand from SignedInfo, SignatureValue
                    // and KeyInfo; the parts are imported into doc so they can be appended to it.
                    XmlElement xmldigitalsignature = doc.CreateElement("Signature", "http://www.w3.org/2000/09/xmldsig#");
                    XmlElement xmlsignedinfo = signedxml.SignedInfo.GetXml();
                    XmlElement xmlkeyinfo = signedxml.KeyInfo.GetXml();

                    XmlElement xmlsignaturevalue = doc.CreateElement("SignatureValue", xmldigitalsignature.NamespaceURI);
                    string signaturevalue = System.Convert.ToBase64String(signedxml.Signature.SignatureValue);
                    XmlText xmltext = doc.CreateTextNode(signaturevalue);
                    xmlsignaturevalue.AppendChild(xmltext);

                    xmldigitalsignature.AppendChild(doc.ImportNode(xmlsignedinfo, true));
                    xmldigitalsignature.AppendChild(xmlsignaturevalue);
                    xmldigitalsignature.AppendChild(doc.ImportNode(xmlkeyinfo, true));

                    XmlNodeList nodes = null;

                    // COD signatures go into the first CODExporter, CODEH signatures into the
                    // first ns1:CertOrigin. With several signed elements, each pass appends
                    // another Signature there, and resultMsg ends up holding the document after
                    // the last one.
                    if (_ATag == "COD")
                    {
                        nodes = doc.GetElementsByTagName("CODExporter");
                    }
                    else if (_ATag == "CODEH")
                    {
                        nodes = doc.GetElementsByTagName("ns1:CertOrigin");
                    }                    

                    if (nodes != null && nodes.Count > 0)
                    {
                        nodes[0].AppendChild(xmldigitalsignature);
                        resultMsg = doc.OuterXml;
                    }
                    else
                    {
                        resultMsg = "Erro ao identificar tag raiz de assinatura";
                    }
                }

            }

            catch (Exception ex)
            {
                // The message, trace and source come from the innermost exception, but the line
                // number comes from the first frame of the outer one; it is 0 when no symbol file
                // is available.
                Exception inner = ex;
                while (inner.InnerException != null)
                    inner = inner.InnerException;

                string dirPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                try
                {
                    // The log is appended to log.txt beside the executing assembly. Any failure to
                    // write it is ignored, so logging cannot replace the original error.
                    using (System.IO.StreamWriter w = System.IO.File.AppendText(System.IO.Path.Combine(dirPath, "log.txt")))
                    {
                        Log(inner.Message + Environment.NewLine +
                            "TRACE== " + inner.StackTrace + Environment.NewLine +
                            "SOURCE== " + inner.Source + Environment.NewLine +
                            "LINHA== " + new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber().ToString() + Environment.NewLine +
                            "ERRO== " + inner.ToString(), w);
                    }
                }
                catch (Exception) { }
                // Appends the outer exception's message, giving "Erro ao Assinar XML:" followed by
                // that message, or the earlier suffix first if one was added.
                resultMsg = resultMsg + ":" + ex.Message;
            }
            finally
            {
                store.Close();
            }
            return resultMsg;
        }

        /// <summary>
        /// Writes one entry: a blank line, then the time and date in the current culture's long
        /// formats in brackets, a tab, the message and a dashed separator. Write errors are
        /// swallowed.
        /// </summary>
        private static void Log(string msg, System.IO.TextWriter w)
        {
            try
            {
                w.Write(Environment.NewLine);
                w.Write("[{0} {1}]", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
                w.Write("\t");
                w.WriteLine(" {0}", msg);
                w.WriteLine("-----------------------");
            }
            catch (Exception) { }
        }
    }
}
