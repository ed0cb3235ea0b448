using System;
using System.Collections.Generic;
using System.Linq;
using AldaLor.Core;
using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>
/// Cada alteração que o app faz no Windows fica registrada aqui, de forma que dê pra desfazer – item a item
/// ou tudo ao mesmo tempo. Guardada na configuração compartilhada (bounded).
/// </summary>
internal static class HistoryService
{
    /// <summary>
    /// The oldest entries are dropped first once the list goes past this count.
    /// </summary>
    private const int MaxEntries = 400;
    private static readonly object Gate = new();

    /// <summary>
    /// True enquanto o app está desfazendo uma alteração. Desfazer uma mudança não pode entrar no histórico –
    /// gravar "desfiz X" por cima de "mudei X" faria "desfazer tudo" desfazer a desfeita.
    /// (ThreadStatic é por thread; as gravações vêm do UI thread ou de Task.Run – usados em sequência.)
    /// </summary>
    [ThreadStatic]
    private static bool _suppressed;

    internal static event EventHandler? Changed;

    internal static IReadOnlyList<ChangeRecord> Snapshot()
    {
        // Returns a copy, so callers can enumerate it while entries are added or undone.
        lock (Gate) return SettingsService.Current.History.ToList();
    }

    /// <summary>
    /// Se a alteração ainda pode ser desfeita sem causar estrago. Um toggle já desfeito por fora (Task Manager
    /// re-habilitando, outro .reg) faria o "desfazer" sobrescrever a escolha do usuário.
    /// </summary>
    internal static bool CanUndo(ChangeRecord record)
    {
        // Records with no undo data, such as merged cleanings, are never undoable.
        if (record.Undone || record.Undo.Count == 0) return false;
        return StillThere(record);
    }

    private static bool StillThere(ChangeRecord record)
        => record.Kind switch
        {
            "gamemode" => GameModeService.Current is { } current
                          && record.Undo.GetValueOrDefault("since") == current.SinceUtc.ToString("O"),
            "shutdown" => SettingsService.Current.ShutdownAtUtc is { } at
                          && at > DateTime.UtcNow
                          && record.Undo.GetValueOrDefault("at") == at.ToString("O"),
            "clean" => true,
            _ => true,
        };

    /// <summary>
    /// Marca registros como já desfeitos quando a alteração foi revertida por fora do app (usuário desmarcou
    /// no Gerenciador de Tarefas, etc.) – evita oferecer "desfazer" que causaria estrago.
    /// Casa por par (chave, valor pra desfazer).
    /// </summary>
    internal static void MarkUndone(string kind, string key, string value)
    {
        // The event is raised only after the lock is released, and only if something actually
        // changed.
        var changed = false;
        lock (Gate)
        {
            foreach (var record in SettingsService.Current.History)
            {
                if (record.Undone || record.Kind != kind) continue;
                if (record.Undo.GetValueOrDefault(key) != value) continue;
                record.Undone = true;
                record.UndoneAt = DateTime.Now;
                changed = true;
            }
            if (changed) SettingsService.Save();
        }
        if (changed) Changed?.Invoke(null, EventArgs.Empty);
    }

    private static string Mark(string title)
        => title;

    /// <summary>Registra uma alteração (kind + campos extras necessários pra desfazer).</summary>
    internal static ChangeRecord? Record(string kind, Text title, Text detail, Dictionary<string, string>? undo = null)
    {
        // Returns null while an undo is running, so the undo's own changes never enter the
        // history.
        if (_suppressed) return null;
        var entry = new ChangeRecord
        {
            Kind = kind,
            TitleEn = Mark(title.En), TitlePt = Mark(title.Pt),
            DetailEn = detail.En, DetailPt = detail.Pt,
            Undo = undo ?? new Dictionary<string, string>(),
        };

        lock (Gate)
        {
            var list = SettingsService.Current.History;
            list.Add(entry);
            // Trims from the front, which removes the oldest entries and keeps the newest 400.
            if (list.Count > MaxEntries)
                list.RemoveRange(0, list.Count - MaxEntries);
            // Saved inside the lock so the list is not persisted while another thread edits it.
            SettingsService.Save();
        }

        Changed?.Invoke(null, EventArgs.Empty);
        return entry;
    }

    /// <summary>
    /// Soma na última limpeza feita nos últimos 2 minutos, em vez de criar outro registro.
    /// </summary>
    internal static void RecordCleaning(string targetName, long bytes)
    {
        if (_suppressed) return;

        lock (Gate)
        {
            var list = SettingsService.Current.History;
            var last = list.Count > 0 ? list[^1] : null;
            // Merges only into the newest record, and only if it is a cleaning from the last 2
            // minutes. If its detail does not end in "|bytes", a new record is added instead.
            if (last is not null && last.Kind == "clean"
                && DateTime.Now - last.Time < TimeSpan.FromMinutes(2)
                && long.TryParse(last.DetailEn.Split('|')[^1], out var previous))
            {
                // For example, a previous total of 1000 plus 500 new bytes gives "names|1500" and
                // a title showing 1500 bytes.
                var total = previous + bytes;
                // Moving the time forward lets a steady stream of cleanings keep merging into one
                // record.
                last.Time = DateTime.Now;
                last.TitleEn = Mark("Cleaned " + SystemInfo.FormatBytes(total));
                last.TitlePt = Mark("Limpeza: " + SystemInfo.FormatBytes(total) + " liberados");
                last.DetailEn = $"{WithName(last.DetailEn.Split('|')[0], targetName)}|{total}";
                last.DetailPt = $"{WithName(last.DetailPt.Split('|')[0], targetName)}|{total}";
                SettingsService.Save();
            }
            else
            {
                list.Add(new ChangeRecord
                {
                    Kind = "clean",
                    TitleEn = Mark("Cleaned " + SystemInfo.FormatBytes(bytes)),
                    TitlePt = Mark("Limpeza: " + SystemInfo.FormatBytes(bytes) + " liberados"),
                    DetailEn = $"{targetName}|{bytes}",
                    DetailPt = $"{targetName}|{bytes}",
                });
                SettingsService.Save();
            }
        }

        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// The name is added only if it is not already present, compared without regard to case.
    /// </summary>
    internal static string WithName(string names, string name)
        => names.Split(", ").Contains(name, StringComparer.OrdinalIgnoreCase)
            ? names : names + ", " + name;

    /// <summary>Detalhe do registro no idioma ativo, sem o que vem depois do último "|".</summary>
    internal static string DetailOf(ChangeRecord record)
    {
        var text = Localization.Current == Language.PortugueseBrazil ? record.DetailPt : record.DetailEn;
        // Cuts at the last "|", so a byte total stored as "names|123" is hidden from display.
        var at = text.LastIndexOf('|');
        return at < 0 ? text : text[..at];
    }

    /// <summary>Título do registro no idioma ativo.</summary>
    internal static string TitleOf(ChangeRecord record)
        => Localization.Current == Language.PortugueseBrazil ? record.TitlePt : record.TitleEn;

    /// <summary>
    /// Desfaz um registro e o marca como desfeito. Retorna false se o registro não pode mais ser desfeito
    /// ou se desfazer falhou.
    /// </summary>
    internal static bool Undo(ChangeRecord record)
    {
        if (!CanUndo(record)) return false;
        // Undo code may call Record. The flag is per thread, so only records made on this thread
        // are suppressed.
        _suppressed = true;
        try
        {
            var ok = record.Kind switch
            {
                "tweak" => UndoTweak(record.Undo),
                "dns" => DnsService.Restore(record.Undo.GetValueOrDefault("snapshot", "")),
                "power" => UndoPower(record.Undo),
                "contextMenu" => UndoContextMenu(record.Undo),
                "theme" => WindowsThemeService.Restore(record.Undo),
                "gamemode" => GameModeService.UndoFromHistory(record.Undo),
                "startup" => StartupService.UndoFromHistory(record.Undo),
                "shutdown" => ShutdownService.UndoFromHistory(record.Undo),
                _ => false,
            };
            // Failed undos stay unmarked, so they can be retried later.
            if (!ok) return false;
            lock (Gate)
            {
                record.Undone = true;
                record.UndoneAt = DateTime.Now;
                SettingsService.Save();
            }
            Logger.Info($"Undid {record.Kind} change: {record.TitleEn}");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error($"HistoryService.Undo({record.Kind})", ex);
            return false;
        }
        finally
        {
            // Reset in finally so a throwing undo does not silence history for this thread.
            // Changed is raised even when the undo fails.
            _suppressed = false;
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>Desfaz tudo (mais recente primeiro). Retorna (desfeitas, puladas/falhas).</summary>
    internal static (int done, int skipped) UndoAll()
    {
        var done = 0;
        var skipped = 0;
        // Filtered once up front, but Undo checks CanUndo again, because undoing one record can
        // invalidate another. Newest first, so stacked changes unwind in reverse order.
        var records = Snapshot()
            .Where(CanUndo)
            .OrderByDescending(r => r.Time)
            .ToList();
        foreach (var record in records)
        {
            if (Undo(record)) done++;
            else skipped++;
        }
        return (done, skipped);
    }

    // ─── desfazer por tipo ──────────────────────────────────────────────

    private static bool UndoTweak(Dictionary<string, string> data)
    {
        if (!data.TryGetValue("tweak", out var id)) return false;
        // Anything other than "on", including a missing value, restores the tweak as off.
        var wasOn = data.GetValueOrDefault("previous") == "on";
        var result = TweakEngine.ApplyChanges(new Dictionary<string, bool> { [id] = wasOn });
        // Counts as success if the engine touched the tweak in either direction.
        return result.Applied + result.Reverted > 0;
    }

    private static bool UndoPower(Dictionary<string, string> data)
    {
        // An empty value is treated as having no plan to restore.
        if (!data.TryGetValue("previous", out var guid) || guid.Length == 0) return false;
        PowerPlanService.Activate(guid);
        // Success is judged by the plan that is active afterwards, not by the Activate call.
        return string.Equals(PowerPlanService.Active()?.Guid, guid, StringComparison.OrdinalIgnoreCase);
    }

    private static bool UndoContextMenu(Dictionary<string, string> data)
    {
        // Fails if the catalog no longer has this entry id.
        var entry = ContextMenuCatalog.All.FirstOrDefault(e => e.Id == data.GetValueOrDefault("entry"));
        if (entry is null) return false;
        var wasOn = data.GetValueOrDefault("previous") == "on";
        if (wasOn) entry.Install(); else entry.Uninstall();
        // Success is judged by the installed state afterwards.
        return entry.IsInstalled == wasOn;
    }
}
