namespace TeltaTra.Services;

using System.IO.Pipes;

/// <summary>
/// One running copy per user. The first copy listens on a named pipe of its own; a later copy
/// hands it its files and exits. Which copy is first is decided through the pipe itself, by trying
/// to reach a listener: Mono shares neither a named Mutex nor a file-share lock between processes.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// Long enough to cover the moment in which the first copy opens the pipe again between two
    /// connections; a first start waits this long.
    /// </summary>
    private const int ConnectTimeoutMs = 300;

    private const byte Acknowledged = 1;

    private static readonly string PipeName = $"TeltaTra-{Environment.UserName}";

    private readonly NamedPipeClientStream? primary;
    private readonly CancellationTokenSource listening = new();

    private SingleInstance(NamedPipeClientStream? primary)
    {
        this.primary = primary;
    }

    /// <summary>True when no other copy was listening.</summary>
    public bool IsPrimary => primary == null;

    public static SingleInstance Acquire()
    {
        NamedPipeClientStream client = new(".", PipeName, PipeDirection.InOut);
        try
        {
            client.Connect(ConnectTimeoutMs);
            return new SingleInstance(client);
        }
        catch
        {
            client.Dispose();
            return new SingleInstance(null);
        }
    }

    /// <summary>
    /// Sends the files as full paths, resolved against this copy's working folder. True only once
    /// the first copy has acknowledged them.
    /// </summary>
    public bool TrySendFilesToPrimary(string[] args)
    {
        if (primary == null)
        {
            return false;
        }

        try
        {
            BinaryWriter writer = new(primary);
            writer.Write(args.Length);
            foreach (string arg in args)
            {
                writer.Write(Path.GetFullPath(arg));
            }

            writer.Flush();
            return primary.ReadByte() == Acknowledged;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Hands each list a later copy sends to <paramref name="onFiles"/>, on a background thread,
    /// until disposed. Only the first copy listens.
    /// </summary>
    public void StartListening(Action<IReadOnlyList<string>> onFiles)
    {
        if (IsPrimary)
        {
            Task.Run(() => ListenAsync(onFiles, listening.Token));
        }
    }

    private static async Task ListenAsync(Action<IReadOnlyList<string>> onFiles, CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream server = new(
                    PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Disposing the pipe is what ends a wait under Mono, which ignores the token.
                using (cancellation.Register(server.Dispose))
                {
                    await server.WaitForConnectionAsync(cancellation).ConfigureAwait(false);
                }

                BinaryReader reader = new(server);
                int count = reader.ReadInt32();
                List<string> paths = new();
                for (int i = 0; i < count; i++)
                {
                    paths.Add(reader.ReadString());
                }

                onFiles(paths);
                server.WriteByte(Acknowledged);
                server.Flush();
            }
            catch (Exception ex)
            {
                if (cancellation.IsCancellationRequested)
                {
                    return;
                }

                // A copy that went away mid-message; listen for the next one.
                FileWatchLog.Write($"single instance: {ex.Message}");
            }
        }
    }

    public void Dispose()
    {
        listening.Cancel();
        primary?.Dispose();
    }
}
