namespace TeltaTra.Services;

/* Without this, an exception thrown on the UI thread would close the whole
process silently, giving no clue why. Instead the app keeps running and the
first exception is shown once in a dialog. */
internal static class CrashReport
{
    private static bool alreadyReported;

    internal static void Install()
    {
        // Must run before the first window is created, which is why Program installs this before
        // constructing MainForm.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        Application.ThreadException += (_, e) => Report(e.Exception);

        // Exceptions on other threads still end the process; this handler only gets the chance to
        // show the dialog first.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(e.ExceptionObject as Exception);
    }

    private static void Report(Exception? ex)
    {
        // Only the first exception is shown, so a cascade of failures does not stack dialogs.
        if (alreadyReported || ex == null) return;
        alreadyReported = true;
        try
        {
            MessageBox.Show(
                $"{ex.GetType().Name}: {ex.Message}\n\n" +
                "The app will keep running, but something just went wrong. Your open tabs are remembered, so restarting is safe.\n\n" +
                $"{ex.StackTrace}",
                "TeltaTra",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        catch
        {
            // If even the dialog fails (UI already gone), there is nothing
            // left to do but stay down quietly.
        }
    }
}
