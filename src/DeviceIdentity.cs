using RemoteDesk.Agent.Service;

namespace RemoteDesk.Agent;

public static class DeviceIdentity
{
    /// <summary>
    /// Reads a stable per-install GUID from data\device.id (preferred) or the
    /// legacy location next to the agent image. Generates and persists a new
    /// one at the first location where none is usable and writing succeeds.
    /// </summary>
    public static string LoadOrCreate(Action<string> log)
    {
        var dataPath = Path.Combine(Config.Dir, "device.id");
        var legacyPath = Path.Combine(AppContext.BaseDirectory, "device.id");
        // The data path is tried first. If it has no file, a usable legacy id is kept; otherwise a
        // new id is created there.
        foreach (var path in new[] { dataPath, legacyPath })
        {
            try
            {
                if (File.Exists(path))
                {
                    var text = File.ReadAllText(path).Trim();
                    // Trim tolerates a trailing newline, and the id is returned in the GUID's own
                    // "D" format whatever the file's casing or braces.
                    if (Guid.TryParse(text, out var g))
                        return g.ToString();
                    // The corrupt file is overwritten by the new id written below.
                    log("ignoring corrupt device.id at " + path);
                }
                else if (path == dataPath && File.Exists(legacyPath) && Guid.TryParse(File.ReadAllText(legacyPath).Trim(), out _))
                    continue;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var id = Guid.NewGuid().ToString();
                File.WriteAllText(path, id);
                log("created new device id at " + path);
                return id;
            }
            catch (Exception ex)
            {
                // On any error the next location is tried.
                log("cannot use " + path + ": " + ex.Message);
            }
        }
        log("WARNING: no writable location for device.id — using a transient id");
        // This id changes on every start.
        return Guid.NewGuid().ToString();
    }
}
