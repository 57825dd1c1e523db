/*
 * Rates how well each catalog model suits a machine and picks one to recommend. Evaluate is the
 * core path: it decides whether a model runs on the GPU (UsesGpu), how its memory compares with
 * the machine's (AssessMemory) and how many minutes it needs per hour of audio
 * (EstimateMinutesPerHour), then turns these into a category, label and reason. Benchmark
 * measurements passed in by callers take priority over the built-in baselines. EstimateFitsByKind
 * and SelectBestModel run Evaluate over a kind's models and share PickBest, and EstimateTotalTime
 * reuses the per-model speed for a whole run. The class is static and stateless.
 */
namespace App.ModelFit;

using System;
using System.Collections.Generic;
using System.Linq;
using App.Meetings;
using App.Strings;

public static class ModelFitEstimator
{
    /// <summary>
    /// Speed thresholds in minutes of processing per hour of audio: at most 30 counts as fast, and
    /// at most 60 still qualifies a model for PickBest's first tier.
    /// </summary>
    private const double FastMinutesPerHour = 30d;
    private const double AcceptableMinutesPerHour = 60d;
    /// <summary>
    /// Shares of total system memory: a model using up to half fits, up to three quarters is
    /// borderline, and beyond that it exceeds.
    /// </summary>
    private const double ComfortableMemoryShare = 0.5;
    private const double BorderlineMemoryShare = 0.75;
    /// <summary>
    /// 1 GiB held back from GPU memory, so a card with 8 GiB accepts models of at most 7 GiB.
    /// </summary>
    private const long GpuMemoryReserveBytes = 1073741824L;
    /// <summary>
    /// 256 MiB of extra free disk required on top of the model size before HasDiskSpace passes.
    /// </summary>
    private const long DownloadHeadroomBytes = 268435456L;
    /// <summary>
    /// Baseline minutes per audio hour, picked in BaselineMinutesPerHour by GPU kind and by model
    /// kind. The CPU figures are divided by the core count before use.
    /// </summary>
    private const double Kind1GpuSpeechMinutes = 8d;
    private const double Kind2Or3GpuSpeechMinutes = 3d;
    private const double OtherGpuSpeechMinutes = 9d;
    private const double CpuSpeechMinutes = 240d;
    private const double Kind1GpuTextMinutes = 5d;
    private const double Kind2Or3GpuTextMinutes = 1.5;
    private const double OtherGpuTextMinutes = 4.5;
    private const double CpuTextMinutes = 110d;
    private const double CpuLanguageModelMinutes = 240d;
    /// <summary>
    /// Multipliers for CPU runs without AVX2 (non-ARM only) and for running on battery.
    /// </summary>
    private const double NoAvx2Penalty = 1.8;
    private const double BatteryPenalty = 1.3;
    private const int MaxCores = 16;

    /// <summary>Uses <paramref name="measured"/> for the machine when one spans a comparable benchmark.</summary>
    public static ModelFitResult EstimateFit(ModelInfo model, HardwareFacts hardware, System.Collections.Generic.IReadOnlyCollection<BenchmarkMeasurement> measured = null)
    {
        return Evaluate(model, hardware, measured).Fit;
    }

    /// <summary>Evaluates every model of <paramref name="kind"/> for <paramref name="hardware"/>, marking the single best one
    /// as recommended. <paramref name="measured"/> overrides the estimate for a model the same hardware has already
    /// been benchmarked on.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, ModelFitResult> EstimateFitsByKind(Level kind, HardwareFacts hardware, System.Collections.Generic.IReadOnlyCollection<BenchmarkMeasurement> measured = null)
    {
        // Each model is evaluated once and the same candidate objects are passed to PickBest, so
        // the reference check below can find the winner.
        System.ArgumentNullException.ThrowIfNull(hardware, StringTable.StringEntry30());
        System.Collections.Generic.List<FitCandidate> candidates = ModelsOf(kind).Select(model => Evaluate(model, hardware, measured)).ToList();
        FitCandidate best = PickBest(candidates);
        System.Collections.Generic.Dictionary<string, ModelFitResult> fits = new System.Collections.Generic.Dictionary<string, ModelFitResult>(System.StringComparer.OrdinalIgnoreCase);
        foreach (FitCandidate candidate in candidates)
        {
            // ReferenceEquals is used rather than ==, which compares records by value, so at most
            // one entry is marked recommended. The dictionary ignores case, so models whose ids
            // differ only in case overwrite each other and the last one wins.
            fits[candidate.Model.Id] = ReferenceEquals(candidate, best) ? MarkRecommended(candidate, hardware) : candidate.Fit;
        }

        return fits;
    }

    /// <summary>The best model of <paramref name="kind"/> for <paramref name="hardware"/>, or <see langword="null" /> when the
    /// kind has no models.</summary>
    public static ModelInfo SelectBestModel(Level kind, HardwareFacts hardware, System.Collections.Generic.IReadOnlyCollection<BenchmarkMeasurement> measured = null)
    {
        System.ArgumentNullException.ThrowIfNull(hardware, StringTable.StringEntry30());
        // PickBest returns null for an empty list, so the null-conditional yields null when the
        // kind has no models.
        return PickBest(ModelsOf(kind).Select(model => Evaluate(model, hardware, measured)).ToList())?.Model;
    }

    /// <summary>Estimated total time of one run: speech recognition and text processing by audio length,
    /// each with a fixed startup charge. <paramref name="speechModel"/> or <paramref name="textModel"/> may be
    /// <see langword="null" /> to skip that step. Returns <see langword="null" /> when a needed speed is unknown.</summary>
    public static System.TimeSpan? EstimateTotalTime(ModelInfo speechModel, ModelInfo textModel, int inputCharacters, System.TimeSpan audioLength, HardwareFacts hardware, System.Collections.Generic.IReadOnlyCollection<BenchmarkMeasurement> measured = null)
    {
        System.ArgumentNullException.ThrowIfNull(hardware, StringTable.StringEntry30());
        // Zero or negative audio length counts as zero hours, which leaves only the fixed startup
        // charges.
        double audioHours = audioLength > System.TimeSpan.Zero ? audioLength.TotalHours : 0d;
        System.TimeSpan total = System.TimeSpan.Zero;
        if (speechModel is not null)
        {
            // A null speed only arises for a non-64-bit process, where Evaluate gives no figure.
            // The whole total is then unknown, not partial.
            double? speed = EstimateFit(speechModel, hardware, measured).MinutesPerHour;
            if (speed is not double speechMinutes)
            {
                return null;
            }
            // Example: 90 minutes of audio (1.5 hours) at 20 min/h gives 30 minutes, plus 10 s
            // startup and 1.5 × 20 s overhead, for 30 min 40 s.
            total += System.TimeSpan.FromMinutes(speechMinutes * audioHours) + SpeechStartup + SpeechOverheadPerHour * audioHours;
        }

        // The character count only decides whether the text step runs at all; it does not scale
        // the cost.
        if (textModel is not null && inputCharacters > 0)
        {
            double? speed = EstimateFit(textModel, hardware, measured).MinutesPerHour;
            if (speed is not double textMinutes)
            {
                return null;
            }
            // The text cost scales with audio hours, as the speed is given in minutes per hour of
            // audio.
            total += System.TimeSpan.FromMinutes(textMinutes * audioHours) + TextStartup;
        }

        return total;
    }

    /// <summary>Human-readable duration for the interface.</summary>
    public static string FormatDuration(System.TimeSpan duration)
    {
        // Anything under a minute, including zero and negative durations, gets the single fixed
        // text.
        if (duration < System.TimeSpan.FromMinutes(1d))
        {
            return Translator.Translate(StringTable.StringEntry31());
        }

        // Below an hour, minutes are rounded half away from zero, so 12.5 minutes shows as 13.
        long minutes = (long)System.Math.Round(duration.TotalMinutes, System.MidpointRounding.AwayFromZero);
        if (minutes < 60)
        {
            return Translator.Format(StringTable.StringEntry32(), minutes);
        }

        // From an hour up, the value is rounded to the nearest 5 minutes. For example, 97 minutes
        // gives 19.4 × 5 rounded to 95, shown as 1 hour 35. A value such as 59.6 reaches this
        // branch after rounding to 60, becomes 60, and shows the hours-only text.
        long roundedMinutes = (long)System.Math.Round(duration.TotalMinutes / 5.0, System.MidpointRounding.AwayFromZero) * 5;
        long hours = roundedMinutes / 60;
        long remainder = roundedMinutes % 60;
        return remainder != 0L ? Translator.Format(StringTable.StringEntry33(), hours, remainder) : Translator.Format(StringTable.StringEntry34(), hours);
    }

    /// <summary>Whether <paramref name="model"/> fits in the free disk space on <paramref name="hardware"/> — its size plus a fixed download headroom. Vacuously <see langword="true" /> when free space is unknown.</summary>
    public static bool HasDiskSpace(ModelInfo model, HardwareFacts hardware)
    {
        System.ArgumentNullException.ThrowIfNull(model, StringTable.StringEntry35());
        System.ArgumentNullException.ThrowIfNull(hardware, StringTable.StringEntry30());
        // A free-disk value of zero or less is treated as unknown and passes.
        return hardware.FreeDiskBytes <= 0 || hardware.FreeDiskBytes >= model.SizeBytes + DownloadHeadroomBytes;
    }

    /// <summary>Compact rendering of a byte count in megabytes or gigabytes.</summary>
    public static string FormatBytes(long bytes)
    {
        // The divisor is 1 GiB, so 1.5 GiB prints with the one-decimal format, while 10 GiB or
        // more is rounded to a whole number.
        if ((double)bytes >= 1073741824.0)
        {
            double gigabytes = bytes / 1073741824.0;
            return (gigabytes >= 10.0 ? System.Math.Round(gigabytes).ToString(StringTable.StringEntry2(), Translator.Culture) : gigabytes.ToString(StringTable.StringEntry36(), Translator.Culture)) + StringTable.StringEntry37() + Translator.TranslateWithDefault(StringTable.StringEntry38(), StringTable.StringEntry39());
        }

        // Below 1 GiB the value is shown in the smaller unit and rounded, but never below 1, so
        // even zero bytes prints as 1.
        return System.Math.Max(1.0, System.Math.Round((double)bytes / 1048576.0)).ToString(StringTable.StringEntry2(), Translator.Culture) + StringTable.StringEntry37() + Translator.TranslateWithDefault(StringTable.StringEntry38(), StringTable.StringEntry40());
    }

    /// <summary>One evaluated model: the model, its estimate and how it fits in memory.</summary>
    private sealed record FitCandidate(ModelInfo Model, ModelFitResult Fit, MemoryFit Memory);

    /// <summary>The catalog's models of the given kind.</summary>
    private static System.Collections.Generic.IReadOnlyList<ModelInfo> ModelsOf(Level kind)
    {
        // Kinds not listed here get an empty list, which makes EstimateFitsByKind return an empty
        // dictionary and SelectBestModel return null.
        return kind switch
        {
            Level.Option0 => ModelRegistry.SpeechModels,
            Level.Option1 => ModelRegistry.TranslationModels,
            Level.Option4 => ModelRegistry.LanguageModels,
            Level.Option2 => new SingleItemList<ModelInfo>(ModelRegistry.SpeechDetector),
            Level.Option3 => ModelRegistry.ImageParts,
            _ => System.Array.Empty<ModelInfo>(),
        };
    }

    /// <summary>Among candidates that fit in memory and run fast enough, the highest quality (then the fastest);
    /// failing that, the fastest candidate overall.</summary>
    private static FitCandidate? PickBest(System.Collections.Generic.IReadOnlyList<FitCandidate> candidates)
    {
        System.Collections.Generic.List<FitCandidate> usable = candidates.Where(candidate => candidate is not null).ToList();
        // First tier: models that fit in memory and run at 60 min/h or less, ranked by quality and
        // then by speed. A null speed never passes this filter, because a lifted comparison with
        // null is false. If the first tier is empty, the fallback takes the lowest speed among all
        // candidates.
        return usable.Where(candidate => candidate.Memory == MemoryFit.Fits && candidate.Fit.MinutesPerHour <= AcceptableMinutesPerHour).OrderByDescending(candidate => candidate.Model.QualityRating).ThenBy(candidate => candidate.Fit.MinutesPerHour).FirstOrDefault() ?? usable.OrderBy(candidate => candidate.Fit.MinutesPerHour).FirstOrDefault();
    }

    /// <summary>Marks <paramref name="candidate"/> as the recommended choice, with a reason that tells whether it fits in memory and runs fast.</summary>
    private static ModelFitResult MarkRecommended(FitCandidate candidate, HardwareFacts hardware)
    {
        // A missing speed is formatted as zero minutes, which gives the under-a-minute text.
        string duration = FormatDuration(System.TimeSpan.FromMinutes(candidate.Fit.MinutesPerHour ?? 0.0));
        bool isTranslation = candidate.Model.Kind == Level.Option1;
        // This uses the stricter 30 min/h threshold and also needs a full memory fit, so a
        // recommended model can still get the slower reason text.
        bool isFast = candidate.Memory == MemoryFit.Fits && candidate.Fit.MinutesPerHour <= FastMinutesPerHour;
        string reason;
        if (!isFast)
        {
            reason = isTranslation ? Translator.Format(StringTable.StringEntry42(), duration) : Translator.Format(StringTable.StringEntry41(), duration);
        }
        else
        {
            reason = isTranslation ? Translator.Format(StringTable.StringEntry43(), duration) : Translator.Format(StringTable.StringEntry44(), duration);
        }

        // Only the category, label and reason change. The speed, GPU flag and measured flag keep
        // the values from Evaluate.
        return candidate.Fit with
        {
            Level = Category.Option0,
            Label = Translator.Translate(StringTable.StringEntry45()),
            Reason = reason,
        };
    }

    private static FitCandidate Evaluate(ModelInfo model, HardwareFacts hardware, System.Collections.Generic.IReadOnlyCollection<BenchmarkMeasurement> measured)
    {
        System.ArgumentNullException.ThrowIfNull(model, StringTable.StringEntry35());
        System.ArgumentNullException.ThrowIfNull(hardware, StringTable.StringEntry30());
        // In a process that is not 64-bit, every model gets category Option4 with no speed and
        // counts as exceeding memory, so PickBest can only pick it through its fallback.
        if (!hardware.Is64BitProcess)
        {
            return new FitCandidate(model, new ModelFitResult(Category.Option4, Translator.Translate(StringTable.StringEntry46()), Translator.Translate(StringTable.StringEntry47()), null, false, false), MemoryFit.Exceeds);
        }

        bool usesGpu = UsesGpu(model, hardware);
        MemoryFit memory = AssessMemory(model, hardware, usesGpu);
        var (minutesPerHour, isMeasured) = EstimateMinutesPerHour(model, hardware, usesGpu, measured);
        string duration = FormatDuration(System.TimeSpan.FromMinutes(minutesPerHour));
        bool isTranslation = model.Kind == Level.Option1;
        ModelFitResult fit;
        if (memory == MemoryFit.Exceeds)
        {
            // This reason text reports total system memory even when the model was assessed
            // against the GPU.
            string totalMemory = FormatBytes(hardware.TotalMemoryBytes);
            fit = new ModelFitResult(Category.Option3, Translator.Translate(StringTable.StringEntry48()), Translator.Format(StringTable.StringEntry49(), FormatBytes(model.MemoryBytes), totalMemory), minutesPerHour, usesGpu, isMeasured);
        }
        else
        {
            // Slowness decides the label before borderline memory does. Either one gives category
            // Option2, and only a fast model that fits gets Option1.
            bool isSlow = minutesPerHour > FastMinutesPerHour;
            bool isBorderline = memory == MemoryFit.Borderline;
            string reason = DescribeFit(isTranslation, isMeasured, isBorderline, duration);
            fit = new ModelFitResult(isSlow || isBorderline ? Category.Option2 : Category.Option1, isSlow ? Translator.Translate(StringTable.StringEntry52()) : isBorderline ? Translator.Translate(StringTable.StringEntry51()) : Translator.Translate(StringTable.StringEntry50()), reason, minutesPerHour, usesGpu, isMeasured);
        }

        return new FitCandidate(model, fit, memory);
    }

    private static string DescribeFit(bool isTranslation, bool isMeasured, bool isBorderline, string duration)
    {
        // There is one message per combination of translation kind, measured speed and borderline
        // memory. The discard arm covers the last one, (true, true, true).
        string reason = ((isTranslation, isMeasured, isBorderline)) switch
        {
            (false, false, false) => Translator.Format(StringTable.StringEntry55(), duration),
            (false, false, true) => Translator.Format(StringTable.StringEntry56(), duration),
            (false, true, false) => Translator.Format(StringTable.StringEntry53(), duration),
            (false, true, true) => Translator.Format(StringTable.StringEntry54(), duration),
            (true, false, false) => Translator.Format(StringTable.StringEntry59(), duration),
            (true, false, true) => Translator.Format(StringTable.StringEntry60(), duration),
            (true, true, false) => Translator.Format(StringTable.StringEntry57(), duration),
            _ => Translator.Format(StringTable.StringEntry58(), duration),
        };
        return reason;
    }

    private static bool HasGpuBlockingOs(HardwareFacts hardware)
    {
        // A null operating system or architecture string is treated as empty, so none of the
        // substring checks match.
        string system = hardware.OperatingSystem ?? string.Empty;
        return system.Contains(StringTable.StringEntry61(), System.StringComparison.OrdinalIgnoreCase) || system.Contains(StringTable.StringEntry62(), System.StringComparison.OrdinalIgnoreCase) || system.Contains(StringTable.StringEntry63(), System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasArmArchitecture(HardwareFacts hardware)
    {
        string architecture = hardware.Architecture ?? string.Empty;
        return architecture.Contains(StringTable.StringEntry64(), System.StringComparison.OrdinalIgnoreCase) || architecture.Contains(StringTable.StringEntry65(), System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasGpuCapableArchitecture(HardwareFacts hardware)
    {
        string architecture = hardware.Architecture ?? string.Empty;
        return architecture.Contains(StringTable.StringEntry66(), System.StringComparison.OrdinalIgnoreCase) || architecture.Contains(StringTable.StringEntry67(), System.StringComparison.OrdinalIgnoreCase) || architecture.Contains(StringTable.StringEntry68(), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A usable GPU of kind <see cref="Status.Option1"/> on a native (not translated) ARM architecture.</summary>
    private static bool UsesNativeArmGpu(HardwareFacts hardware)
    {
        return hardware.GpuUsable && hardware.GpuKind == Status.Option1 && !hardware.IsTranslated && HasArmArchitecture(hardware);
    }

    private static bool UsesGpu(ModelInfo model, HardwareFacts hardware)
    {
        // Models of kind Option2 never use the GPU, whatever the hardware.
        if (!hardware.GpuUsable || model.Kind == Level.Option2)
        {
            return false;
        }

        // A native ARM GPU of kind Option1 skips every later check, including the
        // operating-system, engine and GPU memory checks.
        if (UsesNativeArmGpu(hardware))
        {
            return true;
        }

        // Language models (kind Option4) also need a GPU kind other than Option0 or Option4.
        if (model.Kind == Level.Option4 && !HasUsableGpu(hardware))
        {
            return false;
        }

        bool blocked = HasGpuBlockingOs(hardware) || !HasGpuCapableArchitecture(hardware);
        // GPU kinds Option0 and Option1 are blocked at this point, so kind Option1 can only use
        // the GPU through the native ARM path above.
        if (!blocked && hardware.GpuKind is Status.Option0 or Status.Option1)
        {
            blocked = true;
        }

        if (blocked)
        {
            return false;
        }

        // Speech models (kind Option0) also need the Vulkan speech engine flag.
        if (model.Kind == Level.Option0 && !hardware.SpeechVulkanEngine)
        {
            return false;
        }

        // Unknown GPU memory (zero or less) allows the GPU. Otherwise the model must fit after the
        // 1 GiB reserve.
        return hardware.GpuMemoryBytes <= 0 || model.MemoryBytes <= hardware.GpuMemoryBytes - GpuMemoryReserveBytes;
    }

    /// <summary>True when <paramref name="hardware"/> has a usable GPU of a kind other than <see cref="Status.Option0"/> or <see cref="Status.Option4"/>.</summary>
    public static bool HasUsableGpu(HardwareFacts hardware)
    {
        System.ArgumentNullException.ThrowIfNull(hardware, StringTable.StringEntry30());
        return hardware.GpuUsable && hardware.GpuKind is not (Status.Option0 or Status.Option4);
    }

    private static MemoryFit AssessMemory(ModelInfo model, HardwareFacts hardware, bool usesGpu)
    {
        // A model held in GPU memory fits regardless of system RAM, and unknown total memory also
        // counts as a fit.
        bool fitsInGpu = usesGpu && hardware.GpuMemoryBytes > 0 && model.MemoryBytes <= hardware.GpuMemoryBytes - GpuMemoryReserveBytes;
        if (hardware.TotalMemoryBytes <= 0 || fitsInGpu)
        {
            return MemoryFit.Fits;
        }

        // Example: with 16 GiB total, a 6 GiB model fits (limit 8), a 10 GiB model is borderline
        // (limit 12) and a 13 GiB model exceeds.
        if (model.MemoryBytes <= hardware.TotalMemoryBytes * ComfortableMemoryShare)
        {
            return MemoryFit.Fits;
        }

        return model.MemoryBytes <= hardware.TotalMemoryBytes * BorderlineMemoryShare ? MemoryFit.Borderline : MemoryFit.Exceeds;
    }

    /// <summary>Returns minutes of processing per hour of audio and whether the figure is a benchmark of this very model,
    /// rather than scaled from the nearest benchmarked model of the same kind or taken from the baseline.</summary>
    private static System.ValueTuple<double, bool> EstimateMinutesPerHour(ModelInfo model, HardwareFacts hardware, bool usesGpu, System.Collections.Generic.IReadOnlyCollection<BenchmarkMeasurement> measured)
    {
        // Only finite, positive measurements made on the same device type are kept, so CPU
        // benchmarks never set a GPU estimate and GPU benchmarks never set a CPU one.
        System.Collections.Generic.List<BenchmarkMeasurement> usable = (measured ?? System.Array.Empty<BenchmarkMeasurement>()).Where(measurement => measurement is not null && double.IsFinite(measurement.MinutesPerHour) && measurement.MinutesPerHour > 0d && measurement.UsedGpu == usesGpu).ToList();
        // Sorting by the boolean descending puts measurements taken in the current battery state
        // first.
        BenchmarkMeasurement exact = usable.Where(measurement => string.Equals(measurement.ModelId, model.Id, System.StringComparison.OrdinalIgnoreCase)).OrderByDescending(measurement => measurement.OnBattery == hardware.OnBattery).FirstOrDefault();
        if (exact is not null)
        {
            return new System.ValueTuple<double, bool>(exact.MinutesPerHour * BatteryFactor(exact.OnBattery, hardware.OnBattery, usesGpu), true);
        }

        // Distance is the absolute log of the cost ratio, so a benchmarked model at half the cost
        // and one at double the cost are equally near. Ties prefer a matching battery state.
        System.ValueTuple<BenchmarkMeasurement, ModelInfo> nearest = usable.Select(measurement => new System.ValueTuple<BenchmarkMeasurement, ModelInfo>(measurement, ModelRegistry.FindById(measurement.ModelId))).Where(pair => pair.Item2 is not null && pair.Item2.Kind == model.Kind && pair.Item2.RelativeCost > 0d).OrderBy(pair => System.Math.Abs(System.Math.Log(model.RelativeCost / pair.Item2.RelativeCost))).ThenByDescending(pair => pair.Item1.OnBattery == hardware.OnBattery).FirstOrDefault();
        if (nearest.Item2 is not null && model.RelativeCost > 0.0)
        {
            // The speed scales linearly with relative cost. For example, a benchmark of 10 min/h
            // on a model of cost 1 gives 20 min/h for a model of cost 2.
            return new System.ValueTuple<double, bool>(nearest.Item1.MinutesPerHour * model.RelativeCost / nearest.Item2.RelativeCost * BatteryFactor(nearest.Item1.OnBattery, hardware.OnBattery, usesGpu), false);
        }

        // A negative relative cost is clamped to zero, which gives a zero-minute estimate.
        return new System.ValueTuple<double, bool>(BaselineMinutesPerHour(model.Kind, hardware, usesGpu) * System.Math.Max(0d, model.RelativeCost), false);
    }

    private static double BatteryFactor(bool measuredOnBattery, bool onBattery, bool usesGpu)
    {
        // GPU runs and matching battery states need no adjustment.
        if (usesGpu || measuredOnBattery == onBattery)
        {
            return 1.0;
        }

        // The second factor is 1 divided by BatteryPenalty, so a measurement taken on battery is
        // scaled down when the machine is now on mains.
        return onBattery ? BatteryPenalty : 0.7692307692307692;
    }

    private static double BaselineMinutesPerHour(Level kind, HardwareFacts hardware, bool usesGpu)
    {
        bool isTextModel = kind == Level.Option1 || kind == Level.Option4;
        if (usesGpu)
        {
            if (hardware.GpuKind == Status.Option1)
            {
                return isTextModel ? Kind1GpuTextMinutes : Kind1GpuSpeechMinutes;
            }

            bool isKind2Or3 = hardware.GpuKind is Status.Option2 or Status.Option3;
            if (!isTextModel)
            {
                return isKind2Or3 ? Kind2Or3GpuSpeechMinutes : OtherGpuSpeechMinutes;
            }

            return isKind2Or3 ? Kind2Or3GpuTextMinutes : OtherGpuTextMinutes;
        }

        // If physical cores are unknown, half the logical count is used; if that is unknown too,
        // two cores are assumed. For example, 12 logical cores with no physical count gives 6.
        int cores = hardware.PhysicalCores > 0 ? hardware.PhysicalCores : hardware.LogicalCores > 1 ? hardware.LogicalCores / 2 : 2;
        cores = System.Math.Clamp(cores, 1, MaxCores);
        // Example: speech on 8 cores is 240 / 8 = 30 min/h. Without AVX2 on a non-ARM machine that
        // becomes 54, and on battery 70.2. The clamp to 16 cores means 32 cores still gives 15.
        double minutes = (kind == Level.Option4 ? CpuLanguageModelMinutes : isTextModel ? CpuTextMinutes : CpuSpeechMinutes) / cores;
        if (!hardware.HasAvx2 && !HasArmArchitecture(hardware))
        {
            minutes *= NoAvx2Penalty;
        }

        if (hardware.OnBattery)
        {
            minutes *= BatteryPenalty;
        }

        return minutes;
    }

    private static readonly System.TimeSpan SpeechStartup = System.TimeSpan.FromSeconds(10.0);
    private static readonly System.TimeSpan SpeechOverheadPerHour = System.TimeSpan.FromSeconds(20.0);
    private static readonly System.TimeSpan TextStartup = System.TimeSpan.FromSeconds(15.0);

    /// <summary>
    /// How a model's memory need compares with the machine. PickBest's first tier accepts only
    /// Fits, and Exceeds selects the out-of-memory category in Evaluate.
    /// </summary>
    private enum MemoryFit
    {
        Fits,
        Borderline,
        Exceeds
    }
}
