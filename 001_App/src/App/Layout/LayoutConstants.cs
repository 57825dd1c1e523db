/*
 * Groups compile-time constants and the Quality choice for the layout namespace; Steps holds the
 * integers 0 through 8 plus one double, ScaleFactor.
 */
namespace App.Layout;

public static class Steps
{
    public const int Step0 = 0;
    public const int Step1 = 1;
    public const int Step2 = 2;
    public const int Step3 = 3;
    public const int Step4 = 4;
    public const int Step5 = 5;
    public const int Step6 = 6;
    public const int Step7 = 7;
    public const int Step8 = 8;
    /// <summary>
    /// Step8Alias equals Step8, so one switch cannot use both as case labels.
    /// </summary>
    public const int Step8Alias = 8;
    public const double ScaleFactor = 1.15;
}

public static class Offsets
{
    public const int Offset0 = 0;
    public const int Offset1 = 1;
    public const int Offset2 = 2;
}

public enum Quality
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2
}
