/*
 * Finds the current user's Downloads folder through the shell known-folder API. It opens the fixed
 * 원격지원 subfolder of that folder in the shell, but only when a caller-supplied directory resolves
 * to exactly that subfolder. TryOpen calls GetDownloadsFolder, then TryResolve, then
 * Process.Start. TryResolve runs both paths through TryNormalize before comparing them. Rejections
 * and the listed exception types all become false instead of propagating.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BraviNia.Shared;

/// <summary>
/// 유저별 기본 저장 폴더(`Downloads\원격지원`)를 여는 동작의 중앙화 지점입니다.
/// 폴더 열기 요청은 모두 [TryOpen]으로 모이고, 저장 경로 검증 규칙을 한 곳에 둡니다.
/// </summary>
internal static class ReceivedFilesFolder
{
    /// <summary>
    /// Appended to the Downloads path to build the only directory that TryResolve accepts.
    /// </summary>
    internal const string FolderName = "원격지원";

    /// <summary>
    /// *Known*FOLDERID_Downloads(토큰 없음 = 현재 사용자): 비-Windows면 `null`.
    /// </summary>
    internal static string? GetDownloadsFolder()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        // Flags 0 and a zero token request the current user's path with default behaviour; any
        // nonzero HRESULT is treated as failure.
        int hr = SHGetKnownFolderPath(DownloadsFolderId, 0, 0, out IntPtr path);
        try
        {
            if (hr != 0 || path == IntPtr.Zero)
                return null;
            string? resolved = Marshal.PtrToStringUni(path);
            return string.IsNullOrWhiteSpace(resolved) ? null : resolved;
        }
        finally
        {
            // The buffer is freed whenever it is non-zero, even when the HRESULT reports failure.
            if (path != IntPtr.Zero)
                Marshal.FreeCoTaskMem(path);
        }
    }

    /// <summary>
    /// `dir`이 기본 저장 폴더(`Downloads\원격지원`)인지 검증합니다(경로는
    /// Unicode 정규화 뒤 대소문자 무시 비교). `dir`은 외부에서 전달되는 값이라
    /// 신뢰하지 않습니다 — 폴더가 존재하지 않거나 재분석 지점(정션 등)이면 거부합니다.
    /// </summary>
    internal static bool TryResolve(string? dir, string? downloadsFolder, out string folder)
    {
        folder = "";
        if (!TryNormalize(downloadsFolder, out string? downloads))
            return false;
        if (!TryNormalize(dir, out string? target))
            return false;
        // downloads and target are non-null here because both TryNormalize calls returned true.
        var expected = Path.Combine(downloads!, FolderName);
        try
        {
            // NFC normalization makes composed and decomposed Hangul spellings of the same path
            // compare as equal.
            if (!string.Equals(
                    target!.Normalize(NormalizationForm.FormC),
                    expected.Normalize(NormalizationForm.FormC),
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The existence and reparse checks use expected, which equals target at this point.
            var info = new DirectoryInfo(expected);
            if (!info.Exists)
                return false;
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }

        // The built path is returned instead of the caller's string, so the caller's casing and
        // Unicode form never reach the shell.
        folder = expected;
        return true;
    }

    /// <summary>
    /// 검증된 `원격지원` 저장 폴더를 셸 실행(`UseShellExecute = true`)으로 엽니다.
    /// </summary>
    internal static bool TryOpen(string? dir)
    {
        if (!TryResolve(dir, GetDownloadsFolder(), out var folder))
            return false;
        try
        {
            // The trailing separator tells the shell the target is a directory. True is returned
            // as soon as Start does not throw.
            using var process = Process.Start(new ProcessStartInfo(folder + Path.DirectorySeparatorChar)
            {
                UseShellExecute = true,
                Verb = "open",
            });
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            return false;
        }
    }

    private static bool TryNormalize(string? path, out string? normalized)
    {
        normalized = "";
        // Empty input, input over 1024 characters and input containing control characters are
        // rejected before any path API runs.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 1024 || path.Any(char.IsControl))
            return false;
        // `\\?\`(긴 경로) · `\\.\`(장치) 프리픽스는 슬래시 형태까지 선제 거부합니다.
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            path.StartsWith(@"\\.\", StringComparison.Ordinal) ||
            path.StartsWith("//?/", StringComparison.Ordinal) ||
            path.StartsWith("//./", StringComparison.Ordinal))
        {
            return false;
        }
        // `Path.IsPathFullyQualified("C:\path:ADS")`는 NTFS 대체 데이터 스트림까지
        // 허용하므로(예: `Downloads\원격지원:hidden`) 첫 번째 드라이브 콜론을 넘어
        // 콜론이 하나라도 더 있으면 거부합니다.
        if (!Path.IsPathFullyQualified(path) || path.IndexOf(':', 2) >= 0)
            return false;
        try
        {
            // GetFullPath collapses . and .. segments. Trimming one trailing separator makes
            // "…\원격지원\" equal "…\원격지원", while a root such as "C:\" keeps its separator.
            normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            return normalized.Length > 0;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Known-folder identifier that GetDownloadsFolder passes to SHGetKnownFolderPath.
    /// </summary>
    private static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>
    /// The Guid is passed by reference. On success, path receives a COM-allocated UTF-16 string
    /// that the caller must free.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(in Guid rfid, uint flags, nint token, out nint path);
}
