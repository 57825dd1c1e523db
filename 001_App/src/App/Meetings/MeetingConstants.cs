/*
 * Names string constants for event kinds and platforms, plus the four-valued SourceKind
 * enumeration; each string is const, so it is copied into callers at compile time and changing a
 * value means rebuilding them.
 */
namespace App.Meetings;

public static class EventKinds
{
    public const string Tip = "tip";
    public const string Merch = "merch";
    public const string Charity = "charity";
    public const string Follow = "follow";
    public const string Sub = "sub";
    public const string Resub = "resub";
    public const string Gift = "gift";
    public const string Cheer = "cheer";
    public const string Kicks = "kicks";
    public const string Raid = "raid";
    public const string Superchat = "superchat";
    public const string Member = "member";
}

public enum SourceKind
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3
}

public static class Platforms
{
    /// <summary>
    /// Platforms.Tips is "tips" while EventKinds.Tip is "tip", so the two never compare equal.
    /// </summary>
    public const string Tips = "tips";
    public const string Twitch = "twitch";
    public const string YouTube = "youtube";
    public const string Kick = "kick";
    public const string XSource = "x";
}
