/*
 * Holds a fixed table of keys and looks them up by name. Each key pairs a name with a Windows scan
 * code, a Windows virtual-key value, a MacCode and an Evdev code. BuildKeys fills a list row by
 * row and copies it into an ordinal dictionary. The static field initializer builds that
 * dictionary once, and TryGetKey and All only read it. KeyDefinition derives IsExtended from the
 * scan code's high bits and IsModifier from a fixed set of eight names, and ToString prints both
 * alongside the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Strings;

namespace App.Remote;

/// <summary>Windows scan-code row. <see cref="WindowsScan"/> is MakeCode + E0 prefix.</summary>
public readonly record struct KeyDefinition(string Name, int WindowsScan, int WindowsVirtual, int MacCode, int Evdev)
{
    /// <summary>
    /// Both bits of 0xE000 must be set. For example, 0x0E01C masks to 0xE000 and counts as
    /// extended, while 0x0001C masks to 0 and does not. Rows whose scan is 0 are never extended.
    /// </summary>
    public bool IsExtended => (WindowsScan & 0xE000) == 0xE000;

    /// <summary>
    /// The name is compared by value with eight StringTable entries. BuildKeys uses those same
    /// eight accessors for the rows with scans 0x1D, 0x2A, 0x36, 0x38, 0xE01D, 0xE038, 0xE05B and
    /// 0xE05C, so those rows report true.
    /// </summary>
    public bool IsModifier => Name == StringTable.Kn() || Name == StringTable.KO() || Name == StringTable.Kq()
        || Name == StringTable.KR() || Name == StringTable.Ko() || Name == StringTable.KP()
        || Name == StringTable.Kp() || Name == StringTable.KQ();

    /// <summary>
    /// Writes the five stored fields and the two derived flags, each after a StringTable piece, and
    /// ends with a space and a brace. Numbers go through int.ToString, so a MacCode of -1 prints
    /// with the current culture's negative sign, and the flags print as True or False.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(StringTable.Kr()).Append(StringTable.StringEntry13());
        builder.Append(StringTable.StringEntry14()).Append(Name).Append(StringTable.KS()).Append(WindowsScan.ToString())
          .Append(StringTable.Ks()).Append(WindowsVirtual.ToString())
          .Append(StringTable.KT()).Append(MacCode.ToString())
          .Append(StringTable.Kt()).Append(Evdev.ToString())
          .Append(StringTable.KU()).Append(IsExtended.ToString())
          .Append(StringTable.Ku()).Append(IsModifier.ToString());
        builder.Append(' ').Append('}');
        return builder.ToString();
    }
}

public static class KeyMap
{
    /// <summary>
    /// A null or unknown name returns false with a default KeyDefinition. Matching is ordinal, so a
    /// name that differs only in case is not found.
    /// </summary>
    public static bool TryGetKey(string? name, out KeyDefinition key)
    {
        if (name is not null && keys.TryGetValue(name, out key)) return true;
        key = default;
        return false;
    }

    /// <summary>
    /// Returns the dictionary's value collection directly rather than a copy. The dictionary is
    /// never changed after construction, so every caller sees the same entries: one per distinct
    /// name.
    /// </summary>
    public static IReadOnlyCollection<KeyDefinition> All => keys.Values;

    /// <summary>
    /// Each row passes Name, WindowsScan, WindowsVirtual, MacCode and Evdev, in that order.
    /// </summary>
    private static Dictionary<string, KeyDefinition> BuildKeys()
    {
        List<KeyDefinition> list = new();
        // From here through the row with scan 0x58, WindowsScan equals Evdev on every row except
        // the one whose scan is 0.
        list.Add(new(StringTable.KV(), 0x00001, 0x00000, 53, 1));
        list.Add(new(StringTable.Kv(), 0x00002, 0x00000, 18, 2));
        list.Add(new(StringTable.KW(), 0x00003, 0x00000, 19, 3));
        list.Add(new(StringTable.Kw(), 0x00004, 0x00000, 20, 4));
        list.Add(new(StringTable.KX(), 0x00005, 0x00000, 21, 5));
        list.Add(new(StringTable.Kx(), 0x00006, 0x00000, 23, 6));
        list.Add(new(StringTable.KY(), 0x00007, 0x00000, 22, 7));
        list.Add(new(StringTable.Ky(), 0x00008, 0x00000, 26, 8));
        list.Add(new(StringTable.KZ(), 0x00009, 0x00000, 28, 9));
        list.Add(new(StringTable.Kz(), 0x0000A, 0x00000, 25, 10));
        list.Add(new(StringTable.kA(), 0x0000B, 0x00000, 29, 11));
        list.Add(new(StringTable.ka(), 0x0000C, 0x00000, 27, 12));
        list.Add(new(StringTable.kB(), 0x0000D, 0x00000, 24, 13));
        list.Add(new(StringTable.kb(), 0x0000E, 0x00000, 51, 14));
        list.Add(new(StringTable.kC(), 0x0000F, 0x00000, 48, 15));
        list.Add(new(StringTable.kc(), 0x00010, 0x00000, 12, 16));
        list.Add(new(StringTable.kD(), 0x00011, 0x00000, 13, 17));
        list.Add(new(StringTable.kd(), 0x00012, 0x00000, 14, 18));
        list.Add(new(StringTable.kE(), 0x00013, 0x00000, 15, 19));
        list.Add(new(StringTable.ke(), 0x00014, 0x00000, 17, 20));
        list.Add(new(StringTable.kF(), 0x00015, 0x00000, 16, 21));
        list.Add(new(StringTable.kf(), 0x00016, 0x00000, 32, 22));
        list.Add(new(StringTable.kG(), 0x00017, 0x00000, 34, 23));
        list.Add(new(StringTable.kg(), 0x00018, 0x00000, 31, 24));
        list.Add(new(StringTable.kH(), 0x00019, 0x00000, 35, 25));
        list.Add(new(StringTable.kh(), 0x0001A, 0x00000, 33, 26));
        list.Add(new(StringTable.kI(), 0x0001B, 0x00000, 30, 27));
        list.Add(new(StringTable.ki(), 0x0001C, 0x00000, 36, 28));
        list.Add(new(StringTable.KP(), 0x0001D, 0x00000, 59, 29));
        list.Add(new(StringTable.kJ(), 0x0001E, 0x00000, 0, 30));
        list.Add(new(StringTable.kj(), 0x0001F, 0x00000, 1, 31));
        list.Add(new(StringTable.kK(), 0x00020, 0x00000, 2, 32));
        list.Add(new(StringTable.kk(), 0x00021, 0x00000, 3, 33));
        list.Add(new(StringTable.kL(), 0x00022, 0x00000, 5, 34));
        list.Add(new(StringTable.kl(), 0x00023, 0x00000, 4, 35));
        list.Add(new(StringTable.kM(), 0x00024, 0x00000, 38, 36));
        list.Add(new(StringTable.km(), 0x00025, 0x00000, 40, 37));
        list.Add(new(StringTable.kN(), 0x00026, 0x00000, 37, 38));
        list.Add(new(StringTable.kn(), 0x00027, 0x00000, 41, 39));
        list.Add(new(StringTable.kO(), 0x00028, 0x00000, 39, 40));
        list.Add(new(StringTable.ko(), 0x00029, 0x00000, 50, 41));
        list.Add(new(StringTable.Kn(), 0x0002A, 0x00000, 56, 42));
        list.Add(new(StringTable.kP(), 0x0002B, 0x00000, 42, 43));
        list.Add(new(StringTable.kp(), 0x0002C, 0x00000, 6, 44));
        list.Add(new(StringTable.kQ(), 0x0002D, 0x00000, 7, 45));
        list.Add(new(StringTable.kq(), 0x0002E, 0x00000, 8, 46));
        list.Add(new(StringTable.kR(), 0x0002F, 0x00000, 9, 47));
        list.Add(new(StringTable.kr(), 0x00030, 0x00000, 11, 48));
        list.Add(new(StringTable.kS(), 0x00031, 0x00000, 45, 49));
        list.Add(new(StringTable.ks(), 0x00032, 0x00000, 46, 50));
        list.Add(new(StringTable.kT(), 0x00033, 0x00000, 43, 51));
        list.Add(new(StringTable.kt(), 0x00034, 0x00000, 47, 52));
        list.Add(new(StringTable.kU(), 0x00035, 0x00000, 44, 53));
        list.Add(new(StringTable.Ko(), 0x00036, 0x00000, 60, 54));
        list.Add(new(StringTable.ku(), 0x00037, 0x00000, 67, 55));
        list.Add(new(StringTable.KQ(), 0x00038, 0x00000, 58, 56));
        list.Add(new(StringTable.kV(), 0x00039, 0x00000, 49, 57));
        list.Add(new(StringTable.kv(), 0x0003A, 0x00000, 57, 58));
        list.Add(new(StringTable.kW(), 0x0003B, 0x00000, 122, 59));
        list.Add(new(StringTable.kw(), 0x0003C, 0x00000, 120, 60));
        list.Add(new(StringTable.kX(), 0x0003D, 0x00000, 99, 61));
        list.Add(new(StringTable.kx(), 0x0003E, 0x00000, 118, 62));
        list.Add(new(StringTable.kY(), 0x0003F, 0x00000, 96, 63));
        list.Add(new(StringTable.ky(), 0x00040, 0x00000, 97, 64));
        list.Add(new(StringTable.kZ(), 0x00041, 0x00000, 98, 65));
        list.Add(new(StringTable.kz(), 0x00042, 0x00000, 100, 66));
        list.Add(new(StringTable.LA(), 0x00043, 0x00000, 101, 67));
        list.Add(new(StringTable.La(), 0x00044, 0x00000, 109, 68));
        // This is one of three rows with WindowsScan 0 and a nonzero WindowsVirtual; every other
        // row passes WindowsVirtual 0.
        list.Add(new(StringTable.LB(), 0x00000, 0x00090, 71, 69));
        list.Add(new(StringTable.Lb(), 0x00046, 0x00000, 107, 70));
        list.Add(new(StringTable.LC(), 0x00047, 0x00000, 89, 71));
        list.Add(new(StringTable.Lc(), 0x00048, 0x00000, 91, 72));
        list.Add(new(StringTable.LD(), 0x00049, 0x00000, 92, 73));
        list.Add(new(StringTable.Ld(), 0x0004A, 0x00000, 78, 74));
        list.Add(new(StringTable.LE(), 0x0004B, 0x00000, 86, 75));
        list.Add(new(StringTable.Le(), 0x0004C, 0x00000, 87, 76));
        list.Add(new(StringTable.LF(), 0x0004D, 0x00000, 88, 77));
        list.Add(new(StringTable.Lf(), 0x0004E, 0x00000, 69, 78));
        list.Add(new(StringTable.LG(), 0x0004F, 0x00000, 83, 79));
        list.Add(new(StringTable.Lg(), 0x00050, 0x00000, 84, 80));
        list.Add(new(StringTable.LH(), 0x00051, 0x00000, 85, 81));
        list.Add(new(StringTable.Lh(), 0x00052, 0x00000, 82, 82));
        list.Add(new(StringTable.LI(), 0x00053, 0x00000, 65, 83));
        list.Add(new(StringTable.Li(), 0x00056, 0x00000, 10, 86));
        list.Add(new(StringTable.LJ(), 0x00057, 0x00000, 103, 87));
        list.Add(new(StringTable.Lj(), 0x00058, 0x00000, 111, 88));
        // From here the scan and Evdev columns no longer track each other; for example, scan 0x73
        // pairs with Evdev 89.
        list.Add(new(StringTable.LK(), 0x00073, 0x00000, 94, 89));
        // MacCode is -1 here and on several rows below. Nothing in KeyDefinition or KeyMap checks
        // for it.
        list.Add(new(StringTable.Lk(), 0x00079, 0x00000, -1, 92));
        list.Add(new(StringTable.LL(), 0x00070, 0x00000, 104, 93));
        list.Add(new(StringTable.Ll(), 0x0007B, 0x00000, -1, 94));
        list.Add(new(StringTable.LM(), 0x0007E, 0x00000, 95, 121));
        list.Add(new(StringTable.Lm(), 0x0007D, 0x00000, 93, 124));
        list.Add(new(StringTable.LN(), 0x00072, 0x00000, 104, 122));
        list.Add(new(StringTable.Ln(), 0x00071, 0x00000, 102, 123));
        // Rows whose scan is written 0x0E0xx report IsExtended true. The plain codes mixed in
        // further down report false.
        list.Add(new(StringTable.LO(), 0x0E01C, 0x00000, 76, 96));
        list.Add(new(StringTable.Kp(), 0x0E01D, 0x00000, 62, 97));
        list.Add(new(StringTable.Lo(), 0x0E035, 0x00000, 75, 98));
        list.Add(new(StringTable.LP(), 0x0E037, 0x00000, 105, 99));
        list.Add(new(StringTable.Kq(), 0x0E038, 0x00000, 61, 100));
        list.Add(new(StringTable.Lp(), 0x0E047, 0x00000, 115, 102));
        list.Add(new(StringTable.LQ(), 0x0E048, 0x00000, 126, 103));
        list.Add(new(StringTable.Lq(), 0x0E049, 0x00000, 116, 104));
        list.Add(new(StringTable.LR(), 0x0E04B, 0x00000, 123, 105));
        list.Add(new(StringTable.Lr(), 0x0E04D, 0x00000, 124, 106));
        list.Add(new(StringTable.LS(), 0x0E04F, 0x00000, 119, 107));
        list.Add(new(StringTable.Ls(), 0x0E050, 0x00000, 125, 108));
        list.Add(new(StringTable.LT(), 0x0E051, 0x00000, 121, 109));
        list.Add(new(StringTable.Lt(), 0x0E052, 0x00000, 114, 110));
        list.Add(new(StringTable.LU(), 0x0E053, 0x00000, 117, 111));
        list.Add(new(StringTable.Lu(), 0x00059, 0x00000, 81, 117));
        // This is the second of the three rows with scan 0 and a nonzero WindowsVirtual.
        list.Add(new(StringTable.LV(), 0x00000, 0x00013, 113, 119));
        list.Add(new(StringTable.KR(), 0x0E05B, 0x00000, 55, 125));
        list.Add(new(StringTable.KO(), 0x0E05C, 0x00000, 54, 126));
        list.Add(new(StringTable.Lv(), 0x0E05D, 0x00000, 110, 127));
        // Scan 0x0004C also appears on an earlier row. The map is keyed by name only, so both rows
        // are kept as long as their names differ.
        list.Add(new(StringTable.LW(), 0x0004C, 0x00000, 71, 76));
        // This is the last of the three rows with scan 0 and a nonzero WindowsVirtual.
        list.Add(new(StringTable.Lw(), 0x00000, 0x0002F, 114, 138));
        // Scans 0x64 to 0x6E, then 0x76, pair with Evdev 183 to 194 in order.
        list.Add(new(StringTable.LX(), 0x00064, 0x00000, 105, 183));
        list.Add(new(StringTable.Lx(), 0x00065, 0x00000, 107, 184));
        list.Add(new(StringTable.LY(), 0x00066, 0x00000, 113, 185));
        list.Add(new(StringTable.Ly(), 0x00067, 0x00000, 106, 186));
        list.Add(new(StringTable.LZ(), 0x00068, 0x00000, 64, 187));
        list.Add(new(StringTable.Lz(), 0x00069, 0x00000, 79, 188));
        list.Add(new(StringTable.lA(), 0x0006A, 0x00000, 80, 189));
        list.Add(new(StringTable.la(), 0x0006B, 0x00000, 90, 190));
        list.Add(new(StringTable.lB(), 0x0006C, 0x00000, -1, 191));
        list.Add(new(StringTable.lb(), 0x0006D, 0x00000, -1, 192));
        list.Add(new(StringTable.lC(), 0x0006E, 0x00000, -1, 193));
        list.Add(new(StringTable.lc(), 0x00076, 0x00000, -1, 194));
        // The last seven rows all carry extended scans, and the final four have MacCode -1.
        list.Add(new(StringTable.lD(), 0x0E020, 0x00000, 74, 113));
        list.Add(new(StringTable.ld(), 0x0E02E, 0x00000, 73, 114));
        list.Add(new(StringTable.lE(), 0x0E030, 0x00000, 72, 115));
        list.Add(new(StringTable.le(), 0x0E022, 0x00000, -1, 164));
        list.Add(new(StringTable.lF(), 0x0E019, 0x00000, -1, 163));
        list.Add(new(StringTable.lf(), 0x0E010, 0x00000, -1, 165));
        list.Add(new(StringTable.lG(), 0x0E024, 0x00000, -1, 166));
        // The ordinal comparer matches names code unit by code unit, with no culture or case
        // folding.
        Dictionary<string, KeyDefinition> map = new(StringComparer.Ordinal);
        // The indexer overwrites instead of throwing, so a repeated name keeps only the later row
        // and does not break the static initializer.
        foreach (KeyDefinition key in list) map[key.Name] = key;
        return map;
    }

    /// <summary>
    /// This runs when the type is first used. An exception in BuildKeys would surface as a
    /// TypeInitializationException on every later access to KeyMap.
    /// </summary>
    private static readonly Dictionary<string, KeyDefinition> keys = BuildKeys();
}
