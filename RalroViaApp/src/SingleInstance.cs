using System.IO.Pipes;
using System.Text.Json;

namespace RalroVia.App;

/// <summary>
/// One running program per user: a second start hands its file paths to the first over a named
/// pipe and ends.
/// </summary>
public static class SingleInstance
{
    private static readonly string PipeName = "RALROVIA-" + Environment.UserName;

    /// <summary>Sends the paths (made absolute) to a running instance; true when one took them.</summary>
    public static bool ForwardToRunning(IEnumerable<string> args)
    {
        var paths = args.Select(a => a.StartsWith('\u0005') ? a : Path.GetFullPath(a)).ToList();
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(300);
            JsonSerializer.Serialize(pipe, paths);
            pipe.Flush();
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Receives the batches of later starts; <paramref name="onPaths"/> runs on a background thread.</summary>
    public static void Listen(Action<List<string>> onPaths)
    {
        var t = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                    pipe.WaitForConnection();
                    using var ms = new MemoryStream();
                    pipe.CopyTo(ms);
                    var paths = JsonSerializer.Deserialize<List<string>>(ms.ToArray()) ?? [];
                    onPaths(paths);
                }
                catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
                {
                    Log.Error("single instance: " + e.Message);
                    Thread.Sleep(500);
                }
            }
        }) { IsBackground = true, Name = "single-instance" };
        t.Start();
    }
}
