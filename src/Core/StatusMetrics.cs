/*
 * Holds disk and process readings as immutable records; disk usage ratio and display text are
 * computed from the gigabyte figures.
 */
using System.Net.Sockets;

namespace EvvoBex.Yonetim.Core;

/// <summary>
/// Durum panosu için disk bilgisi kaydı.
/// </summary>
public sealed record DiskInfo(string Name, string Label, double TotalGb, double FreeGb)
{
    /// <summary>
    /// A zero or negative total yields 0 instead of dividing; for example, 100 GB total with 25 GB
    /// free gives 0.75.
    /// </summary>
    public double UsedRatio => TotalGb > 0 ? (TotalGb - FreeGb) / TotalGb : 0;
    public string Text      => $"{FreeGb:0.#} GB boş / {TotalGb:0.#} GB";
}

public sealed record ProcInfo(string Name, int Id, double MemMb, string Note);
