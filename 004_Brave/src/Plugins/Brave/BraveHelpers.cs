namespace Plugins.Brave;

public static class BraveHelpers
{
    /// <summary>
    /// The address bar's text as an absolute http(s) URI. The bar shows most addresses without
    /// their scheme, so text without one is taken as https. Null when the text is no address, such
    /// as search words or, without a scheme, a single word.
    /// </summary>
    public static Uri? ParseUrl(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text) || text.Contains(' '))
            return null;

        var typedScheme = text.Contains("://");
        if (!typedScheme)
            text = "https://" + text;

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || (!typedScheme && !uri.Host.Contains('.') && !uri.IsLoopback))
            return null;

        return uri;
    }
}
