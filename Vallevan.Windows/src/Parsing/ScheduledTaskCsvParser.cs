using System.Linq;
using System;
using System.Collections.Generic;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// schtasks /query /v /fo csv çıktısını satır satır işler: sütun indeksleri başlık satırından ada göre
/// çözülür, bulunamayan sütunlar varsayılan indekslere düşer.
/// </summary>
public static class ScheduledTaskCsvParser
{
    // Son çare varsayılanları (TaskName=1, Next Run Time=2, Status=3, Task To Run=8, Scheduled Task State=11)
    private const int DefaultTaskName = 1, DefaultNextRun = 2, DefaultStatus = 3;
    /// <summary>
    /// Positional fallbacks are used only when the header row lacks the named column; a header in
    /// another language leaves every index on these defaults.
    /// </summary>
    private const int DefaultTaskToRun = 8, DefaultState = 11;
    private const int DefaultRunAsUser = 14;
    private const int DefaultScheduleType = 18;

    /// <summary>Ham CSV metnini ScheduledTaskRow listesine çözümler.</summary>
    public static IReadOnlyList<ScheduledTaskRow> Parse(string csv)
    {
        var rows = new List<ScheduledTaskRow>();
        List<string>? header = null;
        int taskName = DefaultTaskName, nextRun = DefaultNextRun, status = DefaultStatus,
            taskToRun = DefaultTaskToRun, state = DefaultState, runAs = DefaultRunAsUser, schedType = DefaultScheduleType;

        // Splitting on '\n' and trimming '\r' per line handles both CRLF and LF output.
        var lines = csv.Split('\n');
        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');
            if (line.Trim().Length == 0) continue;
            var fields = CsvLine.Split(line);
            // Lines with fewer than ten fields are dropped before header detection, so a short
            // first line never becomes the header.
            if (fields.Count < 10) continue;

            // The first line with ten or more fields is taken as the header; every later line is
            // data.
            if (header is null)
            {
                header = fields;
                // Eşleşme bulunamazsa varsayılan indekse düş (Find fallback dönüyor zaten)
                taskName = Find(header, "TaskName", DefaultTaskName);
                nextRun = Find(header, "Next Run Time", DefaultNextRun);
                status = Find(header, "Status", DefaultStatus);
                taskToRun = Find(header, "Task To Run", DefaultTaskToRun);
                state = Find(header, "Scheduled Task State", DefaultState);
                runAs = Find(header, "Run As User", DefaultRunAsUser);
                schedType = Find(header, "Schedule Type", DefaultScheduleType);
                continue;
            }

            // Output spanning several task folders can repeat the header row; an exact ordinal
            // match on every field skips it.
            if (IsSameAsHeader(fields, header)) continue;      // tekrar eden başlık satırı

            // Satır, okunacak en büyük sütun indeksine kadar alan içermiyorsa atlanır.
            var maxIdx = Math.Max(Math.Max(taskName, schedType), Math.Max(runAs, Math.Max(state, taskToRun)));
            // Next Run Time and Status are not part of maxIdx; with their default indices 2 and 3
            // they are covered, but a header placing them beyond every other column would throw on
            // a short row.
            if (fields.Count <= maxIdx) continue;

            rows.Add(new ScheduledTaskRow(
                TaskName: fields[taskName].Trim(),
                Status: fields[status].Trim(),
                TaskToRun: fields[taskToRun].Trim(),
                ScheduleType: fields[schedType].Trim(),
                State: fields[state].Trim(),
                RunAsUser: fields[runAs].Trim(),
                NextRunTime: fields[nextRun].Trim()));
        }
        return rows;
    }

    /// <summary>Oturum açma (logon) tetikli görevleri getirir — istenmedikçe Microsoft görevleri hariç, ada göre tekil tutar.</summary>
    public static IReadOnlyList<ScheduledTaskRow> LogonTasks(
        IEnumerable<ScheduledTaskRow> rows, bool includeMicrosoft = false) =>
        rows.Where(r => r.IsLogonTriggered && (includeMicrosoft || !r.IsMicrosoftTask))
            .GroupBy(r => r.TaskName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

    /// <summary>Sütun indeksini bulur; bulunamazsa verilen sabite düşer.</summary>
    private static int Find(List<string> header, string name, int fallback)
    {
        // Header cells are trimmed and compared case-insensitively, so " Status " matches; the
        // first matching column wins.
        var idx = header.FindIndex(h => h.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        return idx < 0 ? fallback : idx;
    }

    /// <summary>Satırın tüm alanlarıyla başlık satırına eşit olup olmadığını denetler (tekrar eden başlık).</summary>
    private static bool IsSameAsHeader(List<string> fields, List<string> header)
    {
        // A row of a different width can never be a repeated header.
        if (fields.Count != header.Count) return false;
        for (var i = 0; i < fields.Count; i++)
            if (!string.Equals(fields[i], header[i], StringComparison.Ordinal)) return false;
        return true;
    }
}
