/*
 * When the environment variable is exactly "1", hooks Dispatcher operation events and the render
 * loop. OperationStarted stamps a timestamp for each operation, and OperationCompleted turns it
 * into elapsed milliseconds added to a per-description total; aborted operations are dropped.
 * Every rendered frame is counted. Once two seconds have passed since the window start, Flush
 * appends one line with fps, busy percentage, slowest operation and the six costliest entries,
 * then resets all counters.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Threading;
using WelroVex.Studio.Domain.Diagnostics;

namespace WelroVex.Studio.Diagnostics;

/// <summary>
/// Profilage du thread UI, actif seulement si WELROVEX_UI_PROFILE=1 : fps, occupation du
/// Dispatcher et opérations les plus coûteuses, écrits toutes les 2 s dans ui-profile.log.
/// </summary>
internal static class UiThreadProfiler
{
    private static readonly Dictionary<DispatcherOperation, long> Started = new();
    private static readonly Dictionary<string, (double Ms, int Count)> Cost = new();
    /// <summary>
    /// Reads the operation's private _method field by reflection. If that field is not found, this
    /// stays null and Describe falls back to "Priority:?".
    /// </summary>
    private static readonly FieldInfo? MethodField =
        typeof(DispatcherOperation).GetField("_method", BindingFlags.Instance | BindingFlags.NonPublic);
    private static int _frames;
    private static long _windowStart;
    private static double _maxOpMs;
    private static string _maxOpName = "";

    public static void StartIfEnabled(Dispatcher dispatcher)
    {
        if (!string.Equals(Environment.GetEnvironmentVariable("WELROVEX_UI_PROFILE"), "1", StringComparison.Ordinal))
        {
            return;
        }

        dispatcher.Hooks.OperationStarted += (_, e) => Started[e.Operation] = Stopwatch.GetTimestamp();
        dispatcher.Hooks.OperationCompleted += (_, e) => Done(e.Operation);
        dispatcher.Hooks.OperationAborted += (_, e) => Started.Remove(e.Operation);
        CompositionTarget.Rendering += (_, _) =>
        {
            _frames++;
            var now = Stopwatch.GetTimestamp();
            // Zero means no window has started yet, so the first rendered frame opens it.
            if (_windowStart == 0) _windowStart = now;
            // Stopwatch.Frequency ticks make one second, so this waits for two seconds of ticks.
            if (now - _windowStart < Stopwatch.Frequency * 2) return;
            Flush(now);
        };
    }

    private static void Done(DispatcherOperation op)
    {
        // An operation with no recorded start, such as one already running when the hooks were
        // attached, is ignored.
        if (!Started.Remove(op, out var start)) return;
        var ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        var name = Describe(op);
        Cost[name] = Cost.TryGetValue(name, out var previous) ? (previous.Ms + ms, previous.Count + 1) : (ms, 1);
        if (ms > _maxOpMs)
        {
            _maxOpMs = ms;
            _maxOpName = name;
        }
    }

    private static string Describe(DispatcherOperation op)
    {
        try
        {
            if (MethodField?.GetValue(op) is Delegate callback)
            {
                var method = callback.Method;
                var type = method.DeclaringType;
                // Lambdas and nested helpers are reported under their enclosing type's name, so
                // their cost groups with that type.
                var owner = type is { IsNested: true, DeclaringType: not null }
                    ? type.DeclaringType.FullName
                    : type?.FullName;
                return $"{op.Priority}:{owner}.{method.Name}";
            }
        }
        catch { }
        return $"{op.Priority}:?";
    }

    private static void Flush(long now)
    {
        var seconds = (double)(now - _windowStart) / Stopwatch.Frequency;
        var busyMs = Cost.Values.Sum(v => v.Ms);
        var top = string.Join(" | ", Cost
            .OrderByDescending(kv => kv.Value.Ms)
            .Take(6)
            .Select(kv => $"{kv.Key} {kv.Value.Ms:0}ms/{kv.Value.Count}"));
        // Example: 120 frames and 600 ms busy over 2 s give fps = 60.0 and uiBusy = 600 / 2 / 10 =
        // 30%. Dividing by 10 is the ms-per-second figure turned into a percent of 1000 ms.
        var line = $"{DateTime.Now:HH:mm:ss.fff} fps={_frames / seconds:0.0} uiBusy={busyMs / seconds / 10:0}% "
            + $"maxOp={_maxOpMs:0}ms({_maxOpName}) top: {top}\n";
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex");
            // A failed write is ignored, and the counters below are reset anyway.
            LogFile.Append(Path.Combine(folder, "ui-profile.log"), line);
        }
        catch { }

        Cost.Clear();
        _frames = 0;
        _maxOpMs = 0;
        _maxOpName = "";
        // The next window starts at this flush's timestamp, so no time is left uncounted between
        // windows.
        _windowStart = now;
    }
}
