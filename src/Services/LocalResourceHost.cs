namespace TeltaTra.Services;

using System;
using System.IO;
using System.Threading;

/* Gives each open document its own unique fake hostname, e.g.
`https://doc-3.smv-doc.invalid/`, so each document gets its own distinct
origin. Every domain is under the reserved `.invalid` TLD, so it never
resolves anywhere. */
internal static class LocalResourceHost
{
    private const string DomainSuffix = "smv-doc.invalid";

    private static int lastId;

    public static string NextHostName()
    {
        // Interlocked, so concurrent callers never share an id; the first host is "doc-1".
        int id = Interlocked.Increment(ref lastId);
        return $"doc-{id}.{DomainSuffix}";
    }

    public static string BaseUrlFor(string hostName) => $"https://{hostName}/";

    /// <summary>
    /// Matches every generated host and also the bare suffix itself.
    /// </summary>
    public static bool IsResourceHost(Uri uri) =>
        uri.Host.EndsWith(DomainSuffix, StringComparison.OrdinalIgnoreCase);

    /* Maps the request path to a file under `documentDirectory`. Returns
    `null` for anything that would escape that directory. */

    public static string? ToLocalPath(Uri uri, string documentDirectory)
    {
        // Escapes are decoded before the containment check, so encoded ".." segments are caught by
        // it too.
        string relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
        // The root path maps to no file.
        if (relative.Length == 0) return null;

        try
        {
            string baseFull = Path.GetFullPath(documentDirectory);
            string fullPath = Path.GetFullPath(Path.Combine(baseFull, relative));
            // The trailing separator stops "C:\docs" from accepting "C:\docs-old\a.png".
            string prefix = baseFull.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? baseFull
                : baseFull + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }
        catch
        {
            return null;
        }
    }
}
