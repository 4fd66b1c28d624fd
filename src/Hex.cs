using System;
using System.Text;

/// <summary>Hexadecimal number tools.</summary>
public static class Hex
{
    /// <summary>Convert Hex string to int.</summary>
    ///
    /// <param name='hexString'>
    /// The input string.
    /// </param>
    static public int HexToIntel(string hexString)
    {
        byte[] bytes;
        // Everything up to and including the first "0x" is dropped. "0X" is not matched, but X is
        // discarded as a non-hex character, so "0X1F" still gives 0x1F.
        if(hexString.Contains("0x"))
        {
            bytes = HexToBytes(hexString.Substring(
                                        hexString.IndexOf("0x") + 2), 
                               out int discard);
        }
        else
        {
            bytes = HexToBytes(hexString, out int discard);
        }
        int value = 0;
        for(int i = 0; i < bytes.Length; i++)
        {
            // Bytes are read big-endian: "0x1234" gives (0x12 << 8) + 0x34 = 4660. Four bytes fill
            // the int, so "0xFFFFFFFF" gives -1, and an empty string gives 0.
            value += bytes[i] << (8 * (bytes.Length - (i + 1)));
        }
        return value;
    }

    /// <summary>Convert Hex string to byte.</summary>
    ///
    /// <param name='hexString'>
    /// The input string.
    /// </param>
    static public byte[] HexToBytes(string hexString, out int discarded)
    {
        discarded = 0;
        var sb = new StringBuilder(hexString.Length);
        for(int i = 0; i < hexString.Length; i++)
        {
            var c = hexString[i];
            // Non-hex characters are dropped and counted, so "12 34" yields {0x12, 0x34} with
            // discarded 1.
            if(IsHexDigit(c))
                sb.Append(c);
            else
                discarded++;
        }

        // buffer has odd number of digits, assume 0 as first one
        // and warn user
        if(sb.Length % 2 != 0)
        {
            discarded++;
            sb = sb.Insert(0, '0');
        }

        // Example: "ABC" becomes "0ABC", giving {0x0A, 0xBC} with discarded 1.
        var arrayLength = sb.Length / 2;
        var op = new byte[arrayLength]; // number of bytes to convert

        int j = 0;
        for(int i = 0; i < arrayLength; i++)
        {
            // convert first half of byte
            string bt = new string(new char[2] { sb[j], sb[j + 1] });
            op[i] = HexToByte(bt);
            j = j + 2;
        }

        return op;
    }

    static byte HexToByte(string hex)
    {
        if(hex.Length > 2 || hex.Length <= 0)
            throw new System.ArgumentException("hex must be 1 or 2 characters in length");
        byte newByte = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        return newByte;
    }

    static bool IsHexDigit(Char c)
    {
        int numChar;
        int numA = Convert.ToInt32('A');
        int num0 = Convert.ToInt32('0');
        // Case-insensitive. Only ASCII 0-9 and A-F count as digits.
        c = Char.ToUpper(c);
        numChar = Convert.ToInt32(c);
        if((numChar >= numA && numChar < (numA + 6)) || 
               (numChar >= num0 && numChar < (num0 + 10)))
            return true;
        return false;
    }
}
