using System.Text.Json.Nodes;

namespace Organizator.Services;

/// <summary>Une demande d'apprentissage du tableau de bord : le genre (job), ses paramètres et
/// ce que l'on sait de l'apprenant.</summary>
public sealed record LearnRequest(string Job, JsonObject Params, string Context);

/// <summary>Un appel d'agent en mode programmatique : modèle ("" pour celui de l'agent), consigne
/// système, schéma JSON de la fiche et message.</summary>
public sealed record AgentCall(string Model, string System, string Schema, string User);

/// <summary>La commande d'une CLI d'agent : l'exécutable et ses premiers arguments.</summary>
public sealed record CommandLine(string FileName, IReadOnlyList<string> Arguments);

/// <summary>Le lancement d'une conversation hébergée.</summary>
public sealed record LiveLaunch(string Provider, string Cwd, string Title, string Context, string Model, string Effort);

/// <summary>Une conversation hébergée qui vient de démarrer.</summary>
public sealed record StartedSession(string SessionId, string Directory, long StartedAt, string? Notice);
