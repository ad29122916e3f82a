/*
 * Computes a 16-bit CRC with a right-shifting, least-significant-bit-first table. Each constructor
 * fills the 256-entry table. The parameterless one uses the polynomial field's default, and the
 * other uses a caller-supplied polynomial exactly as given in the right-shifting loop.
 * ComputeChecksum starts from zero and folds in each byte through the low register byte.
 * ComputeChecksumBytes returns the two result bytes in machine order.
 */
using System;

public sealed class Crc32Calculator {
    /// <summary>
    /// Default polynomial, used by the parameterless constructor: 0x8005 bit-reversed (0xA001), as
    /// the right-shifting table needs.
    /// </summary>
    private ushort polynomial = 40961;
    private ushort[] table = new ushort[256];
    //Constructor
    public Crc32Calculator() {
        for(ushort entry = 0; entry < this.table.Length; ++entry) {
            ushort crc = 0;
            ushort value = entry;
            for(byte bit = 0; bit < 8; ++bit) {
                // Entry i ends up holding the CRC of byte i shifted out LSB first from a zero
                // register.
                if(((crc ^ value) & 1) != 0)
                    crc = (ushort) (crc >> 1 ^ this.polynomial);
                else
                    crc >>= 1;
                value >>= 1;
            }
            this.table[entry] = crc;
        }
    }
    //Constructor
    public Crc32Calculator(ushort polynomial) {
        // Set before the table is built, because the loop reads this field.
        this.polynomial = polynomial;
        for(ushort entry = 0; entry < this.table.Length; ++entry) {
            ushort crc = 0;
            ushort value = entry;
            for(byte bit = 0; bit < 8; ++bit) {
                if(((crc ^ value) & 1) != 0)
                    crc = (ushort) (crc >> 1 ^ this.polynomial);
                else
                    crc >>= 1;
                value >>= 1;
            }
            this.table[entry] = crc;
        }
    }
    //Compute CRC16 as a 16 bit number.
    public ushort ComputeChecksum(byte[] data) {
        ushort crc = 0;
        for(int index = 0; index < data.Length; ++index) {
            // The low register byte XOR the data byte picks the table entry, and the cast keeps 8
            // bits. Example: with crc 0 and data {0x01}, position is 1 and the result is table[1].
            byte position = (byte) (crc ^ data[index]);
            // The register shifts right by one byte, so the high byte becomes zero before the
            // table entry is XORed in.
            crc = (ushort) (crc >> 8 ^ this.table[position]);
        }
        return crc;
    }
    //Compute CRC16 as a byte array.
    public byte[] ComputeChecksumBytes(byte[] data) {
        ushort crc = this.ComputeChecksum(data);
        return BitConverter.GetBytes(crc);
    }
}
