/*
 * Builds the prompts for an agent that maintains a learner's mind maps, and checks the structured
 * reply that comes back. Compose reads the mode from the request parameters. For create, expand or
 * organize it writes a map prompt that lists the current tree through Tree; for chat it hands off
 * to ChatPrompt. Each path is paired with its own system text and JSON schema. Sanitize takes the
 * agent's parsed reply and the same request, reads the mode again, and rebuilds a bounded copy:
 * refs are pattern-checked, titles trimmed, duplicates dropped and counts capped, with
 * SanitizeChat handling the chat shape. Both public methods must receive the same request, because
 * the mode that chose the schema is also the one that chooses the sanitizer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Organizator.Services
{
    /// <summary>
    /// La carte mentale de ce que l'utilisateur veut apprendre est dressée, remaniée ou développée
    /// par l'agent, nœud par nœud ; en mode chat, l'agent propose ou révise des programmes.
    /// </summary>
    internal static class CortexGenre
    {
        /// <summary>
        /// The four modes: chat uses its own prompt, schema and sanitizer, while the other three
        /// share Schema, System and the node sanitizer.
        /// </summary>
        private static readonly string[] Modes = ["create", "expand", "organize", "chat"];
        /// <summary>
        /// The three proposal actions in the chat schema; SanitizeChat turns new or revise into
        /// none when the proposal has no usable steps or no title.
        /// </summary>
        private static readonly string[] Actions = ["none", "new", "revise"];
        /// <summary>
        /// Shape a ref, parent, target or attach must have to survive sanitizing: 1 to 40 ASCII
        /// letters, digits, underscores or hyphens, so "new1" passes while "new 1" or an empty
        /// string fails.
        /// </summary>
        private static readonly Regex Ref = new(@"^[A-Za-z0-9_-]{1,40}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Cap on map nodes, applied both to the nodes listed in the prompt and to the nodes kept
        /// from the reply.
        /// </summary>
        private const int MaxNodes = 160;
        /// <summary>
        /// Cap on program steps, applied to the draft shown in the chat prompt and to the steps
        /// kept from a chat proposal.
        /// </summary>
        private const int MaxSteps = 80;
        /// <summary>
        /// Number of most recent conversation turns repeated in the chat prompt.
        /// </summary>
        private const int ChatHistory = 12;

        /// <summary>
        /// Reply schema for the three map modes: a flat node list in which each node names its
        /// parent by ref, plus merge pairs and a note; additionalProperties false forbids any other
        /// field.
        /// </summary>
        private const string Schema = """
            {"type":"object","additionalProperties":false,
             "required":["nodes","merged","noteFr"],
             "properties":{
               "nodes":{"type":"array","description":"Noeuds, parents avant enfants, freres dans l'ordre d'affichage","items":
                 {"type":"object","additionalProperties":false,
                  "required":["ref","parent","title","summaryFr","query"],
                  "properties":{
                    "ref":{"type":"string","description":"Identifiant existant, ou new1, new2... pour un nouveau noeud"},
                    "parent":{"type":"string","description":"ref du parent ; vide pour la racine"},
                    "title":{"type":"string","description":"En francais, 2 a 6 mots"},
                    "summaryFr":{"type":"string","description":"Une phrase"},
                    "query":{"type":"string","description":"Mots-cles de recherche en anglais"}}}},
               "merged":{"type":"array","description":"organize : noeuds fusionnes","items":
                 {"type":"object","additionalProperties":false,
                  "required":["from","into"],
                  "properties":{"from":{"type":"string"},"into":{"type":"string"}}}},
               "noteFr":{"type":"string"}}}
            """;

        /// <summary>
        /// Inside this class the name System now means this constant, which is why ChatPrompt has
        /// to reach Math through global::System.
        /// </summary>
        private const string System = """
            Tu tiens le « cortex » d'un adulte francophone qui apprend l'anglais avec Organizator : des cartes mentales de ce qu'il veut savoir. Chaque carte a un nœud racine (le domaine, ex. « Mon cortex », « Bricolage », « Informatique ») et des nœuds de plus en plus précis ; chaque nœud deviendra un cours d'anglais d'une vingtaine de minutes, préparé à partir de sources de référence. Tu rends uniquement la fiche demandée.

            Règles des nœuds
            - title : en français, court (2 à 6 mots), précis, sans article inutile ni ponctuation finale (« La Rome antique », « Choisir une perceuse », « Les boucles en Python »). Un nœud = un sujet qui tient dans un cours ; trop large, découpe-le en sous-nœuds.
            - summaryFr : une phrase, ce que le nœud recouvre et ce qu'on y apprend.
            - query : 3 à 8 mots-clés en anglais pour la recherche du cours.
            - Frères ordonnés du fondamental à l'avancé (ou dans l'ordre chronologique, pour l'histoire) : l'ordre de la liste est l'ordre affiché.
            - Pas de doublon, pas de nœud vide de sens (« Divers », « Autres »), pas plus de 8 enfants par nœud : au-delà, regroupe sous un nœud intermédiaire.
            - ref : l'identifiant d'un nœud existant, tel que fourni ; pour un nouveau nœud, new1, new2… parent : la ref du parent (nouveau ou existant).

            Selon le mode
            - create : la carte n'a que sa racine. Dresse un plan de départ : 5 à 8 grands thèmes sous la racine, puis 2 à 4 sous-thèmes pour chacun, progressifs. Tiens compte de la description et des centres d'intérêt. N'inclus pas la racine.
            - expand : propose 3 à 5 sous-thèmes du nœud indiqué (parent = sa ref), qui ne répètent ni ses enfants existants ni d'autres nœuds de la carte. Rends seulement les nouveaux nœuds.
            - organize : rends la carte entière, chaque nœud existant une fois (sa ref), racine comprise (parent vide). Corrige ce qui cloche : doublons et quasi-doublons fusionnés (merged : from = le nœud absorbé, into = celui qui reste), nœuds mal placés déplacés sous le bon parent, intitulés harmonisés (garde le sens et les mots de l'utilisateur, corrige l'orthographe), nœud trop large découpé, groupe trop nombreux regroupé. Tu peux ajouter au plus 4 nouveaux nœuds pour combler un vide évident ou créer un regroupement. Ne change pas l'intitulé de la racine. Ne supprime rien sans le fusionner. Un programme (type program) garde ses étapes et leur ordre : n'y touche que pour corriger un intitulé ou fusionner un doublon évident.

            noteFr : une ou deux phrases pour l'utilisateur, en français, qui disent ce que tu as fait.

            Réponds uniquement par la fiche demandée.

            """;

        /// <summary>
        /// Builds the agent call for a request. Chat requests go straight to ChatPrompt. For the
        /// map modes the user message stacks the trimmed context, the mode, the map title and
        /// description, the user's request, the target node in expand mode, the current tree, and a
        /// closing instruction chosen by mode.
        /// </summary>
        public static AgentCall Compose(LearnRequest r)
        {
            var p = r.Params;
            string mode = LJ.Pick(LJ.Str(p, "mode", 20), Modes, "organize");
            if (mode == "chat") return new AgentCall("", ChatSystem, ChatSchema, ChatPrompt(r));
            var map = LJ.Obj(p, "map");

            var user = new StringBuilder();
            if (r.Context.Length > 0) user.Append(r.Context.Trim()).Append("\n\n");
            user.Append("Mode : ").Append(mode).Append(".\n");
            user.Append("Carte : « ").Append(LJ.Str(map, "title", 120)).Append(" »");
            string desc = LJ.Str(map, "description", 600);
            if (desc.Length > 0) user.Append(" — ce que l'utilisateur veut apprendre : ").Append(desc);
            user.Append(".\n");
            string req = LJ.Str(p, "request", 400);
            if (req.Length > 0) user.Append("Demande de l'utilisateur : ").Append(req).Append('\n');
            string node = LJ.Str(p, "node", 40);
            // The node ref is read in every mode but only written for expand, where the agent must
            // attach its new nodes under it.
            if (mode == "expand") user.Append("Nœud à développer : ").Append(node).Append(".\n");

            // Children are grouped by their parent string in input order, so siblings print in the
            // order the caller sent them. Roots are nodes whose parent is not the id of any listed
            // node: with A (parent ""), B (parent A) and C (parent X, absent), A and C each start
            // a tree and B prints under A.
            var nodes = LJ.Objects(p, "nodes").Take(MaxNodes).ToList();
            var byParent = nodes.GroupBy(n => LJ.Str(n, "parent", 40))
                                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            var ids = new HashSet<string>(nodes.Select(n => LJ.Str(n, "id", 40)), StringComparer.Ordinal);
            user.Append("\nCarte actuelle (ref | intitulé | état | origine | type) :\n");
            // Shared across all roots, so a node reachable from two places is printed only the
            // first time.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var root in nodes.Where(n => !ids.Contains(LJ.Str(n, "parent", 40))))
                Tree(user, root, byParent, seen, 0);

            // The default arm is the organize case, which asks for the whole map back rather than
            // only new nodes.
            user.Append(mode switch
            {
                "create" => "\nDressez le plan de départ de cette carte.",
                "expand" => "\nProposez les sous-thèmes de ce nœud.",
                _ => "\nRendez la carte entière, réorganisée et propre.",
            });

            return new AgentCall("", System, Schema, user.ToString());
        }

        /// <summary>
        /// Chat reply schema. Every proposal field is required even when action is none, so the
        /// prompt asks for empty strings and an empty steps list in that case; steps name their
        /// parent by ref, like map nodes.
        /// </summary>
        private const string ChatSchema = """
            {"type":"object","additionalProperties":false,
             "required":["reply","proposal","followUps"],
             "properties":{
               "reply":{"type":"string","description":"En francais, 2 a 6 phrases"},
               "proposal":{"type":"object","additionalProperties":false,
                 "required":["action","target","attach","title","summaryFr","query","steps"],
                 "properties":{
                   "action":{"type":"string","enum":["none","new","revise"]},
                   "target":{"type":"string","description":"revise : ref du programme existant"},
                   "attach":{"type":"string","description":"new : ref du noeud parent, vide pour la racine"},
                   "title":{"type":"string"},"summaryFr":{"type":"string"},"query":{"type":"string"},
                   "steps":{"type":"array","description":"Dans l'ordre d'etude, parents avant enfants","items":
                     {"type":"object","additionalProperties":false,
                      "required":["ref","parent","title","summaryFr","query"],
                      "properties":{"ref":{"type":"string"},
                        "parent":{"type":"string","description":"Vide pour une etape principale, sinon la ref de l'etape"},
                        "title":{"type":"string"},"summaryFr":{"type":"string"},"query":{"type":"string"}}}}}},
               "followUps":{"type":"array","items":{"type":"string"}}}}
            """;

        /// <summary>
        /// System text for chat mode, paired with ChatSchema in Compose and checked afterwards by
        /// SanitizeChat.
        /// </summary>
        private const string ChatSystem = """
            Tu es le conseiller de programmes du « cortex » d'un adulte francophone qui apprend l'anglais avec Organizator. Le cortex est une carte mentale de ce qu'il veut savoir ; il la remplit au fil de l'eau, en discutant avec toi. Un programme est une branche de la carte : une suite ordonnée d'étapes, chacune donnant un cours d'anglais d'une vingtaine de minutes, préparé à partir de sources de référence (encyclopédies, universités, musées, guides pratiques). Tu rends uniquement la fiche demandée.

            La conversation
            - reply : en français, en vouvoyant, bref (2 à 6 phrases), chaleureux et concret : ce que tu proposes et pourquoi cet ordre, ou la réponse à sa question. Pas de liste des étapes dans reply : elles sont dans proposal.
            - Quand la demande est assez claire, propose tout de suite un programme complet plutôt que de poser des questions ; pose au plus une question, seulement si la demande est vraiment ambiguë (et alors action = none).
            - followUps : 2 ou 3 relances courtes, à la première personne, que l'utilisateur pourrait envoyer (« Ajoute plus sur l'Égypte », « Fais-le plus court »).

            Le programme (proposal)
            - action : new pour un nouveau programme (ou pour réviser le brouillon en discussion, pas encore ajouté à la carte) ; revise pour modifier un programme déjà dans la carte (target = sa ref) ; none quand tu ne fais que répondre.
            - title : le nom du programme, en français (ex. « L'histoire de l'humanité », « Bricoler chez soi », « De l'ordinateur à l'IA ») ; summaryFr : une phrase ; query : mots-clés anglais.
            - steps : les étapes dans l'ordre où les étudier — chronologique pour l'histoire (ex. de la Préhistoire à aujourd'hui, puis les futurs possibles), du fondamental à l'avancé sinon. 6 à 14 étapes principales (parent vide), chacune avec 0 à 5 sous-étapes (parent = la ref de l'étape) quand elle est trop vaste pour un seul cours ; 60 étapes au plus en tout. Chaque étape : title en français, court (2 à 6 mots), summaryFr d'une phrase, query de 3 à 8 mots-clés anglais.
            - ref : pour une étape existante (programme de la carte ou brouillon), sa ref telle que fournie, pour la garder ; new1, new2… pour une nouvelle. Une révision rend le programme entier : une étape absente est retirée.
            - attach : pour un nouveau programme, la ref du nœud de la carte sous lequel le placer (un grand thème existant s'il s'y rattache clairement), sinon vide (sous la racine).
            - Tiens compte de la carte existante : ne refais pas un programme qui existe déjà (propose plutôt de le réviser), et des centres d'intérêt de l'utilisateur.
            - action = none : target, attach, title, summaryFr et query vides, steps vide.

            Réponds uniquement par la fiche demandée.

            """;

        /// <summary>
        /// Writes the chat user message in this order: context, map title, the current tree via
        /// AppendTree, the selected node, any unsaved draft program, the tail of the conversation,
        /// then the new message. Draft steps are listed with ref and parent so the agent can return
        /// the refs it keeps.
        /// </summary>
        private static string ChatPrompt(LearnRequest r)
        {
            var p = r.Params;
            var map = LJ.Obj(p, "map");
            var user = new StringBuilder();
            if (r.Context.Length > 0) user.Append(r.Context.Trim()).Append("\n\n");
            user.Append("Carte : « ").Append(LJ.Str(map, "title", 120)).Append(" ».\n");

            AppendTree(user, p, "Carte actuelle (ref | intitulé | état | origine | type ; program = un programme, step = une de ses étapes)");
            string node = LJ.Str(p, "node", 40);
            if (node.Length > 0) user.Append("\nNœud sélectionné par l'utilisateur (le sujet probable de son message) : ").Append(node).Append(".\n");

            var draft = LJ.Obj(p, "draft");
            var draftSteps = LJ.Objects(draft, "steps").Take(MaxSteps).ToList();
            // A draft with no steps is left out entirely, even if it has a title.
            if (draftSteps.Count > 0)
            {
                user.Append("\nBrouillon en discussion, pas encore ajouté à la carte : « ")
                    .Append(LJ.Str(draft, "title", 120)).Append(" »");
                string attach = LJ.Str(draft, "attach", 40);
                // The draft's attach point is shown only when set; otherwise the draft is
                // presented without a parent.
                if (attach.Length > 0) user.Append(", sous ").Append(attach);
                user.Append(" (ref | parent | intitulé) :\n");
                foreach (var s in draftSteps)
                    user.Append("- ").Append(LJ.Str(s, "ref", 40)).Append(" | ")
                        .Append(LJ.Str(s, "parent", 40)).Append(" | ").Append(LJ.Str(s, "title", 100)).Append('\n');
            }

            // Only the last ChatHistory turns are written: with 20 turns the Skip drops the first
            // 8 and keeps 12, with 5 turns it skips none.
            var history = LJ.Objects(p, "history").ToList();
            if (history.Count > 0)
            {
                user.Append("\nConversation jusqu'ici :\n");
                foreach (var t in history.Skip(global::System.Math.Max(0, history.Count - ChatHistory)))
                    user.Append(LJ.Str(t, "role", 10) == "user" ? "Utilisateur : " : "Toi : ")
                        .Append(LJ.Str(t, "text", 1200)).Append('\n');
            }

            user.Append("\nNouveau message de l'utilisateur : ").Append(LJ.Str(p, "message", 2000)).Append('\n');
            user.Append("\nRépondez, et proposez ou révisez un programme si c'est ce qu'il demande.");
            return user.ToString();
        }

        /// <summary>
        /// Same tree listing as the one built in Compose, used for the chat prompt: nodes are
        /// grouped by parent, roots are those whose parent is not a listed id, and every root goes
        /// through Tree with one shared seen set.
        /// </summary>
        private static void AppendTree(StringBuilder sb, JsonObject p, string heading)
        {
            var nodes = LJ.Objects(p, "nodes").Take(MaxNodes).ToList();
            var byParent = nodes.GroupBy(n => LJ.Str(n, "parent", 40))
                                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            var ids = new HashSet<string>(nodes.Select(n => LJ.Str(n, "id", 40)), StringComparer.Ordinal);
            sb.Append('\n').Append(heading).Append(" :\n");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var root in nodes.Where(n => !ids.Contains(LJ.Str(n, "parent", 40))))
                Tree(sb, root, byParent, seen, 0);
        }

        /// <summary>
        /// Checks a chat reply. Steps are kept in order when their ref matches Ref, their title is
        /// non-empty after trailing periods, semicolons and colons are trimmed, and the ref has not
        /// appeared before, up to MaxSteps.
        /// </summary>
        private static JsonObject SanitizeChat(JsonObject o)
        {
            string reply = LJ.Str(o, "reply", 3000);
            var prop = LJ.Obj(o, "proposal");
            string action = LJ.Pick(LJ.Str(prop, "action", 10), Actions, "none");

            // Example: steps a, b (parent a), b (parent c), d (parent z) give a as a main step, b
            // under a, and d as a main step; the second b is dropped.
            var steps = new JsonArray();
            var seenSteps = new HashSet<string>(StringComparer.Ordinal);
            foreach (var st in LJ.Objects(prop, "steps"))
            {
                string refId = LJ.Str(st, "ref", 40);
                // "Les boucles." becomes "Les boucles"; a title made only of such marks becomes
                // empty and the step is skipped.
                string title = LJ.Str(st, "title", 80).TrimEnd('.', ';', ':');
                string parent = LJ.Str(st, "parent", 40);
                // A step may only hang under a ref that was accepted earlier in the list. Its own
                // ref was just added to seenSteps, so parent != refId is what stops a step pointing at
                // itself. Any other parent falls back to "" and makes it a main step. For
                // duplicate refs, the first one wins.
                if (!Ref.IsMatch(refId) || title.Length == 0 || !seenSteps.Add(refId) || steps.Count >= MaxSteps) continue;
                steps.Add(new JsonObject
                {
                    ["ref"] = refId,
                    ["parent"] = seenSteps.Contains(parent) && parent != refId ? parent : "",
                    ["title"] = title,
                    ["summaryFr"] = LJ.Str(st, "summaryFr", 300),
                    ["query"] = LJ.Str(st, "query", 160),
                });
            }

            // Only trailing periods are trimmed from the program title. A new or revise proposal
            // with no kept step or no title becomes none. A reply that then has neither text nor
            // proposal is an error, but a proposal with an empty reply is still returned.
            string proposalTitle = LJ.Str(prop, "title", 80).TrimEnd('.');
            if (action != "none" && (steps.Count == 0 || proposalTitle.Length == 0)) action = "none";
            if (reply.Length == 0 && action == "none")
                throw new InvalidOperationException("L’agent n’a rien répondu.");

            string target = LJ.Str(prop, "target", 40), attach = LJ.Str(prop, "attach", 40);
            return new JsonObject
            {
                ["mode"] = "chat",
                ["reply"] = reply,
                ["proposal"] = new JsonObject
                {
                    ["action"] = action,
                    ["target"] = action == "revise" && Ref.IsMatch(target) ? target : "",
                    ["attach"] = action == "new" && Ref.IsMatch(attach) ? attach : "",
                    ["title"] = action == "none" ? "" : proposalTitle,
                    ["summaryFr"] = action == "none" ? "" : LJ.Str(prop, "summaryFr", 300),
                    ["query"] = action == "none" ? "" : LJ.Str(prop, "query", 160),
                    ["steps"] = action == "none" ? new JsonArray() : steps,
                },
                ["followUps"] = LJ.Array(LJ.Strings(o, "followUps", 3, 120)),
            };
        }

        /// <summary>
        /// Writes one node and then, depth first, its children, indented two spaces per level, as
        /// "- id | title | status | origin", with " | kind" added only when kind is non-empty. A
        /// node at depth 3 gets six spaces.
        /// </summary>
        private static void Tree(StringBuilder sb, JsonObject n, Dictionary<string, List<JsonObject>> byParent,
                                 HashSet<string> seen, int depth)
        {
            string id = LJ.Str(n, "id", 40);
            // Depth starts at 0, so at most nine levels print, and deeper nodes and their subtrees
            // are dropped. The seen check also ends any parent loop, because an id already printed
            // is not visited again.
            if (depth > 8 || !seen.Add(id)) return;
            sb.Append(new string(' ', depth * 2)).Append("- ").Append(id).Append(" | ")
              .Append(LJ.Str(n, "title", 100)).Append(" | ").Append(LJ.Str(n, "status", 20))
              .Append(" | ").Append(LJ.Str(n, "origin", 20));
            string kind = LJ.Str(n, "kind", 20);
            if (kind.Length > 0) sb.Append(" | ").Append(kind);
            sb.Append('\n');
            // Children are looked up by this node's id, which is the parent key the callers
            // grouped on.
            if (byParent.TryGetValue(id, out var kids)) foreach (var k in kids) Tree(sb, k, byParent, seen, depth + 1);
        }

        /// <summary>
        /// Checks a map reply, taking the mode from the request rather than from the reply. Nodes
        /// are kept in order when their ref and title are usable, the parent is empty or matches
        /// Ref, and the ref is new, up to MaxNodes. Parents are not checked against other kept
        /// nodes, so a parent may name an existing map node that is absent from the reply.
        /// </summary>
        public static JsonObject Sanitize(JsonObject o, LearnRequest r)
        {
            if (LJ.Pick(LJ.Str(r.Params, "mode", 20), Modes, "organize") == "chat")
                return SanitizeChat(o);

            var nodes = new JsonArray();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in LJ.Objects(o, "nodes"))
            {
                string refId = LJ.Str(n, "ref", 40);
                string title = LJ.Str(n, "title", 80).TrimEnd('.', ';', ':');
                string parent = LJ.Str(n, "parent", 40);
                if (!Ref.IsMatch(refId) || title.Length == 0) continue;
                // An empty parent is allowed; it marks a node placed at the root.
                if (parent.Length > 0 && !Ref.IsMatch(parent)) continue;
                // For duplicate refs the first occurrence wins and later ones are skipped, as are
                // all nodes once MaxNodes are kept.
                if (!seen.Add(refId) || nodes.Count >= MaxNodes) continue;
                nodes.Add(new JsonObject
                {
                    ["ref"] = refId,
                    ["parent"] = parent,
                    ["title"] = title,
                    ["summaryFr"] = LJ.Str(n, "summaryFr", 300),
                    ["query"] = LJ.Str(n, "query", 160),
                });
            }

            // Merge pairs need two well-formed, distinct refs; at most 30 are kept and the rest
            // are ignored.
            var merged = new JsonArray();
            foreach (var m in LJ.Objects(o, "merged"))
            {
                string from = LJ.Str(m, "from", 40), into = LJ.Str(m, "into", 40);
                if (!Ref.IsMatch(from) || !Ref.IsMatch(into) || from == into || merged.Count >= 30) continue;
                merged.Add(new JsonObject { ["from"] = from, ["into"] = into });
            }
            // A reply is rejected only when it has neither nodes nor merges, so a reply consisting
            // only of merges passes.
            if (nodes.Count == 0 && merged.Count == 0)
                throw new InvalidOperationException("L’agent n’a rendu aucun nœud.");

            return new JsonObject
            {
                ["mode"] = LJ.Pick(LJ.Str(r.Params, "mode", 20), Modes, "organize"),
                ["nodes"] = nodes,
                ["merged"] = merged,
                ["noteFr"] = LJ.Str(o, "noteFr", 400),
            };
        }
    }
}
