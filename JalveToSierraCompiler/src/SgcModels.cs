/*
 * Defines a featured-change record and two exceptions that report partial preparation progress:
 * the completed outputs, the plan, and the stage where work stopped. One wraps an underlying
 * failure; the other derives from OperationCanceledException, so ordinary cancellation handlers
 * still catch it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;

namespace JalveTo.SierraCompiler;

// Featured and preparation contracts.
internal sealed record SgcFeaturedChange(int Priority, bool IsNew);

internal sealed class SgcPreparationException : Exception
{
    /// <summary>
    /// A null plan becomes an empty array, so Plan is never null; StoppedAt stays null when no
    /// stage is given.
    /// </summary>
    public SgcPreparationException(string message, IReadOnlyList<SgcCompletedOutput> completed, Exception inner, IReadOnlyList<SgcPreparation>? plan = null, SgcPreparationStage? stoppedAt = null) : base(message, inner) { Completed = completed; Plan = plan ?? Array.Empty<SgcPreparation>(); StoppedAt = stoppedAt; }
    internal IReadOnlyList<SgcCompletedOutput> Completed { get; }
    internal IReadOnlyList<SgcPreparation> Plan { get; }
    internal SgcPreparationStage? StoppedAt { get; }
}

internal sealed class SgcPreparationCanceledException : OperationCanceledException
{
    /// <summary>
    /// The token goes to the base class, so callers can compare it with their own token.
    /// </summary>
    public SgcPreparationCanceledException(IReadOnlyList<SgcCompletedOutput> completed, CancellationToken cancellation, IReadOnlyList<SgcPreparation>? plan = null, SgcPreparationStage? stoppedAt = null) : base("Preparation canceled.", cancellation) { Completed = completed; Plan = plan ?? Array.Empty<SgcPreparation>(); StoppedAt = stoppedAt; }
    internal IReadOnlyList<SgcCompletedOutput> Completed { get; }
    internal IReadOnlyList<SgcPreparation> Plan { get; }
    internal SgcPreparationStage? StoppedAt { get; }
}
