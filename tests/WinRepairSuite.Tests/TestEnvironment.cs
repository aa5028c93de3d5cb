using System.Runtime.CompilerServices;
using WinRepairSuite.Models;
using WinRepairSuite.Services;
using Xunit;

// The stand-in tools read STUB_DIR and PATH from the process environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinRepairSuite.Tests;

/// <summary>
/// Runs before any test: puts stubs/ first on PATH and points the temp and per-user folders at a
/// scratch folder, so nothing here touches the real profile.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = string.Empty;
    public static string StubsPath { get; private set; } = string.Empty;
    public static string OriginalPath { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Init()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent;
        StubsPath = Path.Combine(dir!.FullName, "stubs");

        Root = Path.Combine(Path.GetTempPath(), "wrs-tests-" + Guid.NewGuid().ToString("N"));
        foreach (var (name, sub) in new[] { ("TMPDIR", "tmp"), ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("HOME", "home") })
        {
            var path = Directory.CreateDirectory(Path.Combine(Root, sub)).FullName;
            Environment.SetEnvironmentVariable(name, path);
        }

        OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        Environment.SetEnvironmentVariable("PATH", StubsPath + Path.PathSeparator + OriginalPath);
    }
}

/// <summary>
/// A fresh STUB_DIR for one test: what each stand-in tool prints and exits with, and the calls
/// it recorded.
/// </summary>
internal sealed class StubTools : IDisposable
{
    public string Dir { get; } = Directory.CreateDirectory(
        Path.Combine(TestEnvironment.Root, "stub-" + Guid.NewGuid().ToString("N"))).FullName;

    public StubTools() => Environment.SetEnvironmentVariable("STUB_DIR", Dir);

    /// <summary>What <paramref name="tool"/> prints, and its exit code; <paramref name="call"/> limits it to the N-th call (from 1).</summary>
    public StubTools Tool(string tool, string output = "", int exitCode = 0, int? call = null)
    {
        var key = call is { } n ? $"{tool}.{n}" : tool;
        File.WriteAllText(Path.Combine(Dir, key + ".out"), output);
        File.WriteAllText(Path.Combine(Dir, key + ".exit"), exitCode.ToString());
        return this;
    }

    /// <summary>Output written raw, e.g. as UTF-16.</summary>
    public StubTools ToolBytes(string tool, byte[] output)
    {
        File.WriteAllBytes(Path.Combine(Dir, tool + ".out"), output);
        return this;
    }

    /// <summary>Makes <paramref name="tool"/> wait this many seconds before it exits.</summary>
    public StubTools Sleep(string tool, int seconds)
    {
        File.WriteAllText(Path.Combine(Dir, tool + ".sleep"), seconds.ToString());
        return this;
    }

    /// <summary>Every recorded call, "NAME ARGS", in order.</summary>
    public string[] Calls
    {
        get
        {
            var log = Path.Combine(Dir, "calls.log");
            return File.Exists(log) ? File.ReadAllLines(log) : Array.Empty<string>();
        }
    }

    /// <summary>Hides every tool (stand-in or real) until disposed, so none can start.</summary>
    public static IDisposable NoTools()
    {
        var empty = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "empty")).FullName;
        var before = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", empty);
        return new Restore(() => Environment.SetEnvironmentVariable("PATH", before));
    }

    public void Dispose() => Environment.SetEnvironmentVariable("STUB_DIR", null);

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}

/// <summary>
/// Runs an async test body on one thread that works through its queue in order, as the WPF
/// dispatcher does, so Progress&lt;T&gt; reports land before the code after the awaited call.
/// </summary>
internal sealed class UiThread : SynchronizationContext
{
    private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> _queue = new();

    public override void Post(SendOrPostCallback d, object? state)
    {
        // A report that arrives after the body has finished has nobody left to read it.
        try { _queue.Add((d, state)); } catch (InvalidOperationException) { }
    }

    public static void Run(Func<Task> body)
    {
        var previous = Current;
        var context = new UiThread();
        SetSynchronizationContext(context);
        try
        {
            var task = body();
            task.ContinueWith(_ => context._queue.CompleteAdding(), TaskScheduler.Default);
            foreach (var (callback, state) in context._queue.GetConsumingEnumerable())
                callback(state);
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SetSynchronizationContext(previous);
        }
    }
}

/// <summary>Checks the tests of several jobs share.</summary>
internal static class Expect
{
    /// <summary>The newest activity log entry is this one.</summary>
    public static void Logged(string pane, string detail, ActivityOutcome outcome)
    {
        var e = ActivityLogService.Instance.GetRecent(1)[0];
        Assert.Equal((pane, detail, outcome), (e.Operation, e.Detail, e.Outcome));
    }

    /// <summary>Waits up to five seconds for something that happens off the test's thread.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }
}
