using System.Globalization;
using System.IO;

namespace Organizator.Services;

/// <summary>Le journal d'Organizator : des lignes horodatées ajoutées à un seul fichier,
/// depuis n'importe quel thread.</summary>
public sealed class HostLog(string path)
{
    readonly object _gate = new();

    public void Info(string message) => Append("INFO", message);

    public void Warn(string message) => Append("WARN", message);

    public void Error(string message, Exception e) => Append("ERROR", message + " : " + e);

    void Append(string level, string message)
    {
        var line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message + Environment.NewLine;
        lock (_gate)
        {
            // A log that can't be written must never take the program down with it.
            try { File.AppendAllText(path, line); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
