using System;

/// <summary>
/// Size and alignment needs of one memory block. A modulo below 1 is treated as no alignment.
/// </summary>
public class AllocationMemoryRequirements
{
    public int length;
    public int modulo;
    public int offset;

    /// <summary>
    /// Returns the lowest address at or above startAddress such that address + offset is a multiple
    /// of modulo. For example, with start 10, modulo 8 and offset 3, i is 16, 13 is tried first and
    /// accepted.
    /// </summary>
    public int GetAlignedAddress(int startAddress)
    {
        int step;
        if (modulo < 1)
            step = 1;
        else
            step = modulo;

        int i;
        // Rounds startAddress up to the next multiple of step, so 10 with step 8 gives 16.
        if (startAddress % step == 0)
            i = startAddress;
        else
            i = ((startAddress / step) * step) + step;

        bool found = false;
        int address = -1;
        int j = 0;
        do
        {
            // Subtracting offset can land below startAddress, so the loop keeps adding one step
            // until it does not. Since offset is subtracted, a negative offset can only raise the
            // address.
            address = i + (step * j) - offset;
            if (address >= startAddress)
                found = true;

            j++;
        } while (!found);

        return address;
    }

};

/// <summary>
/// One plugin's memory request. Sorting uses CompareTo to put the hardest-to-place requests first.
/// </summary>
public class AllocationRequest : IComparable<AllocationRequest>
{
    public int allocationId;
    public int pluginId;
    public int loopCount;
    private BundleCollection bundles;
    public AllocationMemoryRequirements x;
    public AllocationMemoryRequirements y;
    public AllocationMemoryRequirements globalX;
    public AllocationMemoryRequirements globalY;
    public bool linked;
    public bool globalLinked;

    public AllocationRequest(BundleCollection bundles, int pluginId, int allocationId, int loopCount)
    {
        this.allocationId = allocationId;
        this.pluginId = pluginId;
        this.loopCount = loopCount;
        this.bundles = bundles;
        this.x = new AllocationMemoryRequirements();
        this.y = new AllocationMemoryRequirements();
        this.globalX = new AllocationMemoryRequirements();
        this.globalY = new AllocationMemoryRequirements();

        this.bundles.GetPluginXMemoryUsage(this.pluginId, this.loopCount, out this.x.length, out this.x.modulo, out this.x.offset, out this.linked);
        // Both calls write linked, so the Y memory call's value replaces the X value. globalLinked
        // works the same way below.
        this.bundles.GetPluginYMemoryUsage(this.pluginId, this.loopCount, out this.y.length, out this.y.modulo, out this.y.offset, out this.linked);
        this.bundles.GetPluginGlobalXMemoryUsage(this.pluginId, this.loopCount, out this.globalX.length, out this.globalX.modulo, out this.globalX.offset, out this.globalLinked);
        this.bundles.GetPluginGlobalYMemoryUsage(this.pluginId, this.loopCount, out this.globalY.length, out this.globalY.modulo, out this.globalY.offset, out this.globalLinked);
    }

    public int CompareTo(AllocationRequest allocationToCompare)
    {
        //if both are equal, they stay where they are, hasLinkedMemory has no effect
        //if one is linked, it goes to the top of the list it's in
        int numberLinked = 0;
        int numberLinkedCompare = 0;

        if (this.linked == true)
            numberLinked++;
        if (this.globalLinked == true)
            numberLinked++;
        if (allocationToCompare.linked == true)
            numberLinkedCompare++;
        if (allocationToCompare.globalLinked == true)
            numberLinkedCompare++;

        //this is where we do the appropriate movement based on how many linked items we have
        int thisModulo = this.x.modulo;
        int compareModulo = allocationToCompare.x.modulo;

        int thisLength = this.x.length;
        int compareLength = allocationToCompare.x.length;

        // When global memory is linked, its X length is added and the stricter alignment is used,
        // so the request sorts as if its linked memory were one block.
        if (this.globalLinked == true)
        {
            thisModulo = Math.Max(this.x.modulo, this.globalX.modulo);
            thisLength += this.globalX.length;
        }
        if (allocationToCompare.globalLinked == true)
        {
            compareModulo = Math.Max(allocationToCompare.x.modulo, allocationToCompare.globalX.modulo);
            compareLength += allocationToCompare.globalX.length;
        }

        //special case that can happen now after making global memory linked too,
        //where we have to move this one (which has more linked memory), up the list
        if (numberLinked < numberLinkedCompare)
            return 1;
        else if (numberLinked > numberLinkedCompare)
            return -1;
        else if (thisModulo < compareModulo)
            return 1;
        else if (thisModulo > compareModulo)
            return -1;
        else if (thisLength < compareLength)
            return 1;
        else if (thisLength > compareLength)
            return -1;
        else
            return 0;
    }
}
