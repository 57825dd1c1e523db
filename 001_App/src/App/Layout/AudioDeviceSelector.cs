/*
 * Picks positions in a list of device titles by comparing each title, ignoring case, against text
 * from StringTable. FindFirstMatchIndex and FindPairedMicrophone look for titles containing the
 * wS() text, while FindPairedMicrophone and FindDevicePairIndex need a trimmed title to equal wr()
 * or wR() exactly.
 */
using App.Strings;

namespace App.Layout
{
    public static class AudioDeviceSelector
    {
        public const string MixName = "Mix";
        public const string ComputerSoundName = "Computer sound";
        public const string MicrophoneName = "Microphone";

        /// <summary>
        /// Returns 0 both when no title matches and when the list is empty, so callers can't tell a
        /// match at 0 from no match.
        /// </summary>
        public static int FindFirstMatchIndex(IReadOnlyList<string> titles)
        {
            for (var index = 0; index < titles.Count; index++)
            {
                var title = titles[index];
                if (title != null && title.Contains(StringTable.wS(), StringComparison.OrdinalIgnoreCase)) return index;
            }
            return 0;
        }

        /// <summary>
        /// Returns null unless the selected title contains the wS() text, then gives the first
        /// other index whose trimmed title equals wr().
        /// </summary>
        public static int? FindPairedMicrophone(IReadOnlyList<string> titles, int selected)
        {
            if (selected < 0 || selected >= titles.Count) return null;
            var title = titles[selected];
            if (title == null || !title.Contains(StringTable.wS(), StringComparison.OrdinalIgnoreCase)) return null;
            for (var index = 0; index < titles.Count; index++)
                if (index != selected && string.Equals(titles[index]?.Trim(), StringTable.wr(), StringComparison.OrdinalIgnoreCase)) return index;
            return null;
        }

        /// <summary>
        /// Gives the first index titled exactly wR(), but only when wr() and wS() titles also
        /// appear; a title counts for just one of the three.
        /// </summary>
        public static int? FindDevicePairIndex(IReadOnlyList<string> titles)
        {
            int? found = null;
            var hasSecond = false; var hasThird = false;
            for (var index = 0; index < titles.Count; index++)
            {
                var title = titles[index]?.Trim();
                if (string.Equals(title, StringTable.wR(), StringComparison.OrdinalIgnoreCase)) found ??= index;
                else if (string.Equals(title, StringTable.wr(), StringComparison.OrdinalIgnoreCase)) hasSecond = true;
                else if (string.Equals(title, StringTable.wS(), StringComparison.OrdinalIgnoreCase)) hasThird = true;
            }
            return hasSecond && hasThird ? found : null;
        }
    }
}
