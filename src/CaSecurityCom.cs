using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.IO;
using System.IO.Compression;

namespace Talvedex.Security
{
    /// <summary>
    /// ClassInterfaceType.None exposes only IComObject to COM, so public members missing from that
    /// interface cannot be reached by COM clients. Events are raised through IComEvents, and
    /// changing this CLSID breaks existing registrations.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None), Guid("9835958A-DF02-4CE6-98AB-B987D8D4E607"), ComSourceInterfaces(typeof(IComEvents))]
    public class CaSecurityCom : IComObject, IObjectSafety
    {

        /// <summary>
        /// IObjectSafety flag bits. Only UNTRUSTED_DATA is ever reported or accepted below.
        /// </summary>
        private const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        private const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;
        private const int S_OK = 0;
        /// <summary>
        /// E_FAIL as an HRESULT; unchecked is needed because 0x80004005 is above int.MaxValue.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);

        [ComVisible(false)]
        public delegate void MyFirstEventHandler(string args);
        /// <summary>
        /// COM sinks bind to this event by name, so it must match the method name in IComEvents.
        /// </summary>
        public event MyFirstEventHandler MyFirstEvent;
        [ComVisible(false)]
        private void OnMyFirstEvent(string args)
        {
            // With no subscriber, raising the event does nothing.
            if (MyFirstEvent != null)
            {
                MyFirstEvent(args);
            }
        }

        /// <summary>
        /// The file bytes are gzipped, Base64-encoded and wrapped in a &lt;zipdata&gt; element.
        /// That element is signed and then encrypted as a whole.
        /// </summary>
        public string SignEncryptXmlFile(string file, string sender_serial, string receiver_serial)
        {
            // Create the data to sign.
            XmlDocument _xml_file = new XmlDocument();
            X509Certificate2 _sender_X509Certificat = null;
            X509Certificate2 _receiver_X509Certificat = null;
            String _zip_data = "";

            _zip_data = compressFileBase64(file);

            XmlElement root = _xml_file.CreateElement("zipdata");
            XmlText text = _xml_file.CreateTextNode(_zip_data);

            // The root must be attached before signing, because SignXml appends the signature to
            // DocumentElement.
            _xml_file.AppendChild(root);
            root.AppendChild(text);

            // Get the sender's and the receiver's certificates from the store.

            _sender_X509Certificat = GetX509CertificateBySerialNumber(sender_serial);
            // A missing certificate stops the call before any signing or encryption, and the
            // message names the serial.
            if (_sender_X509Certificat == null)
            {
                throw new CryptographicException("The Sender's X.509 certificate serial [" + sender_serial + "] not found.");
            }
            _receiver_X509Certificat = GetX509CertificateBySerialNumber(receiver_serial);
            if (_receiver_X509Certificat == null)
            {
                throw new CryptographicException("The Receiver's X.509 certificate serial [" + receiver_serial + "] not found.");
            }

            // Sign the XML document. 
            SignXml(_xml_file, _sender_X509Certificat);

            // Encrypt the document element for the receiver.
            // Decryption requires that you have the X.509 
            // certificate (which contains the public key) 
            // and the related private key. 

            EncryptXml(_xml_file, _receiver_X509Certificat);

            // Signing runs before encryption, so the Signature element ends up inside the
            // encrypted block and the receiver must decrypt before verifying. The XML text is
            // encoded with Encoding.Default, then gzipped and Base64-encoded.
            return compressStringBase64(Encoding.Default.GetBytes(_xml_file.OuterXml));
        }

        public string SignEncryptXmlData(string xmldata, string sender_serial, string receiver_serial)
        {
            // Load the data to sign.
            XmlDocument _xml_file = new XmlDocument();
            X509Certificate2 _sender_X509Certificat = null;
            X509Certificate2 _receiver_X509Certificat = null;

            // The input must be well-formed XML with a document element; otherwise LoadXml throws
            // before any certificate lookup.
            _xml_file.LoadXml(xmldata);

            // Get the sender's and the receiver's certificates from the store.

            _sender_X509Certificat = GetX509CertificateBySerialNumber(sender_serial);
            if (_sender_X509Certificat == null)
            {
                throw new CryptographicException("The Sender's X.509 certificate serial [" + sender_serial + "] not found.");
            }
            _receiver_X509Certificat = GetX509CertificateBySerialNumber(receiver_serial);
            if (_receiver_X509Certificat == null)
            {
                throw new CryptographicException("The Receiver's X.509 certificate serial [" + receiver_serial + "] not found.");
            }

            // Sign the XML document. 
            SignXml(_xml_file, _sender_X509Certificat);

            // Encrypt the document element for the receiver.
            EncryptXml(_xml_file, _receiver_X509Certificat);

            return compressStringBase64(Encoding.Default.GetBytes(_xml_file.OuterXml));
        }
        /// <summary>
        /// Runs the same steps as SignEncryptXmlData on an XML string.
        /// </summary>
        public string SignEncryptXmlWs(string xmldata, string sender_serial, string receiver_serial)
        {
            // Load the data to sign.
            XmlDocument _xml_file = new XmlDocument();
            X509Certificate2 _sender_X509Certificat = null;
            X509Certificate2 _receiver_X509Certificat = null;

            _xml_file.LoadXml(xmldata);

            // Get the sender's and the receiver's certificates from the store.

            _sender_X509Certificat = GetX509CertificateBySerialNumber(sender_serial);
            if (_sender_X509Certificat == null)
            {
                throw new CryptographicException("The Sender's X.509 certificate serial [" + sender_serial + "] not found.");
            }
            _receiver_X509Certificat = GetX509CertificateBySerialNumber(receiver_serial);
            if (_receiver_X509Certificat == null)
            {
                throw new CryptographicException("The Receiver's X.509 certificate serial [" + receiver_serial + "] not found.");
            }

            // Sign the XML document. 
            SignXml(_xml_file, _sender_X509Certificat);

            // Encrypt the document element for the receiver.
            EncryptXml(_xml_file, _receiver_X509Certificat);

            return compressStringBase64(Encoding.Default.GetBytes(_xml_file.OuterXml));
        }
        /// <summary>
        /// Reverses the Base64 and gzip steps and returns raw bytes; callers must decode them with
        /// the encoding used when packing. Bad Base64 throws FormatException.
        /// </summary>
        public byte[] decompress(string encodedData)
        {
            byte[] data = Convert.FromBase64String(encodedData);
            using (var inStream = new MemoryStream(data))
            using (var zipStream = new GZipStream(inStream, CompressionMode.Decompress))
            using (var outStream = new MemoryStream())
            {
                byte[] buffer = new byte[4096];

                int read;
                while ((read = zipStream.Read(buffer, 0, buffer.Length)) > 0)
                    outStream.Write(buffer, 0, read);

                return outStream.ToArray();
            }
        }
        private string compressStringBase64(byte[] data)
        {
            byte[] compressed = null;
            using (var outStream = new MemoryStream())
            using (var tinyStream = new GZipStream(outStream, CompressionMode.Compress))
            {
                tinyStream.Write(data, 0, data.Length);
                // Closing writes the gzip trailer, so without it the output would be cut short.
                // ToArray still works on the closed MemoryStream.
                tinyStream.Close();
                compressed = outStream.ToArray();
            }

            if (compressed == null)
                throw new ArgumentNullException("Compression Error");

            return Convert.ToBase64String(compressed);
        }
        private string compressFileBase64(String fileName)
        {
            byte[] data = File.ReadAllBytes(fileName);
            byte[] compressed = null;
            using (var outStream = new MemoryStream())
            using (var tinyStream = new GZipStream(outStream, CompressionMode.Compress))
            {
                tinyStream.Write(data, 0, data.Length);
                tinyStream.Close();
                compressed = outStream.ToArray();
            }

            if (compressed == null)
                throw new ArgumentNullException("Compression Error");

            return Convert.ToBase64String(compressed);
        }
        public int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions,
                                             out int pdwEnabledOptions)
        {
            // The methods read local files and sign with the user's private key,
            // so the control is not safe for untrusted callers.
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_DATA;
            // The same options are reported for every riid.
            pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_DATA;
            return S_OK;
        }

        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask,
                                             int dwEnabledOptions)
        {
            // Fails only if a caller tries to turn on a bit other than UNTRUSTED_DATA. Example:
            // mask 3 with enabled 1 gives 3 & 1 & ~2 = 1, so E_FAIL; mask 3 with enabled 2 gives
            // 0, so S_OK.
            if ((dwOptionSetMask & dwEnabledOptions & ~INTERFACESAFE_FOR_UNTRUSTED_DATA) != 0)
                return E_FAIL;
            return S_OK;
        }

        // Get a X509 certificate from the current user's certificate store.
        // subject is a string that contains the certificate's subject 
        // distinguished name.
        private X509Certificate2 GetX509CertificateBySubject(string subjectName)
        {
            X509Store _certStore = new X509Store(StoreLocation.CurrentUser);
            _certStore.Open(OpenFlags.ReadOnly);

            try
            {
                _certStore.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection _certCol = _certStore.Certificates;
                X509Certificate2Collection _signingCert = _certCol.Find(X509FindType.FindBySubjectDistinguishedName, subjectName, false);

                if (_signingCert.Count == 0)
                    return null;
                return _signingCert[0];
            }
            finally
            {
                _certStore.Close();
            }
        }
        // Get a X509 certificate from the current user's certificate store.
        // serialNumber is a string that contains the certificate's serial number.
        private X509Certificate2 GetX509CertificateBySerialNumber(string serialNumber)
        {
            // The CurrentUser "My" store. validOnly is false, so expired or untrusted certificates
            // still match. The first match is returned, or null if none.
            X509Store _certStore = new X509Store(StoreLocation.CurrentUser);
            _certStore.Open(OpenFlags.ReadOnly);

            try
            {
                _certStore.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection _certCol = _certStore.Certificates;
                X509Certificate2Collection _signingCert = _certCol.Find(X509FindType.FindBySerialNumber, serialNumber, false);

                if (_signingCert.Count == 0)
                    return null;
                return _signingCert[0];
            }
            finally
            {
                // The store is closed even when Find throws.
                _certStore.Close();
            }
        }

        // Sign an XML document and append the signature to it.
        private void SignXml(XmlDocument xmlDoc, X509Certificate2 certificate)
        {

            // Load the certificate into an RSACryptoServiceProvider object.
            RSACryptoServiceProvider csp = (RSACryptoServiceProvider)certificate.PrivateKey;

            // Create a SignedXml object.
            SignedXml signedXml = new SignedXml(xmlDoc);

            // Add the key to the SignedXml document.
            signedXml.SigningKey = csp;

            // If the provider reports neither URL, SignatureMethod is left for SignedXml to
            // choose.
            if (csp.SignatureAlgorithm.Equals(SignedXml.XmlDsigRSASHA1Url))
            {
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            }
            else if (csp.SignatureAlgorithm.Equals(SignedXml.XmlDsigRSASHA256Url))
            {
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            }

            // Create a reference to be signed.
            Reference reference = new Reference();
            // An empty Uri signs the whole document. The enveloped transform leaves the Signature
            // element out of the digest, so appending it afterwards keeps the signature valid.
            reference.Uri = "";

            // Add an enveloped transformation to the reference.
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);

            // Add the reference to the SignedXml object.
            signedXml.AddReference(reference);

            // Create a new KeyInfo object.
            KeyInfo keyInfo = new KeyInfo();
            // Embeds the sender certificate so a verifier can check the signature without a store
            // lookup.
            keyInfo.AddClause(new KeyInfoX509Data(certificate));

            // Add the KeyInfo object to the SignedXml object.
            signedXml.KeyInfo = keyInfo;

            // Compute the signature.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save 
            // it to an XmlElement object.
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // Append the element to the XML document.
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));


        }

        /// <summary>
        /// Replaces the document element with EncryptedData. Its content is encrypted under a fresh
        /// AES-256 key, and that key is wrapped with the receiver's RSA public key using PKCS#1
        /// v1.5.
        /// </summary>
        private void EncryptXml(XmlDocument xmlDoc, X509Certificate2 certificate)
        {
            const String _id = "EncryptionID";

            // PublicKey
            RSACryptoServiceProvider _provider = (RSACryptoServiceProvider)certificate.PublicKey.Key;

            // Take the document element of the XmlDocument
            // object as the element to encrypt.
            XmlElement elementToEncrypt = xmlDoc.DocumentElement;
            RijndaelManaged rm = null;


            // Throw an XmlException if the element was not found.
            if (elementToEncrypt == null)
            {
                throw new XmlException("The specified element was not found");

            }

            try
            {


                // Create a new Rijndael key.

                rm = new RijndaelManaged();
                // Must stay 256 to agree with XmlEncAES256Url below.
                rm.KeySize = 256;

                // Create a new instance of the EncryptedXml class 
                // and use it to encrypt the XmlElement with the 
                // symmetric key.

                EncryptedXml eXml = new EncryptedXml();

                // false encrypts the whole element including its tag, which matches
                // XmlEncElementUrl and the false passed to ReplaceElement.
                byte[] encryptedElement = eXml.EncryptData(elementToEncrypt, rm, false);

                EncryptedData encryptedData = new EncryptedData();
                encryptedData.Type = EncryptedXml.XmlEncElementUrl;
                // The DataReference below points to this Id, so both must use the same value.
                encryptedData.Id = _id;
                encryptedData.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url);

                EncryptedKey encryptedKey = new EncryptedKey();
                // false selects PKCS#1 v1.5 padding, matching XmlEncRSA15Url.
                byte[] encryptedKeyText = EncryptedXml.EncryptKey(rm.Key, _provider, false);
                encryptedKey.CipherData = new CipherData(encryptedKeyText);
                encryptedKey.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url);

                DataReference dataReference = new DataReference();


                dataReference.Uri = "#" + _id;
                encryptedKey.AddReference(dataReference);

                encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));



                KeyInfoName keyInfoName = new KeyInfoName();
                // Carries the receiver's certificate serial so the receiver can find the private
                // key to unwrap the AES key.
                keyInfoName.Value = certificate.GetSerialNumberString();
                encryptedKey.KeyInfo.AddClause(keyInfoName);

                encryptedData.CipherData.CipherValue = encryptedElement;

                EncryptedXml.ReplaceElement(elementToEncrypt, encryptedData, false);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (rm != null)
                {
                    // Clears the symmetric key whether or not encryption succeeded.
                    rm.Clear();
                }
            }
        }

        /// <summary>
        /// Nothing is held between calls; each call closes its store and clears its AES key itself.
        /// </summary>
        public void Dispose()
        {

        }

        
    }
}
