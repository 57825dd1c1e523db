/*
 * Lists the filter lists shipped inside the assembly and reads each one's embedded text. All holds
 * seven FilterListInfo entries built from string-table values. ReadResourceText opens the manifest
 * resource named by an entry's ResourceName, decodes it as UTF-8 and returns the whole text. A
 * missing resource, or an IOException or BadImageFormatException while reading, yields null, which
 * FilterSet.Build treats as a list to skip.
 */
using System.Text;

namespace AdFilter;

/// <summary>
/// The filter lists embedded in the assembly as manifest resources.
/// </summary>
public static class BundledFilterLists
{
    public const string VideoAdsListId = "evtefen-video-ads";

    /// <summary>Every bundled list.</summary>
    public static IReadOnlyList<FilterListInfo> All { get; } =
    [
        new FilterListInfo(ResourceRoot.StringTable.aLV(), ResourceRoot.StringTable.aLv(), AlignMode.Option0, ResourceRoot.StringTable.aLW(), ResourceRoot.StringTable.aLw()),
        new FilterListInfo(ResourceRoot.StringTable.aLX(), ResourceRoot.StringTable.aLx(), AlignMode.Option0, ResourceRoot.StringTable.aLY(), ResourceRoot.StringTable.aLy()),
        new FilterListInfo(ResourceRoot.StringTable.aLZ(), ResourceRoot.StringTable.aLz(), AlignMode.Option1, ResourceRoot.StringTable.alA(), ResourceRoot.StringTable.aLw()),
        new FilterListInfo(ResourceRoot.StringTable.ala(), ResourceRoot.StringTable.alB(), AlignMode.Option2, ResourceRoot.StringTable.alb(), ResourceRoot.StringTable.alC()),
        new FilterListInfo(ResourceRoot.StringTable.alc(), ResourceRoot.StringTable.alD(), AlignMode.Option0, string.Empty, ResourceRoot.StringTable.ald()),
        new FilterListInfo(ResourceRoot.StringTable.alE(), ResourceRoot.StringTable.ale(), AlignMode.Option2, string.Empty, ResourceRoot.StringTable.ald()),
        new FilterListInfo(ResourceRoot.StringTable.alF(), ResourceRoot.StringTable.alf(), AlignMode.Option3, string.Empty, ResourceRoot.StringTable.ald()),
    ];

    /// <summary>Reads the bundled text of one list; null when it is missing or unreadable.</summary>
    public static string? ReadResourceText(FilterListInfo info)
    {
        try
        {
            using var stream = typeof(BundledFilterLists).Assembly.GetManifestResourceStream(info.ResourceName);
            // GetManifestResourceStream returns null when the assembly has no resource of that
            // name, so an absent list is reported as null rather than an exception.
            if (stream is null)
            {
                return null;
            }
            // StreamReader drops a leading byte order mark, so the returned text starts at the
            // first real character.
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (IOException)
        {
            // Only these two exception types become null; any other exception reaches the caller.
            return null;
        }
        catch (BadImageFormatException)
        {
            return null;
        }
    }
}
