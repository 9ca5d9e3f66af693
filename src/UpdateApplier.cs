using System.Text.Json;

namespace BraviNia.Shared;

/// <summary>
/// Stops the agent, puts a release's files in, starts it and — when the new agent does not say it is sound in
/// time — puts the old files back.
/// </summary>
public sealed class UpdateApplier
{
    /// <summary>A release's own marker of a sound start: deleted before the start, and waited for afterwards.</summary>
    public static string HealthyMarker(string installDir, string version)
        => Path.Combine(installDir, UpdateSwap.UpdateFolder, "healthy-" + version);

    public static string ResultPath(string installDir) => Path.Combine(installDir, UpdateSwap.UpdateFolder, UpdateRunner.ResultFile);

    public TimeSpan WaitHealthy { get; init; } = TimeSpan.FromMinutes(5);

    public Func<bool> StopAgent { get; init; } = () => false;
    public Func<bool> StartAgent { get; init; } = () => false;
    public Action<string> Log { get; init; } = _ => { };

    public sealed record Result(string Version, string Step, string Detail);

    public Result Run(string installDir, string unpacked, string version)
    {
        // A marker left by an earlier start must not be read as this one's, so it goes before anything is stopped.
        var healthy = HealthyMarker(installDir, version);
        // Deleted before the agent is stopped, so only a marker from this start can end the wait.
        try { File.Delete(healthy); } catch { }
        var release = UpdateSwap.ReleaseFiles(unpacked);
        Log($"apply {version}: stopping the agent");

        // Nothing has been moved yet, so a failed stop needs no rollback.
        if (!StopAgent())
            return Write(installDir, new Result(version, UpdateSteps.Failed, "the agent could not be stopped; nothing was changed"));

        string failure;
        try
        {
            UpdateSwap.Apply(installDir, unpacked, release, version);
            Log($"apply {version}: {release.Count} files in place; starting the new agent");
            if (StartAgent())
            {
                // The release holds only once the new agent itself says it started soundly, within the grace period.
                var at = DateTime.UtcNow + WaitHealthy;
                while (DateTime.UtcNow < at)
                {
                    if (File.Exists(healthy))
                    {
                        UpdateSwap.Commit(installDir);
                        Log($"apply {version}: the new agent is connected — done");
                        return Write(installDir, new Result(version, UpdateSteps.Installed, $"{release.Count} files"));
                    }
                    // Short waits, as in tests, poll every 100 ms; otherwise every 2 seconds.
                    Thread.Sleep(WaitHealthy <= TimeSpan.FromSeconds(30) ? 100 : 2000);
                }
                failure = WaitHealthy >= TimeSpan.FromMinutes(1)
                    ? $"the new agent did not connect within {WaitHealthy.TotalMinutes:0.#} minutes"
                    : $"the new agent did not connect within {WaitHealthy.TotalSeconds:0.#} seconds";
            }
            else
            {
                failure = "the new agent could not be started";
            }
        }
        catch (Exception e)
        {
            // Taking a release is all or nothing: the machine is worse off with half of one than with the old one.
            failure = "the files could not be put in place: " + e.Message;
        }

        Log($"apply {version}: {failure} — putting the old files back");
        // The new files may be in use, so the agent is stopped before they are taken out.
        StopAgent();
        var undone = UpdateSwap.RollBack(installDir);
        // The version is given up on, so the runner does not offer it again on this machine.
        UpdateRunner.RememberIn(Path.Combine(installDir, UpdateSwap.UpdateFolder), version);
        var restarted = StartAgent();
        return Write(installDir, new Result(version, UpdateSteps.RolledBack, failure
                     + (undone.Count > 0 ? "; could not put back: " + string.Join(", ", undone) : "")
                     + (restarted ? "" : "; the old agent did not start again")));
    }

    /// <summary>Leaves the outcome where the next client to start can find it.</summary>
    private static Result Write(string installDir, Result r)
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(installDir, UpdateSwap.UpdateFolder));
            // A failed write is swallowed; the outcome is still returned to the caller.
            File.WriteAllText(ResultPath(installDir), JsonSerializer.Serialize(r));
        }
        catch { }
        return r;
    }

    /// <summary>The next client to start asks for this, and removes it, so that the outcome is reported once.</summary>
    public static Result? TakeResult(string installDir)
    {
        try
        {
            var p = ResultPath(installDir);
            if (!File.Exists(p)) return null;
            var r = JsonSerializer.Deserialize<Result>(File.ReadAllText(p));
            // Deleted once read, so a second start does not report the same outcome again.
            File.Delete(p);
            return r;
        }
        catch { return null; }
    }
}
