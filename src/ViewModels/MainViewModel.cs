/*
 * Drives the brightness of every detected display by combining a group level with each panel's own
 * slider. The result for each panel goes to hardware as an integer level, with an overlay shade
 * covering the remainder, or to the shade alone when the panel has no hardware control.
 * InitializeAsync loads the stored settings, reloads the display catalog on a worker thread and
 * binds PanelItem rows. It then pushes or only redraws shades, and applies any due schedule.
 * Slider edits set pending flags that FlushPendingAsync drains, and every hardware write passes
 * through PushAsync, serialized by a semaphore. The silent and mode flags keep change handlers
 * quiet during programmatic updates, and AttachUi must run for schedules to be rechecked over
 * time.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using XtremLight.Models;
using XtremLight.Services;

namespace XtremLight.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Id of the mode that carries no level; selecting it only relabels the current state, and it
    /// is the fallback whenever an active mode cannot be found.
    /// </summary>
    public const string CustomModeId = "custom";

    /// <summary>
    /// Order matters: entry 0 is the fallback used by SetActiveMode. The non-null levels are
    /// applied as the group level with every screen at 100, and RestoreMode matches the current
    /// group level against them.
    /// </summary>
    static readonly ModeEntry[] BuiltInModes =
    [
        new(CustomModeId, "Personnalisé", "\uE706", null),
        new("bureau", "Bureau", "\uE821", 70),
        new("lecture", "Lecture", "\uE736", 50),
        new("jeu", "Jeu", "\uE7FC", 90),
        new("film", "Film", "\uE8B2", 35),
        new("nuit", "Nuit", "\uE708", 18)
    ];

    /// <summary>
    /// Glyph given to every user preset listed by Modes.
    /// </summary>
    const string UserGlyph = "\uE734";
    readonly DisplayCatalog _catalog;
    readonly ShadeOverlay _shade;
    readonly LightSettingsStore _store;
    readonly WindowsStartup _startup;
    readonly ILogger<MainViewModel> _logger;
    /// <summary>
    /// Schedule id mapped to the "yyyy-MM-dd HH:mm" stamp of the last occurrence applied, so each
    /// occurrence fires once per run; removing an entry lets that schedule fire again.
    /// </summary>
    readonly Dictionary<Guid, string> _applied = [];
    /// <summary>
    /// Allows one push at a time, so the timer, the flush loop and inclusion edits never write
    /// shades or hardware concurrently.
    /// </summary>
    readonly SemaphoreSlim _applyGate = new(1, 1);
    DispatcherQueueTimer? _clock;
    LightSettings _settings = new();
    /// <summary>
    /// _flushing stops RequestApply from starting a second drain loop, _silentGroup keeps
    /// OnGroupLevelChanged from queuing work for programmatic changes, and _silentSettings keeps
    /// the initial load from re-registering startup and showing a status.
    /// </summary>
    bool _flushing, _silentGroup, _silentSettings;
    /// <summary>
    /// True while a mode is being applied, so the level changes it causes do not flip the active
    /// mode back to custom.
    /// </summary>
    bool _applyingMode;
    /// <summary>
    /// Only the latest kind of edit is kept: a group change clears _pendingPanel, a panel edit
    /// clears _pendingGroup, and the most recent edited panel replaces any earlier one.
    /// </summary>
    bool _pendingGroup;
    PanelItem? _pendingPanel;

    internal MainViewModel(DisplayCatalog catalog, ShadeOverlay shade,
                           LightSettingsStore store, WindowsStartup startup, ILogger<MainViewModel> logger)
    {
        _catalog = catalog;
        _shade = shade;
        _store = store;
        _startup = startup;
        _logger = logger;
        // Set by hand because field initializers bypass the generated setters; the text matches
        // the default group level of 70 and the glyph and name match the custom entry.
        _groupText = "70 %";
        _modeGlyph = "\uE706";
        _modeName = "Personnalisé";
    }

    public ObservableCollection<PanelItem> Panels { get; } = [];
    public ObservableCollection<ScheduleRow> Schedules { get; } = [];
    /// <summary>
    /// Rebuilt on every read: the built-in entries first, then each user preset under a
    /// "user:&lt;guid&gt;" id with the shared user glyph.
    /// </summary>
    public IReadOnlyList<ModeEntry> Modes
    {
        get
        {
            var items = new List<ModeEntry>(BuiltInModes);
            foreach (var preset in _settings.UserPresets ?? [])
                items.Add(new ModeEntry(UserModeId(preset.Id), preset.Name, UserGlyph, preset.Level, true));
            return items;
        }
    }

    [ObservableProperty] double _groupLevel = 70;
    [ObservableProperty] string _groupText;
    [ObservableProperty] string _modeGlyph;
    [ObservableProperty] string _modeName;
    [ObservableProperty] bool _startWithWindows;
    [ObservableProperty] bool _isBusy;
    [ObservableProperty] bool _statusOpen;
    [ObservableProperty] string _statusText = "";
    [ObservableProperty] bool _statusIsError;
    [ObservableProperty] bool _noSchedules = true;

    /// <summary>
    /// Kept in sync by OnIsBusyChanged, which raises its change notification.
    /// </summary>
    public bool CanRefresh => !IsBusy;

    /// <summary>
    /// The timer is created on the UI dispatcher queue, so schedule checks run on the UI thread
    /// every 20 seconds; an occurrence is therefore applied up to 20 seconds after its time.
    /// </summary>
    public void AttachUi(DispatcherQueue queue)
    {
        _clock = queue.CreateTimer();
        _clock.Interval = TimeSpan.FromSeconds(20);
        _clock.IsRepeating = true;
        _clock.Tick += (_, _) => _ = ApplyDueScheduleAsync();
        _clock.Start();
    }

    /// <summary>
    /// Existence is read before Load so a first launch can be told apart: then the group starts at
    /// 100, hardware is left untouched and only shades are drawn. The final Save creates the file,
    /// and errors end in a status message with IsBusy reset.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            IsBusy = true; ClearStatus();
            AppTrace.Step("Initialize début");
            var hadFile = _store.Exists;
            AppTrace.Step("Réglages existants=" + hadFile);
            _settings = _store.Load();
            AppTrace.Step("Réglages lus groupe=" + _settings.GroupLevel + " panneaux=" + _settings.Panels.Count + " plannings=" + _settings.Schedules.Count);
            // Silent so that loading does not trigger the change handler; registration is then
            // renewed directly when the stored flag is on.
            _silentSettings = true; StartWithWindows = _settings.StartWithWindows; _silentSettings = false;
            if (_settings.StartWithWindows) _startup.SetEnabled(true);
            AppTrace.Step("Catalogue reload");
            var snapshots = await Task.Run(_catalog.Reload);
            AppTrace.Step("Catalogue " + snapshots.Count + " écran(s)");
            // Set before Bind so each new PanelItem computes its share from the restored group
            // level, and before RestoreMode, which matches modes against that level.
            _silentGroup = true; GroupLevel = hadFile ? _settings.GroupLevel : 100; _silentGroup = false;
            if (!hadFile) _settings.GroupLevel = 100;
            RestoreMode();
            AppTrace.Step("Bind");
            Bind(snapshots);
            AppTrace.Step("Bind " + Panels.Count);
            if (hadFile)
            {
                AppTrace.Step("Push des niveaux enregistrés");
                await PushAsync(Panels.ToList());
                AppTrace.Step("Push terminé");
            }
            else
            {
                AppTrace.Step("Premier lancement, pas de push");
                RestoreShades();
            }
            AppTrace.Step("Plannings");
            // Rows come first so the schedule list is visible; since _applied starts empty, the
            // most recent past occurrence of an enabled schedule within the last week is applied
            // at launch.
            RebuildScheduleRows(); await ApplyDueScheduleAsync();
            AppTrace.Step("Initialize fin");
            if (Panels.Count == 0) Report("Aucun écran détecté.", true);
            Save();
        }
        catch (Exception ex) { AppTrace.Step("Initialize exception " + ex); _logger.LogError(ex, "Lecture des écrans impossible."); Report("Impossible de lire les écrans.", true); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Ignored while busy. Settings are saved before the rebind so current preferences feed the new
    /// items, and all shades are hidden because displays may have changed. Every panel, included or
    /// not, is then pushed again.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (IsBusy) return;
        try
        {
            IsBusy = true; ClearStatus();
            Save();
            _shade.HideAll();
            Bind(await Task.Run(_catalog.Reload));
            await PushAsync(Panels.ToList());
            if (Panels.Count == 0) Report("Aucun écran détecté.", true);
        }
        catch (Exception ex) { _logger.LogError(ex, "Actualisation impossible."); Report("Impossible d'actualiser les écrans.", true); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Only relabels and saves; no level changes.
    /// </summary>
    public void SelectCustom()
    {
        if (_settings.ActiveMode == CustomModeId) return;
        SetActiveMode(CustomModeId, true);
    }

    /// <summary>
    /// Snapshot of the current group slider and every panel slider, rounded to whole percents, used
    /// to start a new preset.
    /// </summary>
    public ModeDraft NewModeDraft() => new()
    {
        Name = "",
        Group = (int)Math.Round(GroupLevel),
        Screens = Panels.Select(panel => new ModeScreenDraft
        {
            Id = panel.Id, Title = panel.Title, Level = (int)Math.Round(panel.Level)
        }).ToList()
    };

    /// <summary>
    /// Null when the preset no longer exists; lists only the panels present now, and a panel the
    /// preset does not mention shows 100.
    /// </summary>
    public ModeDraft? ModeDraftFor(Guid id)
    {
        var preset = FindUserPreset(id);
        if (preset is null) return null;
        return new ModeDraft
        {
            Name = preset.Name, Group = preset.Level,
            Screens = Panels.Select(panel => new ModeScreenDraft
            {
                Id = panel.Id, Title = panel.Title, Level = LevelOf(preset, panel.Id)
            }).ToList()
        };
    }

    /// <summary>
    /// A blank name adds nothing; otherwise the preset is stored and applied at once, becoming the
    /// active mode.
    /// </summary>
    public async Task AddDefinedModeAsync(ModeDraft draft)
    {
        var preset = FromDraft(draft);
        if (preset is null) return;
        _settings.UserPresets ??= [];
        _settings.UserPresets.Add(preset);
        await ApplyLevelsAsync(UserModeId(preset.Id), preset.Level, preset.Screens);
    }

    public async Task UpdateDefinedModeAsync(Guid id, ModeDraft draft)
    {
        var current = FindUserPreset(id);
        var updated = FromDraft(draft);
        if (current is null || updated is null) return;
        // L'interface porte seulement les réglages visibles. Les écrans absents
        // gardent leur valeur enregistrée, au lieu d'être supprimés par des
        // réglages devenus momentanément introuvables.
        var known = updated.Screens.Select(screen => screen.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: the stored preset has screens A and B, the draft only A because B is unplugged;
        // the result keeps the new A and the stored B.
        updated.Screens.AddRange((current.Screens ?? []).Where(screen => !known.Contains(screen.Id)));
        current.Name = updated.Name;
        current.Level = updated.Level;
        current.Screens = updated.Screens;
        // Only the active preset is re-applied; editing another one just saves it.
        if (_settings.ActiveMode == UserModeId(id))
            await ApplyLevelsAsync(UserModeId(id), current.Level, current.Screens);
        else Save();
    }

    /// <summary>
    /// Deleting the active preset falls back to custom without touching the current levels.
    /// </summary>
    public void DeleteUserPreset(Guid id)
    {
        _settings.UserPresets?.RemoveAll(item => item.Id == id);
        if (_settings.ActiveMode == UserModeId(id)) SetActiveMode(CustomModeId, false);
        Save();
    }

    /// <summary>
    /// Three id forms: custom, a built-in with a level, or "user:&lt;guid&gt;"; anything else is
    /// ignored. A built-in level acts purely through the group, with every panel set to 100.
    /// </summary>
    public async Task ApplyModeAsync(string id)
    {
        if (id == CustomModeId) { SelectCustom(); return; }
        if (BuiltInModes.FirstOrDefault(mode => mode.Id == id)?.Level is { } builtInLevel)
        {
            // Un preset intégré parcourt tous les écrans disponibles.
            await ApplyLevelsAsync(id, builtInLevel, Panels.Select(FullScreen).ToList());
            return;
        }
        if (!TryUserId(id, out var userId)) return;
        var preset = FindUserPreset(userId);
        if (preset is null) return;
        // Sans liste d'écrans enregistrée, tous les écrans reviennent
        // ensemble à 100 %.
        var screens = preset.Screens is { Count: > 0 } ? preset.Screens : Panels.Select(FullScreen).ToList();
        await ApplyLevelsAsync(id, preset.Level, screens);
    }

    /// <summary>
    /// Stored in the panel's preference, keyed by display id, so the nickname survives rebinds and
    /// restarts.
    /// </summary>
    public void RememberNickname(PanelItem item, string nickname)
    {
        item.SetNickname(nickname); Preference(item).Nickname = nickname; Save();
    }

    public LightSchedule? FindSchedule(Guid id) => _settings.Schedules.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// Clearing the stamp lets an edited schedule fire its latest occurrence again right away.
    /// </summary>
    public void AddOrReplaceSchedule(LightSchedule schedule)
    {
        var index = _settings.Schedules.FindIndex(item => item.Id == schedule.Id);
        if (index >= 0) _settings.Schedules[index] = schedule; else _settings.Schedules.Add(schedule);
        _applied.Remove(schedule.Id);
        RebuildScheduleRows(); Save(); _ = ApplyDueScheduleAsync();
    }

    public void RemoveSchedule(Guid id)
    {
        _settings.Schedules.RemoveAll(item => item.Id == id); _applied.Remove(id);
        RebuildScheduleRows(); Save();
    }

    /// <summary>
    /// The timer is stopped before shade and catalog are disposed so no check runs against released
    /// objects.
    /// </summary>
    public void Shutdown() { _clock?.Stop(); _shade.Dispose(); _catalog.Dispose(); }

    /// <summary>
    /// Old items are detached first so discarded rows no longer trigger pushes. A panel without
    /// stored preferences gets defaults, and without a stored own level it starts from the level
    /// read from the display.
    /// </summary>
    void Bind(IReadOnlyList<PanelSnapshot> snapshots)
    {
        foreach (var item in Panels.ToArray()) Detach(item);
        Panels.Clear();
        foreach (var snapshot in snapshots)
        {
            _settings.Panels.TryGetValue(snapshot.Id, out var preference);
            preference ??= new PanelPreference();
            var item = new PanelItem(snapshot, preference.Nickname, preference.Included,
                preference.OwnLevel ?? snapshot.Level);
            item.ApplyShare((int)Math.Round(GroupLevel));
            item.LevelEdited += OnLevelEdited;
            item.InclusionEdited += OnInclusionEdited;
            Panels.Add(item);
        }
    }

    void Detach(PanelItem item)
    {
        item.LevelEdited -= OnLevelEdited;
        item.InclusionEdited -= OnInclusionEdited;
    }

    /// <summary>
    /// Edits arriving during initialization or refresh are ignored; otherwise the panel is queued,
    /// replacing any pending group push.
    /// </summary>
    void OnLevelEdited(PanelItem item)
    {
        if (IsBusy) return;
        BecomeCustom(); _pendingGroup = false; _pendingPanel = item; RequestApply();
    }

    /// <summary>
    /// Unlike level edits this is not queued: the new inclusion is stored, the share recomputed and
    /// only this panel pushed.
    /// </summary>
    void OnInclusionEdited(PanelItem item)
    {
        BecomeCustom();
        Preference(item).Included = item.Included;
        item.ApplyShare((int)Math.Round(GroupLevel));
        _ = PushAsync([item]);
        Save();
    }

    void RefreshShares()
    {
        var group = (int)Math.Round(GroupLevel);
        foreach (var item in Panels) item.ApplyShare(group);
    }

    void RequestApply() { if (!_flushing) _ = FlushPendingAsync(); }

    /// <summary>
    /// Example: dragging the group slider raises many changes; the first starts this loop and the
    /// rest only set _pendingGroup again, so they collapse into one extra pass. A group pass pushes
    /// included panels only. The finally block restarts the drain if a flag was set after the loop
    /// ended.
    /// </summary>
    async Task FlushPendingAsync()
    {
        _flushing = true;
        try
        {
            while (_pendingGroup || _pendingPanel != null)
            {
                if (_pendingGroup)
                {
                    _pendingGroup = false;
                    RefreshShares();
                    await PushAsync(Panels.Where(item => item.Included).ToList());
                    Save();
                }
                else
                {
                    var item = _pendingPanel; _pendingPanel = null;
                    if (item != null) { await PushAsync([item]); Save(); }
                }
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Application du niveau impossible."); Report("Impossible d'appliquer la luminosité.", true); }
        finally { _flushing = false; if (_pendingGroup || _pendingPanel != null) _ = FlushPendingAsync(); }
    }

    async Task PushAsync(IReadOnlyList<PanelItem> items)
    {
        AppTrace.Step("Push " + items.Count + " écran(s)");
        await _applyGate.WaitAsync();
        try
        {
            await PushCoreAsync(items);
            AppTrace.Step("Push cœur terminé");
        }
        finally
        {
            _applyGate.Release();
        }
    }

    /// <summary>
    /// Each item's slider level and inclusion are written into its preference, then one of three
    /// routes is taken. A panel without hardware control gets its whole wanted level on the shade.
    /// An included panel whose group rounds to 0 gets hardware 0, with the shade showing its slider
    /// level. Any other panel gets the Split level on hardware and the gap alpha on the shade.
    /// </summary>
    async Task PushCoreAsync(IReadOnlyList<PanelItem> items)
    {
        var hardware = new List<(string Id, int Level)>();
        foreach (var item in items)
        {
            var wanted = item.RealLevel;
            var share = BrightnessMix.Split(wanted);
            var belowFloor = item.Included && (int)Math.Round(GroupLevel) <= 0;
            AppTrace.Step("Push " + item.Title + " curseur=" + (int)Math.Round(item.Level) + " réel=" + BrightnessMix.Format(wanted) + " entier=" + share.Level + " écart=" + share.GapAlpha + " sousPlancher=" + belowFloor + " matériel=" + item.CanUseHardware);
            var preference = Preference(item);
            preference.OwnLevel = (int)Math.Round(item.Level);
            preference.Included = item.Included; preference.ShadeChosen = false;
            if (!item.CanUseHardware)
            {
                _shade.ShowLevel(item.Id, item.Bounds, wanted);
                continue;
            }
            if (belowFloor)
            {
                // Zéro est la seule vraie limite matérielle utile. Dès
                // qu'un écran dépasse ce plancher, l'entier part au matériel
                // et seul le reste passe par la couche.
                _shade.ShowLevel(item.Id, item.Bounds, item.Level);
                hardware.Add((item.Id, 0));
            }
            else
            {
                _shade.ShowGap(item.Id, item.Bounds, share.GapAlpha);
                hardware.Add((item.Id, share.Level));
            }
        }
        // Nothing to write when every pushed panel is shade-only.
        if (hardware.Count == 0) return;
        // All hardware writes run as one batch on a worker thread after the shades are updated;
        // each refused write counts, but only one message is shown.
        var rejected = await Task.Run(() => hardware.Count(item => !_catalog.TrySetHardware(item.Id, item.Level)));
        if (rejected > 0) Report("Un écran n'a pas accepté le niveau demandé.", true);
    }

    /// <summary>
    /// Repeats the shade half of PushCoreAsync's decision without hardware writes, for a first
    /// launch.
    /// </summary>
    void RestoreShades()
    {
        foreach (var item in Panels)
        {
            if (!item.CanUseHardware) { _shade.ShowLevel(item.Id, item.Bounds, item.RealLevel); continue; }
            var belowFloor = item.Included && (int)Math.Round(GroupLevel) <= 0;
            if (belowFloor) { _shade.ShowLevel(item.Id, item.Bounds, item.Level); continue; }
            var share = BrightnessMix.Split(item.RealLevel);
            _shade.ShowGap(item.Id, item.Bounds, share.GapAlpha);
        }
    }

    /// <summary>
    /// Among enabled schedules, picks the one whose most recent past occurrence is latest. Example:
    /// daily 07:00 and 19:00 at 20:10 gives 19:00 today, and at 06:00 the next day still
    /// yesterday's 19:00, which the stamp blocks from applying twice.
    /// </summary>
    async Task ApplyDueScheduleAsync()
    {
        var now = DateTime.Now;
        LightSchedule? chosen = null; var chosenAt = default(DateTime);
        foreach (var schedule in _settings.Schedules.Where(item => item.Enabled))
        {
            var latest = Latest(schedule, now);
            if (latest is null) continue;
            if (chosen is null || latest.Value > chosenAt) { chosen = schedule; chosenAt = latest.Value; }
        }
        if (chosen is null) return;
        var stamp = chosenAt.ToString("yyyy-MM-dd HH:mm");
        if (_applied.TryGetValue(chosen.Id, out var old) && old == stamp) return;
        // Stamped before the target check, so an occurrence with no matching panels is not retried
        // every tick.
        _applied[chosen.Id] = stamp;
        var targets = chosen.WholeGroup ? Panels.Where(item => item.Included).ToList()
            : Panels.Where(item => chosen.PanelIds.Contains(item.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        if (targets.Count == 0) return;
        if (chosen.WholeGroup)
        {
            // A whole-group schedule moves the group level; otherwise each targeted panel's own
            // level is set.
            _silentGroup = true; GroupLevel = chosen.Level; _silentGroup = false;
            _settings.GroupLevel = chosen.Level;
        }
        else foreach (var item in targets) item.SetLevelSilent(chosen.Level);
        RefreshShares(); await PushAsync(targets); BecomeCustom();
        Report($"{chosen.Name} · {chosen.Level} %.", false); Save();
    }

    /// <summary>
    /// Ignored while busy. Pending slider work is dropped so it cannot overwrite the mode, and
    /// panels missing from the screen list keep their level. All panels, included or not, are
    /// pushed.
    /// </summary>
    async Task ApplyLevelsAsync(string id, int group, IReadOnlyList<PresetScreen> screens)
    {
        if (IsBusy) return;
        _pendingGroup = false; _pendingPanel = null;
        _applyingMode = true;
        try
        {
            SetActiveMode(id, false);
            _silentGroup = true; GroupLevel = group; _silentGroup = false;
            _settings.GroupLevel = group;
            foreach (var panel in Panels)
            {
                var screen = screens.FirstOrDefault(item => string.Equals(item.Id, panel.Id, StringComparison.OrdinalIgnoreCase));
                if (screen != null) panel.SetLevelSilent(screen.Level);
            }
            RefreshShares();
            await PushAsync(Panels.ToList());
            Save();
        }
        finally { _applyingMode = false; }
    }

    /// <summary>
    /// Case-insensitive match on display id; a screen the preset lacks counts as 100.
    /// </summary>
    static int LevelOf(UserPreset preset, string panelId) =>
        preset.Screens?.FirstOrDefault(screen => string.Equals(screen.Id, panelId, StringComparison.OrdinalIgnoreCase))?.Level ?? 100;

    /// <summary>
    /// Returns null for a blank or whitespace name; levels are clamped, so a group of 130 becomes
    /// 100 and -5 becomes 0.
    /// </summary>
    static UserPreset? FromDraft(ModeDraft draft)
    {
        var name = draft.Name.Trim();
        if (name.Length == 0) return null;
        return new UserPreset
        {
            Name = name,
            Level = Math.Clamp(draft.Group, 0, 100),
            Screens = draft.Screens.Select(screen => new PresetScreen
            {
                Id = screen.Id,
                Level = Math.Clamp(screen.Level, 0, 100)
            }).ToList()
        };
    }

    static PresetScreen FullScreen(PanelItem panel) => new() { Id = panel.Id, Level = 100 };

    UserPreset? FindUserPreset(Guid id) => _settings.UserPresets?.FirstOrDefault(item => item.Id == id);
    static string UserModeId(Guid id) => "user:" + id;
    /// <summary>
    /// Without the prefix, null is parsed, which fails and reports false.
    /// </summary>
    static bool TryUserId(string id, out Guid presetId) =>
        Guid.TryParse(id.StartsWith("user:", StringComparison.Ordinal) ? id["user:".Length..] : null, out presetId);

    /// <summary>
    /// A missing or stale id, such as a deleted preset, is replaced by the built-in whose level
    /// equals the rounded group level, for example 50 gives the reading mode; otherwise custom.
    /// </summary>
    void RestoreMode()
    {
        var id = _settings.ActiveMode;
        if (string.IsNullOrWhiteSpace(id) || FindMode(id) is null)
            id = BuiltInModes.FirstOrDefault(mode => mode.Level == (int)Math.Round(GroupLevel))?.Id ?? CustomModeId;
        SetActiveMode(id, false);
    }

    void BecomeCustom()
    {
        if (_applyingMode || _settings.ActiveMode == CustomModeId) return;
        SetActiveMode(CustomModeId, false);
    }

    /// <summary>
    /// An unknown id falls back to entry 0, the custom mode.
    /// </summary>
    void SetActiveMode(string id, bool save)
    {
        var mode = FindMode(id) ?? BuiltInModes[0];
        _settings.ActiveMode = mode.Id;
        ModeGlyph = mode.Glyph;
        ModeName = mode.Name;
        if (save) Save();
    }

    ModeEntry? FindMode(string id) => Modes.FirstOrDefault(mode => mode.Id == id);

    /// <summary>
    /// Walks back from today over 8 days because the occurrence may be a week old. Example: Mondays
    /// at 08:00, now Monday 07:30; today's time is still ahead, so offset 7 returns last Monday
    /// 08:00.
    /// </summary>
    static DateTime? Latest(LightSchedule schedule, DateTime now)
    {
        for (var offset = 0; offset < 8; offset++)
        {
            var day = now.Date.AddDays(-offset);
            if (!DayMatches(schedule, day.DayOfWeek)) continue;
            var moment = day.AddHours(schedule.Hour).AddMinutes(schedule.Minute);
            if (moment <= now) return moment;
        }
        return null;
    }

    /// <summary>
    /// An empty day list means every day; days are stored as DayOfWeek numbers, Sunday being 0.
    /// </summary>
    static bool DayMatches(LightSchedule schedule, DayOfWeek day) =>
        schedule.Days.Count == 0 || schedule.Days.Contains((int)day);

    /// <summary>
    /// Rows are recreated each time; toggling a row writes back to its schedule, clears its stamp,
    /// saves and re-evaluates at once.
    /// </summary>
    void RebuildScheduleRows()
    {
        Schedules.Clear();
        foreach (var schedule in _settings.Schedules)
        {
            var row = new ScheduleRow { Id = schedule.Id, Summary = Summary(schedule), Enabled = schedule.Enabled };
            row.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName != nameof(ScheduleRow.Enabled)) return;
                var item = FindSchedule(row.Id);
                if (item is null || item.Enabled == row.Enabled) return;
                item.Enabled = row.Enabled; _applied.Remove(row.Id); Save(); _ = ApplyDueScheduleAsync();
            };
            Schedules.Add(row);
        }
        NoSchedules = Schedules.Count == 0;
    }

    static string Summary(LightSchedule schedule)
    {
        // The key (day - 1 + 7) % 7 puts Monday first and Sunday last, so days {0, 1, 5} read
        // "lun, ven, dim"; no days or seven or more read as every day.
        var days = schedule.Days.Count is 0 or >= 7 ? "tous les jours"
            : string.Join(", ", schedule.Days.Distinct()
                .OrderBy(day => (day - 1 + 7) % 7).Select(day => DayLabel((DayOfWeek)day)));
        var target = schedule.WholeGroup ? "groupe" : $"{schedule.PanelIds.Count} écran(s)";
        return $"{schedule.Name} · {schedule.Hour:00}:{schedule.Minute:00} · {days} · {schedule.Level} % · {target}";
    }

    static string DayLabel(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "lun", DayOfWeek.Tuesday => "mar", DayOfWeek.Wednesday => "mer",
        DayOfWeek.Thursday => "jeu", DayOfWeek.Friday => "ven", DayOfWeek.Saturday => "sam", _ => "dim"
    };

    /// <summary>
    /// Creates and stores a preference on first use so later writes to it are persisted.
    /// </summary>
    PanelPreference Preference(PanelItem item)
    {
        if (!_settings.Panels.TryGetValue(item.Id, out var preference))
        {
            preference = new PanelPreference(); _settings.Panels[item.Id] = preference;
        }
        return preference;
    }

    /// <summary>
    /// Save failures are only logged, never shown as a status.
    /// </summary>
    void Save()
    {
        try { _store.Save(_settings); }
        catch (Exception ex) { _logger.LogError(ex, "Enregistrement des réglages impossible."); }
    }

    void Report(string text, bool error)
    {
        StatusText = text; StatusIsError = error; StatusOpen = true;
    }

    void ClearStatus() => StatusOpen = false;

    /// <summary>
    /// Text and shares update even for silent changes; only user changes switch to custom, store
    /// the level and queue a group push.
    /// </summary>
    partial void OnGroupLevelChanged(double value)
    {
        GroupText = $"{(int)Math.Round(value)} %";
        RefreshShares();
        if (_silentGroup || IsBusy) return;
        BecomeCustom();
        _settings.GroupLevel = (int)Math.Round(value);
        _pendingGroup = true; _pendingPanel = null; RequestApply();
    }

    /// <summary>
    /// The stored flag changes only after registration succeeds.
    /// </summary>
    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_silentSettings) return;
        try
        {
            _startup.SetEnabled(value);
            _settings.StartWithWindows = value; Save();
            Report(value ? "L'application démarrera avec Windows." : "Démarrage avec Windows retiré.", false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Démarrage automatique impossible."); Report("Impossible d'enregistrer le démarrage avec Windows.", true);
        }
    }

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanRefresh));
}
