/*
 * Round-trip tests for CaSecurityCom. A class fixture imports the sender and receiver certificates
 * with their private keys into the current user's store once. Each round-trip test then calls a
 * SignEncrypt method, and Open undoes the result: it decompresses the payload, decrypts it with
 * the receiver's key mapped under the receiver serial, and verifies the sender's signature. Other
 * tests check the interface safety options, the exception messages that name an unknown serial,
 * and that malformed XML comes out as XmlException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

namespace Talvedex.Security.Tests
{
    // Puts the test certificates where the code finds them, once for the run:
    // Mono keeps a private key only where certmgr imported it, and the code's
    // store, new X509Store(StoreLocation.CurrentUser), is Mono's "MY" folder.
    public class CertificateStore
    {
        /// <summary>
        /// Both PFX files open with this password, and it is passed to certmgr and to every
        /// X509Certificate2 load, so it must match the files in data.
        /// </summary>
        public const string Password = "test";
        public const string SenderSerial = "1001";
        public const string ReceiverSerial = "2002";
        /// <summary>
        /// Field initializers run before the constructor body, so these loads need only the PFX
        /// files and not the store.
        /// </summary>
        public X509Certificate2 Sender = Load("sender");
        public X509Certificate2 Receiver = Load("receiver");

        public CertificateStore()
        {
            // Mono's CryptoConfig has no name for the AES-256 URL that .NET Framework maps to Rijndael.
            CryptoConfig.AddAlgorithm(typeof(RijndaelManaged), EncryptedXml.XmlEncAES256Url);
            X509Store store = new X509Store(StoreLocation.CurrentUser);
            // ReadWrite is needed for Add, and the finally closes the store even when the
            // exit-code Assert throws.
            store.Open(OpenFlags.ReadWrite);
            try
            {
                foreach (string name in new[] { "sender", "receiver" })
                {
                    // Output is redirected and read to the end before WaitForExit, so a full pipe
                    // cannot stall certmgr while the test waits. A nonzero exit fails the fixture
                    // and with it every test in the class.
                    Process certmgr = Process.Start(new ProcessStartInfo("certmgr", "-importKey -c -p " + Password + " My \"" + PfxPath(name) + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                    certmgr.StandardOutput.ReadToEnd();
                    certmgr.WaitForExit();
                    Assert.Equal(0, certmgr.ExitCode);
                    store.Add(Load(name));
                }
            }
            finally
            {
                store.Close();
            }
        }

        static string PfxPath(string name)
        {
            // Resolves against the test binaries' base directory, e.g. data/sender.pfx.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name + ".pfx");
        }

        static X509Certificate2 Load(string name)
        {
            return new X509Certificate2(PfxPath(name), Password, X509KeyStorageFlags.Exportable);
        }
    }

    public class CaSecurityComTests : IClassFixture<CertificateStore>
    {
        readonly CertificateStore certs;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own
        /// CaSecurityCom.
        /// </summary>
        readonly CaSecurityCom com = new CaSecurityCom();

        public CaSecurityComTests(CertificateStore certs)
        {
            this.certs = certs;
        }

        // Decompresses a payload, decrypts it with the receiver's key and checks the sender's signature.
        XmlDocument Open(string payload)
        {
            XmlDocument doc = new XmlDocument();
            // Whitespace nodes are kept, so the signed content is checked exactly as it was
            // received.
            doc.PreserveWhitespace = true;
            doc.LoadXml(Encoding.Default.GetString(com.decompress(payload)));
            Assert.Equal("EncryptedData", doc.DocumentElement.LocalName);

            EncryptedXml encryptedXml = new EncryptedXml(doc);
            // DecryptDocument finds the key by name, so the encrypted key must carry the receiver
            // serial as its key name.
            encryptedXml.AddKeyNameMapping(CertificateStore.ReceiverSerial, certs.Receiver.PrivateKey);
            encryptedXml.DecryptDocument();

            // Takes the first XML-DSig Signature in the decrypted document. It must be a child of
            // the root element, because it is removed from DocumentElement below.
            XmlElement signature = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            SignedXml signedXml = new SignedXml(doc);
            signedXml.LoadXml(signature);
            // Passing true checks only the signature value against the sender certificate's public
            // key, not the certificate's chain.
            Assert.True(signedXml.CheckSignature(certs.Sender, true));
            // With the signature removed, what remains is the original content, which the
            // round-trip tests compare with their input.
            doc.DocumentElement.RemoveChild(signature);
            return doc;
        }

        [Fact]
        public void SignEncryptXmlFileRoundTripsTheFile()
        {
            string file = Path.GetTempFileName();
            byte[] bytes = Encoding.UTF8.GetBytes("file contents \u00e9\n");
            File.WriteAllBytes(file, bytes);
            try
            {
                XmlDocument doc = Open(com.SignEncryptXmlFile(file, CertificateStore.SenderSerial, CertificateStore.ReceiverSerial));
                Assert.Equal("zipdata", doc.DocumentElement.Name);
                // For files, the root holds a second compressed payload. Decompressing it must
                // give back the exact bytes, including the UTF-8 é and the newline.
                Assert.Equal(bytes, com.decompress(doc.DocumentElement.InnerText));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SignEncryptXmlDataRoundTripsTheXml()
        {
            string xml = "<order id=\"7\"><item>x</item></order>";
            // OuterXml must equal the input string exactly, so any whitespace or attribute change
            // made on the way fails the test.
            Assert.Equal(xml, Open(com.SignEncryptXmlData(xml, CertificateStore.SenderSerial, CertificateStore.ReceiverSerial)).OuterXml);
        }

        [Fact]
        public void SignEncryptXmlWsRoundTripsTheXml()
        {
            string xml = "<request><body>y</body></request>";
            Assert.Equal(xml, Open(com.SignEncryptXmlWs(xml, CertificateStore.SenderSerial, CertificateStore.ReceiverSerial)).OuterXml);
        }

        [Fact]
        public void InterfaceSafetyRefusesUntrustedCallers()
        {
            Guid riid = Guid.Empty;
            int supported, enabled;
            // A result of 0 is success. Both masks come back as 2 for any interface id, here the
            // empty Guid.
            Assert.Equal(0, com.GetInterfaceSafetyOptions(ref riid, out supported, out enabled));
            Assert.Equal(2, supported);
            Assert.Equal(2, enabled);
            // Asking for option 1, IObjectSafety's untrusted-caller flag, fails with a nonzero
            // result, while asking for 2 succeeds.
            Assert.NotEqual(0, com.SetInterfaceSafetyOptions(ref riid, 1, 1));
            Assert.Equal(0, com.SetInterfaceSafetyOptions(ref riid, 2, 2));
        }

        [Fact]
        public void UnknownSerialsThrowNamingTheSerial()
        {
            string file = Path.GetTempFileName();
            try
            {
                // Runs the same checks against all three entry points; the file call uses an empty
                // temp file.
                Func<string, string, string>[] calls =
                {
                    (s, r) => com.SignEncryptXmlFile(file, s, r),
                    (s, r) => com.SignEncryptXmlData("<a/>", s, r),
                    (s, r) => com.SignEncryptXmlWs("<a/>", s, r),
                };
                foreach (var call in calls)
                {
                    // Only one serial is bad per call, and the message must say which side failed
                    // and give the serial in brackets.
                    Assert.Contains("Sender's X.509 certificate serial [ABCD]", Assert.Throws<CryptographicException>(() => call("ABCD", CertificateStore.ReceiverSerial)).Message);
                    Assert.Contains("Receiver's X.509 certificate serial [ABCE]", Assert.Throws<CryptographicException>(() => call(CertificateStore.SenderSerial, "ABCE")).Message);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void MalformedXmlThrowsXmlException()
        {
            // "<a>" has no end tag. The parser's XmlException must reach the caller as it is, not
            // as another exception type.
            Assert.Throws<XmlException>(() => com.SignEncryptXmlData("<a>", CertificateStore.SenderSerial, CertificateStore.ReceiverSerial));
            Assert.Throws<XmlException>(() => com.SignEncryptXmlWs("<a>", CertificateStore.SenderSerial, CertificateStore.ReceiverSerial));
        }
    }
}
