/*
 * Lets callers pick one file or folder with the platform chooser, allowing only one chooser at a
 * time, and runs both opening and completion as Avalonia UI dispatcher jobs. PickAsync claims an
 * interlocked flag and then uses Queue to post the open to the UI thread. There, ResolveOwner
 * finds the deepest visible modal window and the provider for that window returns at most one
 * local path. A second queued step then clears the flag, logs the outcome, and returns or
 * rethrows, so callers never resume inside the provider's completion. LibraryStoragePickerChecks
 * drives the class with fake window states and a recording provider, pumping the dispatcher by
 * hand, and returns how many requirements it checked.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace JalveTo.DesktopLibrary;

/// <summary>
/// Opens the platform's native storage chooser without blocking Avalonia's GUI thread.
/// A completed internal request continues asynchronously, and the native completion path
/// never touches caller-owned state before that dispatcher callback.
/// </summary>
public sealed class LibraryStoragePicker
{
    /// <summary>
    /// Starting window for the owner search; it is inspected again on every request, so later
    /// visibility changes take effect.
    /// </summary>
    private readonly Window root;
    private readonly Action<string>? diagnostics;
    /// <summary>
    /// Gives visibility, modality, activity and owned windows as a snapshot; it is injected so
    /// checks can supply a fake window graph.
    /// </summary>
    private readonly Func<Window, OwnerState> inspect;
    /// <summary>
    /// Maps the resolved owner to a chooser; it is only called inside the queued step on the UI
    /// thread.
    /// </summary>
    private readonly Func<Window, PickerProvider> provider;
    /// <summary>
    /// 0 when idle, 1 while a request is in flight; set by CompareExchange in PickAsync and cleared
    /// only in the final queued step.
    /// </summary>
    private int picking;

    public bool IsPicking => Volatile.Read(ref picking) != 0;

    /// <summary>
    /// Visible here requires both IsVisible and a non-null PlatformImpl.
    /// </summary>
    public LibraryStoragePicker(Window root, Action<string>? diagnostics = null) : this(root, diagnostics,
        window => new OwnerState(
            window.IsVisible && window.PlatformImpl is not null,
            window.IsDialog, window.IsActive, window.OwnedWindows),
        window => new NativeProvider(window.StorageProvider))
    { }

    internal LibraryStoragePicker(Window root, Action<string>? diagnostics, Func<Window, OwnerState> inspect, Func<Window, PickerProvider> provider)
    {
        this.root=root;
        this.diagnostics=diagnostics;
        this.inspect=inspect;
        this.provider=provider;
    }

    public Task<string?> PickFolderAsync(string title) => PickAsync(title, folder: true, types: null);
    public Task<string?> PickFileAsync(string title, IReadOnlyList<FilePickerFileType>? types = null) => PickAsync(title, folder: false, types: types);

    /// <summary>
    /// Walks down through visible modal children until none remain. Example: main has visible modal
    /// media, media has visible active modal child, child has none, so child is returned. Among
    /// several modal children it takes the last active one, else the last one. The seen set turns a
    /// cycle into an exception instead of an endless loop.
    /// </summary>
    internal static Window ResolveOwner(Window root, Func<Window, OwnerState> inspect)
    {
        // A hidden root fails before any child or provider is looked at.
        if (!inspect(root).Visible) throw new InvalidOperationException("The application window is no longer available. Reopen it before choosing files.");
        Window owner = root;
        var seen = new HashSet<Window> { root };
        while (true)
        {
            var modal=inspect(owner).Children.Where(child => { var state = inspect(child); return state.Visible && state.Modal; }).ToArray();
            var next=modal.LastOrDefault(child => inspect(child).Active) ?? modal.LastOrDefault();
            if (next is null) return owner;
            if (!seen.Add(next)) throw new InvalidOperationException("The file chooser could not find its active application window.");
            owner=next;
        }
    }

    private async Task<string?> PickAsync(string title, bool folder, IReadOnlyList<FilePickerFileType>? types)
    {
        // Because the method is async, this exception goes into the returned task, and the flag
        // held by the pending request stays set.
        if (Interlocked.CompareExchange(ref picking, 1, 0) != 0) throw new InvalidOperationException("A file chooser is already open. Finish or cancel it before choosing another location.");
        // Carried from the first queued step to the second so the guard is released on the UI
        // thread whatever happened.
        string? selected=null;
        Exception? failure=null;
        try
        {
            // Nothing here runs until the dispatcher processes the posted job, so the caller gets
            // a pending task first.
            selected = await Queue(async () =>
            {
                var owner=ResolveOwner(root, inspect);
                var selector=provider(owner);
                // Capability is checked before logging and before any native call, so an
                // unsupported chooser is never opened.
                if (folder ? !selector.CanPickFolder : !selector.CanOpen) throw new InvalidOperationException("The system file chooser is unavailable for this window.");
                diagnostics?.Invoke("Opening " + (folder ? "folder" : "file") + " chooser: " + title + ".");
                var items = folder
                    ? await selector.OpenFolders(new FolderPickerOpenOptions { Title = title, AllowMultiple = false })
                    : await selector.OpenFiles(new FilePickerOpenOptions { Title = title, AllowMultiple = false, FileTypeFilter = types });
                // An empty result is cancellation and becomes null.
                if (items.Count==0) return null;
                // A null entry means the item had no local path; it becomes an IOException so it
                // is not mistaken for cancellation.
                return items[0]??throw new IOException("The selected item has no local file path. Choose a file or folder on this Mac or computer.");
            }).ConfigureAwait(false);
        }
        catch (Exception e) { failure=e; }
        // Continue from a queued window method, rather than from StorageProvider's native completion callback.
        return await Queue(() =>
        {
            // Cleared before any rethrow, so a failed request still allows a retry.
            Interlocked.Exchange(ref picking, 0);
            // ExceptionDispatchInfo rethrows with the original stack trace, and Queue places the
            // exception on the caller's task.
            if (failure is not null) { diagnostics?.Invoke("File chooser failed: "+failure.Message); ExceptionDispatchInfo.Capture(failure).Throw(); }
            diagnostics?.Invoke(selected is null ? "File chooser cancelled." : "File chooser selected: "+selected);
            return Task.FromResult(selected);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts action to the UI thread and mirrors its result or exception, whether thrown
    /// synchronously or asynchronously, onto a fresh task. RunContinuationsAsynchronously keeps
    /// awaiters of that task from running inline inside TrySetResult.
    /// </summary>
    private static Task<T> Queue<T>(Func<Task<T>> action)
    {
        var completion=new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(async () => { try { completion.TrySetResult(await action()); } catch (Exception e) { completion.TrySetException(e); } });
        return completion.Task;
    }
    /// <summary>
    /// One inspection snapshot of a window; Children are the windows it owns.
    /// </summary>
    internal sealed record OwnerState(bool Visible, bool Modal, bool Active, IReadOnlyList<Window> Children);
    /// <summary>
    /// Returns paths rather than storage items; an entry is null when the item has no local path.
    /// </summary>
    internal interface PickerProvider
    {
        bool CanPickFolder { get; }
        bool CanOpen { get; }
        Task<IReadOnlyList<string?>> OpenFolders(FolderPickerOpenOptions options);
        Task<IReadOnlyList<string?>> OpenFiles(FilePickerOpenOptions options);
    }
    private sealed class NativeProvider(IStorageProvider storage) : PickerProvider
    {
        public bool CanPickFolder => storage.CanPickFolder;
        public bool CanOpen => storage.CanOpen;
        /// <summary>
        /// TryGetLocalPath yields null for items without a local file path, which PickAsync then
        /// rejects.
        /// </summary>
        public async Task<IReadOnlyList<string?>> OpenFolders(FolderPickerOpenOptions options) => (await storage.OpenFolderPickerAsync(options)).Select(item => item.TryGetLocalPath()).ToArray();
        public async Task<IReadOnlyList<string?>> OpenFiles(FilePickerOpenOptions options) => (await storage.OpenFilePickerAsync(options)).Select(item => item.TryGetLocalPath()).ToArray();
    }
}

public static class LibraryStoragePickerChecks
{
    /// <summary>
    /// Throws InvalidDataException at the first failed requirement; otherwise returns the
    /// requirement count.
    /// </summary>
    public static int Run()
    {
        int checks=0;
        void Require(bool value, string message) { checks++; if (!value) throw new InvalidDataException(message); }
        void Complete(Task task)
        {
            var watch=Stopwatch.StartNew();
            // Pumps dispatcher jobs on this thread for up to five seconds so queued steps can run
            // without a message loop.
            while (!task.IsCompleted && watch.Elapsed<TimeSpan.FromSeconds(5)) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(1); }
            Require(task.IsCompleted,"The queued fake picker must complete without opening a native panel.");
        }
        void ExpectFailure(Task task, string text)
        {
            Complete(task);
            Exception? error=null;
            try { task.GetAwaiter().GetResult(); } catch (Exception e) { error=e; }
            // Passes only if the failure reached the task and its message contains the expected
            // text.
            Require(error is not null && error.Message.Contains(text, StringComparison.Ordinal),"Picker failure must reach its caller with a useful diagnostic: "+text);
        }
        var main=new Window();
        var media=new Window();
        var child=new Window();
        var offscreen=new Window();
        // main owns media, which is visible and modal, and offscreen, which is hidden. media owns
        // child, which is visible, modal and active, so child is the expected owner.
        var graph=new Dictionary<Window, LibraryStoragePicker.OwnerState>
        {
            [main]=new(true,false,false,[media,offscreen]),
            [media]=new(true,true,false,[child]),
            [child]=new(true,true,true,[]),
            [offscreen]=new(false,true,true,[]),
        };
        var provider=new RecordingProvider();
        var owners=new List<Window>();
        var messages=new List<string>();
        // nativeCompletionStack is true while a fake reply is being completed; any diagnostic
        // other than an opening message logged then sets escapedCompletionStack.
        bool nativeCompletionStack=false, escapedCompletionStack=false;
        var picker=new LibraryStoragePicker(main, message => { messages.Add(message); if (!message.StartsWith("Opening ", StringComparison.Ordinal) && nativeCompletionStack) escapedCompletionStack=true; },
            window => graph[window], window => { owners.Add(window); Require(Dispatcher.UIThread.CheckAccess(),"Native storage provider resolution must stay on the UI thread."); return provider; });
        try
        {
            Require(LibraryStoragePicker.ResolveOwner(main, window => graph[window])==child,"The deepest visible modal owns the native picker, rather than its disabled main window.");
            var folder=picker.PickFolderAsync("Original game folder");
            // Nothing may have been resolved yet because the open is still waiting in the
            // dispatcher queue.
            Require(picker.IsPicking && owners.Count==0 && provider.Folders==0,"Starting a picker must queue before resolving a provider or opening a native panel.");
            ExpectFailure(picker.PickFileAsync("Second request"), "already open");
            Require(provider.Folders==0,"A concurrent request must not open another native panel.");
            // Runs the queued open, which resolves child and calls OpenFolders.
            Dispatcher.UIThread.RunJobs();
            Require(provider.Folders==1 && owners.Single()==child,"Folder picker must use the active modal's provider after the queued handoff.");
            Require(provider.FolderOptions?.Title=="Original game folder" && provider.FolderOptions.AllowMultiple is false,"Folder title and single-selection policy must reach the real provider boundary.");
            nativeCompletionStack=true;
            // Completes the fake native reply on this thread; the next check requires the caller's
            // task to still be pending and the guard still held.
            provider.FolderReply.SetResult([Path.Combine(Path.GetTempPath(),"mhs-synthetic-picker-choice")]);
            Require(!folder.IsCompleted && picker.IsPicking,"Native completion must not return to or re-enable its caller inside the native callback stack.");
            nativeCompletionStack=false;
            Complete(folder);
            Require(folder.GetAwaiter().GetResult()==Path.Combine(Path.GetTempPath(),"mhs-synthetic-picker-choice") && !picker.IsPicking && !escapedCompletionStack,"Selection must return a local path only after the queued completion handoff.");

            // With child hidden, media becomes the deepest visible modal.
            graph[child]=graph[child] with { Visible=false };
            FilePickerFileType[] filters=[new("SID music"){ Patterns=["*.sid"] }];
            var file=picker.PickFileAsync("Optional music",filters);
            Dispatcher.UIThread.RunJobs();
            Require(owners.Last()==media && provider.FileOptions?.FileTypeFilter==filters,"Each new request must re-evaluate the remaining visible modal owner and preserve file filters.");
            nativeCompletionStack=true;
            // An empty reply is the cancellation case.
            provider.FileReply.SetResult([]);
            Require(!file.IsCompleted,"Native cancellation must also leave the native completion stack before returning.");
            nativeCompletionStack=false;
            Complete(file);
            Require(file.GetAwaiter().GetResult() is null && !picker.IsPicking && messages.Last()=="File chooser cancelled.","Cancellation must be reported distinctly and release the picker guard.");

            // Makes the fake provider throw synchronously from its open call.
            provider.OpenFailure=new IOException("synthetic native picker error");
            var failing=picker.PickFolderAsync("Failing picker");
            // Still pending because even the throwing call only happens inside a dispatcher job.
            Require(!failing.IsCompleted,"Synchronous provider failures must not bypass the initial dispatcher handoff.");
            ExpectFailure(failing, "synthetic native picker error");
            Require(!picker.IsPicking && messages.Last().Contains("File chooser failed", StringComparison.Ordinal),"Provider failures must be logged and release the guard for retry.");
            provider.OpenFailure=null;
            // Turns off folder capability to test the check made before any native call.
            provider.CanPickFolder=false;
            int foldersBeforeUnsupported=provider.Folders;
            ExpectFailure(picker.PickFolderAsync("Unavailable picker"), "unavailable");
            Require(provider.Folders==foldersBeforeUnsupported && !picker.IsPicking,"Unavailable capabilities must fail before a native call and permit retry.");
            // Even an unusual provider that returns a nonlocal view must not be copied as application state.
            var remoteProvider=new RecordingProvider();
            // A new provider is needed because each reply source can be completed only once and
            // the first provider's replies are already set.
            var remotePicker=new LibraryStoragePicker(main, messages.Add, window => graph[window], _ => remoteProvider);
            var remote=remotePicker.PickFileAsync("Nonlocal selection", null);
            Dispatcher.UIThread.RunJobs();
            // A null entry stands for a selected item with no local path.
            remoteProvider.FileReply.SetResult([null]);
            ExpectFailure(remote, "no local file path");
            Require(!remotePicker.IsPicking,"A selected nonlocal item must explain its failure, rather than silently behaving like cancellation.");

            // If the main owner disappears after publication, it cannot become another provider's parent.
            graph[main]=graph[main] with { Visible=false };
            // Records the lookup count so the next request can be shown to resolve no provider.
            int beforeClosed=owners.Count;
            ExpectFailure(picker.PickFileAsync("Closed owner"), "no longer available");
            Require(owners.Count==beforeClosed,"A closed or hidden main owner must never resolve a stale native provider.");
            Require(!escapedCompletionStack,"No selected, cancelled or failed completion may escape on the native callback stack.");
            return checks;
        }
        finally { child.Close(); media.Close(); offscreen.Close(); main.Close(); }
    }
    /// <summary>
    /// Fake chooser whose replies are completed by the test; it counts folder opens and keeps the
    /// last options.
    /// </summary>
    private sealed class RecordingProvider : LibraryStoragePicker.PickerProvider
    {
        public readonly TaskCompletionSource<IReadOnlyList<string?>> FolderReply=new();
        public readonly TaskCompletionSource<IReadOnlyList<string?>> FileReply=new();
        public int Folders;
        public Exception? OpenFailure;
        public FolderPickerOpenOptions? FolderOptions;
        public FilePickerOpenOptions? FileOptions;
        public bool CanPickFolder { get; set; } = true;
        public bool CanOpen => true;
        public bool CanSave => false;
        /// <summary>
        /// Counts and records the options before throwing, so a failing open still shows as an
        /// attempt.
        /// </summary>
        public Task<IReadOnlyList<string?>> OpenFolders(FolderPickerOpenOptions options) { Folders++; FolderOptions=options; if (OpenFailure is not null) throw OpenFailure; return FolderReply.Task; }
        public Task<IReadOnlyList<string?>> OpenFiles(FilePickerOpenOptions options) { FileOptions=options; if (OpenFailure is not null) throw OpenFailure; return FileReply.Task; }
    }
}
