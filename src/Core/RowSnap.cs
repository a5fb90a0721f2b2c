/*
 * Turns one database row into a list of name, type-tag and invariant-culture text entries, so the
 * row can be held as plain strings and later turned back into typed values. From walks the
 * reader's current row and hands each value to ColVal.From, which picks a one-letter tag from the
 * runtime type. ToValue parses the text back using that tag. Get finds a column by name and
 * returns its restored value.
 */
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

/// <summary>Grid'in tek satırının anlık-görüntüsü: kolon adı → string değer (NULL=null).</summary>
public sealed class RowSnap
{
    public RowSnap() { }
    public RowSnap(string table, int id, List<ColVal> cols) { Table = table; Cols = cols; }
    /// <summary>Fiyat satırı görüntüsü: Id ve Price.</summary>
    public RowSnap(int id, decimal price) { Cols = [ColVal.From("Id", id), ColVal.From("Price", price)]; }

    /// <summary>Okuyucunun o anki satırı; timestamp/rowversion kolonları alınmaz.</summary>
    public static RowSnap From(SqlDataReader r, string table = "")
    {
        var snap = new RowSnap { Table = table };
        for (int i = 0; i < r.FieldCount; i++)
            if (r.GetDataTypeName(i).ToLowerInvariant() is not ("timestamp" or "rowversion"))
                snap.Cols.Add(ColVal.From(r.GetName(i), r.IsDBNull(i) ? null : r.GetValue(i)));
        return snap;
    }

    public string Table { get; set; } = "";
    public List<ColVal> Cols { get; set; } = new();
    /// <summary>
    /// If there is no Id column, Get returns null and Convert.ToInt32(null) yields 0, so no
    /// exception is thrown.
    /// </summary>
    public int Id => Convert.ToInt32(Get("Id"));
    /// <summary>
    /// Names are compared case-insensitively and the first match wins, so if two entries differ
    /// only in case, the later one is never returned.
    /// </summary>
    public object? Get(string col) =>
        Cols.FirstOrDefault(c => c.N.Equals(col, StringComparison.OrdinalIgnoreCase))?.ToValue();
}
public sealed class ColVal
{
    public string N { get; set; } = "";
    public string T { get; set; } = "s"; // type tag
    public string? V { get; set; }

    public ColVal() { }
    public ColVal(string name, object? v) { var c = From(name, v); N = c.N; T = c.T; V = c.V; }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Any type not listed falls back to tag "s" as Convert.ToString text, and ToValue returns that
    /// as a string, so such values do not come back as their original type.
    /// </summary>
    public static ColVal From(string name, object? v)
    {
        if (v == null || v is DBNull) return new ColVal { N = name, T = "n", V = null };
        if (v is int i) return new ColVal { N = name, T = "i", V = i.ToString(Inv) };
        if (v is long l) return new ColVal { N = name, T = "l", V = l.ToString(Inv) };
        if (v is short sh) return new ColVal { N = name, T = "h", V = sh.ToString(Inv) };
        if (v is byte by) return new ColVal { N = name, T = "y", V = by.ToString(Inv) };
        if (v is decimal dc) return new ColVal { N = name, T = "d", V = dc.ToString(Inv) };
        // The "R" format writes enough digits for double.Parse to give back the exact same value.
        if (v is double db) return new ColVal { N = name, T = "f", V = db.ToString("R", Inv) };
        if (v is float fl) return new ColVal { N = name, T = "r", V = fl.ToString("R", Inv) };
        if (v is bool bo) return new ColVal { N = name, T = "b", V = bo ? "1" : "0" };
        // The "O" format keeps the DateTimeKind, and ToValue's RoundtripKind parse restores it.
        if (v is DateTime dt) return new ColVal { N = name, T = "t", V = dt.ToString("O", Inv) };
        if (v is Guid gu) return new ColVal { N = name, T = "g", V = gu.ToString() };
        if (v is byte[] bb) return new ColVal { N = name, T = "x", V = Convert.ToBase64String(bb) };
        return new ColVal { N = name, T = "s", V = Convert.ToString(v, Inv) };
    }
    /// <summary>
    /// A null V yields null whatever the tag, and tags "n" and "s" reach the default arm and return
    /// V unchanged.
    /// </summary>
    public object? ToValue() => V == null ? null : T switch
    {
        "i" => int.Parse(V, Inv),
        "l" => long.Parse(V, Inv),
        "h" => short.Parse(V, Inv),
        "y" => byte.Parse(V, Inv),
        "d" => decimal.Parse(V, Inv),
        "f" => double.Parse(V, Inv),
        "r" => float.Parse(V, Inv),
        "b" => V == "1",
        "t" => DateTime.Parse(V, Inv, System.Globalization.DateTimeStyles.RoundtripKind),
        "g" => Guid.Parse(V),
        "x" => Convert.FromBase64String(V),
        _ => V,
    };
}
