/// <summary>
/// Transforms the byte array in place and returns the same array. Key bytes 0 and 2 seed a linear
/// congruential generator. Key byte 1, the previous input byte and one generator mask byte are
/// XORed into each output byte. Each generator step supplies the masks for two positions.
/// </summary>
internal static class StreamDecryptor {
    public static byte[] Decrypt(byte[] key, byte[] data) {
        uint seed = (uint) key[0] | (uint) key[2] << 8;
        byte keyByte = key[1];
        int length = data.Length;
        byte previous = (byte) ((uint) (length + 11) ^ (uint) keyByte + 7U);
        uint generator = seed + ((uint) previous << 3);
        ushort random = 0;
        for (int index = 0; index < length; ++index) {
            if ((index & 1) == 0) {
                generator = generator * 214013U + 2531011U;
                random = (ushort) (generator >> 16);
            }
            byte mask = (byte) random;
            random >>= 8;
            byte current = data[index];
            data[index] = (byte) ((uint) current ^ (uint) keyByte ^ (uint) previous + 3U ^ (uint) mask);
            previous = current;
        }
        return data;
    }
}
