/*
 * Defines the interface a configuration step uses to reach the main window's database, status
 * text, backups and post-write work, plus an enum of step visual kinds.
 */
using System.Windows;

namespace EvvoBex.Yonetim.Views;

/// <summary>Bir yapılandırma adımının ana pencereye dokunabildiği küçük arayüz.</summary>
public interface IHost
{
    EvvoBex.Yonetim.Core.SambaDb Db { get; }
    void SetStatus(string text);
    Task<bool> EnsureBackupAsync(string reason);
    Task<string> AfterWriteAsync(bool refreshCache);
}

public enum StepVisual
{
    Nav,
    Button,
    PrimaryButton,
    Field,
    Combo,
    Switch,
    Table,
    Tip,
    Result,
    Code,
    Info,
}
