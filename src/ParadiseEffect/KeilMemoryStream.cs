namespace ParadiseEffect
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;

    /// <summary>
    /// Describes one field of the packed layout. offset is set by KeilMemoryStream.AddField, and
    /// count is the number of consecutive elements of type.
    /// </summary>
    internal class KeilMemoryField
    {
        public string name;
        public KeilType type;
        public int offset;
        public int count;

        public KeilMemoryField(string name, KeilType type)
            : this(name, type, 1)
        {
        }

        public KeilMemoryField(string name, KeilType type, int count)
        {
            this.type = type;
            this.name = name;
            this.count = count;
        }
    }

    /// <summary>
    /// A MemoryStream that lays out named fields at byte offsets. Multi-byte values go through
    /// BitConverter, so they use host byte order. Fields must be added before they are read or
    /// written; an unknown name throws KeyNotFoundException.
    /// </summary>
    public class KeilMemoryStream : MemoryStream
    {
        private KeilType lastFieldType;
        private int nextFieldStart;
        private Dictionary<string, KeilMemoryField> fields;

        public KeilMemoryStream()
        {
            this.nextFieldStart = 0;
            // Starting as LONG sends the first BYTE field through the alignment check, which
            // changes nothing at offset 0.
            this.lastFieldType = KeilType.LONG;
            this.fields = new Dictionary<string, KeilMemoryField>();
        }

        /// <summary>
        /// Read a field from memory and return it as a string, used for string fields.
        /// </summary>
        /// <param name="fieldName">The string name of the field to read from memory</param>
        /// <param name="val">The output value of the string</param>
        public void Read(string fieldName, out string val)
        {
            // Only BYTE arrays with a count above 1 are read as strings; any other field yields an
            // empty string.
            KeilMemoryField field = this.fields[fieldName];
            int length;

            if (field.type == KeilType.BYTE && field.count > 1)
            {
                byte[] stringBytes = new byte[field.count];
                this.Seek(field.offset, SeekOrigin.Begin);
                this.Read(stringBytes, 0, field.count);

                // Now get the string, minus any 0 terminator padding
                length = Array.IndexOf(stringBytes, (byte)0);
                // With no zero byte the whole field is the string, so a full 8-byte field gives 8
                // characters.
                if (length < 0)
                    length = field.count;

                // ASCIIEncoding decodes bytes above 127 as '?'.
                ASCIIEncoding ascii = new ASCIIEncoding();
                val = ascii.GetString(stringBytes, 0, length);            
            }
            else
            {
                val = string.Empty;
            }
        }

        /// <summary>
        /// Read a field from memory and return it as a int, used for long fields.
        /// </summary>
        /// <param name="fieldName">The string name of the field to read from memory</param>
        /// <param name="val">The output value of the int</param>
        public void Read(string fieldName, out int val)
        {
            KeilMemoryField field;
            byte[] temp = new byte[4];

            field = this.fields[fieldName];
            // A field of another type yields 0 instead of throwing. For an array field only the
            // first element is read.
            if (field.type == KeilType.LONG)
            {
                this.Seek(field.offset, SeekOrigin.Begin);
                this.Read(temp, 0, 4);
                val = BitConverter.ToInt32(temp, 0);
            }
            else
            {
                val = 0;
            }
        }

        /// <summary>
        /// Read a field from memory and return it as a byte, used for byte fields.
        /// </summary>
        /// <param name="fieldName">The string name of the field to read from memory</param>
        /// <param name="val">The output value of the byte</param>
        public void Read(string fieldName, out byte val)
        {
            KeilMemoryField field;
            byte[] temp = new byte[1];

            field = this.fields[fieldName];
            if (field.type == KeilType.BYTE)
            {
                this.Seek(field.offset, SeekOrigin.Begin);
                this.Read(temp, 0, 1);
                val = temp[0];
            }
            else
            {
                val = 0;
            }
        }

        /// <summary>
        /// Read a field from memory and return it as a word, used for word fields.
        /// </summary>
        /// <param name="fieldName">The string name of the field to read from memory</param>
        /// <param name="val">The output value of the word</param>
        public void Read(string fieldName, out ushort val)
        {
            KeilMemoryField field;
            byte[] temp = new byte[2];

            field = this.fields[fieldName];
            // A field of another type yields 0 instead of throwing.
            if (field.type == KeilType.SHORT)
            {
                this.Seek(field.offset, SeekOrigin.Begin);
                this.Read(temp, 0, 2);
                val = BitConverter.ToUInt16(temp, 0);
            }
            else
            {
                val = 0;
            }
        }

        /// <summary>
        /// Write a ushort to the Keil File as a pair of bytes
        /// </summary>
        /// <param name="wordToWrite">The ushort to write to the Keil file</param>
        public void Write(ushort wordToWrite)
        {
            // Writes at the current position rather than into a named field, and advances the
            // position by two bytes.
            byte[] data = BitConverter.GetBytes(wordToWrite);
            this.Write(data, 0, 2);
        }

        /// <summary>
        /// Writes an int value to a field in a Keil formatted memory stream
        /// </summary>
        /// <param name="fieldName">The string field name to write to</param>
        /// <param name="val">The value to write</param>
        public void Write(string fieldName, int val)
        {
            byte[] data;
            int length;
            KeilMemoryField field = this.fields[fieldName];

            // The value is cut to the field width: a BYTE field keeps the low 8 bits (300 becomes
            // 44), and a SHORT keeps the low 16. Only the first element of an array field is
            // written.
            switch (field.type)
            {
                case KeilType.BYTE:
                    data = new byte[1];
                    data[0] = (byte)val;
                    length = 1;
                    break;
                case KeilType.SHORT:
                    data = BitConverter.GetBytes((ushort)val);
                    length = 2;
                    break;
                case KeilType.LONG:
                    data = BitConverter.GetBytes((uint)val);
                    length = 4;
                    break;
                // An unknown type writes nothing, although the position still moves to the field
                // offset.
                default:
                    data = new byte[1];
                    length = 0;
                    break;
            }

            this.Seek(field.offset, SeekOrigin.Begin);
            this.Write(data, 0, length);
        }

        /// <summary>
        /// Writes a string value to a field in a Keil formatted memory stream
        /// </summary>
        /// <param name="fieldName">The string field name to write to</param>
        /// <param name="val">The value to write</param>
        public void Write(string fieldName, string val)
        {
            byte[] data;
            byte[] termination = new byte[1] { 0 };
            KeilMemoryField field = this.fields[fieldName];

            // Fields that are not BYTE arrays are left untouched.
            if (field.type == KeilType.BYTE && field.count > 1)
            {
                ASCIIEncoding ascii = new ASCIIEncoding();
                data = ascii.GetBytes(val);

                this.Seek(field.offset, SeekOrigin.Begin);
                // Exactly count bytes are written. Shorter values are zero-padded; longer ones are
                // cut with no terminating zero, so "ABCDE" in a 4-byte field stores "ABCD".
                for (int i = 0; i < field.count; i++)
                {
                    // Write all the characters in val and terminate with a 0
                    if (i < val.Length)
                        this.Write(data, i, 1);
                    else
                        this.Write(termination, 0, 1);
                }
            }
        }

        /// <summary>
        /// Adds a single field to a keil formatted memory stream
        /// </summary>
        /// <param name="name">The string name of the field</param>
        /// <param name="type">The type to use for formatting this field</param>
        public void AddField(string name, KeilType type)
        {
            this.AddField(name, type, 1);
        }

        public void PadEven()
        {
            // Inserts a one-byte pad field so the next field starts at an even offset. Marking it
            // BYTE stops a following BYTE field from being realigned.
            if (nextFieldStart % 2 != 0)
            {
                KeilMemoryField field;
                string name = "pad" + nextFieldStart.ToString();
                field = new KeilMemoryField(name, KeilType.BYTE);
                field.offset = nextFieldStart;
                this.fields.Add(name, field);

                lastFieldType = KeilType.BYTE;
                nextFieldStart++;
                this.SetLength(nextFieldStart);
            }
        }

        /// <summary>
        /// Adds a single fieldArray to a keil formatted memory stream
        /// </summary>
        /// <param name="name">The string name of the field</param>
        /// <param name="type">The type to use for formatting this field</param>
        /// <param name="count">The number of fields of this type</param>
        public void AddField(string name, KeilType type, int count)
        {
            // Names must be unique; a repeated name makes Dictionary.Add throw ArgumentException.
            int size;
            KeilMemoryField newField;

            switch (type)
            {
                case KeilType.BYTE:
                    // Consecutive BYTE fields are packed together, while a BYTE after a wider
                    // field starts at an even offset.
                    if (this.lastFieldType != KeilType.BYTE)
                        if (this.nextFieldStart % 2 != 0)
                            this.nextFieldStart++;                    
                    size = 1;
                    break;
                case KeilType.SHORT:
                    // LONG is aligned to 2 bytes, the same as SHORT, not to 4.
                    if (this.nextFieldStart % 2 != 0)
                        this.nextFieldStart++;                    
                    size = 2;
                    break;
                case KeilType.LONG:
                    if (this.nextFieldStart % 2 != 0)
                        this.nextFieldStart++;                    
                    size = 4;
                    break;
                default:
                    size = 0;   // this should never happen
                    break;
            }

            newField = new KeilMemoryField(name, type);
            newField.offset = nextFieldStart;
            newField.type = type;
            newField.count = count;
            this.fields.Add(name, newField);
            this.lastFieldType = type;
            this.nextFieldStart += size * count;
            // SetLength extends the stream with zero bytes, so an unwritten field reads back as 0.
            this.SetLength(this.nextFieldStart);
        }
    }
}
