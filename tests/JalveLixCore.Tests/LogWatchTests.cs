/*
 * Tests LogWatchEngine's rules for when a combat log is ready: after a long idle time for the live
 * log, after the idle delay once a newer log appears or the game exits, and only once until the
 * ready flags are reset. The engine is fed writes and clock ticks directly, so the test drives
 * time. The last tests check GameProcessTracker's exit reporting and that a ready event leads to
 * an upload on the stub server.
 */
using JalveLix.Core.IO;
using JalveLix.Core.Upload;
using JalveLix.Core.Watcher;
using JalveLix.Stubs;

namespace JalveLix.Core.Tests;

public class LogWatchTests
{
    private static readonly DateTimeOffset Start = DateTimeOffset.Parse("2026-11-18T23:00:00Z");

    private static (LogWatchEngine Engine, List<LogReadyEvent> Ready) Engine()
    {
        // IdleDelay is 3 minutes; a lone live log waits longer, as the first test shows.
        var engine = new LogWatchEngine(new LogWatchOptions { IdleDelay = TimeSpan.FromMinutes(3) });
        var ready = new List<LogReadyEvent>();
        engine.FileReady += ready.Add;
        return (engine, ready);
    }

    [Fact]
    public void A_lone_live_log_is_ready_after_the_live_idle_delay_once_until_the_flags_are_reset()
    {
        var (engine, ready) = Engine();
        engine.NoteWrite("Logs/WoWCombatLog.txt", 100, Start);

        // Three minutes after the write the lone live log is not ready; by fifteen it is, with
        // reason Idle.
        engine.Tick(Start.AddMinutes(3));
        Assert.Empty(ready);
        engine.Tick(Start.AddMinutes(15));
        Assert.Equal([new LogReadyEvent("Logs/WoWCombatLog.txt", LogReadyReason.Idle)], ready);
        // A path differing only in case, with the same size and time, counts as the same file, so
        // no second event follows.
        engine.NoteWrite("logs/wowcombatlog.TXT", 100, Start);
        engine.Tick(Start.AddMinutes(20));
        Assert.Single(ready);

        // Resetting the flags lets the same log fire again on the next tick.
        engine.ResetReadyFlags();
        engine.Tick(Start.AddMinutes(30));
        Assert.Equal(2, ready.Count);
    }

    [Fact]
    public void A_newer_log_or_a_game_exit_makes_a_log_ready_after_the_idle_delay_and_a_new_write_makes_it_live()
    {
        var (engine, ready) = Engine();
        engine.NoteWrite("old.txt", 100, Start);
        // A newer log appears a minute later; old.txt becomes ready at +3, three minutes after its
        // own last write, and not at +2.
        engine.NoteWrite("new.txt", 10, Start.AddMinutes(1));
        engine.Tick(Start.AddMinutes(2));
        Assert.Empty(ready);
        engine.Tick(Start.AddMinutes(3));
        Assert.Equal([new LogReadyEvent("old.txt", LogReadyReason.NewerLog)], ready);

        engine.NoteWrite("new.txt", 20, Start.AddMinutes(4));
        // The exit comes at +5 after a write at +4; the log is ready at +7, three minutes after
        // that write, and not at +6.
        engine.OnGameExited(Start.AddMinutes(5));
        engine.Tick(Start.AddMinutes(6));
        Assert.Single(ready);
        engine.Tick(Start.AddMinutes(7));
        Assert.Equal(new LogReadyEvent("new.txt", LogReadyReason.GameExited), ready[^1]);

        // The game started again and wrote to the log after the exit: it is live once more.
        engine.NoteWrite("new.txt", 30, Start.AddMinutes(8));
        // A write after the exit makes the log live again: nothing at +12, and Idle by +23,
        // fifteen minutes after the write.
        engine.Tick(Start.AddMinutes(12));
        Assert.Equal(2, ready.Count);
        engine.Tick(Start.AddMinutes(23));
        Assert.Equal(new LogReadyEvent("new.txt", LogReadyReason.Idle), ready[^1]);
    }

    [Fact]
    public void Game_process_tracker_reports_the_exit_once()
    {
        var monitor = new SwitchMonitor();
        var tracker = new GameProcessTracker(monitor);
        // Poll returns true only on the step from running to stopped, once.
        Assert.False(tracker.Poll());

        monitor.Running = true;
        Assert.False(tracker.Poll());
        Assert.True(tracker.IsRunning);

        monitor.Running = false;
        Assert.True(tracker.Poll());
        Assert.False(tracker.IsRunning);
        Assert.False(tracker.Poll());
    }

    [Fact]
    public async Task A_ready_log_is_uploaded_to_the_site()
    {
        await using var stub = await StubServer.StartAsync();
        var token = await Stub.SignInAsync(stub);
        using var dir = new TempDir();
        var log = dir.Write("Logs/WoWCombatLog-111826_210000.txt", "11/18 21:00:00.000  COMBAT_LOG_VERSION,20\n");
        var service = new UploadService(new UploadApiClient(Stub.Client(stub), _ => Task.FromResult(token)), new MemoryUploadHistory());
        var engine = new LogWatchEngine(new LogWatchOptions { ExtraFolders = [Path.GetDirectoryName(log)!] });
        var uploads = new List<Task<UploadRecord>>();
        // Each ready event starts an upload of the file read in shared mode.
        engine.FileReady += ready => uploads.Add(service.UploadFileAsync(ready.Path, LogFileReader.ReadShared(ready.Path)));

        var info = new FileInfo(log);
        engine.NoteWrite(log, info.Length, info.LastWriteTimeUtc);
        // The file was just written, so a tick now is too early; fifteen minutes past its write
        // time makes it ready.
        engine.Tick(DateTimeOffset.UtcNow);
        Assert.Empty(uploads);
        engine.Tick(info.LastWriteTimeUtc + TimeSpan.FromMinutes(15));

        var record = await Assert.Single(uploads);
        Assert.Equal("parsed", record.Status);
        // The stub stores the bare file name, without the directory.
        Assert.Equal("WoWCombatLog-111826_210000.txt", stub.State.Uploads[record.UploadId!].Transfer.Filename);
    }

    private sealed class SwitchMonitor : IGameProcessMonitor
    {
        /// <summary>
        /// A public field so the test can switch the reported state directly.
        /// </summary>
        public bool Running;

        public bool IsRunning() => Running;
    }
}
