using App.ModelFit;

namespace App.Meetings;

/// <summary>An image generation model, and everything needed to run it.</summary>
/// <param name="Id">The short identifier, which is what the selection is stored as.</param>
/// <param name="Name">The name shown to the user, exactly as the developer named it.</param>
/// <param name="EnglishTier">The English wording of <see cref="Tier"/>, so it can be stored and read back in another culture.</param>
/// <param name="EnglishSummary">The English wording of <see cref="Summary"/>.</param>
/// <param name="DiffusionId">The part that draws the picture.</param>
/// <param name="ReaderId">The text encoder the prompt is read with.</param>
/// <param name="CoderId">The part that turns the drawn latents into a picture.</param>
/// <param name="VisionId">The part the image encoder reads a given picture with, or null when there is none.</param>
/// <param name="FromText">False when the model cannot be driven from text alone.</param>
/// <param name="FromPicture">True when the model reads a picture to generate from, not only a prompt.</param>
/// <param name="Steps">How many denoising steps it takes.</param>
/// <param name="Guidance">The guidance scale.</param>
/// <param name="Sampler">The sampler it runs with.</param>
/// <param name="FlowShift">The timestep shift, when it takes one.</param>
/// <param name="ModelArgs">The command-line switch the model is named to the engine with, or nothing when the weights are given by their file paths.</param>
/// <param name="GraphicsBytes">The VRAM it is comfortable on.</param>
/// <param name="LeastGraphicsBytes">The least VRAM the model is worth running on at all.</param>
/// <param name="MemoryBytes">The system memory it wants across all of its parts.</param>
/// <param name="SharedMemoryBytes">The shared graphics memory it wants across all of its parts.</param>
/// <param name="Quality">How good the pictures it draws are, where bigger is better.</param>
public sealed record ModelSpec(string Id,
                               string Name,
                               string EnglishTier,
                               string EnglishSummary,
                               string? DiffusionId,
                               string ReaderId,
                               string CoderId,
                               string? VisionId,
                               bool FromText,
                               bool FromPicture,
                               int Steps,
                               double Guidance,
                               string Sampler,
                               double FlowShift,
                               string ModelArgs,
                               long GraphicsBytes,
                               long LeastGraphicsBytes,
                               long MemoryBytes,
                               long SharedMemoryBytes,
                               int Quality)
{
    /// <summary>The tier, in the language the app runs in.</summary>
    public string Tier => Translator.Translate(EnglishTier);

    /// <summary>The summary, in the language the app runs in.</summary>
    public string Summary => Translator.Translate(EnglishSummary);

    /// <summary>Every part of the model that has one: the drawing part, the text encoder, the coder and the vision model.</summary>
    public IReadOnlyList<ModelInfo> Parts { get; } = [.. new[] { DiffusionId, ReaderId, CoderId, VisionId }
                                                         .OfType<string>()
                                                         .Select(ModelRegistry.FindById)];

    /// <summary>How much the model weighs on the server, in total.</summary>
    public long DownloadBytes => Parts.Sum(part => part.SizeBytes);
}

/// <summary>The image generation models EvteFen can offer.</summary>
public static class ModelCatalog
{
    /// <summary>
    /// One binary gibibyte, 1,073,741,824 bytes, so memory figures below are in powers of two
    /// rather than decimal gigabytes. It is a long, so products such as 48 * GiB (51,539,607,552
    /// bytes) are worked out in long arithmetic; anything from 2 GiB up would not fit in an int,
    /// whose largest value is 2,147,483,647. GiB / 2 divides exactly to 536,870,912, so 7 * GiB +
    /// GiB / 2 is 7.5 GiB, or 8,053,063,680 bytes.
    /// </summary>
    private const long GiB = 1024L * 1024 * 1024;

    /// <summary>The long-established model EvteFen has always shipped.</summary>
    public const string ZImageTurboId = "z-image-turbo";

    /// <summary>The bigger, slower sibling of <see cref="ZImageTurboId"/>.</summary>
    public const string ZImageId = "z-image";

    /// <summary>The small Flux 2 Klein model.</summary>
    public const string Flux2KleinId = "flux2-klein-4b";

    /// <summary>The Qwen-Image model.</summary>
    public const string QwenImageId = "qwen-image";

    /// <summary>The Qwen-Image-Edit model, which edits a given picture.</summary>
    public const string QwenImageEditId = "qwen-image-edit";

    /// <summary>Every model EvteFen knows.</summary>
    public static IReadOnlyList<ModelSpec> All { get; } =
    [
        new ModelSpec(ZImageTurboId,
                      Names.ZImageTurbo,
                      Translator.Passthrough("Recommended"),
                      Translator.Passthrough("The one EvteFen has always used. Quick, and nothing more to download."),
                      DiffusionId: ZImageTurboId,
                      ReaderId: Parts.Qwen3,
                      CoderId: Parts.ZImageCoder,
                      VisionId: null,
                      FromText: true,
                      FromPicture: false,
                      Steps: 8,
                      Guidance: 1,
                      Sampler: "euler1stancestral",
                      FlowShift: 0,
                      ModelArgs: string.Empty,
                      GraphicsBytes: 13 * GiB,
                      LeastGraphicsBytes: 7 * GiB + GiB / 2,
                      MemoryBytes: 16 * GiB,
                      SharedMemoryBytes: 16 * GiB,
                      Quality: 4),
        new ModelSpec(Flux2KleinId,
                      Names.Flux2Klein4B,
                      Translator.Passthrough("Recommended"),
                      Translator.Passthrough("A step up in quality from Z-Image, almost the size of it, if you have the memory for it."),
                      DiffusionId: Flux2KleinId,
                      ReaderId: Parts.Qwen3,
                      CoderId: Parts.Flux2KleinCoder,
                      VisionId: null,
                      FromText: true,
                      FromPicture: true,
                      Steps: 4,
                      Guidance: 1,
                      Sampler: "euler1stancestral",
                      FlowShift: 0,
                      ModelArgs: string.Empty,
                      GraphicsBytes: 11 * GiB,
                      LeastGraphicsBytes: 6 * GiB + GiB / 2,
                      MemoryBytes: 16 * GiB,
                      SharedMemoryBytes: 16 * GiB,
                      Quality: 3),
        new ModelSpec(ZImageId,
                      Names.ZImage,
                      Translator.Passthrough("Very good"),
                      Translator.Passthrough("The biggest and by far the slowest, but the best quality, the most control over the clothing, and able to write text into the pictures."),
                      DiffusionId: ZImageId,
                      ReaderId: Parts.Qwen3,
                      CoderId: Parts.ZImageCoder,
                      VisionId: null,
                      FromText: true,
                      FromPicture: false,
                      Steps: 30,
                      Guidance: 4,
                      Sampler: "euler1stancestral",
                      FlowShift: 0,
                      ModelArgs: string.Empty,
                      GraphicsBytes: 18 * GiB,
                      LeastGraphicsBytes: 9 * GiB + GiB / 2,
                      MemoryBytes: 16 * GiB,
                      SharedMemoryBytes: 24 * GiB,
                      Quality: 5),
        new ModelSpec(QwenImageId,
                      Names.QwenImage,
                      Translator.Passthrough("Very good"),
                      Translator.Passthrough("A strong model for polished output. Currently left off the menu for program safety."),
                      DiffusionId: QwenImageId,
                      ReaderId: Parts.Qwen3VlPrompt,
                      CoderId: Parts.QwenImageCoder,
                      VisionId: null,
                      FromText: true,
                      FromPicture: false,
                      Steps: 20,
                      Guidance: 2.5,
                      Sampler: "euler1stancestral",
                      FlowShift: 3,
                      ModelArgs: string.Empty,
                      GraphicsBytes: 30 * GiB,
                      LeastGraphicsBytes: 15 * GiB + GiB / 2,
                      MemoryBytes: 32 * GiB,
                      SharedMemoryBytes: 48 * GiB,
                      Quality: 4),
        new ModelSpec(QwenImageEditId,
                      Names.QwenImageEdit,
                      Translator.Passthrough("Very good"),
                      Translator.Passthrough("Edits a given picture. Left off the menu until its remaining editing problems are resolved."),
                      DiffusionId: QwenImageEditId,
                      ReaderId: Parts.Qwen3VlPrompt,
                      CoderId: Parts.QwenImageCoder,
                      VisionId: Parts.Qwen3VlVision,
                      FromText: false,
                      FromPicture: true,
                      Steps: 20,
                      Guidance: 2.5,
                      Sampler: "euler1stancestral",
                      FlowShift: 3,
                      ModelArgs: Parts.QwenImageEditArgs,
                      GraphicsBytes: 30 * GiB,
                      LeastGraphicsBytes: 20 * GiB,
                      MemoryBytes: 32 * GiB,
                      SharedMemoryBytes: 48 * GiB,
                      Quality: 5),
    ];

    /// <summary>The model with the given identifier, or nothing when there is no such model.</summary>
    public static ModelSpec? FindById(string id)
        => string.IsNullOrWhiteSpace(id)
            ? null
            : All.FirstOrDefault(model => string.Equals(model.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The models that can be driven from text, or, for <paramref name="pictures"/>, the ones that read a given picture.
    /// </summary>
    public static IReadOnlyList<ModelSpec> FilterByInputKind(bool pictures)
        => [.. All.Where(model => pictures ? model.FromPicture : model.FromText)];

    /// <summary>
    /// The models the selector may pick from: the one EvteFen has always shipped, or, with
    /// <paramref name="boost"/>, every model that can be driven from text.
    /// </summary>
    public static IReadOnlyList<ModelSpec> Bundled(bool boost)
        => boost ? FilterByInputKind(pictures: false) : [.. All.Where(model => model.Id == ZImageTurboId)];
}

/// <summary>How a given model fits on the computer one is running on.</summary>
/// <param name="Level">The broad verdict.</param>
/// <param name="EnglishReason">Why it is that, said the way it would be shown.</param>
/// <param name="KeepInMemory">Whether keeping the model's weights in memory between generations leaves enough room for them.</param>
/// <param name="TileCoder">Whether the coder has to work in tiles to finish.</param>
/// <param name="ReaderOnProcessor">Whether the text encoder runs on the processor.</param>
public sealed record ResidencyPlan(SourceKind Level,
                                   string EnglishReason,
                                   bool KeepInMemory,
                                   bool TileCoder,
                                   bool ReaderOnProcessor = false)
{
    /// <summary>The reason, in the language the app runs in.</summary>
    public string Reason => Translator.Translate(EnglishReason);

    /// <summary>Whether the computer will be asked to run it at all.</summary>
    public bool Runs => Level is SourceKind.Option0 or SourceKind.Option1;
}
