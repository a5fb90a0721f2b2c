using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

/// <summary>Bir tanım ekranı: tablo, alanlar, alt tablolar, kurallar ve kancalar.</summary>
public sealed class ModuleDef
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Table { get; set; } = "";
    public string OrderBy { get; set; } = "Id";
    public string NewName { get; set; } = "";
    public string Description { get; set; } = "";
    public string NameColumn { get; set; } = "Name";
    /// <summary>Ham SQL süzgeci (WHERE içine).</summary>
    public string? Where { get; set; }
    public string? Warning { get; set; }
    public string? Preview { get; set; }
    /// <summary>
    /// CanAdd, CanDelete and NeedsCacheRefresh default to true; a module opts out by setting them
    /// false.
    /// </summary>
    public bool CanAdd { get; set; } = true;
    public bool CanDelete { get; set; } = true;
    public bool LockNameOnEdit { get; set; }
    public bool NeedsCacheRefresh { get; set; } = true;
    /// <summary>
    /// The collections start empty rather than null, so a definition can leave them unset.
    /// </summary>
    public List<FieldDef> Fields { get; set; } = new();
    public List<ChildDef> Children { get; set; } = new();
    public List<DeleteCheck> DeleteChecks { get; set; } = new();
    public Dictionary<string, object?> InsertDefaults { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Func<DefRow, string>? Explain { get; set; }
    public Func<DefHookContext, Task<string?>>? Validate { get; set; }
    public Func<DefHookContext, Task>? BeforeInsert { get; set; }
    public Func<DefHookContext, Task>? AfterInsert { get; set; }
    public Func<DefHookContext, Task>? AfterSave { get; set; }
}

/// <summary>Formdaki tek alan.</summary>
public sealed class FieldDef
{
    public string Column { get; set; } = "";
    public string Label { get; set; } = "";
    public FieldKind Kind { get; set; } = FieldKind.Text;
    public object? Default { get; set; }
    public string? DefaultSql { get; set; }
    public string? Help { get; set; }
    public string? Section { get; set; }
    public bool Required { get; set; }
    public bool Unique { get; set; }
    public bool InList { get; set; }
    public int ListWidth { get; set; }
    public string? LookupSql { get; set; }
    public string? SuggestSql { get; set; }
    public Func<IEnumerable<string>>? SuggestProvider { get; set; }
    /// <summary>Seçim listesinde 0 değerinin metni (ör. "Tümü").</summary>
    public string? ZeroText { get; set; }
    public bool NullableLookup { get; set; }
    /// <summary>
    /// Defaults to an empty array, never null, so callers can iterate without a check.
    /// </summary>
    public (int, string)[] Choices { get; set; } = [];
    public bool Advanced { get; set; }
    public bool Virtual { get; set; }
    public bool ReadOnly { get; set; }
    public string? LoadSql { get; set; }
    public int MaxLength { get; set; }
    public decimal? Min { get; set; }
    public decimal? Max { get; set; }
    public bool EmptyAsEmptyString { get; set; }
}

/// <summary>Tanımın alt tablosu (ör. "Nerede geçerli" eşlemeleri).</summary>
public sealed class ChildDef
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Help { get; set; }
    public string Table { get; set; } = "";
    public string FkColumn { get; set; } = "";
    public string OrderBy { get; set; } = "Id";
    public string? SortColumn { get; set; }
    public bool IsMap { get; set; }
    public List<FieldDef> Fields { get; set; } = new();
    public Dictionary<string, object?> InsertDefaults { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Silmeden önce sayılan kullanım; Message bir {0} biçimidir.</summary>
public sealed record DeleteCheck(string Sql, string Message);

/// <summary>Kancalara verilen kayıt bağlamı (aynı transaction).</summary>
public sealed class DefHookContext
{
    /// <summary>
    /// Init-only with null! defaults: a context built without these fails on first use.
    /// </summary>
    public SqlConnection Connection { get; init; } = null!;
    public SqlTransaction Transaction { get; init; } = null!;
    public Dictionary<string, object?> Values { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public ChangeSet Changes { get; init; } = new();
    public SambaDb Db { get; init; } = null!;
    public int Id { get; set; }
    public bool IsNew { get; init; }
    public List<string> Notes { get; } = new();
}

/// <summary>Okunan satır: Id ve kolon değerleri (NULL = null).</summary>
public sealed class DefRow
{
    /// <summary>
    /// Reserved column name: assigning it through the indexer sets Id instead of storing a value.
    /// </summary>
    private const string IdKey = "__hasId";

    public int Id { get; set; }
    /// <summary>
    /// Keys compare ordinal ignore-case, so "name" and "Name" are the same column.
    /// </summary>
    public Dictionary<string, object?> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Veritabanından okunduğunu gösteren işaretler.</summary>
    public Dictionary<string, object?> Loaded { get; } = new(StringComparer.OrdinalIgnoreCase);

    public object? this[string col]
    {
        // A column that was never set reads as null, the same as a SQL NULL.
        get => Values.TryGetValue(col, out var v) ? v : null;
        set
        {
            // DBNull is stored as null, so the indexer never leaves DBNull in Values.
            if (value is DBNull) value = null;
            // Convert.ToInt32 gives 0 for null and throws for text that is not a number.
            if (col == IdKey) Id = Convert.ToInt32(value);
            else Values[col] = value;
        }
    }
}

/// <summary>Tablo + Id (eklenen satır).</summary>
public sealed record TableId(string T, int Id);

/// <summary>Bir kaydetme/silmenin geri alınabilir değişiklikleri.</summary>
public sealed class ChangeSet
{
    public string Module { get; set; } = "";
    public List<TableId> Inserted { get; set; } = new();
    public List<RowSnap> InsertedRaw { get; set; } = new();
    public List<RowSnap> Updated { get; set; } = new();
    public List<RowSnap> Deleted { get; set; } = new();
    /// <summary>
    /// Not serialized; IsEmpty is recomputed from the four lists.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => Inserted.Count == 0 && InsertedRaw.Count == 0 && Updated.Count == 0 && Deleted.Count == 0;
}

/// <summary>Alt tablo satırı düzenlemesi (Id 0 = yeni).</summary>
public sealed class ChildEdit
{
    public int Id { get; set; }
    public Dictionary<string, object?> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Seçim listesi öğesi.</summary>
public sealed record LookupItem(int Id, string Name);
