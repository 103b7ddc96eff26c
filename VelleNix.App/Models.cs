/*
 * View-model objects for the main window's status filter list and detail columns. CategoryRow
 * holds fixed texts plus a count and a selection flag that raise change notifications.
 * ColumnLayout keeps a case-insensitive set of shown column keys parsed from a comma-separated
 * string. It exposes a visibility flag and a cell width for each column, with width 0 when the
 * column is hidden. Set, Reset and LoadFrom change the set and notify the affected flag, width and
 * Enabled, so bindings refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace VelleNix.App;

/// <summary>Пункт левого фильтра-статуса.</summary>
public sealed class CategoryRow(string name, string title, string label) : INotifyPropertyChanged
{
    public string Name { get; } = name;
    public string Title { get; } = title;
    public string Label { get; } = label;

    private int count;
    /// <summary>
    /// The setter raises PropertyChanged even when the value is unchanged.
    /// </summary>
    public int Count { get => count; set { count = value; Changed(); } }

    private bool selected;
    public bool Selected { get => selected; set { selected = value; Changed(); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

/// <summary>Колонки деталей: показ и размеры ячеек (0, когда колонка выключена);
/// неиспользуемые можно выключить.</summary>
public sealed class ColumnLayout : INotifyPropertyChanged
{
    private readonly HashSet<string> shownSet;
    /// <summary>
    /// This fixed order sets the order of Enabled and of the full refresh loops.
    /// </summary>
    private static readonly string[] Keys = ["saved", "received", "added", "completed", "created", "peers", "ratio", "limits"];
    /// <summary>
    /// Empty pieces and spaces are dropped: " saved, ,Peers" becomes {saved, Peers}, and null or ""
    /// gives an empty set.
    /// </summary>
    private static HashSet<string> Parse(string? value) =>
        (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike LoadFrom, the constructor keeps unknown keys, but Enabled still lists only entries
    /// from Keys.
    /// </summary>
    public ColumnLayout(string? enabled) { shownSet = Parse(enabled); }

    public bool ShowSaved => IsShown("saved");
    public bool ShowReceived => IsShown("received");
    public bool ShowAdded => IsShown("added");
    public bool ShowCompleted => IsShown("completed");
    public bool ShowCreated => IsShown("created");
    public bool ShowPeers => IsShown("peers");
    public bool ShowRatio => IsShown("ratio");
    public bool ShowLimits => IsShown("limits");

    public double SavedCell => ShowSaved ? 132 : 0;
    public double ReceivedCell => ShowReceived ? 92 : 0;
    public double AddedCell => ShowAdded ? 112 : 0;
    public double CompletedCell => ShowCompleted ? 112 : 0;
    public double CreatedCell => ShowCreated ? 96 : 0;
    public double PeersCell => ShowPeers ? 56 : 0;
    public double RatioCell => ShowRatio ? 56 : 0;
    public double LimitsCell => ShowLimits ? 72 : 0;

    /// <summary>
    /// Serializes in Keys order, so the set {peers, saved} yields "saved,peers".
    /// </summary>
    public string Enabled => string.Join(',', Keys.Where(IsShown));

    /// <summary>
    /// The set compares keys ignoring case, so "SAVED" counts as shown.
    /// </summary>
    public bool IsShown(string key) => shownSet.Contains(key);

    public void Set(string key, bool on)
    {
        if (on) shownSet.Add(key); else shownSet.Remove(key);
        // NamesOf matches only exact lowercase keys; any other key notifies just Enabled.
        Notify(key);
    }

    /// <summary>
    /// Clears every column to hidden and notifies all of them, so each cell width drops to 0.
    /// </summary>
    public void Reset()
    {
        shownSet.Clear();
        foreach (var key in Keys) Notify(key);
    }

    public void LoadFrom(string? enabled)
    {
        shownSet.Clear();
        // Only recognized keys are kept, filtered ignoring case, and each is stored with the
        // spelling it had in the input.
        foreach (var key in Parse(enabled))
            if (Keys.Contains(key, StringComparer.OrdinalIgnoreCase)) shownSet.Add(key);
        foreach (var key in Keys) Notify(key);
    }

    private void Notify(string key)
    {
        foreach (var name in NamesOf(key)) Changed(name);
        Changed(nameof(Enabled));
    }

    /// <summary>
    /// Maps a key to the flag and width properties that depend on it; an unknown key maps to none.
    /// </summary>
    private static string[] NamesOf(string key) => key switch
    {
        "saved" => ["ShowSaved", "SavedCell"],
        "received" => ["ShowReceived", "ReceivedCell"],
        "added" => ["ShowAdded", "AddedCell"],
        "completed" => ["ShowCompleted", "CompletedCell"],
        "created" => ["ShowCreated", "CreatedCell"],
        "peers" => ["ShowPeers", "PeersCell"],
        "ratio" => ["ShowRatio", "RatioCell"],
        "limits" => ["ShowLimits", "LimitsCell"],
        _ => [],
    };
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
