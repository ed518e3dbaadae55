namespace TeltaTra.Services;

using System.Text.Json;
using TeltaTra.Models;

/// <summary>
/// Keeps the session as JSON, by default in session.json beside FileWatchLog's default log.
/// </summary>
internal sealed class SessionStore
{
    private readonly string path;

    public SessionStore(string? path)
    {
        this.path = path ?? Path.Combine(FileWatchLog.DefaultFolder, "session.json");
    }

    /// <summary>A new state, as at a first start, when the file is missing or unreadable.</summary>
    public SessionState Load()
    {
        try
        {
            return JsonSerializer.Deserialize<SessionState>(File.ReadAllText(path)) ?? new SessionState();
        }
        catch
        {
            return new SessionState();
        }
    }

    public void Save(SessionState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(state));
        }
        catch
        {
            // A session that can't be written is lost quietly; the app goes on.
        }
    }
}
