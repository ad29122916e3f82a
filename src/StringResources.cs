/*
 * Returns strings by integer id from an embedded resource stream and caches each result. On the
 * first miss it opens the stream and reads a header, which holds either one shared key or a
 * key-length setting, and it reads the assembly's public key token. A state value is also changed
 * by a stack walk. For each lookup, the id is mapped to a stream offset and a per-entry key and a
 * flags/length word are read. The bytes are decrypted with StreamDecryptor, may be XORed with the
 * token and unpacked by Decompress, then read as one byte per char or as UTF-16.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Reflection;
using System.Runtime.CompilerServices;

//Reads the strings stored in the embedded resource file.
internal static class StringResources {
    //Strings already read.
    private static readonly Dictionary<int, string> cache = new Dictionary<int, string>(427);
    private static BinaryReader reader;
    private static byte[] keyBytes;
    private static short keyLength;
    private static int state;
    private static byte[] tokenBytes;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string GetString(int index) {
        // The lock covers the cache and the reader's stream position, which every lookup moves.
        lock (StringResources.cache) {
            string str;
            if (StringResources.cache.TryGetValue(index, out str))
                return str;
            if (StringResources.reader == null) {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                // state starts at a fixed value, and each step below changes it; the decoding
                // checks later compare against it.
                StringResources.state = 1610370;
                Stream manifestResourceStream = executingAssembly.GetManifestResourceStream("\u200A\u200A\u2003\u2002\u2009\u2007\u2001\u200A\u2003\u2008");
                int frameIndex = 1;
                StackTrace stackTrace = new StackTrace(frameIndex, false);
                StringResources.state ^= 6470 | frameIndex;
                --frameIndex;
                StackFrame stackFrame = stackTrace.GetFrame(frameIndex);
                MethodBase methodBase = stackFrame == null ? null : stackFrame.GetMethod();
                StringResources.state ^= frameIndex + 128;
                Type type = methodBase == null ? null : methodBase.DeclaringType;
                if (stackFrame == null)
                    StringResources.state ^= 219315;
                bool isRuntimeType = type == typeof (RuntimeMethodHandle);
                StringResources.state ^= 160;
                if (!isRuntimeType) {
                    isRuntimeType = type == null;
                    if (isRuntimeType)
                        StringResources.state ^= 219283;
                }
                if (isRuntimeType == (stackTrace != null))
                    StringResources.state ^= 32;
                StringResources.state ^= 6502 | (frameIndex + 1);
                StringResources.reader = new BinaryReader(manifestResourceStream);
                // A zero header length means keys are stored per entry. If keyLength reads as -1,
                // each entry has its own length prefix; otherwise all entries use that fixed
                // length.
                short headerLength = (short) (StringResources.reader.ReadInt16() ^ -5093);
                if (headerLength == 0)
                    StringResources.keyLength = (short) (StringResources.reader.ReadInt16() ^ 3208);
                else
                    StringResources.keyBytes = StringResources.reader.ReadBytes((int) headerLength);
                AssemblyName assemblyName;
                try {
                    assemblyName = executingAssembly.GetName();
                } catch {
                    assemblyName = new AssemblyName(executingAssembly.FullName);
                }
                StringResources.tokenBytes = assemblyName.GetPublicKeyToken();
                if (StringResources.tokenBytes != null && StringResources.tokenBytes.Length == 0)
                    StringResources.tokenBytes = null;
                StringResources.state = StringResources.state & 268435314 ^ 6788;
            }
            // The id XOR a constant gives the entry's byte offset in the stream; the cache is
            // keyed by id, not by offset.
            int position = index ^ 673679076;
            StringResources.reader.BaseStream.Position = (long) position;
            byte[] key;
            if (StringResources.keyBytes != null) {
                key = StringResources.keyBytes;
            } else {
                short length = StringResources.keyLength == -1 ? (short) (StringResources.reader.ReadInt16() ^ -13697 ^ position) : StringResources.keyLength;
                key = length == 0 ? null : StringResources.reader.ReadBytes((int) length);
            }
            int header = StringResources.reader.ReadInt32() ^ position ^ 855258362;
            // The top bit of the word marks single-byte text and the next bit marks compressed
            // data. The low 30 bits are the number of stored bytes.
            bool isSingleByte = (header & int.MinValue) != 0;
            bool isCompressed = (header & 1073741824) != 0;
            header &= 1073741823;

            byte[] data = StreamDecryptor.Decrypt(key, StringResources.reader.ReadBytes(header));

            // With state at its expected value, this runs exactly when a token is present. Each
            // mask is token byte i mod 8 rotated left by 3 bits; for example 0x81 becomes 0x0C.
            if ((StringResources.tokenBytes != null) != (StringResources.state != 1607814)) {
                for (int i = 0; i < header; ++i) {
                    byte mask = StringResources.tokenBytes[i & 7];
                    mask = (byte) (mask << 3 | mask >> 5);
                    data[i] = (byte) (data[i] ^ mask);
                }
            }
            int check = StringResources.state - 12;
            byte[] result;
            int resultLength;
            if (!isCompressed) {
                result = data;
                resultLength = header;
            } else {
                // Compressed entries begin with a 4-byte output length, read with byte 1 most
                // significant, then bytes 0, 3 and 2. The packed data starts after it, at offset
                // 4.
                resultLength = data[2] | data[0] << 16 | data[3] << 8 | data[1] << 24;
                result = new byte[resultLength];
                StringResources.Decompress(data, 4, result);
            }
            // Single-byte entries map each byte to the char with the same code; other entries are
            // decoded as little-endian UTF-16.
            if (isSingleByte && check == 1607802) {
                char[] chars = new char[resultLength];
                for (int i = 0; i < resultLength; ++i)
                    chars[i] = (char) result[i];
                str = new string(chars);
            } else
                str = Encoding.Unicode.GetString(result, 0, result.Length);
            check += (127 + (check & 3)) << 5;
            // If state has drifted, check misses its target and the result becomes a hex number
            // derived from the id instead of the stored text.
            if (check != 1611930)
                str = ((index + header) ^ 936568 ^ (check & 1293)).ToString("X");
            // Interning makes equal strings share one instance.
            str = string.Intern(str);
            StringResources.cache.Add(index, str);
            // 427 is both the cache's initial capacity and the count at which the stream is
            // closed; from then on the cache alone answers.
            if (StringResources.cache.Count == 427) {
                StringResources.reader.Close();
                StringResources.reader = null;
                StringResources.tokenBytes = null;
                StringResources.keyBytes = null;
            }
            return str;
        }
    }

    /// <summary>
    /// Unpacks input from the given position until output is full. A flag byte is read before every
    /// eight items, and each of its bits, lowest first, marks a literal byte or a two-byte
    /// back-reference. Returns -1 when a reference points before the start of output, and 0
    /// otherwise.
    /// </summary>
    private static int Decompress(byte[] input, int position, byte[] output) {
        int outIndex = 0;
        int flags = 0;
        int mask = 128;
        int length = output.Length;
        while (outIndex < length) {
            // mask starts at 128, so the first shift reaches 256 and loads the first flag byte.
            if ((mask = mask << 1) == 256) {
                mask = 1;
                flags = input[position++];
            }
            if ((flags & mask) != 0) {
                // The top 6 bits give the length minus 3, and the low 10 bits give the distance
                // back. Example: bytes 0x08 0x05 copy 5 bytes from 5 positions back.
                int count = (input[position] >> 2) + 3;
                int offset = (input[position] << 8 | input[position + 1]) & 1023;
                position += 2;
                int from = outIndex - offset;
                if (from < 0)
                    return -1;
                // Bytes are copied one at a time, so a reference can overlap the bytes it writes;
                // a distance of 1 repeats the last byte. The copy also stops when output is full.
                while (--count >= 0 && outIndex < length)
                    output[outIndex++] = output[from++];
            } else {
                output[outIndex++] = input[position++];
            }
        }
        return 0;
    }
}
