using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using WinRepairSuite.Models;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;
using Xunit;

namespace WinRepairSuite.Tests;

public class RepairToolTests
{
    static bool Settled(MemoryDiagViewModel vm) => !vm.ScheduleStatus.StartsWith("Checking");

    [Fact]
    public async Task Sfc_ReadsUtf16Lines()
    {
        using var t = new StubTools();
        t.ToolBytes("sfc", Encoding.Unicode.GetBytes(
            "Beginning system scan.\r\n\r\nWindows Resource Protection did not find any integrity violations.\r\n"));
        var sfc = new SfcService();
        var lines = new ConcurrentQueue<string>();
        sfc.OnOutput += (_, e) => lines.Enqueue(e.Line);

        var r = await sfc.RunScannowAsync(CancellationToken.None);

        Assert.Equal(new[] { "sfc /scannow" }, t.Calls);
        Assert.Equal(new[] { "Beginning system scan.", "Windows Resource Protection did not find any integrity violations." }, lines);
        Assert.True(r.Success);
        Assert.Equal(0, r.ExitCode);
        Assert.Contains("did not find any integrity violations", r.Message);
    }

    [Fact]
    public void Dism_ScanHealth() => UiThread.Run(async () =>
    {
        using var t = new StubTools();
        t.Tool("dism.exe", "Deployment Image Servicing and Management tool\r\nNo component store corruption detected.\r\n");
        var vm = new DismViewModel(new DismService());

        await vm.RunCheckHealthCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "dism.exe /Online /Cleanup-Image /ScanHealth" }, t.Calls);
        Assert.Contains("No component store corruption detected.", vm.OutputText);
        Assert.EndsWith("[RESULT] Completed successfully (exit 0).", vm.OutputText);
        Expect.Logged("Sluggish Windows", "Windows component store scanned", ActivityOutcome.Success);

        // Canceled: DISM is killed, and the run reads and logs as canceled, not as a failure.
        t.Sleep("dism.exe", 30);
        var scan = vm.RunCheckHealthCommand.ExecuteAsync(null);
        await Expect.Until(() => t.Calls.Length == 2);
        vm.CancelOperationCommand.Execute(null);
        await scan;
        Assert.EndsWith("[INFO] Canceled before completion.", vm.OutputText);
        Expect.Logged("Sluggish Windows", "Component store scan canceled", ActivityOutcome.Canceled);
    });

    [Fact]
    public async Task Services_RepairsOnlyTicked()
    {
        using var t = new StubTools();
        // Start waits until sc query reports STOPPED. A stop that fails (the service was not
        // running) does not count against it, and the service reads STOPPED at once.
        const string stopped = "        STATE              : 1  STOPPED\n";
        t.Tool("sc", "[SC] ok\n").Tool("sc", "        STATE              : 3  STOP_PENDING\n", call: 3).Tool("sc", stopped, call: 4)
         .Tool("sc", "[SC] ControlService FAILED 1062\n", 1, call: 7).Tool("sc", stopped, call: 8);
        var vm = new ServicesRepairViewModel(new ServicesRepairService()) { RepairWindowsAudio = false, RepairWindowsSearch = false };

        await vm.RunRepairCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "sc config Spooler start= auto", "sc stop Spooler", "sc query Spooler", "sc query Spooler", "sc start Spooler",
            "sc config SysMain start= auto", "sc stop SysMain", "sc query SysMain", "sc start SysMain" }, t.Calls);
        Assert.Contains("[SC] ControlService FAILED 1062", vm.OutputText);
        Assert.EndsWith("[RESULT] Services repair succeeded: 2 of 2 services running again" + Environment.NewLine, vm.OutputText);
        Expect.Logged("Services Repair", "2 of 2 services running again", ActivityOutcome.Success);
    }

    [Fact]
    public async Task Memory_ReadsCancelsAndSchedules()
    {
        const string queued = "Windows Boot Manager\r\n--------------------\r\nidentifier              {bootmgr}\r\nbootsequence            {memdiag}\r\n";
        using var t = new StubTools();
        t.Tool("bcdedit", "Windows Boot Manager\r\nidentifier              {bootmgr}\r\n")
         .Tool("bcdedit", queued, call: 1).Tool("bcdedit", queued, call: 5);
        var vm = new MemoryDiagViewModel(new MemoryDiagService());
        await Expect.Until(() => Settled(vm));
        Assert.True(vm.IsScheduled);
        Assert.Equal("A memory test is queued for your next restart.", vm.ScheduleStatus);
        Assert.True(vm.CancelScheduleCommand.CanExecute(null));

        await vm.CancelScheduleCommand.ExecuteAsync(null);
        Assert.Equal((CheckState.Ok, "Scheduled memory test canceled"), (vm.ResultState, vm.ResultHeadline));
        Expect.Logged("Memory Test", "Scheduled memory test canceled", ActivityOutcome.Success);
        Assert.False(vm.IsScheduled);
        Assert.Equal("No memory test is queued.", vm.ScheduleStatus);

        await vm.ScheduleCommand.ExecuteAsync(null);
        Assert.Equal((CheckState.Ok, "Memory test queued"), (vm.ResultState, vm.ResultHeadline));
        Expect.Logged("Memory Test", "Memory test queued for next restart", ActivityOutcome.Success);
        Assert.True(vm.IsScheduled);
        Assert.Equal(new[] { "bcdedit /enum {bootmgr}", "bcdedit /deletevalue {bootmgr} bootsequence",
            "bcdedit /enum {bootmgr}", "bcdedit /bootsequence {memdiag}", "bcdedit /enum {bootmgr}" }, t.Calls);
    }

    [Fact]
    public void Network_RunsEveryStage() => UiThread.Run(async () =>
    {
        using var t = new StubTools();
        var vm = new NetworkResetViewModel(new NetworkResetService());

        await vm.RunFixCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "ipconfig /flushdns", "ipconfig /release", "ipconfig /renew", "netsh winsock reset", "netsh int ip reset" }, t.Calls);
        Assert.Equal(4, vm.Steps.Steps.Count);
        Assert.All(vm.Steps.Steps, s => Assert.True(s.HasRun && s.State == CheckState.Ok));
        Assert.Equal(100, vm.Steps.ProgressPercent);
        Assert.Equal(CheckState.Ok, vm.ResultState);
        Assert.True(vm.RestartRequired);
        Expect.Logged("Slow Internet", "Network connection reset — restart required", ActivityOutcome.Success);
    });

    [Fact]
    public async Task Firewall_Resets()
    {
        using var t = new StubTools();
        t.Tool("netsh", "Ok.\r\n");
        var vm = new FirewallResetViewModel(new FirewallResetService());

        await vm.ResetFirewallCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "netsh advfirewall reset" }, t.Calls);
        Assert.Equal("Ok." + Environment.NewLine, vm.Output);
        Expect.Logged("Firewall Reset", "Firewall restored to default rules", ActivityOutcome.Success);
    }

    [Fact]
    public async Task Drivers_ReadsTableThenListForm()
    {
        var now = DateTime.Now.AddMonths(-6);
        string Row(string name, string date, string signed) => $"{name} | {name}.src | No | Display | Acme | {date} | 1.2 | {signed}\r\n";
        string Block(string name, string date, string signer) =>
            $"Published Name : {name}\r\nOriginal File Name : {name}.src\r\nClass Name : Media\r\nProvider Name : Acme\r\n" +
            $"Date : {date}\r\nDriver Version : 6.0\r\nSigner Name : {signer}\r\n\r\n";
        using var t = new StubTools();
        t.Tool("dism", "Published Name | Original File Name | Inbox | Class Name | Provider Name | Date | Version | Signed\r\n" +
            "-------------- | ------------------ | ----- | ---------- | ------------- | ---- | ------- | ------\r\n" +
            Row("oem1.inf", now.ToString("yyyy-MM-dd"), "Yes") + Row("oem2.inf", "2015-03-01", "Yes") + Row("oem3.inf", "2024-01-01", "No"), call: 1);
        t.Tool("dism", Block("oem7.inf", now.ToString("M/d/yyyy", CultureInfo.InvariantCulture), "Microsoft Windows") +
            Block("oem8.inf", "3/1/2015", "Microsoft Windows") + Block("oem9.inf", "3/1/2015", "Not digitally signed"), call: 2);
        var vm = new DriverViewModel(new DriverService());

        await vm.LoadDriversCommand.ExecuteAsync(null);
        Assert.Equal((3, 1, 1, 1), (vm.TotalDrivers, vm.UnsignedCount, vm.OutdatedCount, vm.OkCount));
        var d = vm.Drivers[0];
        Assert.Equal(("oem1.inf", "oem1.inf.src", "Display", "Acme", "1.2", now.Date, true),
            (d.PublishedName, d.OriginalName, d.ClassName, d.ProviderName, d.DriverVersion, d.DriverDate, d.IsSigned));
        Expect.Logged("Drivers", "3 third-party drivers inventoried", ActivityOutcome.Success);

        await vm.LoadDriversCommand.ExecuteAsync(null);
        Assert.Equal(new[] { DriverStatus.OK, DriverStatus.Outdated, DriverStatus.Unsigned }, vm.Drivers.Select(x => x.Status));
        d = vm.Drivers[0];
        Assert.Equal(("oem7.inf", "oem7.inf.src", "Media", "Acme", "6.0", now.Date, "Microsoft Windows"),
            (d.PublishedName, d.OriginalName, d.ClassName, d.ProviderName, d.DriverVersion, d.DriverDate, d.SignerName));
        Assert.Equal(Enumerable.Repeat("dism /online /get-drivers /format:table", 2), t.Calls);
    }

    [Fact]
    public async Task Drivers_Export()
    {
        using var t = new StubTools();
        var dest = Path.Combine(t.Dir, "backup");

        var r = await new DriverService().ExportDriversAsync(dest, CancellationToken.None);

        Assert.Equal(new[] { $"dism /online /export-driver /destination:{dest}" }, t.Calls);
        Assert.True(r.Success);
        Assert.Equal($"Drivers exported successfully to {dest}", r.Message);
    }

    [Fact]
    public void ToolCannotStart() => UiThread.Run(async () =>
    {
        using var none = StubTools.NoTools();
        var sfc = new SfcService();
        var lines = new List<string>();
        sfc.OnOutput += (_, e) => lines.Add(e.Line);
        var r = await sfc.RunScannowAsync(CancellationToken.None);
        Assert.Equal((false, -1), (r.Success, r.ExitCode));
        Assert.StartsWith("Failed to start sfc", r.Message);
        Assert.Equal(new[] { r.Message }, lines);

        var mem = new MemoryDiagViewModel(new MemoryDiagService());
        await Expect.Until(() => Settled(mem));
        Assert.Null(mem.IsScheduled);
        Assert.Contains("could not be read", mem.ScheduleStatus);
        Assert.True(mem.ScheduleCommand.CanExecute(null));
        Assert.False(mem.CancelScheduleCommand.CanExecute(null));

        var net = new NetworkResetViewModel(new NetworkResetService());
        await net.RunFixCommand.ExecuteAsync(null);
        // Nothing started, so the run ended without yielding; let the queued step reports land.
        await Task.Yield();
        Assert.All(net.Steps.Steps, s => Assert.Equal(CheckState.Problem, s.State));
        Assert.StartsWith("Failed to start ipconfig", net.Steps.Steps[0].Detail);
        Assert.Equal(CheckState.Problem, net.ResultState);
        Assert.False(net.RestartRequired);
        Expect.Logged("Slow Internet", "Network reset incomplete (4 stage(s) failed)", ActivityOutcome.Failed);
    });

    [Fact]
    public void ToolFails() => UiThread.Run(async () =>
    {
        using var t = new StubTools();
        t.Tool("netsh", "Access is denied.\r\n", 1, call: 1);
        var net = new NetworkResetViewModel(new NetworkResetService());
        await net.RunFixCommand.ExecuteAsync(null);
        Assert.Equal(new[] { CheckState.Ok, CheckState.Ok, CheckState.Problem, CheckState.Ok }, net.Steps.Steps.Select(s => s.State));
        Assert.Equal(("Failed", "Access is denied."), (net.Steps.Steps[2].Finding, net.Steps.Steps[2].Detail));
        Assert.Equal(CheckState.Problem, net.ResultState);
        Assert.True(net.RestartRequired);
        Expect.Logged("Slow Internet", "Network reset incomplete (1 stage(s) failed)", ActivityOutcome.Failed);

        t.Tool("sc", "[SC] StartService FAILED 1058.\r\n", 2, call: 4);
        var svc = new ServicesRepairViewModel(new ServicesRepairService()) { RepairWindowsAudio = false };
        await svc.RunRepairCommand.ExecuteAsync(null);
        Assert.Equal(12, t.Calls.Count(c => c.StartsWith("sc ")));
        Assert.Contains("[RESULT] Services repair failed (exit 2): 2 of 3 services running again", svc.OutputText);
        Expect.Logged("Services Repair", "Services repair failed: 2 of 3 services running again", ActivityOutcome.Failed);

        t.Tool("bcdedit", "Access is denied.\r\n", 1, call: 2);
        var mem = new MemoryDiagViewModel(new MemoryDiagService());
        await Expect.Until(() => Settled(mem));
        await mem.ScheduleCommand.ExecuteAsync(null);
        Assert.Equal((CheckState.Problem, "The memory test could not be scheduled", "Access is denied."),
            (mem.ResultState, mem.ResultHeadline, mem.ResultDetail));
        Expect.Logged("Memory Test", "The memory test could not be scheduled", ActivityOutcome.Failed);
    });

    [Fact]
    public void Canceled() => UiThread.Run(async () =>
    {
        using var t = new StubTools();
        t.Sleep("sfc", 30).Sleep("sc", 30).Sleep("ipconfig", 30);
        using var cts = new CancellationTokenSource();
        var scan = new SfcService().RunScannowAsync(cts.Token);
        await Expect.Until(() => t.Calls.Contains("sfc /scannow"));
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scan);

        var svc = new ServicesRepairViewModel(new ServicesRepairService());
        var repair = svc.RunRepairCommand.ExecuteAsync(null);
        await Expect.Until(() => t.Calls.Contains("sc config Spooler start= auto"));
        svc.CancelOperationCommand.Execute(null);
        await repair;
        Assert.Contains("[RESULT] Services repair failed (exit -1): Services repair canceled after 0 of 4 services were running again.", svc.OutputText);
        var last = ActivityLogService.Instance.GetRecent(1)[0];

        var net = new NetworkResetViewModel(new NetworkResetService());
        var fix = net.RunFixCommand.ExecuteAsync(null);
        await Expect.Until(() => t.Calls.Contains("ipconfig /flushdns"));
        net.CancelOperationCommand.Execute(null);
        await fix;
        Assert.All(net.Steps.Steps, s => Assert.Equal((true, "Canceled"), (s.HasRun, s.Finding)));
        Assert.Equal(0, net.Steps.ProgressPercent);
        Assert.False(net.HasResult);
        Assert.Same(last, ActivityLogService.Instance.GetRecent(1)[0]);
    });
}
