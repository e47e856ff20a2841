/*
 * The catalog of Sierra AGI editions that ships inside the app as the embedded
 * compiler-catalog.json: each edition's id, the game's title and the computers that offer it.
 */
using System.Text.Json;

namespace JalveTo.SierraCompiler;

/// <summary>One Sierra edition: Label is the game's title; Targets lists the computers that offer it.</summary>
internal sealed record CatalogChoice(string Id, string Label, IReadOnlyList<string> Targets);

internal sealed class CompilerCatalog
{
    private static CompilerCatalog? loaded;

    public IReadOnlyList<CatalogChoice> SierraGames { get; init; } = [];

    /// <summary>
    /// Reads the embedded catalog once and keeps it for the life of the process; a missing resource
    /// throws, since the app cannot offer any game without it.
    /// </summary>
    internal static CompilerCatalog Load()
    {
        if (loaded != null) return loaded;
        using Stream stream = typeof(CompilerCatalog).Assembly.GetManifestResourceStream("JalveTo.SierraCompiler.compiler-catalog.json")
            ?? throw new InvalidOperationException("The game catalog is missing from this application package.");
        return loaded = JsonSerializer.Deserialize<CompilerCatalog>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("The game catalog is empty.");
    }
}
