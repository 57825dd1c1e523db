/*
 * Works out how each bundled model would run on this machine and picks one to use.
 * GetRuntimeConfig checks a fixed sequence of conditions and returns a Tier at the first one that
 * matches; each Tier carries a SourceKind level, a message, and flags for memory residency,
 * processor reading and tile coding. SelectModel runs GetRuntimeConfig on every bundled model and
 * keeps only the Option0 and Option1 levels. It prefers Option0 over Option1. No state is shared
 * between calls.
 */
using System.Collections.Generic;
using System.Linq;
using App.Meetings;
using App.ModelFit;
using App.Strings;
using Model = App.Meetings.ModelSpec;
using Tier = App.Meetings.ResidencyPlan;
using Models = App.Meetings.ModelCatalog;
using Capabilities = App.ModelFit.HardwareFacts;

namespace App.Styling;

/// <summary>
/// Decides how each bundled model runs on this machine, and which one to use.
/// </summary>
public static class ModelSelector
{
    /// <summary>
    /// 6 GiB (6 × 1024³ bytes) of spare memory. The checks below write the same amount as a
    /// literal.
    /// </summary>
    public const long HeadroomBytes = 6442450944L;

    /// <summary>
    /// The tier <paramref name="catalog" /> runs at on <paramref name="capabilities" />.
    /// </summary>
    public static Tier GetRuntimeConfig(Model catalog, Capabilities capabilities, bool allowGpu)
    {
        // When the GPU is not allowed or the process is not 64-bit, Option3 is returned before any
        // GPU fact is read.
        if (!allowGpu || !capabilities.Is64BitProcess)
        {
            return new Tier(SourceKind.Option3, Translator.Passthrough(StringTable.TierNoGpuAllowed()), KeepInMemory: true, ReaderOnProcessor: false, TileCoder: false);
        }

        // For GpuKind Option1, only total memory is compared with SharedMemoryBytes. At least the
        // need plus 6 GiB gives Option0, less than the need gives Option2, and anything in between
        // gives Option1. Example: a need of 8 GiB and a total of 12 GiB falls between 8 and 14, so
        // Option1.
        if (capabilities.GpuKind == Status.Option1)
        {
            if (capabilities.TotalMemoryBytes >= catalog.SharedMemoryBytes + 6442450944L)
            {
                return new Tier(SourceKind.Option0, Translator.Passthrough(StringTable.TierSharedMemoryRoomy()), KeepInMemory: true, ReaderOnProcessor: false, TileCoder: false);
            }

            if (capabilities.TotalMemoryBytes < catalog.SharedMemoryBytes)
            {
                return new Tier(SourceKind.Option2, Translator.Passthrough(StringTable.TierSharedMemoryShort()), KeepInMemory: true, ReaderOnProcessor: true, TileCoder: false);
            }

            return new Tier(SourceKind.Option1, Translator.Passthrough(StringTable.TierSharedMemoryTight()), KeepInMemory: true, ReaderOnProcessor: true, TileCoder: false);
        }

        // A GPU memory count of zero or less counts as no usable GPU.
        if (!capabilities.GpuUsable || capabilities.GpuKind == Status.Option0 || capabilities.GpuMemoryBytes <= 0)
        {
            return new Tier(SourceKind.Option2, Translator.Passthrough(StringTable.TierNoUsableGpu()), KeepInMemory: true, ReaderOnProcessor: true, TileCoder: false);
        }

        // This check comes before the partial-fit checks, so an Option4 GPU without enough memory
        // never reaches Option1.
        if (capabilities.GpuKind == Status.Option4 && capabilities.GpuMemoryBytes < catalog.GraphicsBytes)
        {
            return new Tier(SourceKind.Option2, Translator.Passthrough(StringTable.TierGpuKindShort()), KeepInMemory: false, ReaderOnProcessor: true, TileCoder: false);
        }

        if (capabilities.GpuMemoryBytes >= catalog.GraphicsBytes)
        {
            // TileCoder is set only when the model fits with less than 6 GiB to spare and has no
            // VisionId.
            bool roomToSpare = capabilities.GpuMemoryBytes >= catalog.GraphicsBytes + 6442450944L;
            return new Tier(SourceKind.Option0, Translator.Passthrough(StringTable.TierGpuFits()), KeepInMemory: true, ReaderOnProcessor: false, TileCoder: !roomToSpare && catalog.VisionId == null);
        }

        if (capabilities.GpuMemoryBytes >= catalog.LeastGraphicsBytes)
        {
            // A total memory of zero or less is treated as unknown, so it does not demote the
            // partial tier.
            if (capabilities.TotalMemoryBytes <= 0 || capabilities.TotalMemoryBytes >= catalog.MemoryBytes)
            {
                return new Tier(SourceKind.Option1, Translator.Passthrough(StringTable.TierGpuPartial()), KeepInMemory: false, ReaderOnProcessor: true, TileCoder: false);
            }

            return new Tier(SourceKind.Option2, Translator.Passthrough(StringTable.TierGpuPartialLowMemory()), KeepInMemory: false, ReaderOnProcessor: true, TileCoder: false);
        }

        // The GPU holds less than LeastGraphicsBytes.
        return new Tier(SourceKind.Option2, Translator.Passthrough(StringTable.TierGpuTooSmall()), KeepInMemory: false, ReaderOnProcessor: true, TileCoder: false);
    }

    /// <summary>
    /// The bundled model of the highest quality that runs fully on <paramref name="capabilities" />,
    /// fewest steps first; else the one of the highest quality that runs partly, least graphics
    /// memory first; <see langword="null" /> when none does.
    /// </summary>
    public static Model? SelectModel(Capabilities capabilities, bool boostEnabled, bool allowGpu)
    {
        // The list is built once, so both passes below reuse the same tiers without recomputing
        // them.
        List<(Model model, Tier tier)> catalog = Models.Bundled(boostEnabled).Select(model => (model, GetRuntimeConfig(model, capabilities, allowGpu))).ToList();

        Model? chosen = catalog
            .Where(pair => pair.tier.Level == SourceKind.Option0)
            .OrderByDescending(pair => pair.model.Quality)
            .ThenBy(pair => pair.model.Steps)
            .Select(pair => pair.model)
            .FirstOrDefault();

        // Models at Option2 or Option3 are never chosen; when no model reaches Option0 or Option1,
        // the result is null.
        if (chosen == null)
        {
            chosen = catalog
                .Where(pair => pair.tier.Level == SourceKind.Option1)
                .OrderByDescending(pair => pair.model.Quality)
                .ThenBy(pair => pair.model.LeastGraphicsBytes)
                .Select(pair => pair.model)
                .FirstOrDefault();
        }

        return chosen;
    }
}
