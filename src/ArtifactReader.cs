using System.IO;

namespace Organizator.Services;

/// <summary>Les documents que l'agent montre à l'utilisateur.</summary>
public static class ArtifactReader
{
    /// <summary>Le chemin complet du document ; un chemin relatif part du dossier de travail.</summary>
    public static string Resolve(string path, string cwd)
    {
        try { return Path.GetFullPath(path, Path.GetFullPath(cwd)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { throw new InvalidOperationException("Chemin de fichier invalide : " + path); }
    }
}
