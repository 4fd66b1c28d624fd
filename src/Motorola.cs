/// <summary>
/// Converts between 24-bit words as hex strings or ints and 3-byte arrays, reversing byte order
/// relative to the parsed form.
/// </summary>
public static class Motorola
{
    /// <summary>
    /// Create a 3 byte array From Word string in Hex format
    /// </summary>
    /// <returns>Motorola formatted byte array</returns>
    public static byte[] FromMotorola24(string word)
    {
        int count;
        byte[] intel;
        byte[] motorola = new byte[3];

        intel = Hex.HexToBytes(word, out count);

        // Reverses the first three parsed bytes; a word that parses to fewer than three bytes
        // throws an index exception.
        motorola[0] = intel[2];
        motorola[1] = intel[1];
        motorola[2] = intel[0];
        return motorola;

    }

    /// <param name="motorolaArray">3 bytes with MSB first</param>
    /// <returns>int: formated as intel</returns>
    public static int FromMotorola24(byte[] motorolaArray)
    {
        int i;
        int tmp = 0;

        // Byte 0 lands in the low bits, so {0x12,0x34,0x56} gives 0x563412.
        for (i = 0, tmp = 0; i < 3; i++)
        {
            tmp += motorolaArray[i] << (i * 8);
        }
        return tmp;
    }


    public static byte[] ToMotorola24(int intelWord)
    {
        int i;
        byte[] motorola = new byte[3];

        for (i = 0; i < 3; i++)
        {
            // Low byte first: 0x123456 gives {0x56,0x34,0x12}.
            motorola[i] = (byte)((intelWord >> (i * 8)) & 0xff);
        }
        return motorola;
    }

}
