using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;
using WinRepairSuite.Utils;
using Xunit;

namespace WinRepairSuite.Tests;

public class DataAndDashboardTests
{
    // Two levels below the scratch root, so no folder here is a profile root.
    private static string Scratch() => Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "wipe-" + Guid.NewGuid().ToString("N"))).FullName;

    private static (SecureDeleteService, List<string>) Wiper()
    {
        var service = new SecureDeleteService();
        var lines = new List<string>();
        service.OnOutput += (_, e) => lines.Add(e.Line);
        return (service, lines);
    }

    [Fact]
    public async Task SecureDelete_PreviewsThenWipesTree()
    {
        var tree = Path.Combine(Scratch(), "tree");
        Directory.CreateDirectory(Path.Combine(tree, "sub"));
        File.WriteAllBytes(Path.Combine(tree, "a.bin"), new byte[70_000]);
        File.WriteAllText(Path.Combine(tree, "sub", "b.txt"), "secret");
        File.WriteAllBytes(Path.Combine(tree, "sub", "empty"), []);
        var (service, lines) = Wiper();

        var preview = await service.PreviewAsync([tree], default);
        Assert.Equal((3, 70_006L, true), (preview.FileCount, preview.TotalBytes, preview.HasWork));
        Assert.True(preview.ShadowCheckFailed);
        Assert.Empty(preview.Blocked);

        var result = await service.SecureDeleteAsync([tree], 3, default);
        Assert.Equal((true, 0, "3 of 3 file(s) wiped."), (result.Success, result.ExitCode, result.Message));
        Assert.False(Directory.Exists(tree));
        Assert.Contains("[DONE] Every selected file was overwritten, verified by read-back, and removed.", lines);
        Assert.Equal(2, lines.Count(l => l.StartsWith("  [VERIFY] Read-back matched")));
    }

    [Fact]
    public async Task SecureDelete_RefusesProtectedSkipsLinksWarnsMissing()
    {
        var top = Scratch();
        var tree = Directory.CreateDirectory(Path.Combine(top, "tree")).FullName;
        File.WriteAllText(Path.Combine(tree, "real.txt"), "x");
        var outside = Directory.CreateDirectory(Path.Combine(top, "outside")).FullName;
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
        var link = Path.Combine(tree, "link");
        Directory.CreateSymbolicLink(link, outside);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var missing = Path.Combine(top, "gone");
        string[] paths = [profile, missing, tree];
        var (service, lines) = Wiper();

        var preview = await service.PreviewAsync(paths, default);
        Assert.Equal([(profile, "it is the root of a user profile")], preview.Blocked);
        Assert.Equal([missing], preview.Missing);
        Assert.Equal([link], preview.SkippedLinks);
        Assert.Equal(1, preview.FileCount);

        var result = await service.SecureDeleteAsync(paths, 1, default);
        Assert.Equal((false, 1, "1 of 1 file(s) wiped, 1 failed, 0 folder(s) unreadable."),
            (result.Success, result.ExitCode, result.Message));
        Assert.Contains($"[BLOCKED] {profile} — refused because it is the root of a user profile.", lines);
        Assert.Contains($"[WARN] Path not found: {missing}", lines);
        Assert.Contains($"[SKIP] {link} — link not followed.", lines);
        Assert.False(File.Exists(Path.Combine(tree, "real.txt")));
        Assert.True(Directory.Exists(profile));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(outside, "keep.txt")));
    }

    [Fact]
    public void History_CountsRecordedOutcomes()
    {
        var log = ActivityLogService.Instance;
        var before = log.GetHistory();
        ActivityLog.Record("Check Disk", "ok", ActivityOutcome.Success);
        var okAt = log.GetRecent(1)[0].TimestampUtc;
        ActivityLog.Record("Check Disk", "good", "bad", new OperationResult(false, 1));
        ActivityLog.Canceled("Check Disk", "stopped");

        var recent = log.GetRecent(3);
        Assert.Equal(["stopped", "bad", "ok"], recent.Select(e => e.Detail));
        Assert.Equal([ActivityOutcome.Canceled, ActivityOutcome.Failed, ActivityOutcome.Success], recent.Select(e => e.Outcome));
        Assert.Equal(PaneGlyphs.ForPane("Check Disk"), recent[0].Glyph);
        var after = log.GetHistory();
        Assert.Equal((before.Total + 3, before.Successful + 1, before.Warnings, before.Failed + 1, before.Canceled + 1),
            (after.Total, after.Successful, after.Warnings, after.Failed, after.Canceled));
        Assert.Equal((recent[0].TimestampUtc, okAt), (after.LastActivityUtc, after.LastSuccessUtc));
        // Saved to disk: a new instance reads it back.
        Assert.Equal("stopped", new ActivityLogService().GetRecent(1)[0].Detail);
        Assert.Equal("Never", RepairHistory.WhenText(null));
        Assert.StartsWith("Today, ", RepairHistory.WhenText(after.LastSuccessUtc));
    }

    [Fact]
    public void Recommendations_FollowSampleAndLatestScan()
    {
        var log = ActivityLogService.Instance;
        var service = new RecommendationService(new HealthService(log), log);
        ActivityLog.Record("Broken Apps", "clean", ActivityOutcome.Success);
        Assert.Empty(service.Build(new ResourceSnapshot { DiskPercent = 89, MemoryPercent = 89, CpuPercent = 89 }));

        var cards = service.Build(new ResourceSnapshot
            { DiskPercent = 92, DiskLabel = "C:", MemoryPercent = 95, CpuPercent = 90, NetworkUnavailable = true });
        Assert.Equal(["Temp Cleanup", "", "", "Slow Internet"], cards.Select(c => c.ActionTarget));
        Assert.Equal(("C: is nearly full", RecommendationSeverity.High), (cards[0].Title, cards[0].Severity));
        Assert.Equal(RecommendationSeverity.Critical, service.Build(new ResourceSnapshot { DiskPercent = 97 }).Single().Severity);

        ActivityLog.Record("Broken Apps", "2 corrupt files", ActivityOutcome.Failed);
        ActivityLog.Record("Check Disk", "ok", ActivityOutcome.Success);
        var card = service.Build().Single();
        Assert.Equal(("Broken Apps", RecommendationSeverity.High), (card.ActionTarget, card.Severity));
        Assert.StartsWith("Failed (Today, ", card.Detail);
        Assert.EndsWith("): 2 corrupt files", card.Detail);
    }

    [Fact]
    public void License_TokenSavedLoadedDeleted()
    {
        LicenseRepository.SaveToken("old");
        LicenseRepository.SaveToken("a.b.c");
        Assert.Equal("a.b.c", LicenseRepository.LoadToken());
        Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "WinRepairSuite", "license.jwt")));
        LicenseRepository.DeleteToken();
        Assert.Null(LicenseRepository.LoadToken());
    }

    [Fact]
    public async Task Health_UnreadableFactorsScoreNothing()
    {
        var report = await new HealthService(ActivityLogService.Instance).GetHealthAsync();
        Assert.Equal(100, report.Factors.Sum(f => f.MaxPoints));
        Assert.Equal((int)Math.Round(report.Factors.Sum(f => f.Points)), report.Score);
        Assert.Equal((0.0, "Free disk space could not be read."), (report.Factors[0].Points, report.Factors[0].Detail));
        Assert.Equal((0.0, "Available memory could not be read."), (report.Factors[1].Points, report.Factors[1].Detail));
        Assert.StartsWith("Needs attention: Free disk space, Available memory, Windows Update", report.Headline);
    }
}
