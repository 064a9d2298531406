/*
 * Static checks on server URLs, API paths and document URLs, which NativeBroker applies before
 * using a session or sending a request.
 */
using System;

namespace BelleLin {
  internal static class NativePolicy {
    internal const string DefaultServer = "https://cloud.workbench.example";

    internal static string ResolveServer(string value) {
      if (!IsServer(value)) return "";
      var uri = new Uri(value);
      // The apex domain is always redirected to the default service endpoint.
      if (uri.Host.Equals("workbench.example", StringComparison.OrdinalIgnoreCase))
        return DefaultServer;
      return value.TrimEnd('/');
    }

    /// <summary>
    /// Rejects surrounding spaces, non-default ports such as ":8443", any path beyond "/",
    /// credentials, query and fragment.
    /// </summary>
    internal static bool IsServer(string value) {
      Uri uri;
      return !String.IsNullOrWhiteSpace(value) && value == value.Trim() &&
          Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" &&
          uri.IsDefaultPort && uri.UserInfo == "" && uri.AbsolutePath == "/" &&
          uri.Query == "" && uri.Fragment == "";
    }

    internal static bool IsApiPath(string value) {
      if (String.IsNullOrEmpty(value) || !value.StartsWith("/api/v1/", StringComparison.Ordinal) ||
          value.IndexOfAny(new[] { '\\', '\0', '\r', '\n', '#' }) >= 0) return false;
      var path = value.Split('?')[0];
      // Only the part before "?" is checked, so "%" and "//" are still allowed in the query.
      if (path.IndexOf('%') >= 0 || path.Contains("//")) return false;
      foreach (var part in path.Split('/'))
        if (part == "." || part == "..") return false;
      return true;
    }

    /// <summary>
    /// Only the scheme, host, port and credentials are checked; any path or query passes.
    /// </summary>
    internal static bool IsTrustedDocument(string value) {
      Uri uri;
      return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" &&
          uri.Host == "app.ixvaria.local" && uri.IsDefaultPort && uri.UserInfo == "";
    }
  }
}
