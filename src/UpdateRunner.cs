using System.IO;
using System.Net;
using System.Text.Json;

namespace BraviNia.Shared;

/// <summary>
/// Finds, fetches, checks and, once nobody is using the machine, applies a new client.
///
/// Whether to take an offer (<see cref="AppVersion"/>), whether a file is ours (<see cref="UpdateTrust"/>) and the
/// placing of the files (<see cref="UpdateSwap"/>) are decided elsewhere. What is left here is the orchestration:
/// download, verify, and the idle-gated, jittered hand-off to the apply step.
/// </summary>
public sealed class UpdateRunner
{
    public const string StateFile = "state.json";
    public const string ResultFile = "result.json";

    private readonly string _installDir;
    private readonly string _serverHttp;
    private readonly string _installed;
    private readonly Action<UpdateReportMsg> _report;
    private readonly Action<string> _log;
    private readonly object _lock = new();
    private Task? _running;
    private string _runningVersion = "";

    public HttpMessageHandler? Http { get; init; }

    public Func<bool> IsIdle { get; init; } = () => true;
    public TimeSpan IdleFor { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan Jitter { get; init; } = TimeSpan.FromSeconds(90);
    public TimeSpan[] RetryDelays { get; init; } = { TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15) };

    /// <summary>Starts the separate apply step; false means it could not be started.</summary>
    public Func<string, string, bool> StartApply { get; init; } = (_, _) => false;

    public Func<string, string, string, UpdateTrust.Verdict> Accept { get; init; } = UpdateTrust.Accept;
    public Func<string, UpdateTrust.Verdict> Signature { get; init; } = UpdateTrust.Signature;
    public Func<string, string, bool> Unpack { get; init; } = UnpackWithApp;

    public UpdateRunner(string installDir, string serverHttp, string installedVersion,
        Action<UpdateReportMsg> report, Action<string> log)
    {
        _installDir = installDir;
        // Offered paths start with '/', so a trailing slash here would give "//" in the address.
        _serverHttp = serverHttp.TrimEnd('/');
        _installed = installedVersion;
        _report = report;
        _log = log;
    }

    public string Folder => Path.Combine(_installDir, UpdateSwap.UpdateFolder);
    public Task? Running { get { lock (_lock) return _running; } }

    /// <summary>Called on every announcement; runs at most one check at a time.</summary>
    public void Offer(UpdateRelease release)
    {
        // Unstamped versions and anything not newer than what runs are ignored without a word.
        if (!AppVersion.IsStamped(release.Version) || AppVersion.Compare(release.Version, _installed) <= 0)
            return;
        if (GaveUp(release.Version))
        {
            _log($"update {release.Version}: given up on before — not taken");
            return;
        }
        lock (_lock)
        {
            // Only one run at a time; a repeat announcement of the version already in hand is
            // dropped silently.
            if (_running is { IsCompleted: false })
            {
                if (_runningVersion != release.Version)
                    _log($"update {release.Version}: busy with {_runningVersion}");
                return;
            }
            _runningVersion = release.Version;
            _running = Task.Run(() => RunAsync(release));
        }
    }

    private void Say(string version, string step, string detail = "")
    {
        _log($"update {version}: {step}" + (detail.Length > 0 ? " — " + detail : ""));
        // A failing report must not stop the update, so its errors are swallowed.
        try { _report(new UpdateReportMsg { Version = version, Step = step, Detail = detail }); } catch { }
    }

    private async Task RunAsync(UpdateRelease r)
    {
        try
        {
            // Jittered, so the fetch is spread over time.
            if (Jitter > TimeSpan.Zero) await Task.Delay(TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * Jitter.TotalMilliseconds));

            var dir = Path.Combine(Folder, r.Version);
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "BraviNia.Client.exe");
            Say(r.Version, UpdateSteps.Downloading);
            string? why = null;
            // Gives up after RetryDelays.Length + 1 attempts: with the three default delays, four
            // downloads over at least 21 minutes.
            for (int attempt = 0; ; attempt++)
            {
                why = await DownloadAsync(r, file);
                if (why is null) break;
                if (attempt >= RetryDelays.Length) { Say(r.Version, UpdateSteps.Failed, why); return; }
                _log($"update {r.Version}: {why}; trying again in {RetryDelays[attempt].TotalMinutes:0} min");
                await Task.Delay(RetryDelays[attempt]);
            }
            // The packed client is checked against what is installed before it is run to unpack
            // itself.
            var got = Accept(file, _installed, r.Version);
            if (!got.Ok) { Refuse(r.Version, got); return; }

            var unpacked = Path.Combine(dir, "files");
            // A folder left by an earlier attempt is cleared so no stale file is taken for part of
            // this release.
            if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
            if (!Unpack(file, unpacked)) { Say(r.Version, UpdateSteps.Failed, "the release could not be unpacked"); return; }
            // The packed client is itself one of the release files, so it is copied in to be
            // checked and placed with the rest.
            File.Copy(file, Path.Combine(unpacked, "BraviNia.Client.exe"), true);
            var release = UpdateSwap.ReleaseFiles(unpacked);
            if (!release.Contains("BraviNia.Agent.exe") || !release.Contains("BraviNia.Host.exe"))
            { Refuse(r.Version, "the release does not carry the agent and the host"); return; }
            // Every file is checked before the first one is put down.
            foreach (var f in release)
            {
                // Executables get the full acceptance check with both versions; scripts are
                // checked for their signature only.
                var verdict = UpdateSwap.IsProgram(f)
                    ? Accept(Path.Combine(unpacked, f), _installed, r.Version)
                    : Signature(Path.Combine(unpacked, f));
                if (!verdict.Ok) { Refuse(r.Version, verdict); return; }
            }
            Say(r.Version, UpdateSteps.Ready, $"{release.Count} files checked");

            // The program files go only when nobody is using the machine.
            var idleSince = DateTime.UtcNow;
            while (true)
            {
                // Any moment of use restarts the count, so the apply waits for IdleFor of unbroken
                // idleness.
                if (!IsIdle()) idleSince = DateTime.UtcNow;
                else if (DateTime.UtcNow - idleSince >= IdleFor) break;
                // Short idle periods, as in tests, are polled every 200 ms; otherwise every 15
                // seconds.
                await Task.Delay(IdleFor <= TimeSpan.FromSeconds(5) ? TimeSpan.FromMilliseconds(200) : TimeSpan.FromSeconds(15));
            }
            Say(r.Version, UpdateSteps.Installing);
            if (!StartApply(unpacked, r.Version)) Say(r.Version, UpdateSteps.Failed, "the apply step could not be started");
        }
        catch (Exception e) { Say(r.Version, UpdateSteps.Failed, e.Message); }
    }

    /// <summary>Refused for good unless the refusal is only "not yet".</summary>
    private void Refuse(string version, UpdateTrust.Verdict v)
    {
        // A "not yet" refusal is not remembered, so the same version is taken again on a later
        // offer.
        if (v.TryLater) { Say(version, UpdateSteps.Failed, v.Why + " — will try again"); return; }
        Refuse(version, v.Why);
    }

    private void Refuse(string version, string why)
    {
        Remember(version);
        Say(version, UpdateSteps.Refused, why);
    }

    private async Task<string?> DownloadAsync(UpdateRelease r, string file)
    {
        // The download goes to the address we already talk to, and only there and over TLS.
        // An offer whose path could name another server is refused before anything is fetched.
        if (!r.Path.StartsWith('/') || r.Path.StartsWith("//") || r.Path.Contains(':')) return "the offer named another server";
        var url = _serverHttp + r.Path;
        var refuse = SecureTransport.Refusal(url);
        if (refuse is not null) return refuse;
        try
        {
            // A file that is already there, exactly as the offer says, is taken as it is; a partial one is resumed.
            if (File.Exists(file) && new FileInfo(file).Length == r.Size && Sha(file) == r.Sha256) return null;
            // A file as long as the offer or longer, and not the offer's (checked above), cannot be
            // resumed into the right one, so it starts over.
            if (File.Exists(file) && new FileInfo(file).Length >= r.Size) File.Delete(file);
            using var http = Http is not null ? new HttpClient(Http, disposeHandler: false) : new HttpClient();
            http.Timeout = TimeSpan.FromMinutes(30);
            var have = File.Exists(file) ? new FileInfo(file).Length : 0L;
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
            using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            if (!res.IsSuccessStatusCode) return $"the download was refused ({(int)res.StatusCode})";
            // A server that ignores the range answers 200 with the whole file, which then
            // overwrites rather than appends.
            bool resumed = have > 0 && res.StatusCode == HttpStatusCode.PartialContent;
            await using var wrote = new FileStream(file, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write);
            await using var from = await res.Content.ReadAsStreamAsync();
            await from.CopyToAsync(wrote);
            // Closed before the length and hash are read, so both see every byte written.
            wrote.Close();
            var got = new FileInfo(file).Length;
            // A bad file is deleted so the next attempt starts clean rather than resuming from it.
            if (got != r.Size) { File.Delete(file); return $"the download was {got} bytes, not {r.Size}"; }
            if (Sha(file) != r.Sha256) { File.Delete(file); return "the download's hash is not the offer's"; }
            return null;
        }
        catch (Exception e) { return "the download failed: " + e.Message; }
    }

    private static string Sha(string file)
    {
        using var s = File.OpenRead(file);
        // Lower-case hex, so the offer's Sha256 must be in lower case to match.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)).ToLowerInvariant();
    }

    /// <summary>The client is a single file that carries all of the program and can unpack itself into a folder.
    /// It is asked with a timeout, and its files are checked before they are used.</summary>
    public static bool UnpackWithApp(string packed, string into)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(packed, "--unpack \"" + into + "\"")
        { UseShellExecute = false, CreateNoWindow = true };
        using var p = System.Diagnostics.Process.Start(psi);
        if (p is null) return false;
        // Five minutes; an unpack that runs longer is killed and counted as failed.
        if (!p.WaitForExit(5 * 60 * 1000)) { try { p.Kill(); } catch { } return false; }
        return p.ExitCode == 0 && File.Exists(Path.Combine(into, "BraviNia.Agent.exe"));
    }

    /// <summary>
    /// Drops the releases we can no longer be offered, so that folders do not accumulate forever. The ones above
    /// what is running stay, and nothing is dropped while an applied record is still there.
    /// </summary>
    public static void ClearOldReleases(string installDir, string running)
    {
        var folder = Path.Combine(installDir, UpdateSwap.UpdateFolder);
        if (!Directory.Exists(folder)) return;
        // While an applied record exists a rollback may still need what is there, so nothing is
        // dropped.
        if (UpdateSwap.Load(installDir) is not null) return;
        foreach (var dir in Directory.GetDirectories(folder))
        {
            var v = Path.GetFileName(dir);
            // Folders whose name is not a stamped version are left alone.
            if (AppVersion.IsStamped(v) && AppVersion.Compare(v, running) <= 0)
                try { Directory.Delete(dir, true); } catch { }
        }
    }

    private string StatePath => Path.Combine(Folder, StateFile);

    private sealed class State { public List<string> GaveUp { get; set; } = new(); }

    /// <summary>A version that refused to go on this machine. Kept under <see cref="UpdateSwap.UpdateFolder"/>.</summary>
    public bool GaveUp(string version)
    {
        try
        {
            return File.Exists(StatePath)
                && JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath))?.GaveUp.Contains(version) == true;
        }
        catch { return false; }
    }
    public void Remember(string version) => RememberIn(Folder, version);

    public static void RememberIn(string folder, string version)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, StateFile);
            var state = File.Exists(path)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new State() : new State();
            if (!state.GaveUp.Contains(version)) state.GaveUp.Add(version);
            // Errors are swallowed: failing to remember only means the version may be tried again.
            File.WriteAllText(path, JsonSerializer.Serialize(state));
        }
        catch { }
    }
}
