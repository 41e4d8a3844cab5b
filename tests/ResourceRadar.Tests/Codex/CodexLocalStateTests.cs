using System.IO;
using ResourceRadar.AiProviders.Codex;
using Xunit;

namespace ResourceRadar.Tests.Codex;

public sealed class CodexLocalStateTests : IDisposable
{
    private readonly CodexTestHome _home = new();

    public void Dispose()
    {
        _home.Dispose();
    }

    [Fact]
    public void StaleStateFilesAreRemovedAndTheActiveOnesKept()
    {
        var nowUtc = DateTime.UtcNow;
        var active = Write("state_5.sqlite", nowUtc.AddHours(-1));
        var recent = Write("state_4.sqlite", nowUtc.AddHours(-2));
        var stale = Write("state_3.sqlite", nowUtc.AddDays(-3));
        var staleWal = Write("state_3.sqlite-wal", nowUtc.AddDays(-3));
        var other = Write("history.jsonl", nowUtc.AddDays(-9));

        var plan = CodexStateFileCleanupPlanner.Inspect(_home.CodexRoot, nowUtc);
        Assert.Equal("state_5", plan.ActiveGroupName);
        Assert.Equal(new[] { "state_3" }, plan.Groups.Where(group => group.IsCleanupCandidate).Select(group => group.GroupName));
        Assert.Equal(8, plan.ReclaimableBytes);

        var result = CodexStateFileCleanupExecutor.Cleanup(_home.CodexRoot, nowUtc);
        Assert.Equal((1, 2, 8L, false), (result.DeletedGroupCount, result.DeletedFileCount, result.DeletedBytes, result.HasFailures));
        Assert.False(File.Exists(stale) || File.Exists(staleWal));
        Assert.True(File.Exists(active) && File.Exists(recent) && File.Exists(other));
        Assert.False(result.ReportAfterCleanup.HasCleanupCandidates);

        var missingRoot = CodexStateFileCleanupExecutor.Cleanup(Path.Combine(_home.Root, "absent"), nowUtc);
        Assert.Equal(CodexStateFileCleanupInspectionStatus.CodexRootMissing, missingRoot.ReportBeforeCleanup.InspectionStatus);
        Assert.Equal(0, missingRoot.DeletedFileCount);
    }

    [Fact]
    public async Task ABurstOfAuthFileChangesLeadsToOneDebouncedRefresh()
    {
        var refreshes = 0;
        var timerFactory = new CodexRefreshTimerFactory();
        ICodexRefreshTimer? timer = null;
        var kinds = new List<CodexLocalStateChangeKind>();
        using var watcher = new CodexLocalStateWatcher(_home.Root);
        watcher.Changed += (_, e) =>
        {
            lock (kinds)
            {
                kinds.Add(e.ChangeKind);
                if (!CodexWatcherRefreshDebouncePolicy.IsAuthInvalidatingChange(e.ChangeKind))
                {
                    return;
                }

                timer?.Dispose();
                timer = timerFactory.Create(() => Interlocked.Increment(ref refreshes), CodexWatcherRefreshDebouncePolicy.ResolveDelayMs(e.ChangeKind));
            }
        };
        watcher.Start();

        for (var write = 0; write < 3; write++)
        {
            _home.WriteAuth(DateTime.UtcNow.AddHours(1));
            await Task.Delay(100);
        }

        await Task.Delay(CodexWatcherRefreshDebouncePolicy.SlowPathDelayMs + 1000);
        Assert.Equal(1, refreshes);
        Assert.Contains(CodexLocalStateChangeKind.AuthFile, kinds);
        Assert.True(CodexWatcherRefreshDebouncePolicy.ResolveRefreshOptions(CodexLocalStateChangeKind.AuthFile).IsAuthInvalidatingWatcherRefresh);
        Assert.False(CodexWatcherRefreshDebouncePolicy.IsAuthInvalidatingChange(CodexLocalStateChangeKind.Unknown));
    }

    private string Write(string fileName, DateTime lastWriteUtc)
    {
        var path = Path.Combine(_home.CodexRoot, fileName);
        File.WriteAllText(path, "data");
        File.SetLastWriteTimeUtc(path, lastWriteUtc);
        return path;
    }
}
