/*
 * Turns a secure web address and a six-digit code into an invite link ending in "/#c=" plus the
 * code. BuildCodeLink checks the code, then GetOrigin cuts the address down to scheme, host and
 * port; a null from either step means no link.
 */
namespace BraviNia.Shared;

/// <summary>Web UI の招待リンク。本体・クライアントの 2 か所から組み立てるのでここに置く。</summary>
public static class WebLinks
{
    /// <summary>接続待ちの画面に付ける「#c=」リンク。組み立てられなかったら null。</summary>
    public static string? BuildCodeLink(Uri webUri, string? code)
    {
        if (code is not { Length: Limits.CodeLength } || !code.All(char.IsAsciiDigit))
        {
            return null;
        }
        var origin = GetOrigin(webUri);
        return origin is null ? null : origin + "/#c=" + code;
    }

    internal static string? GetOrigin(Uri webUri)
    {
        if (webUri is null || !webUri.IsAbsoluteUri || webUri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }
        // An address that carries user info gives no origin, so it never reaches a link.
        if (webUri.GetComponents(UriComponents.UserInfo | UriComponents.KeepDelimiter, UriFormat.UriEscaped).Length > 0)
        {
            return null;
        }
        string host;
        try
        {
            host = webUri.IdnHost;
        }
        catch (UriFormatException)
        {
            return null;
        }
        if (webUri.HostNameType == UriHostNameType.IPv6)
        {
            host = "[" + host + "]";
        }
        // Port 443 is dropped, while 8443 adds ":8443".
        var port = webUri.IsDefaultPort ? "" : $":{webUri.Port}";
        return webUri.Scheme + "://" + host + port;
    }
}
