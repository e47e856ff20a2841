/*
 * The card images of the shared library. An artwork key resolves through the embedded map
 * "JalveTo.LibraryArtwork.map.json" to an embedded image named "JalveTo.LibraryArtwork.<file>".
 * Missing art is one blank placeholder that the map gives every key.
 */
using Avalonia.Media.Imaging;
using System.Text.Json;

namespace JalveTo.DesktopLibrary;

public static class LibraryArtwork
{
    private const string Prefix = "JalveTo.LibraryArtwork.";
    private static readonly Lazy<Dictionary<string, string>> Map = new(LoadMap);
    private static readonly Dictionary<string, Bitmap> Images = [];

    /// <summary>
    /// The image for an artwork key, or for a file name the map names; null for anything else.
    /// Both file states share one image: the card draws it dimmed while its files are missing.
    /// </summary>
    public static Bitmap? Get(string key, bool missingFiles = false)
    {
        string? file = Map.Value.TryGetValue(key, out var mapped) ? mapped : Map.Value.ContainsValue(key) ? key : null;
        if (file is null)
            return null;
        if (!Images.TryGetValue(file, out var image))
        {
            using var stream = typeof(LibraryArtwork).Assembly.GetManifestResourceStream(Prefix + file);
            if (stream is null)
                return null;
            Images[file] = image = new Bitmap(stream);
        }
        return image;
    }

    private static Dictionary<string, string> LoadMap()
    {
        using var stream = typeof(LibraryArtwork).Assembly.GetManifestResourceStream(Prefix + "map.json")
            ?? throw new InvalidDataException("The shared artwork map is absent.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
