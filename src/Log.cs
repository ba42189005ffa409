using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace MidaVia;

/// <summary>
/// The mod's log: every line goes to the BepInEx log, Debug and Trace lines only when the Log detail
/// setting asks for them, and with the daily file on, every line is also kept until Flush appends it to
/// BepInEx/MidaViaLogs/yyyy-MM-dd.log.
/// </summary>
internal static class Log
{
    private const string Folder = "MidaViaLogs";
    private const string DateFormat = "yyyy-MM-dd";
    /// <summary>
    /// Flush only runs on a server, so on a client with the synced daily file on nothing would ever
    /// empty the buffer; past this many lines the oldest are dropped.
    /// </summary>
    private const int MaxPending = 10000;

    private static readonly List<string> Pending = new();
    private static bool _writeFailed;

    /// <summary>Set in Awake; until then every line is dropped.</summary>
    internal static ManualLogSource? Source { get; set; }

    // Settings are read on every call, so a changed Log detail takes effect at once. Before Bind
    // the entries are null, which counts as Info with no daily file.
    private static LogDetail Detail => Settings.Detail?.Value ?? LogDetail.Info;
    private static bool FileOn => Settings.DailyFile?.Value ?? false;

    /// <summary>Whether Debug lines are written; lets callers skip building lines nobody will see.</summary>
    internal static bool DebugOn => Detail >= LogDetail.Debug;

    internal static bool TraceOn => Detail >= LogDetail.Trace;

    internal static void Error(string message)
    {
        if (Source == null)
        {
            return;
        }

        Source.LogError(message);
        Keep("Error", message);
    }

    internal static void Warning(string message)
    {
        if (Source == null)
        {
            return;
        }

        Source.LogWarning(message);
        Keep("Warning", message);
    }

    internal static void Info(string message)
    {
        if (Source == null)
        {
            return;
        }

        Source.LogInfo(message);
        Keep("Info", message);
    }

    // BepInEx hides LogDebug by default, so Debug and Trace lines go out as info lines with a
    // prefix; the Log detail setting is what filters them.
    internal static void Debug(string message)
    {
        if (Source == null || !DebugOn)
        {
            return;
        }

        Source.LogInfo("[Debug] " + message);
        Keep("Debug", message);
    }

    internal static void Trace(string message)
    {
        if (Source == null || !TraceOn)
        {
            return;
        }

        Source.LogInfo("[Trace] " + message);
        Keep("Trace", message);
    }

    /// <summary>
    /// Appends the lines kept since the last call to today's file, then deletes daily files older
    /// than Days of daily files to keep. Never throws; the first failure is reported once.
    /// </summary>
    internal static void Flush()
    {
        string[] lines;
        lock (Pending)
        {
            lines = Pending.ToArray();
            Pending.Clear();
        }

        // Lines kept before the daily file was switched off are dropped with it.
        if (!FileOn)
        {
            return;
        }

        try
        {
            string folder = Path.Combine(Paths.BepInExRootPath, Folder);
            DateTime today = DateTime.Now.Date;
            if (lines.Length > 0)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllLines(Path.Combine(folder, today.ToString(DateFormat, CultureInfo.InvariantCulture) + ".log"), lines);
            }

            if (Directory.Exists(folder))
            {
                DeleteOld(folder, today);
            }
        }
        catch (Exception e)
        {
            // Once only, or a full disk would add a warning every second.
            if (!_writeFailed)
            {
                _writeFailed = true;
                Source?.LogWarning($"Couldn't write the daily log file in BepInEx/{Folder}: {e.Message}");
            }
        }
    }

    private static void Keep(string level, string message)
    {
        if (!FileOn)
        {
            return;
        }

        // Stamped when logged, not when flushed, so the times are the lines' own.
        string line = DateTime.Now.ToString("HH:mm:ss ", CultureInfo.InvariantCulture) + level + " " + message;
        // Harmony patches can log from other threads than Unity's main one.
        lock (Pending)
        {
            if (Pending.Count >= MaxPending)
            {
                Pending.RemoveRange(0, Pending.Count - MaxPending + 1);
            }

            Pending.Add(line);
        }
    }

    /// <summary>Deletes the files whose name is a date more than DaysToKeep days before today; other files are left alone.</summary>
    private static void DeleteOld(string folder, DateTime today)
    {
        int keep = Settings.DaysToKeep?.Value ?? 14;
        foreach (string file in Directory.GetFiles(folder, "*.log"))
        {
            if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), DateFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime date) && (today - date.Date).TotalDays > keep)
            {
                File.Delete(file);
            }
        }
    }
}
