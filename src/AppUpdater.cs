using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Organizator.Services;

/// <summary>Mise à jour automatique d'Organizator, distribuée par Révizator.
/// <para>Le serveur expose <c>/api/organizator</c> (version + SHA-256) et
/// <c>/download/organizator</c> (l'installateur). Au démarrage, puis toutes les six
/// heures, on interroge. Si l'installateur EXISTE, on le télécharge derrière l'interface et
/// il s'installe à la FERMETURE (<c>/relaunch=1</c> sur la copie installée, pour revivre dans
/// la barre système). La version « portable » se met à jour à la main : elle alerte, sans
/// rien télécharger.</para>
/// <para>Un installateur n'est jamais exécuté pour vérifier une mise à jour. Son SHA-256 est
/// vérifié avant qu'il ne prenne son nom définitif.</para></summary>
public sealed class AppUpdater : IDisposable
{
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(20);

    private readonly string _dir;
    private readonly HostLog _log;
    private readonly Func<string> _serverUrl;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();

    private string _state = "idle";
    private string _latest = "";
    private string _error = "";
    private string _installer = "";
    private int _percent;
    private DateTimeOffset? _checkedAt;

    public AppUpdater(string dataDir, HostLog log, Func<string> serverUrl, bool enabled)
    {
        _dir = Path.Combine(dataDir, "updates");
        _log = log;
        _serverUrl = serverUrl;
        Current = ReleaseVersion.Current(null);
        // When updates are disabled, the copy behaves as portable and never downloads.
        Installed = enabled && IsInstalledCopy();
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        _http.DefaultRequestHeaders.UserAgent.Add(
            new System.Net.Http.Headers.ProductInfoHeaderValue("Organizator", ReleaseVersion.IsValid(Current) ? Current : "0.0.0"));
    }

    /// <summary>Version de l'application en cours d'exécution.</summary>
    public string Current { get; }

    /// <summary>Vrai pour la copie installée (<c>%LocalAppData%</c>), seule à s'installer d'elle-même.</summary>
    public bool Installed { get; }

    /// <summary>Relancer Organizator une fois l'installation faite (dans la barre système).</summary>
    public bool RelaunchWanted { get; set; }

    public bool Ready
    {
        get { lock (_lock) return _state == "ready" && File.Exists(_installer); }
    }

    /// <summary>État publié au tableau de bord, à chaque changement d'état ou de progression.</summary>
    public event Action<JsonObject>? Progress;

    public JsonObject Status()
    {
        lock (_lock)
            return new JsonObject
            {
                ["current"] = Current,
                ["latest"] = _latest,
                ["state"] = _state,
                ["percent"] = _percent,
                ["error"] = _error,
                ["installed"] = Installed,
                ["checkedAt"] = _checkedAt?.ToString("o") ?? "",
            };
    }

    public void Start()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(FirstDelay, _stop.Token).ConfigureAwait(false);
                while (!_stop.IsCancellationRequested)
                {
                    await CheckAsync().ConfigureAwait(false);
                    // The interval counts from the end of a check, so a long download pushes the
                    // next one back.
                    await Task.Delay(Every, _stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>Interroge le serveur ; télécharge seulement s'il propose mieux ET si un
    /// installateur existe. Si un autre contrôle (ou un téléchargement) va déjà, on rend
    /// l'état courant plutôt que de lancer le deuxième téléchargement.</summary>
    public async Task<JsonObject> CheckAsync()
    {
        // Waiting zero milliseconds never blocks. A second caller, whether the timer or the
        // dashboard, gets the current state instead of starting a parallel download.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return Status();
        try
        {
            // Une mise à jour déjà prête attend encore — ne pas la recontrôler, ni effacer son fichier.
            if (Ready) return Status();

            var server = (_serverUrl() ?? "").Trim().TrimEnd('/');
            if (server.Length == 0) { Set("noserver", "", ""); return Status(); }

            Set("checking", _latest, "");
            using var response = await _http
                .GetAsync(server + "/api/organizator", _stop.Token).ConfigureAwait(false);
            // A server without this endpoint is treated as having nothing newer, not as an error.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound) { Set("uptodate", "", ""); return Status(); }
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync(_stop.Token).ConfigureAwait(false);
            var info = JsonNode.Parse(body) as JsonObject;
            var latest = info?["version"]?.GetValue<string>() ?? "";
            var sha = (info?["sha256"]?.GetValue<string>() ?? "").ToLowerInvariant();
            var url = info?["url"]?.GetValue<string>() ?? "/download/organizator";
            // 64 hex characters is the length of a SHA-256 digest. The case is normalised here,
            // though HashMatches ignores it anyway.
            if (!ReleaseVersion.IsValid(latest) || sha.Length != 64)
                throw new InvalidDataException("reponse du serveur illisible");

            // Zero or below means the server offers the same version or an older one. Any file
            // left in the folder, even a partial one, is then discarded.
            if (ReleaseVersion.Compare(latest, Current) <= 0)
            {
                // Rien de plus récent : un installateur d'une version refusée n'y reste pas.
                if (Directory.Exists(_dir))
                    foreach (var stale in Directory.EnumerateFiles(_dir)) TryDelete(stale);
                Set("uptodate", latest, "");
                return Status();
            }

            // Copie « portable » : on prévient, on ne télécharge pas (elle ne s'installe pas).
            if (!Installed) { Set("available", latest, ""); return Status(); }

            await DownloadAsync(server + (url.StartsWith('/') ? url : "/" + url), latest, sha).ConfigureAwait(false);
            return Status();
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            return Status();
        }
        catch (Exception e)
        {
            // Un serveur injoignable au démarrage arrive presque à chaque lancement : pas une trace.
            _log.Warn("Mise a jour d'Organizator : " + e.Message);
            Set("error", _latest, e is HttpRequestException or TaskCanceledException ? "Serveur Révizator injoignable." : e.Message);
            return Status();
        }
        finally { _gate.Release(); }
    }

    private async Task DownloadAsync(string url, string version, string sha)
    {
        Directory.CreateDirectory(_dir);
        var target = Path.Combine(_dir, "Organizator-Setup-" + version + ".exe");
        // A file already present with the right hash is reused without downloading again.
        if (!File.Exists(target) || !HashMatches(target, sha))
        {
            Set("downloading", version, "");
            var part = target + ".part";
            using (var response = await _http
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _stop.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content
                    .ReadAsStreamAsync(_stop.Token).ConfigureAwait(false);
                await using (var file = File.Create(part))
                {
                    var buffer = new byte[81920];
                    long got = 0;
                    int lastStep = -1, read;
                    while ((read = await source.ReadAsync(buffer, _stop.Token).ConfigureAwait(false)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), _stop.Token).ConfigureAwait(false);
                        got += read;
                        // Computed in long before the cast, so large files don't overflow. For
                        // example, 40 MB received of 80 MB gives 50.
                        var percent = total > 0 ? (int)(got * 100 / total) : 0;
                        // Progress is published only when the percentage enters a new band of five
                        // points. For example, 4 to 5 or 9 to 10. So the dashboard gets about
                        // twenty events however many 80 KB chunks arrive. With an unknown length
                        // the percentage stays 0 throughout.
                        if (percent / 5 != lastStep / 5)
                        {
                            lastStep = percent;
                            lock (_lock) _percent = percent;
                            Progress?.Invoke(Status());
                        }
                    }
                }
            }
            // L'empreinte se vérifie AVANT le renommage : un installateur altéré n'arrive
            // jamais sous son nom définitif.
            if (!HashMatches(part, sha))
            {
                TryDelete(part);
                throw new InvalidDataException("installateur telecharge corrompu (empreinte SHA-256 differente)");
            }
            // The move happens only after the hash matched, so a file under the final name always
            // had the announced SHA-256.
            File.Move(part, target, overwrite: true);
        }

        // Comparison ignores case, as Windows paths do. Everything else is removed, including an
        // earlier .part or older installers.
        foreach (var stale in Directory.EnumerateFiles(_dir)
                     .Where(p => !string.Equals(p, target, StringComparison.OrdinalIgnoreCase)))
            TryDelete(stale);

        // The path is stored before the "ready" state is published, so anyone reacting to "ready"
        // already finds the installer through Ready.
        lock (_lock) _installer = target;
        _log.Info("Mise a jour d'Organizator " + version + " prete : installation a la fermeture");
        Set("ready", version, "");
    }

    /// <summary>Lance l'installateur prêt en mode silencieux ; <c>/relaunch=1</c> le fait
    /// relancer Organizator à la fin (dans la barre système, pas une fenêtre).</summary>
    public bool InstallOnExit()
    {
        string target;
        lock (_lock)
        {
            // The file is checked again because it can disappear between the download and the
            // close.
            if (_state != "ready" || !File.Exists(_installer)) return false;
            target = _installer;
        }
        try
        {
            var starter = new System.Diagnostics.ProcessStartInfo(target)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(target),
            };
            // ArgumentList passes each switch as a separate argument, with no manual quoting.
            foreach (var suppress in new[] { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/NOCANCEL" })
                starter.ArgumentList.Add(suppress);
            if (RelaunchWanted) starter.ArgumentList.Add("/relaunch=1");
            System.Diagnostics.Process.Start(starter);
            _log.Info("Installation de la mise a jour " + _latest + (RelaunchWanted ? ", puis relance" : ""));
            return true;
        }
        catch (Exception e)
        {
            _log.Warn("Installation de la mise a jour impossible : " + e.Message);
            return false;
        }
    }

    /// <summary>Installée = lancée depuis son dossier (%LocalAppData%). La copie portable vit
    /// ailleurs.</summary>
    private static bool IsInstalledCopy()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Organizator");
        // Trailing separators are removed so that "…\Organizator\" and "…\Organizator" compare
        // equal.
        return string.Equals(Path.GetDirectoryName(Path.GetFullPath(exe))?.TrimEnd('\\'),
            installed.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>SHA-256 d'un fichier comparé en hexadécimal, sans tenir compte de la casse.</summary>
    private static bool HashMatches(string path, string sha)
    {
        using var file = File.OpenRead(path);
        // Convert.ToHexString returns uppercase, hence the case-insensitive comparison.
        return Convert.ToHexString(SHA256.HashData(file)).Equals(sha, StringComparison.OrdinalIgnoreCase);
    }

    private void Set(string state, string latest, string error)
    {
        lock (_lock)
        {
            _state = state;
            _latest = latest;
            _error = error;
            if (state != "downloading") _percent = 0;
            // checkedAt only records a finished check, not its start or a download in progress.
            if (state != "checking" && state != "downloading") _checkedAt = DateTimeOffset.Now;
        }
        // Raised after the lock is released, so handlers never run while holding it.
        Progress?.Invoke(Status());
    }

    private void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _log.Warn("Fichier de mise a jour non supprime : " + e.Message); }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _http.Dispose();
    }
}
