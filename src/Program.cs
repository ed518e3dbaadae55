/*
 * Entry point: after the Velopack startup hook runs, a secondary instance hands its command-line
 * files to the primary one and exits; otherwise it installs error reporting and runs the main
 * form.
 */
namespace TeltaTra;

using TeltaTra.Services;
using Velopack;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        VelopackApp.Build().Run();

        using var instance = SingleInstance.Acquire();

        if (!instance.IsPrimary && instance.TrySendFilesToPrimary(args))
        {
            return;
        }

        CrashReport.Install();
        FileWatchLog.Write("=== app started ===");
        ApplicationConfiguration.Initialize();

        MainForm form = new(args);

        // Listening starts only once the form is shown, so files from later instances reach a form
        // that already exists.
        form.Shown += (_, _) =>
            instance.StartListening(form.OpenFilesFromAnotherInstance);

        Application.Run(form);
    }
}
