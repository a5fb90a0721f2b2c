/*
 * Immutable record holding one bar's label, value text, ratio and tooltip.
 */
namespace EvvoBex.Yonetim;

public sealed record BarItem(string Label, string ValueText, double Ratio, string Tip);
