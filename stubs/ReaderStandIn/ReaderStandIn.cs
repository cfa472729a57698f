// A stand-in for the smart-card reader device, not the device itself: it plays the card behind
// Debian's vpcd virtual reader driver and answers DownloadHandler's commands as a reader would.
//   ReaderStandIn [host] [port] [platform ID] [OS version] [status word]
// Defaults: 127.0.0.1 35963 01 12; the bytes are hex. A status word such as 6920 answers every
// secure-load command with it instead of loading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace Stubs
{
    public class ReaderStandIn
    {
        private const byte PropertiesP2 = 0x01;
        private const byte SecureLoadP2 = 0x02;
        private static readonly byte[] Atr = { 0x3B, 0x80, 0x80, 0x01, 0x01 };
        private static readonly byte[] Ok = { 0x90, 0x00 };
        private static readonly Dictionary<byte, string> Kinds = new Dictionary<byte, string>
        {
            { 0x40, "certificate" }, { 0x30, "signature" }, { 0x50, "set of digests" }, { 0x20, "download" },
        };

        private readonly byte m_platformID;
        private readonly byte m_osVersion;
        private readonly byte[] m_loadStatus;
        private byte[] m_initBlock;
        private readonly List<byte> m_sequence = new List<byte>();
        private int m_blocks;

        /// <summary>What each closed sequence joined, by its start tag (0x40, 0x30, 0x50, 0x20).</summary>
        public Dictionary<byte, byte[]> Received { get; } = new Dictionary<byte, byte[]>();

        /// <summary>Set when vpcd first asks for the ATR: the reader has then taken this card.</summary>
        public ManualResetEventSlim AtrRequested { get; } = new ManualResetEventSlim();

        public ReaderStandIn(byte platformID, byte osVersion, byte[] loadStatus = null)
        {
            m_platformID = platformID;
            m_osVersion = osVersion;
            m_loadStatus = loadStatus;
        }

        public static void Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 35963;
            byte platformID = args.Length > 2 ? Convert.FromHexString(args[2])[0] : (byte)0x01;
            byte osVersion = args.Length > 3 ? Convert.FromHexString(args[3])[0] : (byte)0x12;
            byte[] loadStatus = args.Length > 4 ? Convert.FromHexString(args[4]) : null;

            using (TcpClient vpcd = new TcpClient(host, port))
            {
                Console.WriteLine("Reader stand-in connected to vpcd at {0}:{1}.", host, port);
                new ReaderStandIn(platformID, osVersion, loadStatus).Serve(vpcd.GetStream());
            }
        }

        /// <summary>Answers vpcd's messages until the connection closes.</summary>
        public void Serve(Stream vpcd)
        {
            byte[] length = new byte[2];

            while (vpcd.ReadAtLeast(length, 2, false) == 2)
            {
                byte[] message = new byte[(length[0] << 8) | length[1]];
                vpcd.ReadExactly(message);

                // a 1-byte message is a control: 0x04 asks for the ATR; power off, on and reset get no answer
                byte[] answer = message.Length == 1 ? (message[0] == 0x04 ? Atr : null) : Answer(message);

                if (answer == Atr)
                {
                    AtrRequested.Set();
                }

                if (answer != null)
                {
                    vpcd.Write(new byte[] { (byte)(answer.Length >> 8), (byte)answer.Length });
                    vpcd.Write(answer);
                }
            }
        }

        private byte[] Answer(byte[] apdu)
        {
            if (apdu.Length < 5 || apdu[0] != 0xF1 || apdu[1] != 0x95 || apdu[2] != 0xF7)
            {
                return new byte[] { 0x6D, 0x00 };
            }

            switch (apdu[3])
            {
                case 0xFE:
                    return new byte[] { 0x80, 0x01, PropertiesP2, 0x83, 0x01, SecureLoadP2, 0x90, 0x00 };
                case PropertiesP2:
                    return new byte[] { 0x09, 0x02, m_platformID, m_osVersion, 0x90, 0x00 };
                case SecureLoadP2:
                    return m_loadStatus ?? Load(apdu.AsSpan(5, apdu[4]).ToArray());
                default:
                    return new byte[] { 0x6D, 0x00 };
            }
        }

        private byte[] Load(byte[] data)
        {
            if (m_initBlock == null)
            {
                m_initBlock = data;
                Console.WriteLine("init block: {0} bytes", data.Length);
                return Ok;
            }

            if (Kinds.ContainsKey(data[0]))
            {
                // tag, length, sequence number low and high byte, data length, data, CRC
                if ((data[2] | (data[3] << 8)) != m_blocks)
                {
                    return new byte[] { 0x69, 0x26 };
                }

                m_blocks++;
                m_sequence.AddRange(data.AsSpan(5, data[4]).ToArray());
                return Ok;
            }

            byte startTag = (byte)(data[0] - 1);

            if (!Kinds.ContainsKey(startTag))
            {
                return new byte[] { 0x6A, 0x80 };
            }

            byte[] joined = m_sequence.ToArray();
            Received[startTag] = joined;
            m_sequence.Clear();
            m_blocks = 0;

            Console.WriteLine("{0}: {1} bytes{2}", Kinds[startTag], joined.Length,
                startTag == 0x20 ? ", SHA-1 " + Convert.ToHexString(SHA1.HashData(joined)) : "");
            return Ok;
        }
    }
}
