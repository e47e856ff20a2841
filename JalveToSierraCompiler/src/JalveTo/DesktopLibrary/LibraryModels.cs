/*
 * The records the shared library shell shows and raises: the snapshot of one library view with
 * its targets and cards, the actions a click requests, and the preparation and space reports.
 */
namespace JalveTo.DesktopLibrary;

/// <summary>
/// Kind names the command, such as "scan", "locate" or "include", and GameId carries the card id
/// for card commands. LibraryShell sets Included only for "include", where it holds the state the
/// click asks for, so clicking an included card's button sends false.
/// </summary>
public sealed record LibraryAction(string Kind, string? GameId = null, bool Included = false);

public sealed record LibraryTarget(string Id, string Label);

public sealed record LibrarySection(string Title, string Description);

/// <summary>
/// With only an id and title set, the defaults make a card need files and count them as missing
/// until FilesReady is set, and the card offers Locate files… and Include.
/// </summary>
public sealed record LibraryCard
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Category { get; init; } = "";
    public LibrarySection? Section { get; init; }
    public string ArtworkKey { get; init; } = "";
    public string SourcePath { get; init; } = "";
    /// <summary>
    /// When not empty, this path takes the place of SourcePath on the card as "Chosen: …", and the
    /// card adds Check files and Keep current files.
    /// </summary>
    public string PendingSourcePath { get; init; } = "";
    public string SourceHint { get; init; } = "";
    public string Edition { get; init; } = "";
    public string AvailabilityText { get; init; } = "";
    public string ExperimentalNote { get; init; } = "";
    public bool FilesReady { get; init; }
    public bool Included { get; init; }
    public bool CanToggleInclude { get; init; } = true;
    public bool RequiresFiles { get; init; } = true;
    public bool CanLocateFiles { get; init; } = true;
    /// <summary>
    /// Null means no estimate yet: the card shows no size and the review reads "Not yet estimated".
    /// EstimateIsPartial adds " or more" to a shown size.
    /// </summary>
    public long? EstimatedBytes { get; init; }
    public bool EstimateIsPartial { get; init; }
    public int EstimatedFileCount { get; init; }
    public string EstimatedSizeNote { get; init; } = "";
    public string CheckMessage { get; init; } = "";
    public bool CheckFailed { get; init; }
    /// <summary>
    /// The Featured sort puts cards with a priority first, lowest number first, and keeps the rest
    /// after them in snapshot order.
    /// </summary>
    public int? FeaturedPriority { get; init; }
    public bool IsNew { get; init; }
}

public sealed record LibrarySnapshot
{
    public string ProductTitle { get; init; } = "";
    public string ActiveTargetId { get; init; } = "";
    public IReadOnlyList<LibraryTarget> Targets { get; init; } = [];
    public string TargetNotice { get; init; } = "";
    public IReadOnlyList<LibraryCard> Games { get; init; } = [];
    public bool Busy { get; init; }
    public bool CanCancel { get; init; } = true;
    public bool CancellationRequested { get; init; }
    public bool CanPrepare { get; init; }
    /// <summary>
    /// Lets the main button and the review's Prepare button enable while no card is included,
    /// though CanPrepare must still be true.
    /// </summary>
    public bool AllowEmptyPreparation { get; init; }
    public LibrarySpaceReport? SpaceReport { get; init; }
    public LibraryPreparationReport? Report { get; init; }
    public bool HasFailureLog { get; init; }
    public bool HasUnreadNews { get; init; }
    public string Status { get; init; } = "";
    /// <summary>Fraction done from 0 to 1, or null when the job's length is not known.</summary>
    public double? Progress { get; init; }
    public string OutputFolder { get; init; } = "";
}

public sealed record LibraryPreparationReport
{
    public string Outcome { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Target { get; init; } = "";
    public string Destination { get; init; } = "";
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset FinishedAt { get; init; }
    public IReadOnlyList<LibraryPreparationItem> Items { get; init; } = [];
    public string Log { get; init; } = "";
    /// <summary>
    /// Any outcome other than "completed" or "cancelled", including an empty one, reads
    /// "Preparation stopped".
    /// </summary>
    public string Heading => Outcome switch
    {
        "completed" => "Preparation complete",
        "cancelled" => "Preparation cancelled",
        _ => "Preparation stopped"
    };
}

public sealed record LibraryPreparationItem
{
    public string Title { get; init; } = "";
    public string Status { get; init; } = "";
    public string Detail { get; init; } = "";
    public string OutputPath { get; init; } = "";
}

public sealed record LibrarySpaceReport
{
    public long? FreeBeforeBytes { get; init; }
    public long EstimatedWriteBytes { get; init; }
    public long EstimatedReclaimBytes { get; init; }
    public long? FreeAfterBytes { get; init; }
    public long WorkingBytes { get; init; }
    /// <summary>
    /// While true, the review shows "Not yet estimated" for free space after, even if
    /// FreeAfterBytes holds a value.
    /// </summary>
    public bool HasUnknownSizes { get; init; }
    public string Note { get; init; } = "";
}

/// <summary>
/// A lastRead that does not parse, such as null or the single number "2" (Version needs at least
/// two parts), counts as unread. A current that does not parse counts as read. Parts compare as
/// numbers, so "1.10" is newer than "1.9".
/// </summary>
public static class LibraryReleaseNews
{
    /// <summary>True when current is a higher version than lastRead, compared number by number.</summary>
    public static bool IsUnread(string? lastRead, string current)
        => !Version.TryParse(lastRead, out Version? read) || Version.TryParse(current, out Version? now) && now > read;
}
