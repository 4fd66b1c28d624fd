/// <summary>
/// Compares versions held as int arrays by their first three elements, in order, and the first
/// element that differs decides the result. For example, [1,2,3] against [1,3,0] gives -1. Any
/// further elements are ignored, and an array shorter than three elements throws
/// IndexOutOfRangeException.
/// </summary>
public static class BundleVersion
{
    public static bool GreaterThan(int[] first, int[] second)
    {
        return Compare(first, second) > 0;
    }

    public static bool LessThan(int[] first, int[] second)
    {
        return Compare(first, second) < 0;
    }

    public static bool Equals(int[] first, int[] second)
    {
        return Compare(first, second) == 0;
    }

    public static int Compare(int[] first, int[] second)
    {
        int returnVal = 0;
        bool flag = false;

        for (int i = 0; (i < 3) && !flag; i++)
        {
            if (first[i] > second[i])
            {
                returnVal = 1;
                flag = true;
            }
            else if (first[i] < second[i])
            {
                returnVal = -1;
                flag = true;
            }
        }

        return returnVal;
    }
}
