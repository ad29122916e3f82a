/*
 * Computes a table-driven 16-bit CRC that shifts most significant bit first. The constructor
 * builds one table entry per byte value from the polynomial and keeps the ChannelId value as the
 * starting register. ComputeChecksum folds each data byte in through the table.
 * ComputeChecksumBytes returns the result as two bytes in machine byte order.
 */
using System;

//CRC16 implementation.
public sealed class Crc16Calculator {
    private ushort initialValue; //Crc initial value.
    private ushort[] table = new ushort[256]; //Crc16 table.
    
    //Constructor
    public Crc16Calculator(ChannelId init, ushort polynomial) {
        this.initialValue = (ushort)init;
        ushort crc;
        for(int entry = 0; entry < this.table.Length; ++entry) {
            crc = 0;
            // The index is placed in the top byte and shifted out MSB first, so entry i holds the
            // CRC of byte i from a zero register.
            ushort value = (ushort) (entry << 8);
            for(int bit = 0; bit < 8; ++bit) {
                if(((crc ^ value) & 32768) != 0)
                    crc = (ushort) (crc << 1 ^ polynomial);
                else
                    crc <<= 1;
                value <<= 1;
            }
            this.table[entry] = crc;
        }
    }
    //Compute CRC16 as a 16 bit number.
    public ushort ComputeChecksum(byte[] data) {
        ushort crc = this.initialValue;
        for(int index = 0; index < data.Length; ++index)
            crc = (ushort) (crc << 8 ^ this.table[crc >> 8 ^ 255 & data[index]]);
        return crc;
    }
    //Compute CRC16 as a byte array.
    public byte[] ComputeChecksumBytes(byte[] data) {
        ushort crc = this.ComputeChecksum(data);
        return BitConverter.GetBytes(crc);
    }
}
