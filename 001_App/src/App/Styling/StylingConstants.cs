/*
 * Four static classes of int constants counted from zero; Gain alone stops at Step1, and the
 * others stop at Step2.
 */
namespace App.Styling;

public static class Threshold
{
    public const int Step0 = 0;
    public const int Step1 = 1;
    public const int Step2 = 2;
}

public static class Gain
{
    public const int Step0 = 0;
    public const int Step1 = 1;
}

public static class Volume
{
    public const int Step0 = 0;
    public const int Step1 = 1;
    public const int Step2 = 2;
}

public static class Pan
{
    public const int Step0 = 0;
    public const int Step1 = 1;
    public const int Step2 = 2;
}
