namespace SelreRa.Core.DCP;

/// <summary>The three states a selector tile can render.</summary>
public enum CategorySelection
{
    /// <summary>Every check in the category would run.</summary>
    All,

    /// <summary>Some — but not all — of the category's checks would run.</summary>
    Mixed,

    /// <summary>No check in the category would run.</summary>
    None,
    Included = All,
    ExplicitlyExcluded = None,
    Immune,
}

/// <summary>
/// The selection model behind the check selector: a DCP-category → checks tree.
/// A category state always derives from its checks, and the wire form
/// disables only mixed categories' checks.
///
/// Pure: no UI, no disk.
/// </summary>
public sealed class CheckSelectionModel
{
    private readonly Func<string, string> _categoryOf;
    private readonly List<string> _categoryOrder;
    private readonly Dictionary<string, SortedSet<string>> _namesByCategory =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _categoryByName =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _disabled = new(StringComparer.Ordinal);

    /// <summary>
    /// Categories without any registered check that were explicitly switched off.
    /// An empty category not in this set counts as on.
    /// </summary>
    private readonly HashSet<string> _emptyCategoriesOff = new(StringComparer.Ordinal);

    public CheckSelectionModel(IEnumerable<string> categoryKeys,
        IEnumerable<string> knownChecks, Func<string, string> categoryOf)
    {
        ArgumentNullException.ThrowIfNull(categoryKeys);
        ArgumentNullException.ThrowIfNull(knownChecks);
        _categoryOf = categoryOf ?? throw new ArgumentNullException(nameof(categoryOf));

        // Duplicate keys collapse to their first position, which fixes tile and wire order.
        _categoryOrder = categoryKeys.Distinct(StringComparer.Ordinal).ToList();
        foreach (var key in _categoryOrder)
            _namesByCategory[key] = new SortedSet<string>(StringComparer.Ordinal);

        foreach (var name in knownChecks)
            Register(name);
    }

    /// <summary>The fixed tile order, for the UI to lay itself out against.</summary>
    public IReadOnlyList<string> CategoryKeys => _categoryOrder;

    /// <summary>
    /// Records a check the analysis has observed. A check first seen in a
    /// category that is currently OFF lands in the disabled-checks set, so a
    /// disabled category never bleeds into the wire selection through a pass the
    /// user never saw.
    /// </summary>
    public void Register(string name)
    {
        if (string.IsNullOrEmpty(name) || _categoryByName.ContainsKey(name)) return;
        string category = _categoryOf(name);
        if (!_namesByCategory.TryGetValue(category, out var set))
        {
            // A check whose category was not passed in adds that category at the end of the order.
            _namesByCategory[category] = set = new SortedSet<string>(StringComparer.Ordinal);
            _categoryOrder.Add(category);
        }
        // Read before adding: an empty category counts as on unless switched off, so a first check
        // in an off category starts disabled and keeps it off.
        bool offBeforeAdd = StateOf(category) == CategorySelection.None;
        set.Add(name);
        _categoryByName[name] = category;
        // A check later registered into an on or mixed category starts on.
        if (offBeforeAdd) _disabled.Add(name);
    }

    public string CategoryOf(string name) =>
        _categoryByName.TryGetValue(name, out var c) ? c : _categoryOf(name);

    /// <summary>True unless the check is disabled.</summary>
    public bool IsCheckOn(string name) => !_disabled.Contains(name);

    /// <summary>Explicit per-check override; returns the check's category.</summary>
    public string SetCheck(string name, bool on)
    {
        // Registering first puts an unseen check under a category so the state derivation includes
        // it.
        Register(name);
        if (on) _disabled.Remove(name);
        else _disabled.Add(name);
        return CategoryOf(name);
    }

    /// <summary>Group checkbox: switches every check of the category, dropping mixed details.</summary>
    public void SetCategory(string key, bool on)
    {
        if (!_namesByCategory.TryGetValue(key, out var names)) return;
        // An empty category has no checks to flip, so its on/off state lives only in the explicit
        // off set.
        if (names.Count == 0)
        {
            if (on)
                _emptyCategoriesOff.Remove(key);
            else
                _emptyCategoriesOff.Add(key);
            return;
        }
        // Every check is overwritten, so earlier per-check choices in the category are lost.
        foreach (var name in names)
        {
            if (on) _disabled.Remove(name);
            else _disabled.Add(name);
        }
    }

    /// <summary>Toolbar All/None: resets every category and all mixed details.</summary>
    public void SetAll(bool on)
    {
        foreach (var key in _categoryOrder) SetCategory(key, on);
    }

    public CategorySelection StateOf(string key)
    {
        // Unknown keys read as None, so they never reach the enabled list.
        if (!_namesByCategory.TryGetValue(key, out var names)) return CategorySelection.None;
        if (names.Count == 0)
            return _emptyCategoriesOff.Contains(key) ? CategorySelection.None : CategorySelection.All;
        // Example: 3 checks with 1 disabled gives Mixed; 3 disabled gives None; 0 disabled gives
        // All.
        int disabled = names.Count(_disabled.Contains);
        if (disabled == 0) return CategorySelection.All;
        return disabled == names.Count ? CategorySelection.None : CategorySelection.Mixed;
    }

    /// <summary>The checks a category tile's detail list renders (ordinal order).</summary>
    public IEnumerable<string> ChecksIn(string key) =>
        _namesByCategory.TryGetValue(key, out var names) ? names : Enumerable.Empty<string>();

    /// <summary>
    /// Enabled categories in registration (catalog) order — the wire
    /// <c>enabledCategories</c>, so the orchestrator sees a stable order for
    /// identical selections. A category with registered checks is enabled whenever
    /// any check is on. An empty category is enabled unless it was explicitly
    /// switched off.
    /// </summary>
    public IReadOnlyList<string> EnabledCategories =>
        _categoryOrder.Where(k => StateOf(k) != CategorySelection.None).ToList();

    /// <summary>
    /// Every disabled check inside a mixed category — the only checks that
    /// travel as disabled detail. A disabled CATEGORY travels as its category
    /// name alone: listing its checks too would re-open them.
    /// </summary>
    public IReadOnlyList<string> DisabledChecks =>
        _categoryOrder.Where(k => StateOf(k) == CategorySelection.Mixed)
            .SelectMany(k => _namesByCategory[k].Where(_disabled.Contains))
            .ToList();

    /// <summary>Enabled-category list is non-empty (the driver's run/disable decision).</summary>
    public bool AnyEnabled => _categoryOrder.Any(k => StateOf(k) != CategorySelection.None);

    /// <summary>All categories fully on — the caller's cue to send no selection at all.</summary>
    public bool IsFull => _categoryOrder.All(k => StateOf(k) == CategorySelection.All);
}
