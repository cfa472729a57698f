/*
 * End-to-end tests that upload packages through vpcd's virtual reader to a ReaderStandIn, which
 * answers as the card. Upload opens vpcd's card port, serves it on a pool thread, and waits for
 * the ATR request. It then connects to "Virtual PCD 00 00" and runs DownloadHandler.
 * UploadsAGoodPackage checks that each sequence the card joined equals what PKCS7 extracts.
 * RefusesByCategory checks the category and message raised for each kind of refusal.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Stubs;
using Xunit;
using Zenmerex.Example;
using Zenmerex.PKCS;
using Zenmerex.SecureDownloader;

namespace Zenmerex.Tests
{
    // These share vpcd's first virtual reader, so they run one after another in this one class.
    public class ReaderTests
    {
        private static readonly byte[] Good = PackageBuilder.Build();

        // The stand-in plays the card on "Virtual PCD 00 00" while the package is uploaded to it; vpcd
        // talks to a new card only once it has asked for its ATR.
        private static void Upload(byte[] package, ReaderStandIn standIn)
        {
            // The same port that ReaderStandIn uses by default for vpcd's card side.
            using (TcpClient vpcd = new TcpClient("127.0.0.1", 35963))
            {
                Task.Run(() => standIn.Serve(vpcd.GetStream()));
                // Waits up to 10 seconds; after that the assertion fails with the message given.
                Assert.True(standIn.AtrRequested.Wait(10000), "vpcd did not take the stand-in's card");
                // Connect then retries for up to 5 seconds more while vpcd reports the card.
                DownloadHandler.CreateFromBuffer(package).SendToReader(Program.Connect("Virtual PCD 00 00"));
            }
        }

        [Fact]
        public void UploadsAGoodPackage()
        {
            ReaderStandIn standIn = new ReaderStandIn(0x01, 0x12);
            Upload(Good, standIn);

            PKCS7 pkcs7 = new PKCS7(Good);
            byte[] content = null;
            byte[] signature = null;
            byte[] setOfDigests = null;
            byte[] certificate = null;
            byte[] certificateSignature = null;
            pkcs7.GetDataContent(ref content);
            pkcs7.GetSignature(ref signature);
            pkcs7.GetSetOfDigests(ref setOfDigests, null);
            pkcs7.GetCertificationCollection();
            pkcs7.GetCertAndSignature(1, ref certificate, ref certificateSignature);

            // The card files each joined sequence by its start tag: 0x20 the content, 0x40 the
            // signer certificate at index 1, 0x30 the signature and 0x50 the set of digests.
            Assert.Equal(content, standIn.Received[0x20]);
            Assert.Equal(certificate, standIn.Received[0x40]);
            Assert.Equal(signature, standIn.Received[0x30]);
            Assert.Equal(setOfDigests, standIn.Received[0x50]);
        }

        /// <summary>
        /// Each row breaks one thing. Platforms 02 03 lack the reader's 0x01, giving 103. Version
        /// 12 with download type 00, against a reader reporting OS 0x12, gives 200. The card
        /// answering the secure load with 6920 gives 112. An empty download type gives 102.
        /// </summary>
        [Theory]
        [InlineData("13", "01", "0203", "FWXY", null, 103, "Reader platform not supported by 'FWXY'")]
        [InlineData("12", "00", "010203", "FWX", null, 200, "OS already up-to-date.")]
        [InlineData("13", "01", "010203", "FWX", "6920", 112, "User Denied")]
        [InlineData("13", "", "010203", "FWXY", null, 102, "Download type tag [0x07] not found.")]
        public void RefusesByCategory(string version, string downloadType, string platforms, string name,
            string loadStatus, int category, string message)
        {
            byte[] package = PackageBuilder.Build(PackageBuilder.InitBlock(version, Convert.FromHexString(downloadType),
                Convert.FromHexString(platforms), name));
            // Without a status word, the card loads normally instead of answering with a fixed
            // reply.
            ReaderStandIn standIn = new ReaderStandIn(0x01, 0x12, loadStatus == null ? null : Convert.FromHexString(loadStatus));

            DownloadHandlerException e = Assert.Throws<DownloadHandlerException>(() => Upload(package, standIn));
            Assert.Equal(category, e.ErrorCategory);
            Assert.Contains(message, e.Message);
        }

        [Fact]
        public void ReportsAPCSCErrorAsReaderCommunication()
        {
            // 0x1234 was returned by no connection, so a PC/SC call fails and the
            // reader-communication category 110 comes back.
            DownloadHandlerException e = Assert.Throws<DownloadHandlerException>(
                () => DownloadHandler.CreateFromBuffer(Good).SendToReader(0x1234));
            Assert.Equal(110, e.ErrorCategory);
        }
    }
}
