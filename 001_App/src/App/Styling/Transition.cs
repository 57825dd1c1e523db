namespace App.Styling;

using App.Strings;

/// <summary>
/// Длительность перехода на склейке между двумя соседними клипами в фреймах частоты клипов.
/// </summary>
public sealed class Transition : System.IEquatable<Transition>

{



    /// <summary>
    /// Целевая частота дискретизации, используемая для перевода фреймов в отсчёты.
    /// </summary>
    public const int SampleRate = 48_000;



    /// <summary>
    /// Инициализирует экземпляр данного типа для указанных значений параметров метода.
    /// </summary>
    public Transition(bool overlaps, long frames, double rate)
    {

        this.Overlaps = overlaps;
        this.Frames = frames;
        this.Rate = rate;
    }



    /// <summary>
    /// Part of the equality and hash calculation, so that only instances of this exact type compare
    /// equal.
    /// </summary>
    System.Type EqualityContract => typeof(Transition);



    /// <summary>
    /// Возвращает или задаёт значение, истинное, если переход является наложением, и ложное в ином случае.
    /// </summary>
    public bool Overlaps { get; init; }



    /// <summary>
    /// Возвращает или задаёт длительность перехода или наложения, измеряемую в количестве фреймов.
    /// </summary>
    public long Frames { get; init; }



    /// <summary>
    /// Возвращает или задаёт частоту фреймов, в которой выражена длительность перехода.
    /// </summary>
    public double Rate { get; init; }



    /// <summary>
    /// Создаёт переход-наложение указанной длительности в секундах для указанных клипов
    /// либо возвращает пустую ссылку.
    /// </summary>
    public static Transition? CreateOverlapping(double seconds, System.Collections.Generic.IReadOnlyList<FrameSpan> clips) => Create(true, seconds, clips);



    /// <summary>
    /// Создаёт переход без наложения указанной длительности в секундах для указанных клипов
    /// либо возвращает пустую ссылку.
    /// </summary>
    public static Transition? CreateNonOverlapping(double seconds, System.Collections.Generic.IReadOnlyList<FrameSpan> clips) => Create(false, seconds, clips);



    /// <summary>
    /// Создаёт объект данного типа, представляющий указанное значение длительности перехода или наложения.
    /// </summary>
    /// <returns>
    /// Указанное значение, рассчитанное в количество фреймов в частоте первого клипа, если оно не является вырожденным
    /// в соответствии с требованиями к количеству и длительности клипов, иначе пустая ссылка.
    /// </returns>
    static Transition? Create(bool overlaps, double seconds, System.Collections.Generic.IReadOnlyList<FrameSpan> clips)
    {

        // Fewer than two clips, a non-positive, NaN or infinite length, or any clip whose frame
        // count is missing or not positive yields no transition; the negated comparisons make NaN
        // and null fail the check.
        if (clips.Count < 2 || !(seconds > 0) || !double.IsFinite(seconds)
            || System.Linq.Enumerable.Any(clips, clip => !(clip.Frames > 0)))
        {
            return null;
        }



        double frameRate = clips[0].Rate;
        // An overlap takes frames from both ends of every clip, so at most (n - 1) / 2 frames per
        // side are available, which leaves at least one frame in the middle; e.g. a 7-frame clip
        // allows 3. A split cut uses the whole clip.
        long minAvailableFrames = overlaps ? System.Linq.Enumerable.Min(clips, clip => (clip.Frames!.Value - 1) / 2)
            : System.Linq.Enumerable.Min(clips, clip => clip.Frames!.Value);

        // Seconds are rounded to frames of the first clip's rate and then capped, e.g. 0.5 s at 25
        // fps gives 12.5, rounded to 12 under banker's rounding, then capped by the shortest clip.
        long framesThisIn = System.Math.Min((long)System.Math.Round(seconds * frameRate), minAvailableFrames);

        // An overlap needs at least one frame; a split cut needs two so that each side of the cut
        // gets at least one frame.
        return framesThisIn < (overlaps ? 1 : 2) ? null : new Transition(overlaps, framesThisIn, frameRate);

    }



    /// <summary>
    /// Возвращает длительность перехода или наложения, выраженную в секундах.
    /// </summary>
    public double Seconds => this.Frames / this.Rate;



    /// <summary>
    /// Возвращает количество фреймов части перехода или наложения, соответствующей последней области предыдущего клипа,
    /// в текущей частоте дискретизации.
    /// </summary>
    public long OutFrames => this.Overlaps ? this.Frames : (this.Frames / 2);



    /// <summary>
    /// Возвращает количество фреймов части перехода или наложения, соответствующей первой области последующего клипа,
    /// в текущей частоте дискретизации.
    /// </summary>
    public long InFrames => this.Overlaps ? this.Frames : (this.Frames - this.OutFrames);



    /// <summary>
    /// Переводит указанное количество фреймов в количество отсчётов целевой частоты дискретизации.
    /// </summary>
    public long ToSamples(long frames) => (long)System.Math.Round(frames / this.Rate * SampleRate);



    /// <summary>
    /// Рассчитывает суммарную длительность клипов в секундах с учётом наложений указанного перехода.
    /// </summary>
    /// <param name="clips">Клипы.</param>
    /// <param name="transition">Переход между клипами ИЛИ пустая ссылка.</param>
    public static double GetEffectiveDuration(System.Collections.Generic.IReadOnlyList<FrameSpan> clips, Transition? transition) =>
        FrameSpan.SumSeconds(clips) - ((transition?.Overlaps ?? false) ? ((clips.Count - 1) * transition.Seconds) : 0);



    /// <summary>
    /// Формирует и возвращает фрагмент графа фильтров, определяющий области перехода клипа, выраженные в фреймах.
    /// </summary>
    /// <param name="index">Индекс клипа в последовательности клипов.</param>
    /// <param name="count">Количество клипов в последовательности клипов.</param>
    /// <param name="frames">Длительность клипа в фреймах.</param>
    public string FormatFrames(int index, int count, long frames)
    {

        string result = string.Empty;



        // The first clip has no incoming part and the last has no outgoing part, so both checks
        // are needed for a single clip to produce an empty string.
        if (index > 0)
        {
            result += StringTable.StringEntry2159() + this.InFrames;
        }



        if (index < count - 1)
        {
            result += StringTable.StringEntry2160() + (frames - this.OutFrames).ToString() + StringTable.StringEntry2161() + this.OutFrames;
        }



        return result;

    }



    /// <summary>
    /// Формирует и возвращает фрагмент графа фильтров, определяющий области перехода клипа, выраженные в отсчётах
    /// целевой частоты дискретизации.
    /// </summary>
    /// <param name="index">Индекс клипа в последовательности клипов.</param>
    /// <param name="count">Количество клипов в последовательности клипов.</param>
    /// <param name="samples">Длительность клипа в отсчётах.</param>
    public string FormatSamples(int index, int count, long samples)
    {

        string result = string.Empty;



        if (index > 0)
        {
            result += StringTable.StringEntry2223() + this.ToSamples(this.InFrames);
        }



        if (index < count - 1)
        {
            // The value holds samples, not milliseconds. The start is clamped at zero so that a
            // clip shorter than its outgoing part does not produce a negative offset.
            long outFramesMilliseconds = this.ToSamples(this.OutFrames);

            result += StringTable.StringEntry2224() + (System.Math.Max(0, samples - outFramesMilliseconds)).ToString()
                + StringTable.StringEntry2225() + outFramesMilliseconds;
        }



        return result;

    }



    /// <summary>
    /// Формирует и возвращает фрагменты графа фильтров, разделяющие клипы с указанными длительностями на части
    /// для перехода, а также метки получившихся частей.
    /// </summary>
    /// <param name="clipFrames">Список с длительностями клипов в фреймах.</param>
    /// <param name="inputLabel">Функция, возвращающая метку входа клипа по его индексу.</param>
    public (System.Collections.Generic.IReadOnlyList<string>, System.Collections.Generic.IReadOnlyList<string>)
        BuildSegmentLabels(System.Collections.Generic.IReadOnlyList<long> clipFrames, System.Func<int, string> inputLabel)
    {

        var miniCode = new System.Collections.Generic.List<string>();
        var names = new System.Collections.Generic.List<string>();
        int count = clipFrames.Count;

        string singleFormat = StringTable.StringEntry1408();
        // Lists the output labels of the split for one clip: the head part only when there is a
        // previous clip, the body part always, and the tail part only when there is a next clip.
        // Their order must match the output count written below.
        string OutFadeName(int index) => ((index > 0) ? StringTable.StringEntry2162() + index + singleFormat : string.Empty)
            + StringTable.StringEntry2163() + index + singleFormat + ((index < count - 1) ? StringTable.StringEntry2164() + index + singleFormat : string.Empty);



        for (int i = 0; i < count; i++)
        {

            long frames = clipFrames[i];

            bool hasPrevious = i > 0;
            bool hasNext = i < count - 1;



            // The number of split outputs is 1 plus one for each neighbour, e.g. 3 for an inner
            // clip and 2 for an end clip.
            miniCode.Add(inputLabel(i) + StringTable.StringEntry2114() + (1 + (hasPrevious ? 1 : 0) + (hasNext ? 1 : 0)) + OutFadeName(i));



            if (hasPrevious)
            {
                miniCode.Add(StringTable.StringEntry2162() + i + StringTable.StringEntry2194() + this.Frames +
                    StringTable.StringEntry2165() + this.Frames + StringTable.StringEntry2166() + i + singleFormat);
            }



            // These values assume that the frames argument covers the whole clip and that Frames
            // is shorter than it, which Create keeps for the clips it was given.
            long outFrames = hasPrevious ? this.Frames : 0;
            long inFrames = hasNext ? (frames - this.Frames) : frames;

            miniCode.Add(StringTable.StringEntry2163() + i + StringTable.StringEntry2119() + outFrames + StringTable.StringEntry2117() + inFrames + StringTable.StringEntry2167() + i +
                singleFormat);



            if (hasNext)
            {
                miniCode.Add(StringTable.StringEntry2164() + i + StringTable.StringEntry2119() + (frames - this.Frames) + StringTable.StringEntry2168() + i + singleFormat);
            }

        }



        for (int i = 0; i < count; i++)
        {

            if (i > 0)
            {
                // Each joined pair takes the tail of clip i - 1 and the head of clip i, so the
                // names list alternates body, join, body and has 2n - 1 entries.
                miniCode.Add(StringTable.StringEntry2169() + (i - 1) + StringTable.StringEntry2170() + i + StringTable.StringEntry2171() + i + singleFormat);

                names.Add(StringTable.StringEntry2172() + i + singleFormat);
            }



            names.Add(StringTable.StringEntry2173() + i + singleFormat);

        }



        return (miniCode, names);

    }



    /// <summary>
    /// Формирует и возвращает список фрагментов графа фильтров, последовательно соединяющих указанные части
    /// с применением перехода.
    /// </summary>
    /// <param name="labels">Метки соединяемых частей.</param>
    /// <param name="outputLabel">Метка результата.</param>
    public System.Collections.Generic.IReadOnlyList<string>
        BuildJoinLabels(System.Collections.Generic.IReadOnlyList<string> labels, string outputLabel)
    {

        var value = new System.Collections.Generic.List<string>();
        // At least one label is required. The chain folds left to right, and only the final step
        // writes to outputLabel.
        string lastRamp = labels[0];



        for (int i = 1; i < labels.Count; i++)
        {

            string rampName = (i < (labels.Count - 1)) ? (StringTable.StringEntry2174() + i + StringTable.StringEntry1408()) : outputLabel;



            value.Add(lastRamp + labels[i] + StringTable.StringEntry2175() + this.ToSamples(this.Frames) + StringTable.StringEntry2176() + rampName);

            lastRamp = rampName;

        }



        return value;

    }



    /// <summary>
    /// Формирует и возвращает список фрагментов графа фильтров, размещающих указанные клипы с наложением
    /// и смешивающих их в общий выход.
    /// </summary>
    /// <param name="baseRampName">Метки входов клипов.</param>
    /// <param name="baseRampFrames">Длительности клипов в отсчётах целевой частоты дискретизации.</param>
    /// <param name="hasOutGainFlags">Флаги клипов; единица добавляет к клипу дополнительный фрагмент.</param>
    /// <param name="firstOutRampName">Метка результата.</param>
    public System.Collections.Generic.IReadOnlyList<string> BuildFilterGraph(
        System.Collections.Generic.IReadOnlyList<string> baseRampName
      , System.Collections.Generic.IReadOnlyList<long> baseRampFrames
      , System.Collections.Generic.IReadOnlyList<int> hasOutGainFlags, string firstOutRampName)
    {

        var value = new System.Collections.Generic.List<string>();

        long halfFrames = this.ToSamples(this.Frames);
        // The total length after overlapping: the sum of the clip lengths minus one transition
        // length for each of the n - 1 joins.
        long finalEndMilliseconds = System.Linq.Enumerable.Sum(baseRampFrames) - ((baseRampName.Count - 1) * halfFrames);

        var (outGainNames, lowerIndices) = (new System.Collections.Generic.List<string>(), 0L);

        // When every clip has the flag set, the per-clip extra fragment is replaced by a shared
        // alternative, and the final mix goes through Sum rather than MixInputs.
        bool hasNoOutGainFlags = hasOutGainFlags.Count == baseRampName.Count
            ? System.Linq.Enumerable.All(hasOutGainFlags, flag => flag == 1) : false;

        string valueName = hasNoOutGainFlags ? StringTable.StringEntry2177() : StringTable.StringEntry2115();



        for (int i = 0; i < baseRampName.Count; i++)
        {

            var operations = new System.Collections.Generic.List<string>();



            if (i > 0)
            {
                operations.Add(StringTable.StringEntry2178() + halfFrames + StringTable.StringEntry2179());
            }



            if (i < (baseRampName.Count - 1))
            {
                operations.Add(StringTable.StringEntry2180() + (baseRampFrames[i] - halfFrames) + StringTable.StringEntry2225()
                    + halfFrames + StringTable.StringEntry2179());
            }



            if (!hasNoOutGainFlags && (i < hasOutGainFlags.Count) && (hasOutGainFlags[i] == 1))
            {
                operations.Add(StringTable.StringEntry2181());
            }



            // lowerIndices is the running start offset, in samples, of the current clip on the
            // shared timeline. It is zero for the first clip, so no delay fragment is added for
            // it.
            if (lowerIndices > 0)
            {
                operations.Add(StringTable.StringEntry2182() + lowerIndices + StringTable.StringEntry2183());
                operations.Add(StringTable.StringEntry2288());
            }



            operations.Add(valueName);



            operations.Add(StringTable.StringEntry2289() + finalEndMilliseconds);
            value.Add(baseRampName[i] + string.Join(',', operations) + StringTable.StringEntry2290() + i + StringTable.StringEntry1408());



            outGainNames.Add(StringTable.StringEntry2291() + i);



            // The next clip starts one transition length before the end of this one, which is what
            // makes the clips overlap.
            lowerIndices += baseRampFrames[i] - halfFrames;

        }



        value.Add(StringTable.StringEntry811() + (hasNoOutGainFlags ? Sum(value, outGainNames, StringTable.StringEntry2292())
            : global::App.Layout.FilterBuilder2.MixInputs(value, outGainNames, StringTable.StringEntry2292())) + StringTable.StringEntry2293() + firstOutRampName);



        return value;

    }



    /// <summary>
    /// Добавляет в указанный список фрагменты, смешивающие указанные метки не более чем по 32 за раз,
    /// и возвращает метку результата.
    /// </summary>
    /// <param name="output">Ссылка на накопитель фрагментов.</param>
    /// <param name="labels">Список меток.</param>
    /// <param name="prefix">Метка результата и префикс меток промежуточных результатов.</param>
    static string Sum(System.Collections.Generic.List<string> output, System.Collections.Generic.IReadOnlyList<string> labels,
        string prefix)
    {

        // A single label needs no mixing fragment and is returned unchanged, so prefix is then
        // never written.
        if (labels.Count == 1)
        {
            return labels[0];
        }



        // More than 32 labels are mixed in groups of up to 32 into labels named prefix0, prefix1
        // and so on, and the group results are then mixed recursively; e.g. 70 labels form 3
        // groups.
        if (labels.Count > 32)
        {
            var result = new System.Collections.Generic.List<string>();

            for (int i = 0; i < labels.Count; i += 32)
            {
                result.Add(Sum(output, System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(
                    System.Linq.Enumerable.Skip(labels, i), 32)), $"{prefix}{result.Count}"));
            }



            return Sum(output, result, prefix);
        }



        string arguments = string.Join('+', System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Range(0, labels.Count), index => StringTable.StringEntry2129() + index));



        output.Add(string.Concat(System.Linq.Enumerable.Select(labels, label => StringTable.StringEntry811() + label + StringTable.StringEntry1408())) + StringTable.StringEntry2294() +
            labels.Count + StringTable.StringEntry2295() + arguments + StringTable.StringEntry811() + prefix + StringTable.StringEntry1408());



        return prefix;

    }



    /// <summary>
    /// Формирует и возвращает представление объекта.
    /// </summary>
    public override string ToString()
    {

        var stringBuilder = new System.Text.StringBuilder();



        stringBuilder.Append(StringTable.StringEntry2296() + StringTable.StringEntry13());

        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }



        stringBuilder.Append('}');

        return stringBuilder.ToString();

    }

    bool PrintMembers(System.Text.StringBuilder sb)
    {

        // Throws instead of overflowing the stack, matching the pattern used for records.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            sb.Append(StringTable.StringEntry2297());
            sb.Append(this.Overlaps.ToString());
            sb.Append(StringTable.StringEntry2090());
            sb.Append(this.Frames.ToString());
            sb.Append(StringTable.StringEntry2137());
            sb.Append(this.Rate.ToString());
            sb.Append(StringTable.StringEntry1521());
            sb.Append(this.Seconds.ToString());
            sb.Append(StringTable.StringEntry2298());
            sb.Append(this.OutFrames.ToString());
            sb.Append(StringTable.StringEntry2299());
            sb.Append(this.InFrames.ToString());
            return true;
    }



    /// <summary>
    /// Проверяет указанные объекты данного типа на неравенство друг другу.
    /// </summary>
    public static bool operator !=(Transition? left, Transition? right) => !(left == right);



    /// <summary>
    /// Проверяет указанные объекты данного типа на равенство друг другу.
    /// </summary>
    public static bool operator ==(Transition? left, Transition? right) => ReferenceEquals(left, right) || left?.Equals(right) == true;



    /// <summary>
    /// Возвращает число, которое является хэш-кодом для текущего объекта.
    /// </summary>
    public override int GetHashCode()
    {
        // Combines the type and every property that takes part in Equals, so equal objects give
        // equal hashes. Int arithmetic wraps around without an overflow exception in the default
        // unchecked context.
        return (((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract)
            * -1_521_134_295) + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.Overlaps))
            * -1_521_134_295 + System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(this.Frames))
            * -1_521_134_295 + System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(this.Rate);
    }



    /// <summary>
    /// Проверяет, равен ли указанный объект текущему.
    /// </summary>
    public override bool Equals(object? obj) => this.Equals(obj as Transition);



    /// <summary>
    /// Проверяет, равен ли указанный объект данного типа текущему.
    /// </summary>
    public bool Equals(Transition? other)
    {
        // The same members as GetHashCode; doubles are compared by double.Equals, so NaN equals
        // NaN.
        return ReferenceEquals(this, other) || other is not null && this.EqualityContract == other.EqualityContract
            && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.Overlaps, other.Overlaps)
            && System.Collections.Generic.EqualityComparer<long>.Default.Equals(this.Frames, other.Frames)
            && System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.Rate, other.Rate);
    }



    /// <summary>
    /// Возвращает копию текущего объекта.
    /// </summary>
    public Transition Clone() => new Transition(this);



    /// <summary>
    /// Инициализирует экземпляр данного типа на основе значений свойств в указанном источнике.
    /// </summary>
    Transition(Transition source)
    {

        this.Overlaps = source.Overlaps;
        this.Frames = source.Frames;
        this.Rate = source.Rate;
    }



    /// <summary>
    /// Выполняет деконструкцию экземпляра текущего типа в значения его свойств.
    /// </summary>
    public void Deconstruct(out bool Overlaps, out long Frames, out double Rate)
    {

        Overlaps = this.Overlaps;
        Frames = this.Frames;
        Rate = this.Rate;
    }
}
