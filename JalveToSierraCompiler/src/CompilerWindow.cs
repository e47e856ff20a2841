/*
 * Builds the window's modal dialogs: a per-game settings editor, the application update check and
 * save, a help menu with its actions, and a shared confirmation dialog. The settings editor reads
 * the offering and remembered route for the active target. The route's verified defaults JSON
 * decides which options are offered. Only a confirmed dialog replaces the route's options, and
 * then preferences are saved and Publish runs. Help takes two steps: a menu window returns a tag
 * string, and a switch acts on it. Confirm returns true only for its command button and is shared
 * by settings and updates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using JalveTo.DesktopLibrary;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace JalveTo.SierraCompiler;

internal sealed partial class CompilerWindow : Window
{
    /// <summary>
    /// Fixed-recipe editions are handled first: each shows a text-only dialog and returns, so none
    /// of the editable controls below are built for them. Editable routes reach the form, and their
    /// stored options change only if the user presses Save settings.
    /// </summary>
    private async Task ShowGameOptions(string id)
    {
        SgcOffering offering = workflow.Offering(activeTarget, id);
        RememberedRoute route = workflow.Route(activeTarget, id);
        CompilerBuildOptions o = route.Options;
        if (id == "sidewinder") { await ShowText("Sidewinder — settings", "Creates the complete native C64 D81 from your supported original Amiga ADF. Requires a Commodore 64 and a 1581-compatible drive or disk-image device. Joystick in port 1. Uses fixed compiler settings.", null); return; }
        if (offering.NativeDungeonMaster)
        {
            await ShowText("Dungeon Master — settings", "Requires a C64 setup with extended 4 MiB EasyFlash support. Mouse recommended. Saves need a writable 1541-compatible disk. Uses the Amiga 2.0 English graphics.dat and dungeon.dat originals, extracted or inside a standard DOS0/OFS ADF; no Power Engine runtime is required. This edition uses fixed compiler settings.", null);
            return;
        }
        if (offering.NativeMonkeyAtari)
        {
            await ShowText(offering.Title + " — settings", "Creates MONKEY-NATIVE-128K.CAR and a separate blank save disk from your supported DOS EGA originals. Requires 128KB Atari XL/XE RAM and a 4MB Type 63 cartridge. Supports joystick on port 1 and ST mouse on port 2. Saves use a separate writable ATR disk. The native game uses its fixed compiler settings. Press START in the game to open Save/Load.", null);
            return;
        }
        if (offering.NativeMule)
        {
            // Only the part of CompilerTarget after its nine-character prefix is passed on, along
            // with whether the offering is available.
            await ShowText(offering.Title + " — settings", MulePlusNativeRoutes.SettingsDescription(offering.CompilerTarget.Substring("muleplus-".Length), offering.Available), null);
            return;
        }
        // This check uses the active target rather than an offering flag, so every game on that
        // target gets the same fixed-settings text.
        if (activeTarget == "c128-native") { await ShowText(offering.Title + " — settings", "Creates a native C128 Magic Desk 128 cartridge with AGI-64 fast intro stills, the original story, a loading bar, 640×200 graphics and SID sound. Requires an 80-column display and 64KB VDC RAM. This output uses its fixed compiler settings.", null); return; }
        if (offering.F18aEnhanced)
        {
            // The dedicated edition gets an extra leading sentence and the firmware-specific
            // hardware text. Any other enhanced edition gets an empty note and the generic upgrade
            // wording.
            string note = offering.NativeAdamKq1 ? "Dedicated KQ1 edition with faster walking, full-color title graphics and improved menus and dialogs. " : "";
            string hardware = offering.NativeAdamKq1 ? "F18A video or Pico9918 with F18A firmware 1.0.1+" : "an F18A video upgrade";
            await ShowText(offering.Title + " — settings", note + "This edition uses its fixed, qualified F18A Enhanced 128K recipe. Requires " + hardware + ", 128KB ADAM memory and 2MB disk support. Speed varies by scene. Physical hardware and full-game acceptance remain open.", null);
            return;
        }
        // Each Choice takes its list of items and the stored value, so the dialog opens on the
        // route's current setting.
        ComboBox format = Choice(new[] { "Auto", "EasyFlash1M", "EasyFlash2M", "EasyFlash4M", "MagicDesk2M" }, o.OutputFormat);
        // Without verified defaults JSON, all three title modes stay offered. Both support flags
        // then stay false, which later disables the protection and optimization checkboxes.
        List<string> titleModes = ["Original", "Static", "Skip"];
        bool titleSequenceSupported = false;
        bool gameOptimizationsSupported = false;
        if (route.VerifiedDefaultsJson.Length > 0)
        {
            using JsonDocument document = JsonDocument.Parse(route.VerifiedDefaultsJson);
            JsonElement root = document.RootElement;
            // Only a literal JSON true counts. A missing property, a string "true" or any other
            // value leaves the feature unsupported.
            titleSequenceSupported = root.TryGetProperty("protectionSequenceSupported", out JsonElement supported) && supported.ValueKind == JsonValueKind.True;
            gameOptimizationsSupported = root.TryGetProperty("gameSpecificOptimizationsSupported", out JsonElement optimizationSupported) && optimizationSupported.ValueKind == JsonValueKind.True;
            if (root.TryGetProperty("titleSequence", out JsonElement title) &&
                title.TryGetProperty("supportedModes", out JsonElement modes))
            {
                // Each mode entry may be a plain string or an object with an id. Other entries
                // become an empty string, which never matches a mode name. Matching ignores case,
                // so "static" in the JSON keeps "Static".
                HashSet<string> available = modes.EnumerateArray().Select(mode => mode.ValueKind == JsonValueKind.String ? mode.GetString() : mode.TryGetProperty("id", out JsonElement id) ? id.GetString() : "").ToHashSet(StringComparer.OrdinalIgnoreCase);
                // "Original" is always kept, even when the JSON lists no modes, so the title
                // choice never ends up empty.
                titleModes = titleModes.Where(mode => mode == "Original" || available.Contains(mode)).ToList();
            }
        }
        ComboBox titleChoice = Choice([.. titleModes], o.TitleMode);
        ComboBox engineChoice = Choice(["automatic", "full"], o.EngineSupport);
        // The stored kind "both" or "first-disk" maps to its display text, and any other stored
        // value shows as "Cartridge". The save step maps back by index, so this list's order must
        // match that mapping.
        ComboBox outputChoice = Choice(["Cartridge", "First disk (.D64)", "Cartridge and first disk"],
            route.OutputKind == "both" ? "Cartridge and first disk" : route.OutputKind == "first-disk" ? "First disk (.D64)" : "Cartridge");
        // Every checkbox starts from the stored options, even when it will be disabled or hidden.
        // Because of that, saving carries unchanged values through for options that don't apply to
        // this target.
        CheckBox mouse = Check("Mouse support", o.Mouse), hires = Check("High resolution black and white", o.HighResolutionBW), accelerate = Check("Accelerate characters", o.AccelerateCharacters), animation = Check("Adaptive animation", o.AdaptiveAnimationGovernor), optimizations = Check("Game optimizations", o.GameSpecificOptimizations), dlist = Check("Display-list color optimization", o.DlistColorOptimization), debug = Check("Debug information", o.DebugInformation), cheats = Check("Developer cheats", o.DeveloperCheats), protection = Check("Skip protection sequence", o.SkipProtectionSequence), compress = Check("Compress pictures", o.CompressPictures);
        CheckBox includedScore = Check("Use the included VALROVO MULE+ score", route.UseIncludedScore);
        // Offerings not flagged Other are the editable engine routes. The others only get the
        // included-score checkbox or an explanatory note.
        bool sierra = !offering.Other;
        bool msxScreen = activeTarget is "msx2" or "adam" or "ti99";
        format.IsEnabled = titleChoice.IsEnabled = activeTarget == "c64" && sierra; engineChoice.IsEnabled = msxScreen;
        // `activeTarget is "c64" or "atari"` is a single pattern, so this reads as sierra && (c64
        // or atari), not (sierra && c64) or atari.
        mouse.IsEnabled = hires.IsEnabled = sierra && activeTarget is "c64" or "atari"; optimizations.IsEnabled = sierra && gameOptimizationsSupported;
        protection.IsEnabled = sierra && titleSequenceSupported;
        dlist.IsEnabled = activeTarget == "atari"; compress.IsEnabled = cheats.IsEnabled = activeTarget == "c64" && sierra; animation.IsEnabled = activeTarget == "c64" && sierra; accelerate.IsEnabled = debug.IsEnabled = sierra && activeTarget is "c64" or "atari";
        hires.IsCheckedChanged += (_, _) => Sync();
        // Character acceleration depends on high resolution: it is enabled only while the hires
        // box is both enabled and checked. Running Sync here overrides the enabled state that
        // accelerate was given a few steps earlier.
        void Sync() => accelerate.IsEnabled = hires.IsEnabled && hires.IsChecked == true;
        Sync();
        StackPanel panel = new() { Spacing = 12 };
        if (sierra)
        {
            if (activeTarget == "c64")
            {
                panel.Children.Add(new TextBlock { Text = "Cartridge format" }); panel.Children.Add(format);
                panel.Children.Add(new TextBlock { Text = "Title sequence" }); panel.Children.Add(titleChoice);
            }
            if (msxScreen)
            {
                panel.Children.Add(new TextBlock { Text = "Engine support" }); panel.Children.Add(engineChoice);
            }
            else foreach (CheckBox item in activeTarget == "c64" ? new[] { mouse, hires, accelerate, animation, optimizations, compress, protection, debug, cheats } : new[] { mouse, hires, accelerate, optimizations, dlist, protection, debug }) panel.Children.Add(item);
            if (activeTarget == "c64" && id == "kq1-64")
            {
                panel.Children.Add(new TextBlock { Text = "KQ1 output" }); panel.Children.Add(outputChoice);
                panel.Children.Add(new TextBlock { Text = "The first-disk output uses its fixed qualified recipe, independently of cartridge settings.", TextWrapping = TextWrapping.Wrap });
            }
        }
        else if (id == "muleplus") panel.Children.Add(includedScore);
        else panel.Children.Add(new TextBlock { Text = "Another World uses its native converter's qualified game settings.", TextWrapping = TextWrapping.Wrap });
        // This button acts right away: it clears the pending source and republishes even if the
        // dialog is later cancelled.
        if (route.PendingSource.Length > 0)
        {
            Button keep = new() { Content = "Cancel new file choice; keep current originals" };
            keep.Click += (_, _) => { route.PendingSource = ""; Publish(); SavePreferences(); };
            panel.Children.Add(keep);
        }
        // Cancel or closing the window returns here with the route's stored options untouched.
        if (!await Confirm(offering.Title + " — settings", "Settings are remembered separately for this game and computer. Changing settings does not start checking or preparation.", "Save settings", panel)) return;
        // A new options object replaces the old one as a whole, built from the current state of
        // every control, including disabled ones that still hold their stored values.
        route.Options = new CompilerBuildOptions
        {
            OutputFormat = (string)format.SelectedItem!,
            TitleMode = (string)titleChoice.SelectedItem!,
            EngineSupport = (string)engineChoice.SelectedItem!,
            Mouse = mouse.IsChecked == true,
            HighResolutionBW = hires.IsChecked == true,
            AccelerateCharacters = accelerate.IsChecked == true,
            AdaptiveAnimationGovernor = animation.IsChecked == true,
            GameSpecificOptimizations = optimizations.IsChecked == true,
            DlistColorOptimization = dlist.IsChecked == true,
            DebugInformation = debug.IsChecked == true,
            DeveloperCheats = cheats.IsChecked == true,
            SkipProtectionSequence = protection.IsChecked == true,
            CompressPictures = compress.IsChecked == true
        };
        // The route is only marked customized for editable engine routes. Other offerings save
        // options but report them as not customized.
        route.OptionsCustomized = sierra;
        if (activeTarget == "c64" && id == "kq1-64")
            route.OutputKind = outputChoice.SelectedIndex == 2 ? "both" : outputChoice.SelectedIndex == 1 ? "first-disk" : "cartridge";
        // This runs only when the checkbox actually changed. Toggling it clears the verified
        // profile, source and fingerprint and any pending source, so the route's earlier check no
        // longer applies.
        if (id == "muleplus" && route.UseIncludedScore != includedScore.IsChecked.GetValueOrDefault())
        {
            route.UseIncludedScore = includedScore.IsChecked.GetValueOrDefault();
            route.VerifiedProfile = route.VerifiedSource = route.VerifiedFingerprint = route.PendingSource = "";
        }
        SavePreferences(); Publish();
    }

    /// <summary>
    /// The update service is created once and reused, so a later download uses the same instance
    /// that produced the update.
    /// </summary>
    private async Task CheckUpdates()
    {
        updater ??= new FrontendUpdateService();
        FrontendUpdate? update = null;
        // The result reaches `update` through the lambda's closure. If no update is found, it
        // stays null and the flow stops at the next check.
        await Operation("Checking for an application update…", async token => update = await CheckUpdateAsync(token), false);
        // Stops when there is no update or when the user declines the download.
        if (update is null || !await Confirm("Update available", $"Sierra Game Compiler {update.Version}\n\n{update.Notes}\n\nThe verified update is saved where you choose. This app is not replaced automatically.", "Download update ZIP")) return;
        IStorageFile file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save verified Sierra Game Compiler update",
            SuggestedFileName = update.AssetName,
            DefaultExtension = "zip",
            FileTypeChoices = [new FilePickerFileType(OperatingSystem.IsWindows() ? "Windows application ZIP" : "Mac application ZIP") { Patterns = ["*.zip"] }]
        });
        // A cancelled picker gives a null file, and a location without a local path gives a null
        // path. Both end the flow before any download starts.
        string? path = file?.TryGetLocalPath();
        if (path is null) return;
        await Operation("Downloading and verifying the update…", token => DownloadUpdateAsync(update, path, token), false);
    }

    internal Task ShowProductAboutAsync()
    {
        return ShowText("About Sierra Game Compiler", FrontendHelp.About(engine));
    }

    /// <summary>
    /// Each menu button closes the window with its tag string as the dialog result. The "close"
    /// entry has no case in the handler, so choosing it does nothing further.
    /// </summary>
    private Window CreateHelpWindow()
    {
        Window dialog = new() { Title = "Sierra Game Compiler", Width = 430, Height = 590, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        StackPanel panel = new() { Margin = new Thickness(24), Spacing = 12 };
        foreach ((string title, string value) in new[] { ("What's New", "news"), ("Getting started", "guide"), ("Compiler help", "help"), ("Preferences", "preferences"), ("Activity log", "activity"), ("Report Bug…", "report-bug"), ("About & licenses", "about"), ("Choose compiler engine folder…", "engine"), ("Close", "close") })
        {
            StackPanel content = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
            content.Children.Add(new TextBlock { Text = title });
            // The badge is added only while the stored last-read news version counts as unread
            // against the running version.
            if (value == "news" && LibraryReleaseNews.IsUnread(preferences.LastReadNewsVersion, FrontendUpdateService.CurrentVersion))
                content.Children.Add(LibraryShell.NewsBadge());
            Button item = new() { Content = content, Tag = value, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            item.Click += (_, _) => dialog.Close(value);
            panel.Children.Add(item);
        }
        dialog.Content = panel;
        return dialog;
    }

    private async Task ShowHelp()
    {
        Window dialog = CreateHelpWindow();
        // Closing the menu from the title bar yields null, which matches no case in the handler.
        string? selected = await dialog.ShowDialog<string>(this);
        await HandleHelpSelection(selected);
    }

    private async Task HandleHelpSelection(string selected)
    {
        switch (selected)
        {
            case "news":
                // Marking the news read happens only after this text dialog returns. The version
                // is then saved and Publish runs, so the help menu's unread badge is not shown the
                // next time it opens.
                await ShowText("What's New — Sierra Game Compiler " + FrontendUpdateService.CurrentVersion, "Sierra Game Compiler 2.3.24\n\n• Restored game screenshots and updated the Featured order, with Dungeon Master followed by Sidewinder.\n\n• Smaller downloads and faster native Atari Monkey Island preparation after checking your supported original files.\n\n• Gold Rush! C64 Auto selects a large enough cartridge for Steam Classic originals, with picture compression enabled or disabled.\n\n• Updated C64 King’s Quest I and Space Quest I with prepared scenes and the latest gameplay and input fixes. C64 AGI keyboard input keeps typed characters in order.\n\nKnown issue: King’s Quest I’s final coronation image does not update correctly.\n\nYour original files remain unchanged.");
                preferences.LastReadNewsVersion = FrontendUpdateService.CurrentVersion;
                SavePreferences(); Publish();
                break;
            case "guide":
                await ShowText("Getting started", "1. Choose a computer tab.\n\n2. Locate your originals, then choose Check files. Include the games you want. Scan folder can discover several originals, but waits for Start scan.\n\n3. Choose an output folder, review your selection and select Prepare.\n\nNothing is checked, scanned or converted just because you choose a folder, change tabs, include a game or open Review.");
                break;
            case "help":
                await ShowText("Compiler help", "Original editions\n\nUse a complete original game folder containing the resource directories, resource volumes, OBJECT and WORDS.TOK. A title's engine and interpreter version alone do not establish a supported edition. Keep each edition in its own folder. An edition that changes after checking must be checked again.\n\nGame settings\n\nAuto chooses the edition's normal cartridge format. Title settings control original, static or skipped C64 title presentation. C64 mouse, character acceleration, animation, protection and debug options are available where supported by the engine. Atari offers mouse, display, character acceleration, protection, optimization and debug choices. MSX2, ADAM and TI-99/4A offer automatic or full engine support. C128 Native uses fixed AGI-64 fast title stills, the original story, a loading bar and SID sound. KQ1 walking remains experimental. Open its cartridge in VICE x128 and attach its blank save disk to a 1581 drive at device 8. Open the menu with Esc on an empty command line or by clicking the top line. Use Numpad 0 to fire. Other games use their engine's settings. KQ1 also offers its fixed first-disk recipe, separately from cartridge settings.\n\nOutput and cancellation\n\nChoose an output folder separate from your original files. Prepare freshly checks all selected editions before the first conversion. Cancel stops the compiler process and child tools; already completed outputs are reported and retained. A successful conversion reports its output and SHA-256; emulator and physical-hardware checks remain separate.\n\nLibrary and preferences\n\nOpening the app, changing computer tabs, choosing an original folder, including games and opening Review do not start checking or conversion. Locate chooses a folder; Check files validates that edition. Scan folder waits for Start scan before searching and checking candidates. It does not import, move, change or automatically include originals. Edition & settings and Change files remain available from each card. Inclusion, checked sources and settings are restored separately for each game and computer.\n\nUpdates\n\nCheck for updates checks the official JalveTo feed for this computer and only offers a matching application archive. Download update ZIP saves and verifies that archive to a location you choose. Open it when you are ready.\n\nTroubleshooting\n\nIf a check fails, confirm that all original resource files are present and readable. If preparation fails, keep the error shown here and the original edition information. For support, visit jalveto.com.");
                break;
            case "activity":
                await ShowActivityLog();
                break;
            case "report-bug":
                await openWebsite(FrontendHelp.BugReportUrl);
                break;
            case "about":
                await ShowText("About Sierra Game Compiler", FrontendHelp.About(engine));
                break;
            case "engine":
                string? folder = await PickFolder("Compiler engine folder"); if (folder is null) break;
                // The engine is replaced by one built from the chosen folder. A cancelled picker
                // leaves the previous engine and status in place.
                engine = new(folder); status = "Engine folder selected. It will run only when you check or prepare games.";
                Publish();
                break;
            case "preferences":
                CheckBox previewUpdates = new() { Content = "Include preview releases in manual update checks", IsChecked = preferences.IncludePreviewUpdates };
                await ShowText("Preferences", "Your files and game settings are remembered on this computer. Updates, original checks, discovery and preparation start only from their explicit buttons.", previewUpdates);
                // The checkbox is read after the text dialog closes, and the preference is saved
                // however that dialog was dismissed.
                preferences.IncludePreviewUpdates = previewUpdates.IsChecked == true; SavePreferences();
                break;
        }
    }

    /// <summary>
    /// The dialog is taller when an extra control is supplied so the added settings have room. The
    /// text and extra control sit in a scroll viewer in the star-sized row, so long content scrolls
    /// while the buttons stay visible in the Auto row.
    /// </summary>
    private async Task<bool> Confirm(string title, string text, string command, Control extra = null)
    {
        Window dialog = new() { Title = title, Width = 620, Height = extra is null ? 370 : 720, MinWidth = 460, MinHeight = 300, WindowStartupLocation=WindowStartupLocation.CenterOwner };
        StackPanel panel = new() { Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        if (extra is not null) panel.Children.Add(extra);
        Button cancel = new() { Content = "Cancel" };
        cancel.Click += (_, _) => dialog.Close(false);
        Button yes = new() { Content = command };
        yes.Click += (_, _) => dialog.Close(true);
        StackPanel buttons = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10 };
        buttons.Children.Add(cancel); buttons.Children.Add(yes);
        Grid root = new() { Margin = new Thickness(24), RowSpacing = 18, RowDefinitions = new RowDefinitions("*,Auto") };
        root.Children.Add(new ScrollViewer { Content = panel });
        Grid.SetRow(buttons, 1); root.Children.Add(buttons);
        dialog.Content = root;
        // Closing the window without pressing a button gives the default bool, false, so only the
        // command button confirms.
        return await dialog.ShowDialog<bool>(this);
    }
}
