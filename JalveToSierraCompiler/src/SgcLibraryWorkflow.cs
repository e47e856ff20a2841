/*
 * The library workflow behind the window: which editions each computer offers, the remembered
 * route of every edition, and the explicit steps on it. Locations are only recorded until the user
 * checks them; a check runs one engine scan and keeps the result only when the answer names the
 * edition's profile; review plans one output folder per output without writing anything; prepare
 * checks every planned edition again and then builds the outputs one after another. Scan answers
 * follow the engine's format: recognized, fingerprintSha256, profile.id, detected.edition and
 * output.compilerDefaults.
 */
using System.Text.Json;

namespace JalveTo.SierraCompiler;

internal sealed class SgcLibraryWorkflow
{
    /// <summary>The computer tabs, in the order the window shows them.</summary>
    internal static IReadOnlyList<string> Targets { get; } = ["c64", "atari", "msx2", "adam", "ti99", "c128-native"];

    // Each release's highlighted editions per computer, as "target" to ids; an id's position is
    // its Featured priority. Only Sidewinder was new in 2.3.16.
    private static readonly Dictionary<string, Dictionary<string, string[]>> Highlights = new()
    {
        ["2.3.16"] = new() { ["c64"] = ["sidewinder", "kq1-64", "sq1-64"] },
        ["2.3.17"] = new()
        {
            ["c64"] = ["sidewinder", "kq1-64", "sq1-64", "kq2-64", "kq3-64", "kq4-64", "sq2-64", "pq1-64", "lsl-64", "sq0-64"],
            ["atari"] = ["monkey-native-atari", "kq1-64", "sq1-64", "kq2-64", "kq3-64", "kq4-64", "sq2-64", "pq1-64", "lsl-64"],
            ["ti99"] = ["bc-64"]
        },
        ["2.3.18"] = new() { ["atari"] = ["monkey-native-atari", "sq0-64", "sq1-64", "sq2-64"], ["c64"] = ["sq2-64"] },
        ["2.3.19"] = new() { ["atari"] = ["sq0-64", "sq1-64", "sq2-64"], ["c64"] = ["sidewinder", "sq2-64"] }
    };

    private readonly FrontendPreferences preferences;
    private readonly SgcScan scan;
    private readonly SgcBuild build;
    private readonly Action save;
    private readonly Func<bool> monkeyNativeAtariAvailable;
    private readonly Func<bool> dungeonMasterAvailable;
    private string collection = "";

    /// <summary>
    /// save runs after every change the workflow makes to the preferences. The two availability
    /// functions admit the asset-locked Atari Monkey Island and the native C64 Dungeon Master; each
    /// is asked whenever the offerings are listed, and a missing one admits nothing.
    /// </summary>
    internal SgcLibraryWorkflow(FrontendPreferences preferences, SgcScan scan, SgcBuild build, Action save,
        Func<bool>? monkeyNativeAtariAvailable = null, Func<bool>? dungeonMasterAvailable = null)
    {
        this.preferences = preferences;
        this.scan = scan;
        this.build = build;
        this.save = save;
        this.monkeyNativeAtariAvailable = monkeyNativeAtariAvailable ?? (() => false);
        this.dungeonMasterAvailable = dungeonMasterAvailable ?? (() => false);
    }

    /// <summary>
    /// The catalog's editions for this computer in catalog order (with the two F18A editions after
    /// them on ADAM), then the other games. Throws for a computer that is not one of Targets.
    /// </summary>
    internal IReadOnlyList<SgcOffering> Offerings(string target)
    {
        if (!Targets.Contains(target)) throw new ArgumentException("Choose an offered computer.");
        IReadOnlyList<CatalogChoice> catalog = CompilerCatalog.Load().SierraGames;
        var offerings = catalog.Where(game => game.Targets.Contains(target))
            .Select(game => new SgcOffering(game.Id, target == "adam" ? game.Label + " — ADAM Standard" : game.Label, target))
            .ToList();
        if (target == "adam")
            foreach (string game in new[] { "kq1", "sq1" })
                offerings.Add(new SgcOffering(game + "-adam-f18a-128k",
                    catalog.Single(choice => choice.Id == game + "-64").Label + " — ADAM F18A Enhanced 128K",
                    target, false, game + "-64", "adam-f18a"));
        if (target == "c64")
        {
            offerings.Add(new SgcOffering("muleplus", "MULE+", target, true));
            offerings.Add(new SgcOffering("another-world", "Another World", target, true));
            offerings.Add(new SgcOffering("sidewinder", "Sidewinder", target, true));
            if (dungeonMasterAvailable())
                offerings.Add(new SgcOffering(DungeonMasterNativeRoutes.Target, "Dungeon Master — C64 Native", target, true));
        }
        if (target == "atari" && monkeyNativeAtariAvailable())
            offerings.Add(new SgcOffering(MonkeyNativeAtariRoutes.Target, "Monkey Island — Atari 8-bit Native", target, true));
        offerings.AddRange(MulePlusNativeRoutes.Offerings(target));
        return offerings;
    }

    internal SgcOffering Offering(string target, string id)
        => Offerings(target).FirstOrDefault(game => game.Id == id)
            ?? throw new ArgumentException("This game is not offered for the chosen computer.");

    internal RememberedRoute Route(string target, string id) => preferences.Route(target, id);

    /// <summary>
    /// Native MULE+ editions and the C64 MULE+ with its included score need no original files.
    /// </summary>
    internal bool NeedsOriginal(string target, string id)
    {
        SgcOffering offering = Offering(target, id);
        return !offering.NativeMule && !(offering.Id == "muleplus" && Route(target, id).UseIncludedScore);
    }

    /// <summary>
    /// An available edition is Ready when its route was checked for this computer and profile and
    /// its current source is the checked one. An edition without originals is Ready as it is,
    /// except that a chosen but unchecked SID keeps the included-score MULE+ unready until checked.
    /// </summary>
    internal bool Ready(string target, string id)
    {
        SgcOffering offering = Offering(target, id);
        RememberedRoute route = Route(target, id);
        if (!offering.Available) return false;
        if (!NeedsOriginal(target, id)) return offering.NativeMule || route.PendingSource.Length == 0;
        return route.VerifiedFingerprint.Length > 0 && route.VerifiedProfile == offering.ProfileId
            && route.Source.Length > 0 && route.Source == route.VerifiedSource;
    }

    /// <summary>
    /// Including refuses an unavailable or unready edition with InvalidOperationException; removing
    /// is always allowed. Saves at once.
    /// </summary>
    internal void Include(string target, string id, bool on)
    {
        if (on && !Ready(target, id))
            throw new InvalidOperationException("Check this game's files before including it.");
        Route(target, id).Included = on;
        save();
    }

    /// <summary>Records a location to check later; nothing is scanned.</summary>
    internal void ProposeSource(string target, string id, string source)
    {
        Route(target, id).PendingSource = source;
        save();
    }

    internal void CancelPendingSource(string target, string id)
    {
        Route(target, id).PendingSource = "";
        save();
    }

    /// <summary>
    /// Forgets the remembered location, its check and the inclusion; the options stay, and MULE+
    /// goes back to its included score. The files themselves are untouched.
    /// </summary>
    internal void ForgetSource(string target, string id)
    {
        RememberedRoute route = Route(target, id);
        route.Source = route.PendingSource = route.VerifiedSource = route.VerifiedProfile = "";
        route.VerifiedFingerprint = route.VerifiedEdition = route.VerifiedDefaultsJson = "";
        route.Included = false;
        route.UseIncludedScore = true;
        save();
    }

    /// <summary>Records the folder a later collection scan walks; nothing is scanned.</summary>
    internal void ProposeCollection(string folder) => collection = folder;

    /// <summary>
    /// Scans the pending source, else the current one, and keeps the answer only when it is
    /// recognized as this edition's profile (InvalidDataException otherwise). On failure or
    /// cancellation the earlier verified source, fingerprint and inclusion stay; either way the
    /// pending source is dropped and the preferences are saved.
    /// </summary>
    internal async Task CheckFilesAsync(string target, string id, CancellationToken token = default)
    {
        SgcOffering offering = Offering(target, id);
        RememberedRoute route = Route(target, id);
        string? source = route.PendingSource.Length > 0 ? route.PendingSource : route.Source.Length > 0 ? route.Source : null;
        try
        {
            if (!offering.Available)
                throw new InvalidOperationException(offering.Title + " is in development and cannot be checked yet.");
            if (source == null && NeedsOriginal(target, id))
                throw new InvalidOperationException("Locate the original files of " + offering.Title + " first.");
            Apply(route, offering, source, await ScanAsync(offering, source, token));
        }
        finally
        {
            route.PendingSource = "";
            save();
        }
    }

    /// <summary>
    /// Plans one output per included, available edition, each in its own new folder under
    /// destination/target named after its title; C64 KQ1 adds its first disk when asked. Writes
    /// nothing and checks nothing.
    /// </summary>
    internal IReadOnlyList<SgcPreparation> Review(string target, string destination)
    {
        var plan = new List<SgcPreparation>();
        foreach (SgcOffering offering in Offerings(target))
        {
            RememberedRoute route = Route(target, offering.Id);
            if (!offering.Available || !route.Included) continue;
            // Editions without originals build with no source.
            string? source = !NeedsOriginal(target, offering.Id) ? null
                : offering.NativeDungeonMaster ? DungeonMasterNativeRoutes.OriginalDirectory(route.Source) : route.Source;
            // adam-f18a and c128-native build with their fixed qualified recipe.
            CompilerBuildOptions options = offering.F18aEnhanced || target == "c128-native"
                ? new CompilerBuildOptions { EngineSupport = "automatic", GameSpecificOptimizations = false, TitleMode = "Original" }
                : route.Options;
            bool firstDisk = target == "c64" && offering.Id == "kq1-64" && route.OutputKind is "first-disk" or "both";
            if (!(firstDisk && route.OutputKind == "first-disk"))
                plan.Add(new SgcPreparation(offering.Id, offering.Title, BackendTarget(offering), source!,
                    Fresh(Path.Combine(destination, target, offering.Title)), route.VerifiedFingerprint, options));
            // The first disk uses its own fixed recipe, whatever the cartridge settings are.
            if (firstDisk)
                plan.Add(new SgcPreparation(offering.Id, offering.Title + " — first disk", "floppy", source!,
                    Fresh(Path.Combine(destination, target, offering.Title + " — first disk")), route.VerifiedFingerprint,
                    new CompilerBuildOptions { OutputFormat = "Auto", Mouse = true }));
        }
        return plan;
    }

    /// <summary>
    /// Existing outputs are preserved: a folder that is already there gets a numbered sibling,
    /// "King's Quest I 2", then 3, and so on.
    /// </summary>
    private static string Fresh(string folder)
    {
        string candidate = folder;
        for (int number = 2; Directory.Exists(candidate) || File.Exists(candidate); number++)
            candidate = folder + " " + number;
        return candidate;
    }

    /// <summary>
    /// Checks every planned edition again before any build: a failed check, an unchecked route or
    /// changed originals stop the batch at "checking". Then builds the outputs in order with the
    /// verified fingerprints. A failed build throws SgcPreparationException and a cancellation
    /// SgcPreparationCanceledException, both with the outputs completed so far and where it stopped.
    /// </summary>
    internal async Task<IReadOnlyList<SgcCompletedOutput>> PrepareAsync(string target, string destination,
        CancellationToken token = default, Action<SgcBatchProgress>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(destination)) throw new InvalidOperationException("Choose an output folder before preparing.");
        IReadOnlyList<SgcPreparation> plan = Review(target, destination);
        var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (SgcPreparation item in plan)
        {
            if (fingerprints.ContainsKey(item.GameId)) continue;
            SgcOffering offering = Offering(target, item.GameId);
            RememberedRoute route = Route(target, item.GameId);
            progress?.Invoke(new SgcBatchProgress("Checking " + offering.Title + "…", 0, plan.Count));
            try
            {
                bool needsOriginal = NeedsOriginal(target, item.GameId);
                if (needsOriginal && !Ready(target, item.GameId))
                    throw new InvalidOperationException("Check the files of " + offering.Title + " before preparing it.");
                string fingerprint = (await ScanAsync(offering, needsOriginal ? route.Source : null, token)).Fingerprint;
                if (needsOriginal && fingerprint != route.VerifiedFingerprint)
                    throw new InvalidDataException("The original files of " + offering.Title + " changed after they were checked. Check files again before preparing.");
                fingerprints[item.GameId] = fingerprint;
            }
            catch (OperationCanceledException) { throw new SgcPreparationCanceledException([], token, plan, Stage(item, "checking")); }
            catch (Exception error) { throw new SgcPreparationException(error.Message, [], error, plan, Stage(item, "checking")); }
        }
        plan = plan.Select(item => item with { Fingerprint = fingerprints[item.GameId] }).ToArray();
        var completed = new List<SgcCompletedOutput>();
        for (int index = 0; index < plan.Count; index++)
        {
            SgcPreparation item = plan[index];
            progress?.Invoke(new SgcBatchProgress($"Preparing {item.Title}… ({index + 1} of {plan.Count})", index, plan.Count));
            try
            {
                using JsonDocument receipt = await build(item.Target, item.Source!, item.Output, item.Fingerprint, item.Options, token);
                completed.Add(new SgcCompletedOutput(item.GameId, item.Target, item.Output, receipt.RootElement.Clone()));
            }
            catch (OperationCanceledException) { throw new SgcPreparationCanceledException(completed.ToArray(), token, plan, Stage(item, "preparing")); }
            catch (Exception error)
            {
                throw new SgcPreparationException(item.Title + " did not complete. " + error.Message, completed.ToArray(), error, plan, Stage(item, "preparing"));
            }
        }
        return completed;
    }

    /// <summary>Checks the proposed collection for one computer; returns how many routes were checked.</summary>
    internal Task<int> ScanCollectionAsync(string target, CancellationToken token) => ScanFoldersAsync([target], token);

    /// <summary>Checks the proposed collection for every computer; returns how many routes were checked.</summary>
    internal Task<int> ScanCollectionForAllTargetsAsync(CancellationToken token) => ScanFoldersAsync(Targets, token);

    /// <summary>
    /// Walks the proposed folder for AGI game folders and recognizes each once with the c64 target.
    /// Each computer that offers the recognized profile then checks it with its own backend target
    /// (c64 reuses the recognition). Routes already verified or with a pending choice are left
    /// alone, customized options are kept, a rejected check leaves its route unchecked, and nothing
    /// is included or built. Counts every route check that ran.
    /// </summary>
    private async Task<int> ScanFoldersAsync(IReadOnlyList<string> targets, CancellationToken token)
    {
        if (collection.Length == 0) throw new InvalidOperationException("Choose a folder to scan first.");
        int count = 0;
        try
        {
            foreach (string folder in GameFolders(collection))
            {
                token.ThrowIfCancellationRequested();
                JsonDocument recognition;
                try { recognition = await scan("c64", folder, token); }
                catch (Exception error) when (error is not OperationCanceledException) { continue; }
                using (recognition)
                {
                    string profile = RecognizedProfile(recognition.RootElement);
                    if (!CompilerCatalog.Load().SierraGames.Any(game => game.Id == profile)) continue;
                    foreach (string target in targets)
                        foreach (SgcOffering offering in Offerings(target).Where(game => !game.Other && game.ProfileId == profile))
                        {
                            RememberedRoute route = Route(target, offering.Id);
                            if (route.VerifiedFingerprint.Length > 0 || route.PendingSource.Length > 0) continue;
                            count++;
                            try
                            {
                                Apply(route, offering, folder, BackendTarget(offering) == "c64"
                                    ? Read(recognition.RootElement, offering)
                                    : await ScanAsync(offering, folder, token));
                            }
                            // A computer that rejects this original leaves only its own route unchecked.
                            catch (Exception error) when (error is not OperationCanceledException) { }
                        }
                }
            }
        }
        finally { save(); }
        return count;
    }

    /// <summary>
    /// The rank of the base Featured order: Dungeon Master, Sidewinder, MULE+ (native editions
    /// with it), Monkey Island, Another World, then the Sierra editions in their listed order.
    /// </summary>
    internal static int FeaturedRank(SgcOffering offering)
        => offering.NativeDungeonMaster ? 0
            : offering.Id == "sidewinder" ? 1
            : offering.Id == "muleplus" || offering.NativeMule ? 2
            : offering.NativeMonkeyAtari ? 3
            : offering.Id == "another-world" ? 4
            : 5;

    /// <summary>
    /// The release highlight of an available edition on its computer in that version, or null.
    /// </summary>
    internal static SgcFeaturedChange? FeaturedChange(string version, SgcOffering offering)
    {
        if (!offering.Available || !Highlights.TryGetValue(version, out var targets)
            || !targets.TryGetValue(offering.Target, out string[]? ids)) return null;
        int priority = Array.IndexOf(ids, offering.Id);
        return priority < 0 ? null
            : new SgcFeaturedChange(priority, version == "2.3.16" && offering.Target == "c64" && offering.Id == "sidewinder");
    }

    internal static int? FeaturedPriority(string version, SgcOffering offering) => FeaturedChange(version, offering)?.Priority;

    /// <summary>
    /// The engine target an edition is scanned and built with: its own compiler target, else the
    /// other game's id, else the computer.
    /// </summary>
    internal static string BackendTarget(SgcOffering offering)
        => offering.CompilerTarget ?? (offering.Other ? offering.Id : offering.Target);

    private static SgcPreparationStage Stage(SgcPreparation item, string phase)
        => new(item.GameId, item.Title, item.Target, item.Output, phase);

    /// <summary>
    /// Scans with the edition's backend target; Dungeon Master reads its originals' folder and its
    /// answer must also pass DungeonMasterNativeRoutes.VerifyScan.
    /// </summary>
    private async Task<CheckedOriginal> ScanAsync(SgcOffering offering, string? source, CancellationToken token)
    {
        if (offering.NativeDungeonMaster && source != null) source = DungeonMasterNativeRoutes.OriginalDirectory(source);
        using JsonDocument answer = await scan(BackendTarget(offering), source!, token);
        if (offering.NativeDungeonMaster) DungeonMasterNativeRoutes.VerifyScan(answer.RootElement);
        return Read(answer.RootElement, offering);
    }

    /// <summary>The profile id of a recognized answer, else "".</summary>
    private static string RecognizedProfile(JsonElement answer)
        => answer.TryGetProperty("recognized", out JsonElement recognized) && recognized.ValueKind == JsonValueKind.True
            && answer.TryGetProperty("profile", out JsonElement profile) && profile.ValueKind == JsonValueKind.Object
            && profile.TryGetProperty("id", out JsonElement id) && id.ValueKind == JsonValueKind.String
            ? id.GetString()! : "";

    /// <summary>
    /// Accepts only a recognized answer naming the edition's profile with a fingerprint; throws
    /// InvalidDataException otherwise.
    /// </summary>
    private static CheckedOriginal Read(JsonElement answer, SgcOffering offering)
    {
        string profile = RecognizedProfile(answer);
        if (profile.Length == 0)
            throw new InvalidDataException("These files are not a supported original of " + offering.Title + ".");
        if (profile != offering.ProfileId)
            throw new InvalidDataException("These files are another game (" + profile + "), not " + offering.Title + ".");
        if (!answer.TryGetProperty("fingerprintSha256", out JsonElement fingerprint) || fingerprint.ValueKind != JsonValueKind.String
            || string.IsNullOrEmpty(fingerprint.GetString()))
            throw new InvalidDataException("The check of " + offering.Title + " returned no fingerprint.");
        string edition = answer.TryGetProperty("detected", out JsonElement detected) && detected.ValueKind == JsonValueKind.Object
            && detected.TryGetProperty("edition", out JsonElement name) && name.ValueKind == JsonValueKind.String ? name.GetString()! : "";
        string defaults = answer.TryGetProperty("output", out JsonElement output) && output.ValueKind == JsonValueKind.Object
            && output.TryGetProperty("compilerDefaults", out JsonElement values) && values.ValueKind == JsonValueKind.Object
            ? values.GetRawText() : "";
        return new CheckedOriginal(fingerprint.GetString()!, edition, defaults);
    }

    /// <summary>
    /// Makes the checked source current and verified; options take the edition's defaults unless
    /// the user customized them, and a checked custom SID replaces the included MULE+ score.
    /// </summary>
    private static void Apply(RememberedRoute route, SgcOffering offering, string? source, CheckedOriginal result)
    {
        route.Source = route.VerifiedSource = source ?? "";
        route.VerifiedProfile = offering.ProfileId;
        route.VerifiedFingerprint = result.Fingerprint;
        route.VerifiedEdition = result.Edition;
        route.VerifiedDefaultsJson = result.DefaultsJson;
        if (!route.OptionsCustomized && result.DefaultsJson.Length > 0)
            route.Options = JsonSerializer.Deserialize<CompilerBuildOptions>(result.DefaultsJson, FrontendPreferences.JsonOptions) ?? new();
        if (offering.Id == "muleplus" && !offering.NativeMule && source != null) route.UseIncludedScore = false;
    }

    /// <summary>
    /// The folder and its subfolders that hold an AGI game: WORDS.TOK, OBJECT and a directory file
    /// (LOGDIR or a version-3 combined …DIR), names in any case. Unreadable folders are skipped.
    /// </summary>
    private static IEnumerable<string> GameFolders(string root)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        return new[] { Path.GetFullPath(root) }.Concat(Directory.EnumerateDirectories(root, "*", options).Select(Path.GetFullPath))
            .Where(folder =>
            {
                string[] names = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { IgnoreInaccessible = true })
                    .Select(file => Path.GetFileName(file).ToUpperInvariant()).ToArray();
                return names.Contains("WORDS.TOK") && names.Contains("OBJECT") && names.Any(name => name.EndsWith("DIR", StringComparison.Ordinal));
            })
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    private sealed record CheckedOriginal(string Fingerprint, string Edition, string DefaultsJson);
}
