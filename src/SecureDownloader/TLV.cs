/*
 * Parses a byte buffer of tag-length-value records, each a one-byte tag, a one-byte length and
 * that many value bytes. The private constructor reads one record and advances a shared offset,
 * GetTLVArray repeats it to the buffer's end, and GetTLVDictionary keys values by tag.
 */
using System;
using System.Collections.Generic;

namespace Zenmerex.SecureDownloader
{
    internal class TLV
    {
        private byte m_tag;
        private byte[] m_value;

        public static TLV[] GetTLVArray(byte[] data)
        {
            List<TLV> tlvs = null;
            TLV[] tlvArray;
            int offset = 0;

            tlvs = new List<TLV>(6);
            // Each pass consumes one whole record, so the buffer must hold only complete records.
            while (offset < data.Length)
            {
                tlvs.Add(new TLV(data, ref offset));
            }

            tlvArray = tlvs.ToArray();
            return tlvArray;
        }

        public static Dictionary<byte, byte[]> GetTLVDictionary(byte[] data)
        {
            TLV[] tlvArray = null;
            Dictionary<byte, byte[]> tlvDict = null;

            tlvArray = GetTLVArray(data);

            tlvDict = new Dictionary<byte, byte[]>();
            foreach (TLV tlv in tlvArray)
            {
                // Add throws ArgumentException if a tag appears twice.
                tlvDict.Add(tlv.Tag, tlv.Value);
            }

            return tlvDict;
        }

        public byte Tag
        {
            get
            {
                return m_tag;
            }
        }

        public byte[] Value
        {
            get
            {
                return m_value;
            }
        }

        private TLV(byte[] data, ref int offset)
        {
            m_tag = data[offset];
            offset = offset + 1;

            // A single length byte limits each value to 0-255 bytes; e.g. bytes 01 02 AA BB give
            // tag 1 and value AA BB, and leave offset at 4.
            int length = data[offset];
            offset = offset + 1;

            m_value = new byte[length];
            Array.Copy(data, offset, m_value, 0, m_value.Length);
            offset = offset + m_value.Length;
        }
    }
}
