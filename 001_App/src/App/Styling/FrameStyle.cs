using App.Layout;
using App.Strings;

namespace App.Styling;

/// <summary>
/// Visual style of a framed image: the style kind, a gradient preset, a colour, an optional
/// picture, a border, corner rounding, and a drop shadow.
/// </summary>
public sealed record class FrameStyle(int Kind, int Gradient, string Colour, string? Picture, double Padding, double Rounding, double Shadow)
{
    /// <summary>The default style.</summary>
    public static FrameStyle Default { get; } =
        new(Kind: 0, Gradient: 0, Colour: "#3eaaaf", Picture: null,
            Padding: 0.06, Rounding: 0.025, Shadow: 0.5);

    /// <summary>The style kind; only 1 and 2 survive normalisation, anything else becomes 0.</summary>
    public int Kind { get; init; } = Kind;

    /// <summary>The gradient preset index into <see cref="ShapeLayouts.Gradients"/>.</summary>
    public int Gradient { get; init; } = Gradient;

    /// <summary>The colour of the style.</summary>
    public string Colour { get; init; } = Colour;

    /// <summary>The optional picture name; <c>null</c> means none.</summary>
    public string? Picture { get; init; } = Picture;

    /// <summary>The border width as a fraction of the canvas's short side.</summary>
    public double Padding { get; init; } = Padding;

    /// <summary>The corner radius as a fraction of the block's short side; <c>0</c> keeps square corners.</summary>
    public double Rounding { get; init; } = Rounding;

    /// <summary>The drop shadow intensity (<c>0</c> = none).</summary>
    public double Shadow { get; init; } = Shadow;

    /// <summary>Returns a copy with kind, gradient, colour, padding, rounding and shadow brought into valid ranges.</summary>
    public FrameStyle Normalized()
    {
        // The limits 0.2 and 0.12 repeat ShapeLayouts.PaddingRatio and ShapeLayouts.RoundingRatio
        // as literals, so the two must be changed together. The gradient clamp needs at least one
        // preset, because Math.Clamp throws when its max (Count - 1) is below 0. Picture passes
        // through unchecked.
        FrameStyle copy = new(
            Kind == 1 || Kind == 2 ? Kind : 0,
            System.Math.Clamp(Gradient, 0, ShapeLayouts.Gradients.Count - 1),
            string.IsNullOrWhiteSpace(Colour) ? Default.Colour : Colour, Picture,
            Clamp(Padding, 0.2), Clamp(Rounding, 0.12), Clamp(Shadow, 1));
        return copy;
    }

    /// <summary>Clamps a slider value into <c>[0, max]</c>, mapping non-finite input to 0.</summary>
    private static double Clamp(double value, double max) =>
        double.IsFinite(value) ? System.Math.Clamp(value, 0, max) : 0;

    /// <inheritdoc />
    public override string ToString()
    {
        System.Text.StringBuilder builder = new();
        builder.Append(StringTable.Capture_ToString_01());
        builder.Append(StringTable.StringEntry13());
        // PrintMembers always returns true, so the space before the closing brace is always
        // written.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // This throws InsufficientExecutionStackException instead of overflowing the stack when
        // formatting runs very deep.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.Capture_PrintMembers_02());
        builder.Append(Kind.ToString());
        builder.Append(StringTable.Capture_PrintMembers_03());
        builder.Append(Gradient.ToString());
        builder.Append(StringTable.Capture_PrintMembers_04());
        builder.Append(Colour);
        builder.Append(StringTable.Capture_PrintMembers_05());
        // A null Picture appends nothing, so the label is followed directly by the next label.
        builder.Append(Picture);
        builder.Append(StringTable.Capture_PrintMembers_06());
        builder.Append(Padding.ToString());
        builder.Append(StringTable.Capture_PrintMembers_07());
        builder.Append(Rounding.ToString());
        builder.Append(StringTable.Capture_PrintMembers_08());
        builder.Append(Shadow.ToString());
        return true;
    }
}
