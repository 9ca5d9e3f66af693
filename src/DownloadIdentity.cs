using System.Text.RegularExpressions;

namespace BraviNia.Shared;

/// <summary>
/// Everything about where a downloaded EXE came from: the company it was saved
/// for, read from its file name or from the address the browser wrote beside it.
/// </summary>
public static class DownloadIdentity
{
    /// <summary>What a shared guest console is saved as: one file, every domain.</summary>
    public const string GuestFileName = "bravinia-guest.exe";

    // --- a partner's identity ---------------------------------------------
    //
    // A company does not keep one EXE. It keeps two, and gives back the one
    // asked for: `/download/{slug}/` is the customer's support EXE,
    // `/downloads/{slug}/technician.exe` the operator's console.
    //
    // The customer's file is saved as `{slug}-support.exe`, the technician's as
    // `{slug}-console.exe`.

    /// <summary>A slug as the server allows one.</summary>
    public static bool IsSlug(string? s)
        => !string.IsNullOrEmpty(s) && Regex.IsMatch(s, "^[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?$");

    /// <summary>What the customer's EXE for a company is saved as.</summary>
    public static string FileNameFor(string slug) => slug + "-support.exe";

    /// <summary>The slug a file was saved for — from its name, or a copy of it
    /// that has been numbered.</summary>
    public static string? SlugFromFileName(string path) => SlugFromFileName(path, "support");

    /// <summary>What the technician's EXE for a company is saved as.</summary>
    public static string ConsoleFileNameFor(string slug) => slug + "-console.exe";

    /// <summary>The slug a technician's file was saved for — its name, or a copy
    /// of it that has been numbered.</summary>
    public static string? SlugFromConsoleFileName(string path) => SlugFromFileName(path, "console");

    /// <summary>True for the shared EXE that receives its company from the link it
    /// was clicked on. Browsers keep the name, and a second copy gets ` (2)`
    /// before the extension.</summary>
    public static bool IsGuestFileName(string? path)
        => Regex.IsMatch(
            Path.GetFileName(path ?? ""),
            @"^bravinia-guest(?:\s*\(\d+\))?\.exe$",
            RegexOptions.IgnoreCase);

    /// <summary>The server a copy of the guest console was downloaded from,
    /// taken from the link it was clicked on.</summary>
    public static string? GuestServerFromZoneIdentifier(string? text)
    {
        // An empty or missing record names no server; only the first HostUrl line is read, and a
        // bad one ends the search rather than falling through to a later line.
        if (string.IsNullOrWhiteSpace(text)) return null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase)) continue;
            // The eight characters skipped are the "HostUrl=" prefix. Only http and https count,
            // and the path must be the shared guest console exactly, so a guest EXE fetched from
            // anywhere else names no server.
            if (!Uri.TryCreate(line[8..].Trim(), UriKind.Absolute, out var u)
                || u.Scheme is not ("http" or "https")
                || !Regex.IsMatch(u.AbsolutePath, @"^/guest/console\.exe$", RegexOptions.IgnoreCase))
                return null;
            return u.GetLeftPart(UriPartial.Authority);
        }
        return null;
    }

    /// <summary>A technician's EXE remembers who its company is: it was downloaded
    /// from that company's own console, so the address it was fetched from is who
    /// is asking.</summary>
    public static (string? Origin, string? Slug) ConsoleFromZoneIdentifier(string? text)
        => FromZoneIdentifier(text, @"^/downloads/(?<slug>[a-z0-9-]+)/technician\.exe$");

    /// <summary>
    /// The lazy slug group lets a slug keep its own hyphens: "acme-co-support (2).exe" gives
    /// "acme-co". Case is ignored on the name and the slug is lowered, then held to the server's
    /// slug rule, so a name longer than 64 characters or ending in a hyphen is refused.
    /// </summary>
    static string? SlugFromFileName(string? path, string suffix)
    {
        var name = Path.GetFileName(path ?? "");
        var m = Regex.Match(name, @"^(?<slug>[A-Za-z0-9][A-Za-z0-9-]*?)-" + suffix + @"(?:\s*\(\d+\))?\.exe$",
                            RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        var slug = m.Groups["slug"].Value.ToLowerInvariant();
        return IsSlug(slug) ? slug : null;
    }

    /// <summary>The company an EXE was downloaded for, taken from the address
    /// browsers write beside it.</summary>
    public static (string? Origin, string? Slug) FromZoneIdentifier(string? text)
        => FromZoneIdentifier(text, @"^/download/(?<slug>[a-z0-9-]+)/?$");

    /// <summary>
    /// Same reading as the guest record: the first HostUrl line decides, and any failure after it
    /// returns both parts null, never an origin without a slug.
    /// </summary>
    static (string? Origin, string? Slug) FromZoneIdentifier(string? text, string pathPattern)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, null);
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase)) continue;
            if (!Uri.TryCreate(line[8..].Trim(), UriKind.Absolute, out var u)
                || u.Scheme is not ("http" or "https"))
                return (null, null);
            var origin = u.GetLeftPart(UriPartial.Authority);
            var m = Regex.Match(u.AbsolutePath, pathPattern, RegexOptions.IgnoreCase);
            if (!m.Success) return (null, null);
            var slug = m.Groups["slug"].Value.ToLowerInvariant();
            // The path pattern allows any run of letters, digits and hyphens; the slug rule here
            // is what rejects a leading or trailing hyphen or an over-long slug.
            return IsSlug(slug) ? (origin, slug) : (null, null);
        }
        return (null, null);
    }

    /// <summary>The file's <c>Zone.Identifier</c> alternate data stream, or ""
    /// where there is none or it cannot be read.</summary>
    public static string ReadZoneIdentifier(string path)
    {
        // The stream is opened as "path:Zone.Identifier"; a file copied off NTFS, or never
        // downloaded, has none and reads as "".
        try { return File.ReadAllText(path + ":Zone.Identifier"); }
        catch { return ""; }
    }

    /// <summary>The server as you would type it into a browser's address bar,
    /// however it was written down: <c>https://help.example.com</c>. WebSocket
    /// addresses are turned into the HTTP address of the same machine.</summary>
    public static string HttpOrigin(string server)
    {
        var t = (server ?? "").Trim().TrimEnd('/');
        if (t.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            t = "https://" + t[6..];
        else if (t.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
            t = "http://" + t[5..];
        return Uri.TryCreate(t, UriKind.Absolute, out var u)
            ? u.GetLeftPart(UriPartial.Authority) : t;
    }
}
