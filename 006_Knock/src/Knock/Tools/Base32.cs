/*
 * Encodes bytes as Base32 and returns the text as ASCII bytes, reading the input five bits at a
 * time through a bit offset into the current byte. When padding is requested, the input is treated
 * as extended with zero bytes to a multiple of five, and the characters produced from those zeros
 * are overwritten with padding bytes.
 */
namespace Knock.Tools
{
    #region Using directives.

    using System;
    using System.Collections.Generic;
    using System.Text;

    #endregion

    public static class Base32
    {
        // Encoder Settings.
        private const Int32 InputBitsPerChar = 8;

        private const Int32 OutputBitsPerChar = 5;

        // Character Lookup Tables
        private static readonly Byte[] Alphabet = Encoding.ASCII.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567");

        private static readonly Byte[] Padding = new Byte[] { 61, 61, 61, 61, 61, 61 };

        public static Byte[] Encode(Byte[] data, Boolean addPadding = false)
        {
            Int32 i = 0;
            Int32 index = 0;
            List<Byte> output = new List<Byte>(((data.Length + 7) * InputBitsPerChar) / OutputBitsPerChar);
            // r is the length of the last partial five-byte group. When there is none, padding is
            // turned off. For example, 7 input bytes give r = 2 and, padded, n = 10, so the loop
            // runs over three zero bytes past the end.
            Int32 r = data.Length % 5;

            if (r == 0)
            {
                addPadding = false;
            }

            Int32 n = addPadding ? data.Length + (5 - r) : data.Length;

            while (i < n)
            {
                Int32 a = i < data.Length ? data[i] : 0;

                Byte b;

                // At offsets above 3, the five bits span two bytes. At offset 4, for example, the
                // low four bits of a are shifted left by one and joined with the top bit of the
                // next byte, and the offset becomes 1. Bytes past the end read as zero.
                if (index > 3)
                {
                    Int32 b2 = i + 1 < data.Length ? data[i + 1] : 0;
                    Int32 bm = (0xFF >> index) & 0xFF;

                    index = (index + OutputBitsPerChar) % InputBitsPerChar;
                    b = (Byte)((a & bm) << index);
                    b |= (Byte)(b2 >> (InputBitsPerChar - index));
                    i++;
                }
                else
                {
                    // At offsets 0 to 3, the five bits fit inside the current byte. The input only
                    // advances when the offset wraps back to 0, which happens after offset 3.
                    b = (Byte)((a >> (InputBitsPerChar - (index + OutputBitsPerChar))) & 0x1F);
                    index = (index + OutputBitsPerChar) % InputBitsPerChar;
                    if (index == 0)
                    {
                        i++;
                    }
                }

                output.Add(Alphabet[b]);
            }

            Byte[] encodedData = output.ToArray();

            if (addPadding)
            {
                // Each five-byte group yields eight characters. An r of 1, 2, 3 or 4 leaves 2, 4,
                // 5 or 7 real characters, so 6, 4, 3 or 1 of them are overwritten.
                switch (r)
                {
                    case 1:
                        Array.Copy(Padding, 0, encodedData, encodedData.Length - 6, 6);
                        break;

                    case 2:
                        Array.Copy(Padding, 0, encodedData, encodedData.Length - 4, 4);
                        break;

                    case 3:
                        Array.Copy(Padding, 0, encodedData, encodedData.Length - 3, 3);
                        break;

                    case 4:
                        encodedData[encodedData.Length - 1] = Padding[0];
                        break;
                }
            }

            return encodedData;
        }
    }
}
