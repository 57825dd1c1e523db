/*
 * Maps option numbers 1 to 8 to display labels taken from StringTable.
 */
using App.Strings;

namespace App.Layout
{
    public static class KeyLabels
    {
        public const int None = 0;
        public const int Option1 = 1;
        public const int Option2 = 2;
        public const int Option3 = 3;
        public const int Option4 = 4;
        public const int Option5 = 5;
        public const int Option6 = 6;
        public const int Option7 = 7;
        public const int Option8 = 8;
        public const int LastOption = 8;
        /// <summary>
        /// None and any value outside 1..8 map to an empty string.
        /// </summary>
        public static string GetLabel(int value) => value switch 
        {
            Option1 => StringTable.Xr(),
            Option2 => StringTable.XS(),
            Option3 => StringTable.Xs(),
            Option4 => StringTable.XT(),
            Option5 => StringTable.Xt(),
            Option6 => StringTable.XU(),
            Option7 => StringTable.Xu(),
            Option8 => StringTable.XV(),
            _ => string.Empty
        };
    }
}
