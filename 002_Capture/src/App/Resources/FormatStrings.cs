namespace App.Resources;

/// <summary>
/// Each accessor below is bound to one fixed slot of DecodedStrings.
/// </summary>
internal static class FormatStrings
{
    // The encoded text of this table is not part of this source, so there is nothing to decode:
    // every entry reads as empty.
    private static string DecodeAndCache(int index) => DecodedStrings[index] = string.Empty;

    /// <summary>
    /// One slot per accessor, indices 0 to 34; adding an accessor needs the length raised to match.
    /// </summary>
    private static readonly string?[] DecodedStrings = new string?[35];

    /// <summary>
    /// The null check makes the slot itself the cache. Renumbering indices would swap texts between
    /// accessors.
    /// </summary>
    public static string DeviceKeyInfo() => DecodedStrings[0] ?? DecodeAndCache(0);
    public static string Dwe() => DecodedStrings[1] ?? DecodeAndCache(1);
    public static string H() => DecodedStrings[2] ?? DecodeAndCache(2);
    public static string LibVlcUnavailable() => DecodedStrings[3] ?? DecodeAndCache(3);
    public static string MediaOption1() => DecodedStrings[4] ?? DecodeAndCache(4);
    public static string MediaOption2() => DecodedStrings[5] ?? DecodeAndCache(5);
    public static string MediaOption3() => DecodedStrings[6] ?? DecodeAndCache(6);
    public static string MediaOption4() => DecodedStrings[7] ?? DecodeAndCache(7);
    public static string MediaOption5() => DecodedStrings[8] ?? DecodeAndCache(8);
    public static string RecordKeyInfo() => DecodedStrings[9] ?? DecodeAndCache(9);
    public static string SignalKeyInfo() => DecodedStrings[10] ?? DecodeAndCache(10);
    public static string V3AuthInfo() => DecodedStrings[11] ?? DecodeAndCache(11);
    public static string V3CredentialPrefix() => DecodedStrings[12] ?? DecodeAndCache(12);
    public static string V3VerifierSaltInfo() => DecodedStrings[13] ?? DecodeAndCache(13);
    public static string V3WrapKeyInfo() => DecodedStrings[14] ?? DecodeAndCache(14);
    public static string V3WrapidPrefix() => DecodedStrings[15] ?? DecodeAndCache(15);
    public static string ZeroKeyMessage() => DecodedStrings[16] ?? DecodeAndCache(16);
    public static string bEb() => DecodedStrings[17] ?? DecodeAndCache(17);
    public static string bWQ() => DecodedStrings[18] ?? DecodeAndCache(18);
    public static string bXH() => DecodedStrings[19] ?? DecodeAndCache(19);
    public static string bs() => DecodedStrings[20] ?? DecodeAndCache(20);
    public static string byJ() => DecodedStrings[21] ?? DecodeAndCache(21);
    public static string byK() => DecodedStrings[22] ?? DecodeAndCache(22);
    public static string byL() => DecodedStrings[23] ?? DecodeAndCache(23);
    public static string byM() => DecodedStrings[24] ?? DecodeAndCache(24);
    public static string byN() => DecodedStrings[25] ?? DecodeAndCache(25);
    public static string byP() => DecodedStrings[26] ?? DecodeAndCache(26);
    public static string byi() => DecodedStrings[27] ?? DecodeAndCache(27);
    public static string byj() => DecodedStrings[28] ?? DecodeAndCache(28);
    public static string byk() => DecodedStrings[29] ?? DecodeAndCache(29);
    public static string byl() => DecodedStrings[30] ?? DecodeAndCache(30);
    public static string bym() => DecodedStrings[31] ?? DecodeAndCache(31);
    public static string byn() => DecodedStrings[32] ?? DecodeAndCache(32);
    public static string ctD() => DecodedStrings[33] ?? DecodeAndCache(33);
    public static string kY() => DecodedStrings[34] ?? DecodeAndCache(34);
}
