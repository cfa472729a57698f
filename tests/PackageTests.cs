/*
 * xUnit tests that pass PackageBuilder packages to DownloadHandler's four entry points and to
 * PKCS7 directly. Good is built once for the class. Each broken package changes one property.
 * DownloadHandler must refuse it with category 101, and the matching PKCS7 check must fail with a
 * given error. The last test re-verifies both signatures with BouncyCastle against the builder's
 * keys, which shows that PKCS7 hands out exactly the bytes that were signed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Xunit;
using Zenmerex.PKCS;
using Zenmerex.SecureDownloader;

namespace Zenmerex.Tests
{
    public class PackageTests
    {
        private static readonly byte[] Good = PackageBuilder.Build();

        [Fact]
        public void OpensAPackageFromFile()
        {
            // GetTempFileName creates an empty file, which the next line overwrites.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Good);
            Assert.NotNull(DownloadHandler.CreateFromFile(path));
            File.Delete(path);
        }

        [Fact]
        public void OpensAPackageFromStream()
        {
            Assert.NotNull(DownloadHandler.CreateFromStream(new MemoryStream(Good)));
        }

        [Fact]
        public void OpensAPackageFromBuffer()
        {
            Assert.NotNull(DownloadHandler.CreateFromBuffer(Good));
        }

        [Fact]
        public async Task OpensAPackageFromURL()
        {
            // Port 0 makes the system pick a free port; the listener is stopped so that
            // HttpListener can then bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string prefix = String.Format("http://127.0.0.1:{0}/", ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();

            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add(prefix);
                server.Start();
                // Answers a single request with the whole package, then closes the response.
                Task serve = server.GetContextAsync().ContinueWith(t =>
                {
                    t.Result.Response.OutputStream.Write(Good, 0, Good.Length);
                    t.Result.Response.Close();
                });

                // The download runs on a pool thread so that the test's own thread is not held
                // while the server answers.
                Assert.NotNull(await Task.Run(() => DownloadHandler.CreateFromURL(prefix + "package.p7")));
                // Awaiting the server task raises any error from the serving side in the test.
                await serve;
            }
        }

        [Fact]
        public void RejectsMissingAndBrokenPackagesByCategory()
        {
            DownloadHandlerException missing = Assert.Throws<DownloadHandlerException>(
                () => DownloadHandler.CreateFromFile(Path.Combine(Path.GetTempPath(), "no-such-package.p7")));
            Assert.Equal(100, missing.ErrorCategory);

            // The signer names the root as issuer but is signed with OtherKey, so the chain check
            // reports the intermediate certificate.
            byte[] brokenChain = PackageBuilder.Build(signerIssuerKey: PackageBuilder.OtherKey.Private);
            Assert.Equal(101, Assert.Throws<DownloadHandlerException>(() => DownloadHandler.CreateFromBuffer(brokenChain)).ErrorCategory);
            PKCS7 pkcs7 = new PKCS7(brokenChain);
            Assert.False(pkcs7.VerifyX509Chain());
            Assert.Contains("intermediate certificate", pkcs7.Error);

            // The signer certificate expired a day ago; the root is still valid.
            byte[] expired = PackageBuilder.Build(signerNotAfter: DateTime.UtcNow.AddDays(-1));
            Assert.Equal(101, Assert.Throws<DownloadHandlerException>(() => DownloadHandler.CreateFromBuffer(expired)).ErrorCategory);
            pkcs7 = new PKCS7(expired);
            Assert.False(pkcs7.VerifyX509Structure());
            Assert.Equal("The X509 certificate has expired.", pkcs7.Error);

            // The added signing-time attribute makes four signed attributes.
            byte[] fourAttributes = PackageBuilder.Build(signingTime: true);
            Assert.Equal(101, Assert.Throws<DownloadHandlerException>(() => DownloadHandler.CreateFromBuffer(fourAttributes)).ErrorCategory);
            pkcs7 = new PKCS7(fourAttributes);
            Assert.False(pkcs7.VerifyPKCS7Structure());
            Assert.Equal("The number of signed attributes is incorrect.", pkcs7.Error);
        }

        [Fact]
        public void HandsOutSignerDetailsAndWhatWasSigned()
        {
            PKCS7 pkcs7 = new PKCS7(Good);

            // After a return of 0, the name properties describe the root, the first certificate in
            // the collection.
            Assert.Equal(0, pkcs7.GetX509Certificate());
            Assert.Equal("Test Root", pkcs7.CommonName);
            Assert.Equal("Zenmerex Test", pkcs7.Organization);
            Assert.Equal("DE", pkcs7.CountryCode);
            Assert.Equal("Test Root", pkcs7["CN"]);

            byte[] content = null;
            Assert.Equal(0, pkcs7.GetDataContent(ref content));
            Assert.Equal(PackageBuilder.Content, content);

            byte[] signature = null;
            byte[] setOfDigests = null;
            Assert.Equal(0, pkcs7.GetSignature(ref signature));
            Assert.True(pkcs7.GetSetOfDigests(ref setOfDigests, null));
            // 0x31 is the DER tag of a SET, so these are the signed attributes in the form that
            // was signed.
            Assert.Equal(0x31, setOfDigests[0]);
            // The signer's signature verifies over exactly these bytes.
            Assert.True(Verifies(PackageBuilder.SignerKey.Public, setOfDigests, signature));

            Assert.Equal(2, pkcs7.GetCertificationCollection());
            byte[] certificate = null;
            byte[] certificateSignature = null;
            // Index 1 is the signer; certificate holds its to-be-signed part, which the root's
            // public key must verify.
            Assert.True(pkcs7.GetCertAndSignature(1, ref certificate, ref certificateSignature));
            Assert.Equal("CN=Test Signer,O=Zenmerex Test,C=DE", TbsCertificateStructure.GetInstance(certificate).Subject.ToString());
            Assert.True(Verifies(PackageBuilder.RootKey.Public, certificate, certificateSignature));
        }

        private static bool Verifies(AsymmetricKeyParameter key, byte[] data, byte[] signature)
        {
            // Matches the SHA1WITHRSA that Build uses for the package signature and for both
            // certificates.
            ISigner verifier = SignerUtilities.GetSigner("SHA1WITHRSA");
            verifier.Init(false, key);
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }
    }
}
