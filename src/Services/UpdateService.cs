namespace TeltaTra.Services;

using Velopack;

/// <summary>
/// Velopack updates. The feed comes from SALLEMD_UPDATE_FEED (a URL or a local folder); with none
/// set, or when the app was not installed by Velopack, nothing is checked. No failure reaches the
/// user.
/// </summary>
internal sealed class UpdateService
{
    private UpdateManager? manager;

    /// <summary>
    /// Asks the feed and downloads a newer release, which <see cref="ApplyOnExit"/> then applies. Async
    /// void: it runs in the background, and catches all it throws.
    /// </summary>
    public async void CheckInBackgroundAsync()
    {
        try
        {
            string? feed = Environment.GetEnvironmentVariable("SALLEMD_UPDATE_FEED")?.Trim();
            if (string.IsNullOrEmpty(feed))
            {
                return;
            }

            UpdateManager candidate = new(feed!);
            if (!candidate.IsInstalled)
            {
                FileWatchLog.Write("update check skipped: not installed by Velopack");
                return;
            }

            manager = candidate;
            UpdateInfo? update = await candidate.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update != null)
            {
                await candidate.DownloadUpdatesAsync(update).ConfigureAwait(false);
                FileWatchLog.Write($"update {update.TargetFullRelease.Version} downloaded");
            }
        }
        catch (Exception ex)
        {
            FileWatchLog.Write($"update check failed: {ex.Message}");
        }
    }

    /// <summary>Applies a downloaded update once the app has exited, without restarting it.</summary>
    public void ApplyOnExit()
    {
        try
        {
            VelopackAsset? pending = manager?.UpdatePendingRestart;
            if (pending != null)
            {
                manager!.WaitExitThenApplyUpdates(pending, silent: true, restart: false);
            }
        }
        catch (Exception ex)
        {
            FileWatchLog.Write($"update apply failed: {ex.Message}");
        }
    }
}
