using WinRepairSuite.Models;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;
using Xunit;

namespace WinRepairSuite.Tests;

public class StartupAndCleanupTests
{
    [Fact]
    public void BootScanFindsLostDrive()
    {
        using var tools = new StubTools()
            .Tool("bcdedit", "identifier              {bootmgr}\r\ndevice                  partition=S:\r\n", call: 1)
            .Tool("bcdedit", "identifier              {current}\r\ndevice                  partition=C:\r\n" +
                "path                    \\Windows\\system32\\winload.efi\r\nosdevice                unknown\r\n", call: 2);
        var service = new BootRepairService();
        var reported = new List<string>();
        BootConfigReport report = null!;
        UiThread.Run(async () => report = await service.ScanAsync(
            new Progress<OperationStep>(s => reported.Add(s.Name)), CancellationToken.None));
        Assert.Equal(new[] { "bcdedit /enum {bootmgr}", "bcdedit /enum {current}" }, tools.Calls);
        Assert.Equal(service.CheckNames, reported);
        Assert.Equal(BootVerdict.RecreateRecommended, report.Verdict);
        var bad = Assert.Single(report.Checks, c => c.State == CheckState.Problem);
        Assert.Equal(("Windows drive", "Drive not found"), (bad.Name, bad.Finding));
        Assert.Contains("osdevice", bad.Detail);
    }

    [Theory]
    [InlineData(true, "exit code 1")]
    [InlineData(false, "could not be started")]
    public async Task BootScanUnreadable(bool started, string why)
    {
        using var tools = new StubTools().Tool("bcdedit", exitCode: 1);
        using var hidden = started ? null : StubTools.NoTools();
        var report = await new BootRepairService().ScanAsync(null!, CancellationToken.None);
        Assert.Equal(BootVerdict.Inconclusive, report.Verdict);
        Assert.False(report.IsEncryptionBlocking);
        Assert.All(report.Checks.Skip(1), c => Assert.Equal((CheckState.Unknown, true), (c.State, c.Detail.Contains(why))));
    }

    [Fact]
    public async Task BootRebuildRefusedWhileEncryptionUnknown()
    {
        using var tools = new StubTools();
        var result = await new BootRepairService().RebuildBcdAsync(CancellationToken.None);
        Assert.False(result.Success);
        Assert.Contains("Pause BitLocker", result.Message);
        Assert.Empty(tools.Calls);
    }

    [Fact]
    public async Task StartupScanOffersFixes()
    {
        using var tools = new StubTools()
            .Tool("reagentc", "Windows RE status:         Disabled\r\nWindows RE location:\r\n")
            .Tool("bcdedit", exitCode: 1);
        var vm = new StartupRepairViewModel(new StartupRepairService());
        await vm.ScanCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "reagentc /info", "bcdedit /enum {current}" }, tools.Calls);
        Assert.Equal(new[] { StartupRemedy.EnableRecoveryEnvironment, StartupRemedy.RebuildBootFiles },
            vm.Checks.Where(c => c.HasRemedy).Select(c => c.Remedy));
        Assert.Equal("1 problem(s) could stop this PC starting", vm.Summary);
        Assert.False(vm.SummaryIsClean);
        Assert.Contains("Windows RE status", vm.OutputText);
        Expect.Logged("Startup Repair", "1 startup problem(s) found", ActivityOutcome.Warning);
    }

    [Fact]
    public async Task StartupFixResultFollowsExitCode()
    {
        using var tools = new StubTools().Tool("reagentc", exitCode: 2, call: 2);
        var service = new StartupRepairService();
        var ok = await service.ApplyAsync(StartupRemedy.EnableRecoveryEnvironment, default);
        var failed = await service.ApplyAsync(StartupRemedy.EnableRecoveryEnvironment, default);
        Assert.Equal(new[] { "reagentc /enable", "reagentc /enable" }, tools.Calls);
        Assert.Equal((true, "The recovery environment is on."), (ok.Success, ok.Message));
        Assert.Equal((false, 2), (failed.Success, failed.ExitCode));
    }

    [Fact]
    public async Task StartupScanWithoutTools()
    {
        var vm = new StartupRepairViewModel(new StartupRepairService());
        using (StubTools.NoTools())
            await vm.ScanCommand.ExecuteAsync(null);
        Assert.Equal(new[] { CheckState.Unknown, CheckState.Unknown, CheckState.Unknown, CheckState.Problem },
            vm.Checks.Select(c => c.State));
        Assert.False(vm.IsBusy);
        Expect.Logged("Startup Repair", "1 startup problem(s) found", ActivityOutcome.Warning);
    }

    [Fact]
    public async Task StartupScanCanceled()
    {
        using var tools = new StubTools().Sleep("reagentc", 30);
        var vm = new StartupRepairViewModel(new StartupRepairService());
        var scan = vm.ScanCommand.ExecuteAsync(null);
        await Expect.Until(() => tools.Calls.Length > 0);
        vm.CancelOperationCommand.Execute(null);
        await scan;
        Assert.Equal(("The scan was canceled.", false), (vm.Summary, vm.SummaryIsClean));
        Assert.Empty(vm.Checks);
        Assert.Equal(new[] { "reagentc /info" }, tools.Calls);
        Expect.Logged("Startup Repair", "Startup scan canceled", ActivityOutcome.Canceled);
    }

    [Fact]
    public void TempCleanupEmptiesUserTemp()
    {
        var file = Path.Combine(Path.GetTempPath(), "a.tmp");
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sub")).FullName;
        File.WriteAllText(file, "x");
        File.WriteAllText(Path.Combine(dir, "b.tmp"), "x");
        var vm = new TempCleanViewModel(new TempCleanService()) { CleanWindowsTemp = false };
        UiThread.Run(() => vm.RunTempCleanupCommand.ExecuteAsync(null));
        Assert.False(File.Exists(file) || Directory.Exists(dir));
        var row = Assert.Single(vm.Steps.Steps);
        Assert.Equal((TempCleanService.StepUserTemp, CheckState.Ok, false), (row.Name, row.State, row.IsPending));
        Assert.Equal(CheckState.Ok, vm.ResultState);
        Expect.Logged("Temp Cleanup", "Temporary files removed", ActivityOutcome.Success);
    }

    [Fact]
    public void TempCleanupCanceledAtRecycleBin()
    {
        using var tools = new StubTools().Sleep("powershell", 30);
        var vm = new TempCleanViewModel(new TempCleanService()) { CleanWindowsTemp = false, CleanRecycleBin = true };
        UiThread.Run(async () =>
        {
            var run = vm.RunTempCleanupCommand.ExecuteAsync(null);
            await Expect.Until(() => tools.Calls.Length > 0);
            vm.CancelOperationCommand.Execute(null);
            await run;
            // The output shows its lines by itself, with no Flush.
            await Expect.Until(() => vm.OutputText == "[INFO] Temp cleanup cancellation requested..." + Environment.NewLine);
        });
        Assert.StartsWith("powershell -NoProfile -NonInteractive -Command Clear-RecycleBin", Assert.Single(tools.Calls));
        Assert.Equal(new[] { CheckState.Ok, CheckState.Unknown }, vm.Steps.Steps.Select(s => s.State));
        Assert.Equal("Not run", vm.Steps.Steps[1].Finding);
        Assert.Equal(CheckState.Unknown, vm.ResultState);
        Expect.Logged("Temp Cleanup", "Cleanup was canceled", ActivityOutcome.Canceled);
    }

    [Fact]
    public void CacheRebuildClearsCachesAndRestartsExplorer()
    {
        using var tools = new StubTools();
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var explorer = Directory.CreateDirectory(Path.Combine(local, "Microsoft", "Windows", "Explorer")).FullName;
        var caches = new[] { Path.Combine(local, "IconCache.db"), Path.Combine(explorer, "thumbcache_32.db"), Path.Combine(explorer, "thumbcache_256.db") };
        var keep = Path.Combine(explorer, "other.db");
        foreach (var f in caches.Append(keep)) File.WriteAllText(f, "cache");
        var vm = new CacheRebuildViewModel(new CacheRebuildService());
        UiThread.Run(async () =>
        {
            await vm.RebuildCacheCommand.ExecuteAsync(null);
            await Expect.Until(() => tools.Calls.Length == 2);
        });
        Assert.Equal(new[] { "taskkill /f /im explorer.exe", "explorer.exe" }, tools.Calls.Select(c => c.Trim()));
        Assert.DoesNotContain(caches, File.Exists);
        Assert.True(File.Exists(keep));
        Assert.Equal(new[] { "Close File Explorer", "Icon cache", "Thumbnail cache", "Restart File Explorer" },
            vm.Steps.Steps.Select(s => s.Name));
        Assert.All(vm.Steps.Steps, s => Assert.Equal((CheckState.Ok, false), (s.State, s.IsPending)));
        Assert.Equal("2 cleared", vm.Steps.Steps[2].Finding);
        Assert.Equal(CheckState.Ok, vm.ResultState);
        Expect.Logged("Cache Rebuild", "Icon and thumbnail caches rebuilt", ActivityOutcome.Success);
    }

    [Fact]
    public void CacheRebuildFailures()
    {
        using var tools = new StubTools();
        var vm = new CacheRebuildViewModel(new CacheRebuildService());
        // taskkill cannot start: Explorer was never stopped, so it is not restarted.
        using (StubTools.NoTools())
            UiThread.Run(() => vm.RebuildCacheCommand.ExecuteAsync(null));
        Assert.Equal(new[] { "Could not close", "Not run", "Not run", "Not run" }, vm.Steps.Steps.Select(s => s.Finding));
        Assert.Equal(CheckState.Warning, vm.ResultState);

        // Canceled after Explorer was closed: it is still restarted.
        UiThread.Run(async () =>
        {
            var run = vm.RebuildCacheCommand.ExecuteAsync(null);
            await Expect.Until(() => !vm.Steps.Steps[0].IsPending);
            vm.CancelOperationCommand.Execute(null);
            await run;
            await Expect.Until(() => tools.Calls.Length == 2);
        });
        Assert.Equal(new[] { "taskkill /f /im explorer.exe", "explorer.exe" }, tools.Calls.Select(c => c.Trim()));
        Assert.Equal(new[] { "Closed", "Not run", "Not run", "Running" }, vm.Steps.Steps.Select(s => s.Finding));
        Assert.Equal(CheckState.Unknown, vm.ResultState);
        Expect.Logged("Cache Rebuild", "Cache rebuild was canceled", ActivityOutcome.Canceled);

        // Canceled while taskkill runs: Explorer is closed all the same, so it is restarted.
        tools.Sleep("taskkill", 1);
        UiThread.Run(async () =>
        {
            var run = vm.RebuildCacheCommand.ExecuteAsync(null);
            await Expect.Until(() => tools.Calls.Length == 3);
            vm.CancelOperationCommand.Execute(null);
            await run;
            await Expect.Until(() => tools.Calls.Length == 4);
        });
        Assert.Equal("explorer.exe", tools.Calls[3].Trim());
    }
}
