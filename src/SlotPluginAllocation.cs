/*
 * Keeps the list of plugin allocation requests for one DSP slot and checks whether they all fit.
 * Every Add or Delete rebuilds the whole layout in CalculateAllocationOrder: the requests are
 * sorted, fresh local and global X, Y and linked memory spaces are created with sizes set by
 * resourceType, and each request's blocks are placed first-fit in list order. It then takes memory
 * use from the fullest space and processor use from the summed plugin workloads, and sets over
 * when a placement fails or the workload passes 100 percent. Add rolls back and throws when its
 * request puts the slot over. The iterator methods walk allocation ids in the current sorted
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;


public class SlotPluginAllocation
    {



        enum DspMemorySize
        {
            /// <summary>
            /// Sizes given to the local and global DspMemorySpace instances for each resource type;
            /// KFX and RIO share the same local size.
            /// </summary>
            KfxData = 0x18C0,
            KfxGlobalData = 0x8000,

            RioData = 0x18C0,
            RioGlobalData = 0x2710
        }

        enum DspWorkload
        {
            /// <summary>
            /// The workload total that counts as 100 percent processor use in
            /// CalculateProcessorPercentage.
            /// </summary>
            Max56K = 2500
        }

        public enum ResourceType
        {
            /// <summary>
            /// Undefined gives zero-sized memory spaces, so any request with a nonzero length fails
            /// to place.
            /// </summary>
            Undefined,
            KFX,
            RIO
        }

        BundleCollection bundles;

        List<AllocationRequest> allocations;

        /// <summary>
        /// These are rebuilt from scratch on each CalculateAllocationOrder, so they hold only the
        /// layout of the last calculation.
        /// </summary>
        DspMemorySpace xMemory;
        DspMemorySpace yMemory;
        /// <summary>
        /// linkedMemory records addresses taken in either X or Y, so a linked request gets one
        /// address that is free in both.
        /// </summary>
        DspMemorySpace linkedMemory;

        DspMemorySpace globalXMemory;
        DspMemorySpace globalYMemory;
        DspMemorySpace globalLinkedMemory;

        /// <summary>
        /// Position for HasNext and GetNext; Add and Delete re-sort allocations, so the ids can
        /// shift under an iteration in progress.
        /// </summary>
        int iteratorIndex;

        int memoryPercent;
        int processorPercent;

        /// <summary>
        /// Set by CalculateAllocationOrder when a block does not fit, or by
        /// CalculateProcessorPercentage when the workload passes 100 percent.
        /// </summary>
        bool over;

        private ResourceType resourceType;

        //-------------------------------------------------------------------
        //
        //-------------------------------------------------------------------
        public SlotPluginAllocation(string bundleFolder, ResourceType resourceType)
        {
            this.resourceType = resourceType;
            // Initialize runs before bundles is created and does not touch bundles.
            Initialize();

            bundles = new BundleCollection(bundleFolder);
            
        }

        //-------------------------------------------------------------------
        //
        //-------------------------------------------------------------------
        public void Add(int allocationId, int pluginId, int loopCount)
        {
            bool success = false;
            
            AllocationRequest allocationRequest;
            long maxLoops;

            int loopsPerTask;
            int workloadBase;
            int workloadLoopScale;
            bool tasksByLooping;

            bundles.GetPluginAttributes(pluginId, out tasksByLooping, out loopsPerTask, out workloadBase, out workloadLoopScale, out maxLoops);

            // The loop limit is checked before anything is added, so a rejected request leaves the
            // list and the layout untouched.
            if (loopCount > maxLoops)
            {
                throw new PluginException(string.Format("loopCount {0} is greater than MaxLoops {1} for pluginId {2}", loopCount, maxLoops, pluginId));
            }

            allocationRequest = new AllocationRequest(bundles, pluginId, allocationId, loopCount);

            // The new request is placed together with all existing ones, since
            // CalculateAllocationOrder lays everything out again from empty spaces.
            allocations.Add(allocationRequest);

            success = CalculateAllocationOrder();

            if (!success)
            {
                // Delete removes the first request with this id in sorted order and recalculates,
                // so with a duplicate id an earlier request can be removed instead of the new one.
                Delete(allocationId);
                CalculateAllocationOrder();
                throw new PluginException(string.Format("Slot utilization is > 100%", allocationId));
            }

        }

        //-------------------------------------------------------------------
        //
        //-------------------------------------------------------------------
        public void Delete(int allocationId)
        {
            bool found = false;
            AllocationRequest allocationRequest;

            // The loop stops at the first match; an unknown id removes nothing but still triggers
            // a recalculation.
            for (int i = 0; i < allocations.Count && !found; i++)
            {
                allocationRequest = allocations.ElementAt<AllocationRequest>(i);
                if (allocationRequest.allocationId == allocationId)
                {
                    allocations.RemoveAt(i);
                    found = true;
                }

            }

            CalculateAllocationOrder();

        }
        //-------------------------------------------------------------------
        //
        //-------------------------------------------------------------------
        public void DeleteAll()
        {
            // Clears the requests and percentages; the memory spaces keep their old contents until
            // the next Add or Delete rebuilds them.
            Initialize();
        }

        //-------------------------------------------------------------------
        //
        //-------------------------------------------------------------------
        public void ResetGetNext()
        {
            iteratorIndex = 0;
        }

        //-------------------------------------------------------------------
        //
        //-------------------------------------------------------------------
        public int GetNext()
        {
            // Returns -1 when the iteration has passed the last request.
            int allocationId = -1;

            if (iteratorIndex < allocations.Count)
            {
                AllocationRequest allocationRequest = allocations.ElementAt<AllocationRequest>(iteratorIndex++);
                allocationId = allocationRequest.allocationId;
            }
            return allocationId;
        }

        //-------------------------------------------------------------------
        //
        //-------------------------------------------------------------------
        public bool HasNext()
        {
            return (iteratorIndex < allocations.Count);
        }


        //-------------------------------------------------------------------
        //
        //-------------------------------------------------------------------
        public bool GetUtilization(out int percent)
        {
            // Reports the larger of the two shares; the processor share can exceed 100 here (for
            // example 120). The return value is false while over is set.
            percent = Math.Max(processorPercent, memoryPercent);

            return !over;
        }



        // ------------------------------------------------------------------
        //
        // ------------------------------------------------------------------
        private void Initialize()
        {
            allocations = new List<AllocationRequest>();

            iteratorIndex = 0;
            memoryPercent = 0;
            processorPercent = 0;

            over = false;
        }
        
        
        // ------------------------------------------------------------------
        //
        // ------------------------------------------------------------------
        private bool AllocateMemoryRequest(DspMemorySpace memorySpace, DspMemorySpace linkedMemorySpace, AllocationMemoryRequirements requirements)
        {
            bool success = false;
            int start;
            int length;
            int address;

            // Candidate starts are the start of each free block in list order, which runs from low
            // addresses upward, so placement is first-fit.
            memorySpace.ResetGetNextFreeAddress();

            while (!success && memorySpace.HasNextFreeAddress())
            {
                memorySpace.GetNextFreeAddress(out start, out length);

                // The aligned start may move past the block's end; IsFree then checks the whole
                // aligned run against every free block, not only the one it came from.
                address = requirements.GetAlignedAddress(start);

                if (memorySpace.IsFree(address, requirements.length))
                {
                    success = true;
                    // The loop ends right after this, so the cursor is not used again on the
                    // changed block list.
                    memorySpace.MarkInUse(address, requirements.length);

                    // Unlinked X and Y blocks also mark the linked space, so later linked requests
                    // avoid addresses already used in either space.
                    linkedMemorySpace.MarkInUse(address, requirements.length);
                }

            }

            return success;
        }

        //-------------------------------------------------------------------
        //
        //-------------------------------------------------------------------
        private bool AllocateLinkedMemoryRequest(DspMemorySpace xMemorySpace, DspMemorySpace yMemorySpace, DspMemorySpace linkedMemorySpace, AllocationMemoryRequirements xRequirements, AllocationMemoryRequirements yRequirements)
        {
            bool success = false;
            int start;
            int length;
            int address;

            // The linked space is probed with the shorter of the two lengths, then X and Y are
            // each checked with their own length at the same address. Example: if X needs 0x40 and
            // Y needs 0x20, the linked space is probed for 0x20, X for 0x40 and Y for 0x20, and
            // the linked space is then marked for 0x40.
            int linkedLength = Math.Min(xRequirements.length, yRequirements.length);

            linkedMemorySpace.ResetGetNextFreeAddress();
            while (!success && linkedMemorySpace.HasNextFreeAddress())
            {
                linkedMemorySpace.GetNextFreeAddress(out start, out length);

                // The address is aligned with the X requirements only; the Y block uses the same
                // address.
                address = xRequirements.GetAlignedAddress(start);


                if (linkedMemorySpace.IsFree(address, linkedLength))
                {
                    if (xMemorySpace.IsFree(address, xRequirements.length) && yMemorySpace.IsFree(address, yRequirements.length))
                    {
                        success = true;
                        xMemorySpace.MarkInUse(address, xRequirements.length);
                        yMemorySpace.MarkInUse(address, yRequirements.length);
                        linkedMemorySpace.MarkInUse(address, Math.Max(xRequirements.length, yRequirements.length));
                    }
                }

            }

            return success;
        }

        //-------------------------------------------------------------------
        //
        //-------------------------------------------------------------------
        private bool CalculateAllocationOrder()
        {
            // Requests are placed in this sorted order, so the order decides which request gets
            // the lowest free addresses.
            allocations.Sort(); // IComparable
            bool success = true;

            int localMemory;
            int globalMemory;

            switch(resourceType)
            {
                case ResourceType.KFX:
                    localMemory = (int)DspMemorySize.KfxData;
                    globalMemory = (int)DspMemorySize.KfxGlobalData;
                    break;

                case ResourceType.RIO:
                    localMemory = (int)DspMemorySize.RioData;
                    globalMemory = (int)DspMemorySize.RioGlobalData;
                    break;

                default:
                    localMemory = 0;
                    globalMemory = 0;
                    break;
            }


            // The spaces are recreated on every call, so removed requests release their memory and
            // the remaining ones are placed again from empty.
            xMemory = new DspMemorySpace(localMemory);
            yMemory = new DspMemorySpace(localMemory);
            linkedMemory = new DspMemorySpace(localMemory);

            globalXMemory = new DspMemorySpace(globalMemory);
            globalYMemory = new DspMemorySpace(globalMemory);
            globalLinkedMemory = new DspMemorySpace(globalMemory);


            // After the first failure, the success guards skip every later placement, though the
            // loop still runs to the end.
            foreach (AllocationRequest allocation in allocations)
            {
                if (allocation.linked)
                {
                    if (success) success = AllocateLinkedMemoryRequest(xMemory, yMemory, linkedMemory, allocation.x, allocation.y);
                }
                else
                {
                    if (success) success = AllocateMemoryRequest(xMemory, linkedMemory, allocation.x);
                    if (success) success = AllocateMemoryRequest(yMemory, linkedMemory, allocation.y);
                }

                // Global blocks go to the global spaces, with the linked or unlinked choice made
                // by globalLinked.
                if (allocation.globalLinked)
                {
                    if (success) success = AllocateLinkedMemoryRequest(globalXMemory, globalYMemory, globalLinkedMemory, allocation.globalX, allocation.globalY);
                }
                else
                {
                    if (success) success = AllocateMemoryRequest(globalXMemory, globalLinkedMemory, allocation.globalX);
                    if (success) success = AllocateMemoryRequest(globalYMemory, globalLinkedMemory, allocation.globalY);
                }


            }

            over = !success;

            // The order of these calls matters. The memory percentage reads over before
            // CalculateProcessorPercentage can set it, so a workload overload alone does not force
            // memoryPercent to 100.
            CalculateMemoryPercentage();
            CalculateProcessorPercentage();

            return !over;
        }

        //-------------------------------------------------------------------
        //
        //-------------------------------------------------------------------
        private void CalculateMemoryPercentage()
        {
            int max = 0;
            int current;

            // A failed placement leaves the spaces partly filled, so 100 is reported instead of
            // their partial usage.
            if (over)
            {
                memoryPercent = 100;
            }
            else
            {
                max = 0;

                // linkedMemory and globalLinkedMemory are not counted; only the X and Y spaces
                // decide the memory share.
                current = xMemory.GetPercentUsed();
                if (current > max)
                    max = current;

                current = yMemory.GetPercentUsed();
                if (current > max)
                    max = current;

                current = globalXMemory.GetPercentUsed();
                if (current > max)
                    max = current;

                current = globalYMemory.GetPercentUsed();
                if (current > max)
                    max = current;

                memoryPercent = max;
            }



        }

        //-------------------------------------------------------------------
        //
        //-------------------------------------------------------------------
        private bool CalculateProcessorPercentage()
        {
            processorPercent = 0;

            int workload = 0;
            int multiplier;
            int fixedWorkload;
            long maxLoopCount;
            bool tasksByLooping;
            int loopsPerTask;

            foreach (AllocationRequest allocationRequest in allocations)
            {
                bundles.GetPluginAttributes(allocationRequest.pluginId, out tasksByLooping, out loopsPerTask, out fixedWorkload, out multiplier, out maxLoopCount);

                // Each request adds its plugin's fixed workload plus its multiplier times its loop
                // count. Example: fixed 1000, multiplier 50 and 10 loops add 1500, which gives 100
                // * 1500 / 2500 = 60 percent.
                workload += fixedWorkload + (multiplier * allocationRequest.loopCount);

            }

            processorPercent = (100 * workload) / (int)DspWorkload.Max56K;

            // Exactly 100 percent still fits; only a larger share sets over, and over is never
            // cleared here.
            if (processorPercent > 100)
            {
                over = true;
            }

            return over;
        }


    }
