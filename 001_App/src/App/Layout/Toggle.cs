/*
 * Integer levels from Off to High; IsActive counts any nonzero value, even out of range.
 */
namespace App.Layout
{
    public static class Toggle
    {
        public const int Off = 0;
        public const int Low = 1;
        public const int Medium = 2;
        public const int High = 3;
        public static bool IsActive(int value) => value != 0;
    }
}
