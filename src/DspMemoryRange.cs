/*
 * Holds one run of word strings at consecutive addresses from baseAddress. CompareTo orders runs
 * by baseAddress alone, which lets List.Sort in LodFile lay them out in ascending address order.
 */
using System;


/// <summary>
/// One run of code words from a load file, starting at baseAddress.
/// </summary>
class DspMemoryRange : IComparable<DspMemoryRange>
 {
     public int baseAddress;
     public int codeLen;

     public string[] codeDataStrings;

     public DspMemoryRange(int baseAddress)
     {
         codeLen = 0;
         this.baseAddress = baseAddress;

         // The array is fixed at 0xffff entries; AddWord stores at codeLen and then increments it,
         // so codeLen is both the word count and the next free slot.
         codeDataStrings = new string[0xffff];
     }

     public int CompareTo(DspMemoryRange rangeToCompare)
     {
         if (baseAddress > rangeToCompare.baseAddress)
         {
             return 1;
         }
         else if (baseAddress < rangeToCompare.baseAddress)
         {
             return -1;
         }

         return 0;

     }

     public void AddWord(string word)
     {
         codeDataStrings[codeLen++] = word;

     }



}
