/*
 * Checks SlotPluginAllocation against three bundles built into one folder, including that a
 * rejected Add leaves utilization and allocation ids unchanged. Also checks the alignment rule of
 * AllocationMemoryRequirements and the free-space tracking of DspMemorySpace.
 */
using System.Collections.Generic;
using ParadiseEffect;
using Xunit;
using Header = PluginBundle.DspCodeHeader;

public class AllocationTests
{
    static int Utilization(SlotPluginAllocation slot)
    {
        // Every call here expects the allocations to fit.
        Assert.True(slot.GetUtilization(out int percent));
        return percent;
    }

    static List<int> AllocationIds(SlotPluginAllocation slot)
    {
        var ids = new List<int>();
        for (slot.ResetGetNext(); slot.HasNext(); )
            ids.Add(slot.GetNext());
        // Sorted so the checks don't depend on the order in which GetNext returns ids.
        ids.Sort();
        return ids;
    }

    [Fact]
    public void SlotPlacesPluginsAndKeepsItsStateWhenARequestFails()
    {
        string folder = BundleSource.NewFolder();
        int[] small = BundleSource.HeaderWords(7, 1, 0, 0);
        small[(int)Header.XYLink] = 1;
        BundleSource.Build(folder, "small", small, 10);
        int[] large = BundleSource.HeaderWords(9, 1, 0, 0);
        large[(int)Header.XMemLengthBase] = 4000;
        BundleSource.Build(folder, "large", large, 20);
        int[] global = BundleSource.HeaderWords(11, 1, 0, 0);
        global[(int)Header.GlobalXMemLengthBase] = 0x2000;    // more than the local X space
        global[(int)Header.GlobalYMemLengthBase] = 0x2000;
        global[(int)Header.GlobalXYLink] = 1;
        BundleSource.Build(folder, "global", global, 30);
        var slot = new SlotPluginAllocation(folder, SlotPluginAllocation.ResourceType.KFX);

        slot.Add(1, 10, 2);
        Assert.Equal(8, Utilization(slot));           // workload 100 + 2 * 50 of 2500
        slot.Add(2, 20, 1);
        // 4028 of 6336 is about 63.6, asserted as 64.
        Assert.Equal(64, Utilization(slot));          // 4028 of 0x18C0 X words

        // 9 loops is above the maximum loop count of 8 set by HeaderWords.
        Assert.Throws<PluginException>(() => slot.Add(3, 10, 9));
        // A second large plugin would not fit in the X space that is left.
        Assert.Throws<PluginException>(() => slot.Add(3, 20, 1));
        Assert.Equal(64, Utilization(slot));
        Assert.Equal(new List<int> { 1, 2 }, AllocationIds(slot));

        slot.Delete(2);
        Assert.Equal(8, Utilization(slot));
        Assert.Equal(new List<int> { 1 }, AllocationIds(slot));
        slot.DeleteAll();
        Assert.Equal(0, Utilization(slot));
        Assert.Empty(AllocationIds(slot));

        slot.Add(4, 30, 1);
        Assert.Equal(25, Utilization(slot));          // linked global memory: 0x2000 of 0x8000 global words
    }

    [Fact]
    public void MemoryRulesAlignAndTrackFreeBlocks()
    {
        var requirements = new AllocationMemoryRequirements { modulo = 8, offset = 3 };
        Assert.Equal(13, requirements.GetAlignedAddress(10));
        Assert.Equal(21, requirements.GetAlignedAddress(14));
        requirements.modulo = 0;
        // With modulo 0 the address comes back unchanged.
        Assert.Equal(14, requirements.GetAlignedAddress(14));

        var space = new DspMemorySpace(100);
        // Start 10 and length 20 cover 10 to 29, so 5 to 14 overlaps, 30 to 99 is free, and 20 of
        // 100 words is 20%.
        space.MarkInUse(10, 20);
        Assert.False(space.IsFree(5, 10));
        Assert.True(space.IsFree(30, 70));
        Assert.Equal(20, space.GetPercentUsed());
        // Marking a range that overlaps words already in use is accepted and fills the whole
        // space.
        space.MarkInUse(0, 100);
        Assert.False(space.HasNextFreeAddress());
        Assert.Equal(100, space.GetPercentUsed());
    }
}
