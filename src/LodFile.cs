/*
 * Parses a text load file into lists of word runs for X, Y and P memory, then packs each list into
 * a byte stream of 3-byte words. The constructor pulls whitespace-separated tokens through
 * GetNextToken, which uses the line and lineIndex fields as its read position. A token containing
 * "_DATA" opens a new DspMemoryRange from the next two tokens (memory type and base address), and
 * the plain tokens that follow are appended to it as words until another underscore token appears.
 * GetX/Y/PMemoryStream sort a list by base address and lay its runs out relative to the lowest
 * address. GetPWord looks up a single P word by absolute address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;

class LodFile
 {
     List<DspMemoryRange> xMemory;
     List<DspMemoryRange> yMemory;
     List<DspMemoryRange> pMemory;

     /// <summary>
     /// These hold the lowest address and the end address of the last stream built for each memory,
     /// set through ToMemoryStream's out parameters; they are zero until then.
     /// </summary>
     int absLowX;
     int absHighX;

     int absLowY;
     int absHighY;

     int absLowP;
     int absHighP;

     /// <summary>
     /// The current text line and the read position inside it, kept across GetNextToken calls; the
     /// constructor loads the first line before the first token is read.
     /// </summary>
     string line;
     int lineIndex;

      enum ParseState
     {
         LookingForStart,
         ReadingCode,
         Done,
     };

     public LodFile(string filename)
     {
         lineIndex = 0;
         xMemory = new List<DspMemoryRange>();
         yMemory = new List<DspMemoryRange>();
         pMemory = new List<DspMemoryRange>();


         String currentToken;
         String memoryType;
         String baseAddressString;
         DspMemoryRange memoryRange = null;

         absLowX = 0;
         absHighX = 0;
         absLowY = 0;
         absHighY = 0;
         absLowP = 0;
         absHighP = 0;

         using (StreamReader reader = new StreamReader(filename))
         {
             // Primes line for GetNextToken, which returns null at once if the file is empty.
             line = reader.ReadLine();

             ParseState parseState = ParseState.LookingForStart;
             currentToken = GetNextToken(reader);
             while ((currentToken != null) && (parseState != ParseState.Done))
             {
                 // This is checked before the general underscore test below, since "_DATA" also
                 // contains an underscore.
                 if (currentToken.Contains("_DATA"))
                 {
                     memoryType = GetNextToken(reader);
                     baseAddressString = GetNextToken(reader);

                     if ((baseAddressString != null) && (memoryType != null))
                     {
                         // The address token goes through Hex.HexToIntel. A memory type other than
                         // X, Y or P still creates the range and enters ReadingCode, so its words
                         // are collected into a range that no list holds.
                         memoryRange = new DspMemoryRange(Hex.HexToIntel(baseAddressString));
                         switch (memoryType.ToUpper())
                         {
                             case "X":
                                 xMemory.Add(memoryRange);
                                 break;

                             case "Y":
                                 yMemory.Add(memoryRange);
                                 break;

                             case "P":
                                 pMemory.Add(memoryRange);
                                 break;

                         }

                         parseState = ParseState.ReadingCode;

                     }
                     else
                     {
                         // A "_DATA" at the end of the file without both following tokens stops
                         // word collection.
                         parseState = ParseState.LookingForStart;
                     }

                 }
                 else if (currentToken.Contains("_")) // Could be "_END", "_CODE", or "_LOCSYM"
                 {
                     parseState = ParseState.LookingForStart;
                 }
                 else
                 {
                     // Plain tokens outside a "_DATA" section, such as those following other
                     // underscore records, are discarded.
                     if (parseState == ParseState.ReadingCode)
                     {
                         memoryRange.AddWord(currentToken);
                     }
                 }

                 currentToken = GetNextToken(reader);

             }


         }

     }

     public MemoryStream GetXMemoryStream(out int start, out int length, bool pad)
     {

         // The out parameters are the fields themselves, so the span of the last build stays
         // recorded in absLowX and absHighX.
         MemoryStream memoryStream = ToMemoryStream(xMemory, out absLowX, out absHighX, pad);

         start = absLowX;
         // length counts addresses from the lowest base to the end of the highest run, gaps
         // included.
         length = absHighX - absLowX;

         return memoryStream;

     }

     public MemoryStream GetYMemoryStream(out int start, out int length, bool pad)
     {
         MemoryStream memoryStream = ToMemoryStream(yMemory, out absLowY, out absHighY, pad);

         start = absLowY;
         length = absHighY - absLowY;

         return memoryStream;

     }

     public MemoryStream GetPMemoryStream(out int start, out int length, bool pad)
     {
         MemoryStream memoryStream = ToMemoryStream(pMemory, out absLowP, out absHighP, pad);
         start = absLowP;
         length = absHighP - absLowP;
         return memoryStream;

     }





     /// <summary>
     /// Returns the word from the first P run that contains absoluteAddress, converted by
     /// Hex.HexToIntel, or -1 when no run covers it. The end bound is exclusive, so base 0x100 with
     /// 4 words covers 0x100 to 0x103.
     /// </summary>
     public int GetPWord(int absoluteAddress)
     {
         int word = -1;

         foreach (DspMemoryRange memoryRange in pMemory)
         {
             if ((absoluteAddress >= memoryRange.baseAddress) && (absoluteAddress < (memoryRange.baseAddress + memoryRange.codeLen)))
             {
                 word = Hex.HexToIntel(memoryRange.codeDataStrings[absoluteAddress - memoryRange.baseAddress]);
                 break;
             }

         }

         return word;
     }

     /// <summary>
     /// Writes every word as three bytes at byte offset (address - lowest base) * 3, so gaps
     /// between runs become zero bytes when the later Seek and Write extend the MemoryStream.
     /// Example: runs at 0x100 with 4 words and 0x200 with 2 words write 12 bytes at offset 0, then
     /// 6 bytes at offset 768, and absHighAddress ends at 0x202. The returned stream's Position is
     /// left after the last write.
     /// </summary>
     private MemoryStream ToMemoryStream(List<DspMemoryRange> list, out int absLowAddress, out int absHighAddress, bool padding)
     {
         MemoryStream ms = new MemoryStream();

         int index;
         byte[] motorola;

         absLowAddress = 0;
         absHighAddress = 0;


         // An empty list returns an empty stream with both addresses 0.
         if (list.Count > 0)
         {
             list.Sort();  // Sorts the list based on baseAddress (in Compare) so that we don't add un-necessary padding

             int lowBase = list[0].baseAddress;

             absLowAddress = lowBase;
             absHighAddress = 0;

             foreach (DspMemoryRange range in list)
             {
                 // This restarts from the current run's base; because the runs are sorted, the
                 // value left after the loop belongs to the highest run.
                 absHighAddress = range.baseAddress;
                 // Each word takes 3 bytes, so the byte offset is three times the word difference.
                 ms.Seek((range.baseAddress - lowBase) * 3, SeekOrigin.Begin);

                 for (index = 0; index < range.codeLen; index++)
                 {
                     // FromMotorola24 reverses the order of the three bytes that Hex.HexToBytes
                     // yields for the word string.
                     motorola = Motorola.FromMotorola24(range.codeDataStrings[index]);
                     ms.Write(motorola, 0, 3);

                     absHighAddress++;
                 }

                 // With padding, an odd word count (and so an odd byte count) gets one zero byte,
                 // so the run ends on an even byte count; for example 5 words give 15 bytes plus
                 // 1. absHighAddress also grows by one for that byte.
                 if (padding && (((range.codeLen * 3) % 2) != 0))
                 {
                     byte[] ba = { 0 };
                     ms.Write(ba, 0, 1);

                     absHighAddress++;

                 }
             }
         }

         return ms;

     }

     /// <summary>
     /// Returns the next run of characters other than space, tab, CR or LF, reading further lines
     /// as needed, or null once the reader has no more lines and nothing was collected. A line end
     /// finishes a token in progress. A space or tab after a token ends it without being consumed,
     /// and the next call skips it as leading whitespace.
     /// </summary>
     private string GetNextToken(StreamReader reader)
     {
         bool watchingForWhitespace = true;
         bool done = false;

         int tokenLength = 0;

         StringBuilder sb = new StringBuilder();

         char[] curLineChar;

         if (line != null)
         {

             curLineChar = line.ToCharArray();

             while (!done)
             {
                 //--------------------------------------------------------------
                 // If we have an EOL, then just read the next line of text
                 //--------------------------------------------------------------
                 if ((lineIndex >= line.Length) || (curLineChar[lineIndex] == '\n') || (curLineChar[lineIndex] == '\r'))
                 {
                     // An empty line fails the length test at once, so it is skipped in the same
                     // way.
                     line = reader.ReadLine();
                     if (line != null)
                     {
                         curLineChar = line.ToCharArray();
                         lineIndex = 0;
                     }
                     else
                     {
                         done = true;
                     }

                     // The new line is already loaded, so the next call resumes at its start.
                     if (tokenLength > 0)
                         done = true;

                     continue;
                 }

                 //--------------------------------------------------------------
                 // We do have whitespace
                 //--------------------------------------------------------------
                 if ((curLineChar[lineIndex] == ' ') || (curLineChar[lineIndex] == '\t'))
                 {

                     //--------------------------------------------------------------
                     // If we are still watching for whitespace, then just index around it
                     //--------------------------------------------------------------
                     if (watchingForWhitespace)
                     {
                         lineIndex++;
                     }
                     else // Otherwise we are done
                     {
                         done = true;
                     }

                     continue;
                 }

                 //--------------------------------------------------------------
                 // Skip past any leading whitespace - i.e. forget about whitespace if
                 // we have not added anything to the token
                 //--------------------------------------------------------------
                 watchingForWhitespace = false;

                 sb.Append(curLineChar[lineIndex++]);
                 tokenLength++;

             }

         }

         return ((sb.Length > 0) ? sb.ToString() : null);


     }



 }
