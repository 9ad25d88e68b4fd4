/*
 * Holds the New Index form and rebuilds everything derived from it on each change. Key rows or key
 * JSON are read into rows, the rows into a key document, and Compose turns that key plus the
 * options into an index definition, an error or warnings. Change notices reach Update from the
 * overridden OnPropertyChanged and from handlers hooked onto each key row and text weight row as
 * it is added. The _updating flag stops the properties Update sets from re-entering it. Parsing
 * failures travel as FormatException and become the Error text.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using BririFen.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MongoDB.Bson;

namespace BririFen.ViewModels;

/// <summary>
/// The New Index dialog: keys as rows or as JSON, the options, collation, text, geo and wildcard
/// settings. Every change recomposes the index document, so the name placeholder, the warnings,
/// the error and the createIndexes command below the form follow what is typed.
/// </summary>
public partial class CreateIndexViewModel : ObservableObject
{
    /// <summary>
    /// Each unit needs an entry in UnitSeconds, which AddTtl looks up by this name.
    /// </summary>
    public static readonly IReadOnlyList<string> TtlUnits = ["seconds", "minutes", "hours", "days"];
    /// <summary>
    /// Each Choice pairs the value that Update and Compose test with its label. The empty value
    /// writes no collation.
    /// </summary>
    public static readonly IReadOnlyList<Choice> CollationModes =
    [
        new("", "Default (the collection's collation)"),
        new("simple", "Simple (binary comparison)"),
        new("locale", "Language rules (locale)"),
    ];
    public static readonly IReadOnlyList<string> Locales = ["en", "cs", "sk", "de", "fr", "es", "it", "pl", "nl", "pt", "ru", "sv", "da", "fi", "hu", "tr", "ja", "zh"];
    /// <summary>
    /// AddCollation leaves out strength 3, so only 1, 2, 4 and 5 are ever written.
    /// </summary>
    public static readonly IReadOnlyList<Choice> Strengths =
    [
        new("1", "1 · base letters only"),
        new("2", "2 · + accents"),
        new("3", "3 · + case (default)"),
        new("4", "4 · + punctuation"),
        new("5", "5 · identical"),
    ];
    public static readonly IReadOnlyList<Choice> CaseFirstOptions = [new("off", "off (default)"), new("upper", "upper case first"), new("lower", "lower case first")];
    public static readonly IReadOnlyList<Choice> AlternateOptions = [new("non-ignorable", "non-ignorable (default)"), new("shifted", "shifted: ignore spaces, punctuation")];
    public static readonly IReadOnlyList<Choice> MaxVariableOptions = [new("punct", "spaces and punctuation"), new("space", "spaces only")];
    public static readonly IReadOnlyList<string> TextLanguages =
        ["english", "none", "danish", "dutch", "finnish", "french", "german", "hungarian", "italian", "norwegian", "portuguese", "romanian", "russian", "spanish", "swedish", "turkish"];
    /// <summary>
    /// Version 3 is never written; 2 and 1 go out as 2dsphereIndexVersion.
    /// </summary>
    public static readonly IReadOnlyList<Choice> SphereVersions = [new("3", "3 (default)"), new("2", "2"), new("1", "1")];
    public static readonly IReadOnlyList<Choice> WildcardModes = [new("all", "All fields"), new("include", "Only these fields"), new("exclude", "All but these fields")];

    /// <summary>
    /// Example: 2 hours gives 2 × 3600 = 7200 seconds.
    /// </summary>
    static readonly Dictionary<string, long> UnitSeconds = new() { ["seconds"] = 1, ["minutes"] = 60, ["hours"] = 3600, ["days"] = 86400 };

    readonly string _collection;
    /// <summary>
    /// The collection's current index documents, which Compose compares by key and by name.
    /// </summary>
    readonly IReadOnlyList<BsonDocument> _existing;
    // The text fields of the keys at the last change, so a weight row follows its key and a
    // removed weight row stays removed while its key does.
    HashSet<string> _textFields = [];
    bool _updating;

    public CreateIndexViewModel(string collection, IReadOnlyList<BsonDocument> existing)
    {
        _collection = collection;
        _existing = existing;
        // Every added row gets a handler, so edits inside a row rerun Update as a key change, and
        // so do adds and removes.
        Keys.CollectionChanged += (_, e) =>
        {
            foreach (IndexKeyRow row in e.NewItems ?? Array.Empty<IndexKeyRow>())
                row.PropertyChanged += (_, _) => Update(keysChanged: true);
            Update(keysChanged: true);
        };
        // Weight edits rerun Update without keysChanged, so they never resync the weight rows
        // themselves.
        TextWeights.CollectionChanged += (_, e) =>
        {
            foreach (TextWeightRow row in e.NewItems ?? Array.Empty<TextWeightRow>())
                row.PropertyChanged += (_, _) => Update(keysChanged: false);
            Update(keysChanged: false);
        };
        // The first run sees no keys: it sets the "Add at least one field." hint and leaves the
        // preview empty.
        Update(keysChanged: true);
    }

    public string DialogTitle => $"New index on {_collection}";
    public string ActionLabel => "Create index";
    /// <summary>The dialog only creates indexes; the notice about changing one stays hidden.</summary>
    public bool IsEditing => false;

    public ObservableCollection<IndexKeyRow> Keys { get; } = [];
    public ObservableCollection<TextWeightRow> TextWeights { get; } = [];

    [ObservableProperty] private bool _isJsonKeys;
    [ObservableProperty] private string _keysJson = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private bool _unique;
    [ObservableProperty] private bool _sparse;
    [ObservableProperty] private bool _hidden;
    [ObservableProperty] private string _ttlValue = "";
    [ObservableProperty] private string _ttlUnit = "seconds";
    [ObservableProperty] private string _partialFilter = "";
    /// <summary>
    /// Defaults are the collection's collation, strength 3 (Strengths[2]) and the first entry of
    /// each other list.
    /// </summary>
    [ObservableProperty] private Choice _collationMode = CollationModes[0];
    [ObservableProperty] private string _collationLocale = "en";
    [ObservableProperty] private Choice _collationStrength = Strengths[2];
    [ObservableProperty] private Choice _collationCaseFirst = CaseFirstOptions[0];
    [ObservableProperty] private Choice _collationAlternate = AlternateOptions[0];
    [ObservableProperty] private Choice _collationMaxVariable = MaxVariableOptions[0];
    [ObservableProperty] private bool _collationNumericOrdering;
    [ObservableProperty] private bool _collationCaseLevel;
    [ObservableProperty] private bool _collationBackwards;
    [ObservableProperty] private bool _collationNormalization;
    [ObservableProperty] private string _textDefaultLanguage = "english";
    [ObservableProperty] private string _textLanguageOverride = "";
    [ObservableProperty] private Choice _sphereVersion = SphereVersions[0];
    [ObservableProperty] private string _geo2dMin = "";
    [ObservableProperty] private string _geo2dMax = "";
    [ObservableProperty] private string _geo2dBits = "";
    [ObservableProperty] private Choice _wildcardMode = WildcardModes[0];
    [ObservableProperty] private string _wildcardProjection = "";

    // Derived from the above by Update.
    [ObservableProperty] private string _namePlaceholder = "";
    [ObservableProperty] private string? _keyHint;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private IReadOnlyList<string> _warnings = [];
    [ObservableProperty] private string _commandPreview = "";
    [ObservableProperty] private bool _canBeUnique = true;
    [ObservableProperty] private bool _isText;
    [ObservableProperty] private bool _hasTextWeights;
    [ObservableProperty] private bool _isSphere;
    [ObservableProperty] private bool _isTwoD;
    [ObservableProperty] private bool _isGeo;
    [ObservableProperty] private bool _isWildcard;
    [ObservableProperty] private bool _wildcardIsProjection;
    [ObservableProperty] private bool _isCustomCollation;
    [ObservableProperty] private bool _showCollationDetails;
    [ObservableProperty] private bool _isShifted;

    public string KeysModeLabel => IsJsonKeys ? "Edit as fields" : "Edit as JSON";

    /// <summary>Fills the key rows from a key document (a suggested index); an empty one gives one empty row.</summary>
    public void LoadKeys(BsonDocument key)
    {
        Keys.Clear();
        // ToRows throws FormatException on a value that is no key type, and Keys has already been
        // cleared by then.
        foreach (var row in ToRows(key)) Keys.Add(row);
        if (Keys.Count == 0) Keys.Add(new IndexKeyRow());
    }

    [RelayCommand]
    private void AddKey() => Keys.Add(new IndexKeyRow());

    /// <summary>
    /// $** is MongoDB's wildcard key over every field.
    /// </summary>
    [RelayCommand]
    private void AddWildcard() => Keys.Add(new IndexKeyRow { Field = "$**" });

    [RelayCommand]
    private void RemoveKey(IndexKeyRow row) => Keys.Remove(row);

    [RelayCommand]
    private void RemoveTextWeight(TextWeightRow row) => TextWeights.Remove(row);

    /// <summary>
    /// Rows to JSON always works; JSON back to rows only when the JSON reads as keys.
    /// </summary>
    [RelayCommand]
    private void ToggleKeysMode()
    {
        if (!IsJsonKeys)
        {
            // KeysJson is set before the mode flips, so the first Update in JSON mode already
            // reads the converted keys. Rows with a blank field are left out of the JSON.
            KeysJson = BsonFormat.ToJson(KeyDocument(Keys), pretty: false);
            IsJsonKeys = true;
            return;
        }
        // A JSON that does not read as keys keeps the JSON mode; Update shows why.
        var (rows, error) = ReadRows();
        if (error is not null) return;
        // The mode is cleared before the rows are replaced, so the Updates fired by Clear and Add
        // read the rows rather than the JSON.
        IsJsonKeys = false;
        Keys.Clear();
        foreach (var row in rows) Keys.Add(row);
        // An empty JSON document gives one blank row, so the form always has a row to type in.
        if (Keys.Count == 0) Keys.Add(new IndexKeyRow());
    }

    /// <summary>The index document for createIndexes, or null while the form has an error or no keys.</summary>
    public BsonDocument? BuildDefinition() => Compose().Definition;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // KeysModeLabel is computed, so its change is announced by hand when the mode flips.
        if (e.PropertyName == nameof(IsJsonKeys)) OnPropertyChanged(nameof(KeysModeLabel));
        // Every property change reruns Update, including the derived properties Update sets
        // itself; the _updating guard makes those nested calls return at once. Only changes to the
        // key JSON or the mode count as key changes here.
        Update(keysChanged: e.PropertyName is nameof(KeysJson) or nameof(IsJsonKeys));
    }

    void Update(bool keysChanged)
    {
        if (_updating) return;
        _updating = true;
        try
        {
            // Rows come from the grid or from the JSON, whichever mode is on. A JSON error gives
            // no rows and so an empty key.
            var (rows, keysError) = ReadRows();
            var key = KeyDocument(rows);
            var values = rows.Select(r => r.Type.Value).ToList();
            IsText = values.Contains("text");
            IsSphere = values.Contains("2dsphere");
            IsTwoD = values.Contains("2d");
            IsGeo = IsSphere || IsTwoD;
            // A text key on $** counts as text, not as a wildcard index.
            IsWildcard = rows.Any(r => r.IsWildcard && r.Type.Value != "text");
            WildcardIsProjection = WildcardMode.Value != "all";
            // Hashed or wildcard keys can't be unique. Unique is switched off too, and it stays
            // off if the key later changes back.
            CanBeUnique = !values.Contains("hashed") && !IsWildcard;
            if (!CanBeUnique) Unique = false;
            IsCustomCollation = CollationMode.Value == "locale";
            ShowCollationDetails = IsCustomCollation;
            IsShifted = CollationAlternate.Value == "shifted";
            NamePlaceholder = DefaultName(key);
            // The hint shows only when no field is named and the JSON, if in use, parsed; a parse
            // error shows through Error instead.
            KeyHint = key.ElementCount == 0 && keysError is null ? "Add at least one field." : null;
            // Weight rows are synced only on key changes, so weight edits, which also call Update,
            // can't add or remove rows.
            if (keysChanged) SyncTextWeights(rows);
            HasTextWeights = TextWeights.Count > 0;

            var (definition, error, warnings) = Compose();
            Error = error;
            Warnings = warnings;
            // Example: the key { a: 1 } on orders previews a createIndexes command for orders
            // whose indexes array holds { key: { a: 1 }, name: "a_1" }.
            CommandPreview = definition is null ? ""
                : BsonFormat.ToJson(new BsonDocument { { "createIndexes", _collection }, { "indexes", new BsonArray { definition } } }, pretty: false);
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>A weight row for each text field that has just become a key; rows of fields that stopped being one go.</summary>
    void SyncTextWeights(List<IndexKeyRow> rows)
    {
        // Text keys on $** get no weight row, and fields are compared trimmed.
        var now = rows.Where(r => r.Type.Value == "text" && !r.IsWildcard).Select(r => r.Field.Trim()).ToHashSet();
        // A weight row is removed only when its field was a text key at the last sync and no
        // longer is; a row whose field was never one stays.
        foreach (var gone in TextWeights.Where(w => _textFields.Contains(w.Field) && !now.Contains(w.Field)).ToList())
            TextWeights.Remove(gone);
        // Example: a becomes text, then b does. Rows a and b appear, and if the user deletes row
        // a, later syncs skip a because it is still in _textFields.
        foreach (var field in now.Where(f => !_textFields.Contains(f) && TextWeights.All(w => w.Field != f)))
            TextWeights.Add(new TextWeightRow { Field = field });
        _textFields = now;
    }

    (List<IndexKeyRow> Rows, string? Error) ReadRows()
    {
        // Grid rows with a blank field are dropped.
        if (!IsJsonKeys) return (Keys.Where(r => r.Field.Trim().Length > 0).ToList(), null);
        try
        {
            // A FormatException raised while parsing or in ToRows becomes the error text, prefixed
            // with "Keys: ".
            return (ToRows(BsonFormat.ParseQueryDocument(KeysJson)), null);
        }
        catch (FormatException ex)
        {
            return ([], "Keys: " + ex.Message);
        }
    }

    /// <summary>Key rows from a key document: numbers by their sign, strings when they are a key type.</summary>
    static List<IndexKeyRow> ToRows(BsonDocument key) => key.Select(e =>
    {
        // Example: 1, 1.5 and 2 all become "1" and -3 becomes "-1"; 0 falls to the last arm as its
        // text form.
        var type = e.Value switch
        {
            { IsNumeric: true } n when n.ToDouble() != 0 => n.ToDouble() > 0 ? "1" : "-1",
            BsonString s => s.Value,
            var v => v.ToString(),
        };
        // Values are matched against IndexKeyRow.Types by their Value; an unmatched value throws
        // FormatException naming the field.
        var choice = IndexKeyRow.Types.FirstOrDefault(t => t.Value == type)
            ?? throw new FormatException($"{e.Name}: {BsonFormat.ToJson(e.Value, false)} is not a key type (1, -1, \"text\", \"hashed\", \"2dsphere\" or \"2d\").");
        return new IndexKeyRow { Field = e.Name, Type = choice };
    }).ToList();

    static BsonDocument KeyDocument(IEnumerable<IndexKeyRow> rows)
    {
        var key = new BsonDocument();
        foreach (var row in rows.Where(r => r.Field.Trim().Length > 0))
            key[row.Field.Trim()] = row.Value;
        return key;
    }

    /// <summary>MongoDB's own default: each field and its value joined by underscores, { a: 1, b: -1 } → a_1_b_-1.</summary>
    public static string DefaultName(BsonDocument key) =>
        string.Join("_", key.Select(e => e.Name + "_" + (e.Value is BsonString s ? s.Value : e.Value.ToString())));

    (BsonDocument? Definition, string? Error, List<string> Warnings) Compose()
    {
        // Checks run in order and the first failure wins: key errors, duplicate fields, more than
        // one hashed field, then an empty key, which gives no definition but also no error.
        var warnings = new List<string>();
        var (rows, keysError) = ReadRows();
        if (keysError is not null) return (null, keysError, warnings);
        var duplicate = rows.GroupBy(r => r.Field.Trim()).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null) return (null, $"Keys: the field {duplicate.Key} is there twice.", warnings);
        if (rows.Count(r => r.Type.Value == "hashed") > 1) return (null, "Keys: only one field can be hashed.", warnings);
        var key = KeyDocument(rows);
        if (key.ElementCount == 0) return (null, null, warnings);

        // A blank name falls back to the default, the same value the placeholder shows.
        var name = Name.Trim().Length > 0 ? Name.Trim() : DefaultName(key);
        var definition = new BsonDocument { { "key", key }, { "name", name } };
        // Identical keys only warn, because a different collation permits a second index. When the
        // keys match, the name clash check is skipped; a name clash with different keys is an
        // error.
        if (_existing.FirstOrDefault(x => x.GetValue("key", BsonNull.Value).Equals(key)) is { } same)
            warnings.Add($"The index {same.GetValue("name", "")} has these keys already; MongoDB refuses a second one unless the collation differs.");
        else if (_existing.Any(x => x.GetValue("name", "") == name))
            return (null, $"An index named {name} exists already.", warnings);

        // Unique is written only while the key allows it.
        if (Unique && CanBeUnique) definition["unique"] = true;
        if (Sparse) definition["sparse"] = true;
        if (Unique && Sparse)
            warnings.Add("Unique and sparse: documents without the field are left out of the index, so any number of them may lack it.");
        if (Hidden) definition["hidden"] = true;

        // From here on every option parser throws FormatException, so the first bad option sets
        // the error and discards the definition.
        try
        {
            AddTtl(definition, rows, warnings);
            var filter = BsonFormat.ParseQueryDocument(PartialFilter);
            if (filter.ElementCount > 0)
            {
                // Only a filter with at least one condition conflicts with sparse.
                if (Sparse) return (null, "Sparse and a partial filter cannot be combined; the filter can say { field: { $exists: true } }.", warnings);
                definition["partialFilterExpression"] = filter;
            }
            AddCollation(definition);
            if (IsText) AddTextOptions(definition);
            if (IsSphere && SphereVersion.Value != "3") definition["2dsphereIndexVersion"] = int.Parse(SphereVersion.Value, CultureInfo.InvariantCulture);
            if (IsTwoD) Add2dOptions(definition);
            if (IsWildcard) AddWildcardProjection(definition, rows);
        }
        catch (FormatException ex)
        {
            return (null, ex.Message, warnings);
        }
        return (definition, null, warnings);
    }

    /// <summary>
    /// expireAfterSeconds from the value and unit. MongoDB honours it only on an index of one plain
    /// field holding dates; on any other key it is left out with a warning.
    /// </summary>
    void AddTtl(BsonDocument definition, List<IndexKeyRow> rows, List<string> warnings)
    {
        var text = TtlValue.Trim();
        if (text.Length == 0) return;
        // NumberStyles.None accepts digits only, so a sign or separator, as in -5 or 1,000, is
        // rejected.
        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            throw new FormatException("TTL: a whole number of " + TtlUnit + ", or empty for none.");
        // Example: 30 days gives 30 × 86400 = 2592000 seconds.
        var seconds = value * UnitSeconds[TtlUnit];
        if (seconds > int.MaxValue) throw new FormatException("TTL: at most 68 years (2147483647 seconds).");
        // The key must be exactly one ascending or descending field that is not a wildcard and not
        // _id. Any other key gets the warning and no TTL.
        if (rows is not [{ Type.Value: "1" or "-1", IsWildcard: false } row] || row.Field.Trim() == "_id")
        {
            warnings.Add("TTL works only on an index of a single date field (not _id); it is left out of this index.");
            return;
        }
        // The cast stays in range because of the limit checked above.
        definition["expireAfterSeconds"] = (int)seconds;
        warnings.Add($"Documents are deleted {value} {TtlUnit} after the date in {row.Field.Trim()}; documents where it is not a date are kept.");
    }

    void AddCollation(BsonDocument definition)
    {
        // The default mode writes no collation, which leaves the collection's own.
        switch (CollationMode.Value)
        {
            case "simple":
                definition["collation"] = new BsonDocument("locale", "simple");
                return;
            case "locale":
                var locale = CollationLocale.Trim();
                if (locale.Length == 0) throw new FormatException("Collation: choose a locale.");
                // Only the settings that differ from the locale's defaults are written.
                var collation = new BsonDocument("locale", locale);
                if (CollationStrength.Value != "3") collation["strength"] = int.Parse(CollationStrength.Value, CultureInfo.InvariantCulture);
                if (CollationCaseLevel) collation["caseLevel"] = true;
                if (CollationCaseFirst.Value != "off") collation["caseFirst"] = CollationCaseFirst.Value;
                if (CollationNumericOrdering) collation["numericOrdering"] = true;
                // maxVariable matters only with shifted, so it is written only then.
                if (IsShifted)
                {
                    collation["alternate"] = "shifted";
                    collation["maxVariable"] = CollationMaxVariable.Value;
                }
                if (CollationNormalization) collation["normalization"] = true;
                if (CollationBackwards) collation["backwards"] = true;
                definition["collation"] = collation;
                return;
        }
    }

    /// <summary>Weights other than the default 1, the default language and the language override field.</summary>
    void AddTextOptions(BsonDocument definition)
    {
        var weights = new BsonDocument();
        // Rows with a blank field are skipped; every other row needs a weight from 1 to 99999.
        foreach (var row in TextWeights.Where(w => w.Field.Trim().Length > 0))
        {
            if (!int.TryParse(row.Weight.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var weight) || weight is < 1 or > 99999)
                throw new FormatException($"Weight of {row.Field.Trim()}: a whole number from 1 to 99999.");
            // Weight 1 is left out, so when all weights are 1 no weights document is written.
            if (weight != 1) weights[row.Field.Trim()] = weight;
        }
        if (weights.ElementCount > 0) definition["weights"] = weights;
        var language = TextDefaultLanguage.Trim();
        // english is MongoDB's default language and language its default override field, so
        // neither value is written.
        if (language.Length > 0 && language != "english") definition["default_language"] = language;
        var languageField = TextLanguageOverride.Trim();
        if (languageField.Length > 0 && languageField != "language") definition["language_override"] = languageField;
    }

    void Add2dOptions(BsonDocument definition)
    {
        // Empty boxes write nothing. min and max accept any floating-point number in
        // invariant-culture form.
        if (Geo2dMin.Trim().Length > 0) definition["min"] = Number(Geo2dMin, "2d min");
        if (Geo2dMax.Trim().Length > 0) definition["max"] = Number(Geo2dMax, "2d max");
        if (Geo2dBits.Trim().Length > 0)
        {
            // Digits only, as with the TTL value.
            if (!int.TryParse(Geo2dBits.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var bits) || bits is < 1 or > 32)
                throw new FormatException("Bits: a whole number from 1 to 32.");
            definition["bits"] = bits;
        }
    }

    static double Number(string text, string what) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value
            : throw new FormatException(what + ": a number.");

    /// <summary>The listed fields as { field: 1 } to include or { field: 0 } to exclude; only on the key $** itself.</summary>
    void AddWildcardProjection(BsonDocument definition, List<IndexKeyRow> rows)
    {
        // With mode all, no projection is written.
        if (!WildcardIsProjection) return;
        // Every key row must be exactly $**; a path.$** key, or $** next to another field, throws.
        if (rows.Any(r => r.Field.Trim() != "$**"))
            throw new FormatException("A wildcard projection needs the key $** alone (not path.$** or other fields).");
        var fields = WildcardProjection.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (fields.Length == 0) throw new FormatException("Wildcard projection: list the fields, separated by commas.");
        // Example: include with "a, b.c" gives { a: 1, "b.c": 1 }; exclude gives 0 for each field.
        var include = WildcardMode.Value == "include" ? 1 : 0;
        definition["wildcardProjection"] = new BsonDocument(fields.Select(f => new BsonElement(f, include)));
    }
}
