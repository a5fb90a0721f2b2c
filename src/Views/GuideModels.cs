/*
 * Data types for help topics: a GuideTopic holds a title, an optional target screen, an optional
 * tour and an ordered list of GuideSteps. A step's Visual decides how it is drawn and is exposed
 * as one Is flag per kind for bindings. Table steps carry their grid as delimited text, which is
 * parsed again on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EvvoBex.Yonetim.ViewModels;

namespace EvvoBex.Yonetim.Views;

/// <summary>Bir yardım konusundaki tek adım.</summary>
public sealed class GuideStep
{
    public int No { get; set; }
    public string Text { get; init; } = "";
    public StepVisual Visual { get; init; } = StepVisual.Info;
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";
    public string Columns { get; init; } = "";        // Table — "Kalem|Alış|Satış"
    public string Rows { get; init; } = "";           // Table — "*Çay Şekeri|0 TL|0,50 TL;..."
    public string Icon { get; init; } = "\uE710";
    public bool IsNav => Visual == StepVisual.Nav;
    public bool IsButton => Visual is StepVisual.Button or StepVisual.PrimaryButton;
    public bool IsPrimary => Visual == StepVisual.PrimaryButton;
    public bool IsField => Visual == StepVisual.Field;
    public bool IsCombo => Visual == StepVisual.Combo;
    public bool IsSwitch => Visual == StepVisual.Switch;
    public bool IsTable => Visual == StepVisual.Table;
    public bool IsTip => Visual == StepVisual.Tip;
    public bool IsResult => Visual == StepVisual.Result;
    public bool IsCode => Visual == StepVisual.Code;
    public bool IsInfo => Visual == StepVisual.Info;
    /// <summary>
    /// Splitting on '|' drops empty entries, so "A||B" gives two headers.
    /// </summary>
    public string[] Headers => Columns.Split('|', StringSplitOptions.RemoveEmptyEntries);
    /// <summary>
    /// Rows split on ';' and cells on '|', keeping empty cells so the columns stay aligned. "*Çay
    /// Şekeri|0 TL|0,50 TL" gives a highlighted row whose Clean cells are "Çay Şekeri", "0 TL" and
    /// "0,50 TL".
    /// </summary>
    public List<GuideRow> TableRows => Rows.Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select((r, i) => new GuideRow(r.Split('|'), r.StartsWith('*'))).ToList();
}

public sealed record GuideRow(string[] Cells, bool Highlight)
{
    /// <summary>
    /// Leading asterisks are stripped from every cell, not only from the first one.
    /// </summary>
    public string[] Clean => Cells.Select(c => c.TrimStart('*')).ToArray();
}

public sealed class GuideTopic
{
    public string Title { get; init; } = "";
    public string Icon { get; init; } = "\uE946";
    public string Summary { get; init; } = "";
    /// <summary>Konunun bağlı olduğu ekran; boşsa yok.</summary>
    public string Target { get; init; } = "";
    public bool HasTarget => Target.Length > 0;
    public string[] Pages { get; init; } = [];
    public List<GuideStep> Steps { get; init; } = [];
    /// <summary>Konuya bağlı turun adı; boşsa yok.</summary>
    public string Tour { get; init; } = "";
    public bool HasTour => Tour.Length > 0;
    public override string ToString() => Title;
}
