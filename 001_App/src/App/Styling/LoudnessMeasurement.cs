namespace App.Styling;

using App.Strings;

/// <summary>
/// Результат измерения.
/// </summary>
public sealed class LoudnessMeasurement : System.IEquatable<LoudnessMeasurement>

{



    /// <summary>
    /// Инициализирует экземпляр данного типа для указанных значений параметров метода.
    /// </summary>
    public LoudnessMeasurement(double Integrated, double TruePeak, double Range, double Threshold, double Offset)
    {

        this.Integrated = Integrated;
        this.TruePeak = TruePeak;
        this.Range = Range;
        this.Threshold = Threshold;
        this.Offset = Offset;
    }



    /// <summary>
    /// Part of the equality and hash calculation, so that only instances of this exact type compare
    /// equal.
    /// </summary>
    System.Type EqualityContract => typeof(LoudnessMeasurement);



    /// <summary>
    /// Возвращает или задаёт Integrated Loudness.
    /// </summary>
    public double Integrated { get; init; }



    /// <summary>
    /// Возвращает или задаёт True Peak.
    /// </summary>
    public double TruePeak { get; init; }



    /// <summary>
    /// Возвращает или задаёт Loudness Range.
    /// </summary>
    public double Range { get; init; }



    /// <summary>
    /// Возвращает или задаёт Threshold.
    /// </summary>
    public double Threshold { get; init; }



    /// <summary>
    /// Возвращает или задаёт Offset.
    /// </summary>
    public double Offset { get; init; }



    /// <summary>
    /// Формирует и возвращает представление объекта.
    /// </summary>
    public override string ToString()
    {

        var stringBuilder = new System.Text.StringBuilder();



        stringBuilder.Append(StringTable.StringEntry2300() + StringTable.StringEntry13());

        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }



        stringBuilder.Append('}');

        return stringBuilder.ToString();

    }

    bool PrintMembers(System.Text.StringBuilder sb)
    {

        // Throws instead of overflowing the stack when printing deeply nested members.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            sb.Append(StringTable.StringEntry2301());
            sb.Append(this.Integrated.ToString());
            sb.Append(StringTable.StringEntry2302());
            sb.Append(this.TruePeak.ToString());
            sb.Append(StringTable.StringEntry2303());
            sb.Append(this.Range.ToString());
            sb.Append(StringTable.StringEntry2304());
            sb.Append(this.Threshold.ToString());
            sb.Append(StringTable.StringEntry2305());
            sb.Append(this.Offset.ToString());
            return true;
    }



    /// <summary>
    /// Проверяет указанные объекты данного типа на неравенство друг другу.
    /// </summary>
    public static bool operator !=(LoudnessMeasurement? left, LoudnessMeasurement? right) => !(left == right);



    /// <summary>
    /// Проверяет указанные объекты данного типа на равенство друг другу.
    /// </summary>
    public static bool operator ==(LoudnessMeasurement? left, LoudnessMeasurement? right) => ReferenceEquals(left, right) || left?.Equals(right) == true;



    /// <summary>
    /// Возвращает число, которое является хэш-кодом для текущего объекта.
    /// </summary>
    public override int GetHashCode()
    {
        // Combines the type and all five measured values, in the same order as Equals, so equal
        // objects give equal hashes. Int arithmetic wraps around without an overflow exception in
        // the default unchecked context.
        return (((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract)
            * -1_521_134_295) + System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(
            this.Integrated)) * -1_521_134_295 + System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(
            this.TruePeak)) * -1_521_134_295 + System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(
            this.Range)) * -1_521_134_295 + System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(
            this.Threshold)) * -1_521_134_295 + System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(
            this.Offset);
    }



    /// <summary>
    /// Проверяет, равен ли указанный объект текущему.
    /// </summary>
    public override bool Equals(object? obj) => this.Equals(obj as LoudnessMeasurement);



    /// <summary>
    /// Проверяет, равен ли указанный объект данного типа текущему.
    /// </summary>
    public bool Equals(LoudnessMeasurement? other)
    {
        // Doubles are compared through EqualityComparer, so NaN values compare equal here and 0.0
        // equals -0.0.
        return ReferenceEquals(this, other) || other is not null && this.EqualityContract == other.EqualityContract
            && System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.Integrated, other.Integrated)
            && System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.TruePeak, other.TruePeak)
            && System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.Range, other.Range)
            && System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.Threshold, other.Threshold)
            && System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.Offset, other.Offset);
    }



    /// <summary>
    /// Возвращает копию текущего объекта.
    /// </summary>
    public LoudnessMeasurement Clone() => new LoudnessMeasurement(this);



    /// <summary>
    /// Инициализирует экземпляр данного типа на основе значений свойств в указанном источнике.
    /// </summary>
    LoudnessMeasurement(LoudnessMeasurement source)
    {

        // Copies every property, so a clone compares equal to its source.
        this.Integrated = source.Integrated;
        this.TruePeak = source.TruePeak;
        this.Range = source.Range;
        this.Threshold = source.Threshold;
        this.Offset = source.Offset;
    }



    /// <summary>
    /// Выполняет деконструкцию экземпляра текущего типа в значения его свойств.
    /// </summary>
    public void Deconstruct(out double Integrated, out double TruePeak, out double Range, out double Threshold, out double Offset)
    {

        Integrated = this.Integrated;
        TruePeak = this.TruePeak;
        Range = this.Range;
        Threshold = this.Threshold;
        Offset = this.Offset;
    }
}
