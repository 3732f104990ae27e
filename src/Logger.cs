using RemoteDesk.Agent.Service;

namespace RemoteDesk.Agent;

/// <summary>Appends timestamped lines to a log file in the data dir and echoes them to the console.</summary>
internal sealed class Logger
{
    private readonly string _path;
    private readonly object _gate = new();

    public Logger(string fileName)
    {
        _path = Path.Combine(Config.Dir, fileName);
    }

    public void Write(string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{Environment.ProcessId}] {message}";
        Console.WriteLine(line);
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Config.Dir);
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
