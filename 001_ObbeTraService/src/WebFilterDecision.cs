namespace ObbeTra.Service;

/// <summary>
/// Pure web-filter decision. Precedence: allow beats deny (the parent's
/// explicit approval wins).
/// </summary>
public static class WebFilterDecision
{
    /// <summary>
    /// Policy off → direct. Otherwise: unresolved host → filtered when the
    /// adult filter is on, else direct. Allowlisted → direct. Denylisted →
    /// block. Adult filter on → filtered. Lists on but filter off → direct
    /// (exactly the pushed lists are enforced).
    /// </summary>
    public static WebAction Decide(string? host, PolicyContent content)
    {
        if (!content.Enabled) return WebAction.ForwardDirect;
        var h = NormalizeHost(host);
        // An empty host cannot be matched against the lists, so only the adult-filter setting
        // applies.
        if (h.Length == 0) return content.WebAdultFilter ? WebAction.ForwardFiltered : WebAction.ForwardDirect;
        // Allow is checked before deny: allowing "example.com" overrides denying
        // "ads.example.com".
        if (MatchesAny(h, content.AllowDomains)) return WebAction.ForwardDirect;
        if (MatchesAny(h, content.DenyDomains)) return WebAction.Block;
        return content.WebAdultFilter ? WebAction.ForwardFiltered : WebAction.ForwardDirect;
    }

    /// <summary>Exact host match or proper parent-domain suffix ("." boundary).</summary>
    private static bool MatchesAny(string host, System.Collections.Generic.IEnumerable<string> rules)
    {
        foreach (var raw in rules)
        {
            var r = NormalizeHost(raw);
            if (r.Length == 0) continue;
            // The "." prefix keeps "notexample.com" from matching the rule "example.com".
            if (host == r || host.EndsWith("." + r, System.StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// For CONNECT targets and forward-proxy Host headers: lowercase, strip
    /// scheme, path, credentials, port, a leading "*." wildcard and
    /// surrounding dots. Empty = unresolved.
    /// </summary>
    public static string NormalizeHost(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var h = value.Trim().ToLowerInvariant();
        var schemeAt = h.IndexOf("://", System.StringComparison.Ordinal);
        if (schemeAt >= 0) h = h[(schemeAt + 3)..];
        var slash = h.IndexOf('/');
        if (slash >= 0) h = h[..slash];
        var at = h.IndexOf('@');
        // Done after the path cut, so an "@" inside the path is not used.
        if (at >= 0) h = h[(at + 1)..];
        var colon = h.IndexOf(':');
        // Cuts at the first colon, so a bracketed IPv6 literal does not come out as a usable host.
        if (colon >= 0) h = h[..colon];
        // Lets the rule "*.example.com" behave like "example.com", matching the apex and its
        // subdomains.
        if (h.StartsWith("*.", System.StringComparison.Ordinal)) h = h[2..];
        return h.Trim('.');
    }
}
