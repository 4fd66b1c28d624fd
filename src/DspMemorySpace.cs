/*
 * Tracks which addresses from 0 up to size are free, as a list of free blocks [start, end) that
 * begins as one block covering the whole space. MarkInUse carves a used range out of those blocks,
 * and IsFree asks whether a range fits inside a single block. A cursor (ResetGetNextFreeAddress,
 * HasNextFreeAddress, GetNextFreeAddress) walks the blocks in list order to offer candidate start
 * addresses. GetPercentUsed totals the remaining free lengths against size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class DspMemorySpace
    {
        class FreeBlock
        {
            public int start;
            public int end;
            public FreeBlock(int start, int end)
            {
                this.start = start;
                this.end = end;
            }
        }

        int size;
        /// <summary>
        /// Cursor into freeBlocks for GetNextFreeAddress; reset it before a new walk, since
        /// MarkInUse can insert or remove blocks.
        /// </summary>
        int freeIndex;
        List<FreeBlock> freeBlocks;

        //-------------------------------------------------------------------
        // Constructor
        //-------------------------------------------------------------------
        public DspMemorySpace(int size)
        {
            this.size = size;
            freeIndex = 0;
            freeBlocks = new List<FreeBlock>();

            FreeBlock fb = new FreeBlock(0, size);

            freeBlocks.Add(fb);

        }

        public void ResetGetNextFreeAddress()
        {
            freeIndex = 0;
        }

        public void GetNextFreeAddress(out int start, out int length)
        {
            // Both outputs stay -1 once the cursor is past the last block.
            start = -1;
            length = -1;
            if (freeIndex < freeBlocks.Count)
            {
                FreeBlock fb = freeBlocks.ElementAt<FreeBlock>(freeIndex);
                start = fb.start;
                length = fb.end - start;
                freeIndex++;
            }
        }

        public bool HasNextFreeAddress()
        {
            return freeIndex < freeBlocks.Count;
        }

        public void MarkInUse(int start, int length)
        {
            int i;
            FreeBlock fb;
            FreeBlock nfb;
            bool quit = false;

            // end is exclusive, matching FreeBlock.end.
            int end = start + length;

            for (i = 0; (i < freeBlocks.Count) && !quit; i++)
            {
                fb = freeBlocks.ElementAt<FreeBlock>(i);
                // The range lies inside this block, so the block is split. Example: block [0,100)
                // and MarkInUse(10,20) give end 30, insert [0,10) before it, then trim this block
                // to [30,100). The i++ keeps i on the original block, so RemoveAt hits it when
                // nothing is left of it.
                if ((start >= fb.start) && (end <= fb.end))
                {
                    quit = true;
                    if (fb.start < start)
                    {
                        nfb = new FreeBlock(fb.start, start);
                        freeBlocks.Insert(i++, nfb);
                    }

                    if (fb.end > end)	// MemSpace not used up
                    {
                        fb.start = end;
                    }
                    else
                    {
                        freeBlocks.RemoveAt(i); // Memspace used up
                    }
                }
                else if ((fb.start >= start) && (fb.end <= end))
                {
                    // The block lies wholly inside the range; i-- keeps the next block from being
                    // skipped after the removal.
                    freeBlocks.RemoveAt(i--); // completely used up
                }
                else if ((end > fb.start) && (end < fb.end))
                {
                    // The range overlaps the block's front, so the block now starts where the
                    // range ends.
                    fb.start = end; // Part used
                }
                else if ((start > fb.start) && (start < fb.end))
                {
                    // The range overlaps the block's tail, so the block now ends where the range
                    // starts.
                    fb.end = start; // Part used
                }


            }



        }

        public bool IsFree(int start, int length)
        {
            int i;
            FreeBlock fb;

            bool quit = false;
            bool free = false;

            int end = start + length;

            for (i = 0; (i < freeBlocks.Count) && !quit; i++)
            {
                fb = freeBlocks.ElementAt<FreeBlock>(i);
                // The result is true only when the whole range [start, start + length) lies within
                // a single free block.
                if ((start >= fb.start) && (end <= fb.end))
                {
                    free = true;
                    break;
                }
            }

            return free;
        }

        public int GetPercentUsed()
        {
            int bytesFree = 0;
            int percentUsed;

            foreach(FreeBlock fb in freeBlocks)
            {
                bytesFree += fb.end - fb.start;
            }

            // Integer division truncates the free share, so the used share rounds up: size 3 with
            // 1 free gives 100 - 33 = 67. A zero size reports 100.
            if (size > 0)
                percentUsed = 100 - ((bytesFree * 100) / size);
            else
                percentUsed = 100;

            return percentUsed;

        }


    }
