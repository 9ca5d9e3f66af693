/*
 * Reads the client settings JSON into AppConfig and runs Normalize after every parse to clamp and
 * trim values. It also turns the stored web, download and engine strings into usable URIs or full
 * paths. AttendedSettings separately replaces a TOML settings file with a session copy that forces
 * approval-related options, and keeps the prior bytes in a backup file beside it. Acquire either
 * writes the session file or adopts one already in place (a backup exists, or the file starts with
 * the marker), then holds a read-sharing handle on it. Dispose checks that the file is still the
 * session copy, then puts the original back, or deletes the file if there was none.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraviNia.Shared;

/// 클라이언트 설정.
/// appsettings.json 은 설치 시 기계별 정보로 채워진다. 업데이트는 최초 설치본을 보존하므로,
/// 새 필드를 추가할 때는 Normalize()에 기본값 보강을 함께 넣어야 한다(파일 역직렬화만으로는 갱신되지 않는다).
public sealed class AppConfig
{
    public const string FileName = "appsettings.json";
    public const string DefaultEnginePath = @"engine\calneren.exe";

    /// <summary>
    /// Normalize restores this value whenever the file leaves it blank or whitespace; otherwise it
    /// is only trimmed.
    /// </summary>
    public string BrokerUrl { get; set; } = "http://127.0.0.1:21200";

    /// <summary>
    /// Normalize trims both of these and turns null into an empty string.
    /// </summary>
    public string RustDeskHost { get; set; } = "";
    public string RustDeskKey { get; set; } = "";

    /// 원격 엔진 실행 파일 경로. 상대 경로면 실행 폴더 기준이다.
    public string EnginePath { get; set; } = DefaultEnginePath;

    public int AgentNo { get; set; } = 1;
    /// <summary>
    /// Normalize trims this name and turns null into an empty string rather than back into this
    /// default label.
    /// </summary>
    public string AgentName { get; set; } = "상담원";

    /// 중개 API 인증 키. 서버(appsettings.json "AgentKey") 와 반드시 동일해야 한다.
    /// 전 상담원이 공유하는 값으로, 열린 상담 목록·상담원 정보 등 민감한 상담실 API 에 쓰인다.
    /// 비워 두면 인증 헤더를 보내지 않는다(개발용).
    public string? AgentKey { get; set; }

    /// 상담실 뷰어 설정: 스트림 FPS (5~120으로 제한)와 JPEG 화질.
    public int ViewerFps { get; set; } = 60;
    /// <summary>
    /// Normalize clamps quality to 10–100. Both defaults already sit inside the clamped ranges.
    /// </summary>
    public int ViewerQuality { get; set; } = 50;

    /// 고객 안내 웹 주소. 빈 값이면 링크를 숨긴다.
    public string WebUrl { get; set; } = "";

    /// 최신 설치 파일 받기 위치. 빈 값이거나 https가 아니면 버튼을 숨긴다.
    public string DownloadUrl { get; set; } = "";

    /// <summary>
    /// A missing file returns plain defaults without parsing. An existing file goes through Parse,
    /// so read errors and JSON errors reach the caller.
    /// </summary>
    public static AppConfig Load(string? baseDirectory = null)
    {
        baseDirectory ??= AppContext.BaseDirectory;
        var path = Path.Combine(baseDirectory, FileName);
        if (!File.Exists(path)) return new AppConfig();
        return Parse(File.ReadAllText(path));
    }

    /// <summary>
    /// Web defaults make property names case-insensitive and let numbers arrive as quoted strings,
    /// so "viewerFps": "30" reads as 30.
    /// </summary>
    public static AppConfig Parse(string json)
    {
        // 한 줄 주석·후행 쉼표는 손으로 편집하는 파일이라 허용하고, 값의 계약은 엄격히 유지한다.
        JsonSerializerOptions options = new(JsonSerializerDefaults.Web)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        AppConfig? config;
        try
        {
            config = JsonSerializer.Deserialize<AppConfig>(json, options);
        }
        catch (NotSupportedException error)
        {
            // 형식 오류는 모두 JsonException 으로 올린다.
            throw new JsonException("설정 파일 형식을 해석할 수 없습니다.", error);
        }
        // A document that is the literal null deserializes to null and falls back to defaults; in
        // both cases Normalize runs before returning.
        return (config ?? new AppConfig()).Normalize();
    }

    /// 자동 설정과 수동 편집이 같은 파일을 조작하므로 값 범위는 여기서 닫는다.
    private AppConfig Normalize()
    {
        // Example: ViewerFps 0 becomes 5 and 240 becomes 120; ViewerQuality 5 becomes 10.
        ViewerFps = Math.Clamp(ViewerFps, 5, 120);
        ViewerQuality = Math.Clamp(ViewerQuality, 10, 100);
        // A fresh instance supplies the fallbacks, so the defaults are defined only in the
        // property initializers.
        AppConfig defaults = new();
        BrokerUrl = string.IsNullOrWhiteSpace(BrokerUrl) ? defaults.BrokerUrl : BrokerUrl.Trim();
        RustDeskHost = RustDeskHost?.Trim() ?? defaults.RustDeskHost;
        RustDeskKey = RustDeskKey?.Trim() ?? defaults.RustDeskKey;
        EnginePath = string.IsNullOrWhiteSpace(EnginePath) ? defaults.EnginePath : EnginePath.Trim();
        // A blank or whitespace-only key becomes null rather than an empty string, so an unset key
        // has a single form.
        AgentKey = string.IsNullOrWhiteSpace(AgentKey) ? null : AgentKey.Trim();
        AgentName = AgentName?.Trim() ?? "";
        WebUrl = WebUrl?.Trim() ?? "";
        DownloadUrl = DownloadUrl?.Trim() ?? "";
        return this;
    }

    /// 다운로드 주소는 https 절대 주소만 받는다.
    public Uri? ResolveDownloadUri()
    {
        if (string.IsNullOrWhiteSpace(DownloadUrl)) return null;
        // The value is trimmed again because the property stays settable after Normalize. Relative
        // values fail TryCreate and http values fail the scheme test, so both yield null.
        return Uri.TryCreate(DownloadUrl.Trim(), UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : null;
    }

    /// 웹 주소는 올바른 형식의 절대 주소이고 원본을 구할 수 있을 때만 받는다.
    public Uri? ResolveWebUri()
    {
        if (string.IsNullOrWhiteSpace(WebUrl)) return null;
        // All three tests must pass: absolute parse, an original string that is properly escaped
        // (an unescaped space fails), and a non-null result from WebLinks.GetOrigin.
        return Uri.TryCreate(WebUrl.Trim(), UriKind.Absolute, out var uri) &&
               uri.IsWellFormedOriginalString() &&
               WebLinks.GetOrigin(uri) is not null
            ? uri
            : null;
    }

    /// <summary>
    /// Rooted paths are returned as given. Relative ones are combined with the base folder and
    /// normalized, e.g. ..\x.exe under C:\App\bin\ becomes C:\App\x.exe. A blank value falls back
    /// to DefaultEnginePath even if Normalize has not run.
    /// </summary>
    public string ResolveEnginePath(string? baseDirectory = null)
    {
        baseDirectory ??= AppContext.BaseDirectory;
        var value = string.IsNullOrWhiteSpace(EnginePath) ? DefaultEnginePath : EnginePath;
        return Path.IsPathRooted(value)
            ? value
            : Path.GetFullPath(Path.Combine(baseDirectory, value));
    }
}

/// <summary>
/// The session bytes are computed once in the constructor and then compared at acquire, lock and
/// restore time, so any outside edit to the file aborts instead of being overwritten.
/// </summary>
sealed class AttendedSettings : IDisposable
{
    /// <summary>
    /// Every session file starts with this line followed by the original's SHA-256 hex, or "new"
    /// when there was no original. Acquire looks for it at the start of the file.
    /// </summary>
    const string Marker = "# BraviNia attended session ";
    readonly string _path, _backup;
    readonly byte[] _session;
    readonly byte[]? _original;
    /// <summary>
    /// Read handle held while the session is active. FileShare.Read lets others read the file but
    /// makes opens for writing or deleting fail.
    /// </summary>
    FileStream? _guard;
    /// <summary>
    /// Set only after a successful restore, so later Dispose calls do nothing.
    /// </summary>
    bool _restored;
    AttendedSettings(string path, byte[]? original)
    {
        _path = path;
        _backup = path + ".bravinia.bak";
        _original = original;
        // The file name, compared case-insensitively, decides which option set BuildSession
        // writes.
        _session = BuildSession(original, string.Equals(Path.GetFileName(path), EngineIdentity.LocalOptionsFileName, StringComparison.OrdinalIgnoreCase));
    }

    public static AttendedSettings Acquire(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[]? current = ReadIfPresent(path), backup = ReadIfPresent(path + ".bravinia.bak");
        // A backup file, or a current file beginning with the marker, means a session is already
        // installed; in that case the backup is taken as the original.
        if (backup is not null || current is not null && current.AsSpan().StartsWith(System.Text.Encoding.UTF8.GetBytes(Marker)))
        {
            AttendedSettings active = new(path, backup);
            // Rebuilding from the backup must reproduce the current bytes exactly, because the
            // header embeds the backup's hash. Any difference throws rather than touching unknown
            // content.
            if (current is null || !current.AsSpan().SequenceEqual(active._session)) throw new IOException("기존 원격지원 설정이 변경되어 복구할 수 없습니다.");
            active.LockAndCheck();
            return active;
        }
        AttendedSettings acquired = new(path, current);
        // The session is written to a unique temp file first, so the real path changes in one move
        // or replace step.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // After a successful move or replace the temp file no longer exists, and File.Delete
        // ignores a missing file.
        try
        {
            File.WriteAllBytes(temp, acquired._session);
            // With no prior file the temp file is moved in; otherwise File.Replace swaps it in and
            // saves the old content as the backup.
            if (current is null) File.Move(temp, path);
            else File.Replace(temp, path, acquired._backup);
        }
        finally { File.Delete(temp); }
        // If locking or verification fails, Dispose restores the original before the error is
        // rethrown.
        try { acquired.LockAndCheck(); return acquired; } catch { acquired.Dispose(); throw; }
    }
    void LockAndCheck()
    {
        // The handle is opened before the content check, so no writer can change the file between
        // the check and the hold.
        FileStream guard = new(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (!File.ReadAllBytes(_path).AsSpan().SequenceEqual(_session)) throw new IOException("고객 승인 설정을 확인할 수 없습니다.");
            _guard = guard;
        }
        catch { guard.Dispose(); throw; }
    }
    static byte[]? ReadIfPresent(string path)
    {
        try
        {
            // Reparse points such as symbolic links throw IOException; only a missing file returns
            // null.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("연결된 설정 파일은 사용할 수 없습니다.");
            return File.ReadAllBytes(path);
        }
        catch (FileNotFoundException) { return null; }
    }

    /// 원본 설정에 고객 승인 세션용 옵션을 덮어써 세션 파일 내용을 만든다.
    static byte[] BuildSession(byte[]? original, bool local)
    {
        // Strict UTF-8 throws on invalid bytes, and a leading BOM is stripped before parsing. A
        // null table raises InvalidDataException.
        Tomlyn.Model.TomlTable table = original is null
            ? new()
            : Tomlyn.TomlSerializer.Deserialize<Tomlyn.Model.TomlTable>(
                  new System.Text.UTF8Encoding(false, true).GetString(original).TrimStart('\uFEFF')) ??
              throw new InvalidDataException();
        // A socks entry, if present, must itself be a table.
        if (table.TryGetValue("socks", out object? socks) && socks is not Tomlyn.Model.TomlTable)
            throw new InvalidDataException();
        // A missing options section is created. An existing one must be a table whose values are
        // all strings, or InvalidDataException is thrown.
        if (!table.TryGetValue("options", out object? optionValue))
            table["options"] = optionValue = new Tomlyn.Model.TomlTable();
        if (optionValue is not Tomlyn.Model.TomlTable options ||
            options.Values.Any(static v => v is not string))
            throw new InvalidDataException();
        if (local)
        {
            options["allow-remote-cm-modification"] = "N";
            options["pre-elevate-service"] = "N";
        }
        else
        {
            // access-mode is removed only when it equals "full"; any other mode is kept.
            if (options.TryGetValue("access-mode", out var mode) && mode is string str &&
                str == "full") options.Remove("access-mode");
            // These values overwrite whatever the original file held for the same keys.
            options["approve-mode"] = "click";
            options["allow-remote-config-modification"] = "N";
            options["enable-privacy-mode"] = "N";
            options["enable-block-input"] = "N";
            options["enable-camera"] = "N";
        }
        // The hash ties the session bytes to the exact original bytes, so Acquire's
        // rebuild-and-compare catches a replaced backup.
        string hash = original is null ? "new" : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(original));
        return System.Text.Encoding.UTF8.GetBytes(Marker + hash + "\n" +
            Tomlyn.TomlSerializer.Serialize(table));
    }
    /// <summary>
    /// The lock is released first so the file can be moved or deleted. An IOException is retried up
    /// to three times, 100 ms apart; the fourth failure propagates and _restored stays false. Other
    /// exception types are not retried.
    /// </summary>
    public void Dispose()
    {
        if (_restored) return;
        _guard?.Dispose(); _guard = null;
        for (int attempt = 0; ; attempt++) try
        {
            // Restore happens only if the file still holds exactly the session bytes.
            if (!File.ReadAllBytes(_path).AsSpan().SequenceEqual(_session)) throw new IOException("원격지원 설정이 변경되었습니다.");
            if (_original is null) File.Delete(_path);
            else
            {
                // The backup must still equal the bytes captured at construction.
                if (!File.ReadAllBytes(_backup).AsSpan().SequenceEqual(_original)) throw new IOException("원본 설정 백업이 변경되었습니다.");
                // A move with overwrite puts the backup over the session file and removes the
                // backup in the same step.
                File.Move(_backup, _path, true);
            }
            _restored = true; break;
        } catch (IOException) when (attempt < 3) { Thread.Sleep(100); }
    }
}
