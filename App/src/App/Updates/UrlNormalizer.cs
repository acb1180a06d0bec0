/*
 * Cleans a configured base URL before paths are appended to it: trimmed, https:// added where no
 * scheme is given, no trailing slash. An empty URL stays empty, which callers read as "not set".
 */
namespace App.Updates;

public static class UrlNormalizer
{
    public static string NormalizeUrl(string url)
    {
        url = url.Trim();
        if (url.Length == 0) return url;
        if (!url.Contains("://", StringComparison.Ordinal)) url = "https://" + url;
        return url.TrimEnd('/');
    }
}
