/*
 * Reads original Sierra AGI media that is not an extracted folder: a ZIP of the original game, or
 * DOS floppy images (FAT12) where disk 1 and disk 2 kept together in one folder form one set. The
 * files read must hold an AGI game; Staged then writes them into a private folder under the system
 * temporary path, named after the media, which the compiler engine reads in place of the source
 * and which is removed on Dispose.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.RegularExpressions;
using DiscUtils;
using DiscUtils.Fat;

namespace JalveTo.GameFiles;

internal static class LibraryAgiDiskSource
{
    private static readonly string[] ImageExtensions = [".img", ".ima", ".dsk", ".vfd", ".flp"];
    private static readonly string[] VersionTwoDirectories = ["LOGDIR", "PICDIR", "VIEWDIR", "SNDDIR"];

    /// <summary>
    /// The files of one piece of media: Name is the folder name the engine sees (the ZIP's name
    /// without extension, or the name of the folder holding the disk images), and Files maps each
    /// file name, compared without case, to its bytes.
    /// </summary>
    internal sealed record Media(string Name, IReadOnlyDictionary<string, byte[]> Files);

    internal static bool IsImage(string path)
        => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    internal static bool IsZip(string path)
        => Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Media import is offered only for Police Quest and Space Quest II.
    /// </summary>
    internal static bool AppliesTo(string profileId) => profileId is "pq1-64" or "sq2-64";

    /// <summary>
    /// True when source is a ZIP or a disk image whose set holds the AGI game files. A folder, a
    /// missing path or another kind of file gives false, and so does media that cannot be read: a
    /// damaged ZIP, an image that is not FAT, or disks that hold one name with different contents.
    /// For an image, every disk image in its folder is read, in name order, as one set.
    /// </summary>
    internal static bool TryRead(string source, CancellationToken cancel, [NotNullWhen(true)] out Media? files)
    {
        files = null;
        string path = Path.GetFullPath(source);
        if (!File.Exists(path) || !IsZip(path) && !IsImage(path)) return false;
        try
        {
            files = IsZip(path) ? ReadZip(path, cancel) : ReadImages(path, cancel);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException) { }
        return files != null;
    }

    /// <summary>
    /// Takes the shallowest folder of the archive whose files hold an AGI game, and reads only the
    /// files directly in it. Both slash kinds separate folders in entry names.
    /// </summary>
    private static Media? ReadZip(string path, CancellationToken cancel)
    {
        using ZipArchive archive = ZipFile.OpenRead(path);
        var folders = archive.Entries
            .Where(entry => !entry.FullName.Replace('\\', '/').EndsWith('/'))
            .GroupBy(entry =>
            {
                string name = entry.FullName.Replace('\\', '/');
                return name[..(name.LastIndexOf('/') + 1)];
            })
            .OrderBy(group => group.Key.Count(c => c == '/')).ThenBy(group => group.Key, StringComparer.Ordinal);
        foreach (var folder in folders)
        {
            var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            bool ambiguous = false;
            foreach (ZipArchiveEntry entry in folder)
                ambiguous |= !entries.TryAdd(Path.GetFileName(entry.FullName.Replace('\\', '/')), entry);
            if (!HoldsAgiGame(entries.Keys)) continue;
            // Two entries whose names differ only in case make the game folder unreadable.
            if (ambiguous) return null;
            var read = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, entry) in entries)
            {
                cancel.ThrowIfCancellationRequested();
                using Stream stream = entry.Open();
                using MemoryStream copy = new();
                stream.CopyTo(copy);
                read[name] = copy.ToArray();
            }
            return new Media(Path.GetFileNameWithoutExtension(path), read);
        }
        return null;
    }

    /// <summary>
    /// Reads the root folder of every disk image beside the chosen one. A name found on two disks
    /// must have the same bytes on both.
    /// </summary>
    private static Media? ReadImages(string path, CancellationToken cancel)
    {
        string folder = Path.GetDirectoryName(path)!;
        var read = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (string image in Directory.EnumerateFiles(folder).Where(IsImage).Order(StringComparer.Ordinal))
        {
            cancel.ThrowIfCancellationRequested();
            using FileStream stream = File.OpenRead(image);
            if (!FatFileSystem.Detect(stream)) return null;
            stream.Position = 0;
            using FatFileSystem disk = new(stream);
            foreach (DiscFileInfo file in disk.Root.GetFiles())
            {
                cancel.ThrowIfCancellationRequested();
                using Stream content = file.OpenRead();
                using MemoryStream copy = new();
                content.CopyTo(copy);
                byte[] bytes = copy.ToArray();
                if (read.TryGetValue(file.Name, out byte[]? earlier) && !earlier.AsSpan().SequenceEqual(bytes)) return null;
                read[file.Name] = bytes;
            }
        }
        return HoldsAgiGame(read.Keys) ? new Media(Path.GetFileName(folder), read) : null;
    }

    /// <summary>
    /// An AGI game needs OBJECT and WORDS.TOK, and either the four version-2 directory files with
    /// VOL.n volumes, or a version-3 combined xxxDIR with xxxVOL.n volumes of the same prefix.
    /// Names match in any case.
    /// </summary>
    private static bool HoldsAgiGame(IEnumerable<string> names)
    {
        var set = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        if (!set.Contains("OBJECT") || !set.Contains("WORDS.TOK")) return false;
        bool Volumes(string prefix) => set.Any(name => Regex.IsMatch(name, "^" + Regex.Escape(prefix) + @"VOL\.[0-9]+$", RegexOptions.IgnoreCase));
        if (VersionTwoDirectories.All(set.Contains) && Volumes("")) return true;
        return set.Any(name => name.Length > 3 && name.EndsWith("DIR", StringComparison.OrdinalIgnoreCase)
            && !VersionTwoDirectories.Contains(name, StringComparer.OrdinalIgnoreCase) && Volumes(name[..^3]));
    }

    /// <summary>
    /// A private folder, sgc-media-GUID under the system temporary path, holding one folder named
    /// after the media with the files read. Path is that inner folder. A failure or cancellation
    /// while writing removes what was written.
    /// </summary>
    internal sealed class Staged : IDisposable
    {
        private readonly string root;
        internal string Path { get; }

        internal Staged(Media files, CancellationToken cancel)
        {
            root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sgc-media-" + Guid.NewGuid().ToString("N"));
            Path = System.IO.Path.Combine(root, files.Name);
            try
            {
                Directory.CreateDirectory(Path);
                foreach (var (name, bytes) in files.Files)
                {
                    cancel.ThrowIfCancellationRequested();
                    File.WriteAllBytes(System.IO.Path.Combine(Path, name), bytes);
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// A folder that cannot be removed, for example while another process still holds a file,
        /// is left behind rather than hiding the result of the scan or build.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }
}
