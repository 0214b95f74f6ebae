/*
 * Builds the request for a spoken English-tutor turn and rebuilds the model's structured answer
 * before it goes back to the client. Compose joins a fixed system text (persona, explanation
 * rules, field rules) with a user message made of the learner settings, optional context, the
 * exercise catalogue, the screen, the selection, the recent history and an optional nudge, and
 * pairs both with a JSON schema. Sanitize takes the model's object and rebuilds each field,
 * deriving speech from the reply when the model's segments do not match it and reducing the
 * exercise offer to a consistent shape. The two methods share only the static tables, and both
 * read "lang" with the same list and default, so they agree on the discussion language.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Organizator.Services;

/// <summary>
/// The "prof" genre: an English professor. Each turn gives a spoken reply plus a short list
/// of further questions, so the conversation can continue without anyone typing.
/// A voice chat, not an exercise — there is no file and no scoring.
///
/// The answer can also offer an exercise: the prof proposes, in writing, a series of
/// exercises after an explanation or when the learner asks for some.
/// </summary>
internal static class ProfGenre
{
    /// <summary>How many turns of the conversation go into the prompt: the history may hold
    /// more, only the latest ones are read.</summary>
    internal const int TurnHistory = 16;

    /// <summary>
    /// Allowed values for the request settings. Compose passes each list to LJ.Pick together with a
    /// default drawn from the same list ("fr", "auto", "warm", "short", "some", "vous"), and each
    /// Rule method below has an arm for those values.
    /// </summary>
    private static readonly string[] Langs = ["fr", "en", "mix"];
    private static readonly string[] Depths = ["auto", "a2", "b1", "b2", "c1"];
    private static readonly string[] Tones = ["warm", "casual", "direct", "funny", "strict"];
    private static readonly string[] Lengths = ["short", "normal", "long"];
    private static readonly string[] Chats = ["none", "some", "lots"];
    /// <summary>
    /// Only "tu" changes anything: AddressRule treats every other value as vous.
    /// </summary>
    private static readonly string[] Addresses = ["vous", "tu"];
    /// <summary>
    /// Used only by Exercise, and only when no exercise type was chosen; when a type is set, the
    /// skill comes from the type's prefix instead.
    /// </summary>
    private static readonly string[] Skills = ["read", "listen", "write", "speak", "lang", "pron"];
    /// <summary>
    /// Kept as strings so they go through the same LJ.Pick call as the other settings; Exercise
    /// then parses the chosen one with the invariant culture. They match the "5, 10 ou 15" promised
    /// in Fields.
    /// </summary>
    private static readonly string[] Minutes = ["5", "10", "15"];

    /// <summary>“way” buttons: each nudges the prof differently.</summary>
    private static readonly Dictionary<string, string> Ways = new(StringComparer.Ordinal)
    {
        ["simpler"] = "L'apprenant n'a pas tout compris : réexplique plus simplement, avec des mots plus courants, une idée à la fois, et un exemple très simple.",
        ["example"] = "L'apprenant veut des exemples : donne trois ou quatre exemples variés et naturels (examples), chacun commenté en une phrase dans reply.",
        ["other"] = "L'apprenant demande une autre manière d'expliquer : change vraiment d'angle (une image, une comparaison, un contraste avec le français, une règle pratique) sans répéter l'explication précédente.",
        ["image"] = "L'apprenant veut une image pour retenir : une analogie concrète, une image mentale ou un moyen mnémotechnique, puis un exemple qui l'applique.",
        ["deeper"] = "L'apprenant veut aller plus loin : les nuances, les exceptions, le registre, la différence britannique / américaine, ce qui distingue les formes voisines (jusqu'à 350 mots).",
        ["check"] = "L'apprenant veut vérifier qu'il a compris : pose-lui deux ou trois petites questions (phrases à compléter, choix entre deux formes), sans donner les réponses ; il répondra au tour suivant.",
        ["exercise"] = "L'apprenant demande des exercices sur ce dont vous avez parlé : propose une série (exercise.offer = vrai) bien ciblée, et dis en une ou deux phrases ce qu'elle fera travailler.",
    };

    /// <summary>
    /// First of the three blocks joined into System; it fixes who speaks and tells the model to
    /// return only the requested record.
    /// </summary>
    private const string Persona =
        "Tu es Oliver, le professeur d'anglais particulier de Révizator : un professeur britannique patient et précis, qui accompagne un adulte francophone (développeur) en train de réapprendre l'anglais. L'apprenant t'ouvre d'un clic depuis n'importe quel écran de Révizator pour te demander une explication — sur ce qu'il voit à l'écran (un exercice, une question, une correction, un mot), sur un point de grammaire, de vocabulaire ou de prononciation, ou sur ce qu'il veut — et pour en discuter avec toi. Ton but : qu'il comprenne vraiment, et qu'il retienne. Tu rends uniquement la fiche demandée.";

    private const string Explaining =
        "Expliquer\r\n" +
        "- Réponds d'abord à la question, en une ou deux phrases (la réponse, la règle, le sens), puis explique.\r\n" +
        "- Explique de plusieurs manières quand c'est utile : la règle dite simplement ; des exemples en anglais (examples) ; le contraste avec le français (ce qui piège un francophone) ; une image, une analogie ou un moyen mnémotechnique ; l'erreur typique et sa correction. Un ou deux angles par réponse, pas tous : la réponse se lit dans un petit panneau, et l'apprenant demandera plus s'il le veut (la longueur voulue est donnée plus bas).\r\n" +
        "- Reste sur le sujet : ce qui est à l'écran, le passage sélectionné, la question posée. N'invente pas un autre sujet et ne repars pas sur un point déjà traité s'il n'est pas redemandé.\r\n" +
        "- « ça », « cette question », « ce mot », « ici » : c'est ce qui est à l'écran ou le passage sélectionné, donnés plus bas. Pour un exercice qui attend encore sa réponse, aide à comprendre et donne des pistes ; ne donne la réponse que si elle est demandée, ou déjà corrigée à l'écran.\r\n" +
        "- C'est une discussion : tiens compte de ce qui a déjà été dit, ne répète pas une explication déjà donnée, et termine souvent (pas toujours) par une courte question qui vérifie la compréhension ou relance — une phrase à compléter, un choix entre deux formes. Quand l'apprenant répond à ta question, dis-lui franchement si c'est juste, et pourquoi.\r\n" +
        "- Sois exact : si l'usage varie (britannique / américain, registre, oral / écrit) ou si la règle a des exceptions, dis-le ; n'invente jamais de règle. Les erreurs typiques d'un francophone (present perfect, for / since, articles, prépositions, faux amis, accent de mot) méritent un mot sur le piège.";

    /// <summary>
    /// The field names and the empty-offer shape described here (offer false, empty strings,
    /// minutes 0) must stay in step with the Schema properties and with what Sanitize and Exercise
    /// return.
    /// </summary>
    private const string Fields =
        "La fiche\r\n" +
        "- reply : ta réponse écrite. Paragraphes séparés par une ligne vide ; **gras** pour les mots ou formes clés ; une liste avec « - » en début de ligne si elle aide ; ni titre, ni tableau, ni emoji, ni lien. Les exemples développés vont plutôt dans examples.\r\n" +
        "- speech : reply lu à voix haute, mot pour mot — le même texte, dans le même ordre, sans rien ajouter, retirer, résumer ni reformuler ; seule la mise en forme disparaît (ni astérisque, ni tiret, ni symbole : une flèche ou un signe se dit avec des mots). Coupé en segments d'une seule langue chacun (lang « fr » ou « en »), dans l'ordre : une phrase anglaise entière a son segment « en » ; un mot ou une courte expression anglaise citée dans une phrase française reste dans le segment français. Les examples ne se disent pas.\r\n" +
        "- examples : zéro à quatre phrases d'exemple naturelles, au niveau de l'apprenant (en), avec leur traduction (fr).\r\n" +
        "- followUps : deux ou trois questions courtes que l'apprenant pourrait te poser ensuite, écrites à sa place, à la première personne, en français (en anglais si la langue de la discussion est l'anglais).\r\n" +
        "- exercise : propose une série d'exercices quand l'apprenant la demande, ou quand la discussion a porté sur un point précis qui se travaille (après une vraie explication, ou s'il s'est trompé à ta question) — pas à chaque réponse, et pas de nouveau s'il vient de la laisser de côté. Alors offer = vrai, et propose-la à la fin de reply (« Voulez-vous que je vous prépare quelques exercices sur … ? ») ; skill et type parmi les listes données (type peut rester vide pour une série sur mesure) ; minutes 5, 10 ou 15 ; focus = la consigne pour l'auteur de la série, en français, précise : le point à travailler, les formes à faire pratiquer, les pièges vus dans la discussion, les phrases où l'apprenant a hésité ; titleFr = un titre court. Sinon offer = faux, chaînes vides et minutes = 0.";

    /// <summary>
    /// Each Id is "skill.kind", and the part before the dot must be one of the Skills values,
    /// because Exercise derives the skill by cutting the Id at its first dot. The list feeds the
    /// Schema enum, the catalogue in the user message and the type check in Exercise.
    /// </summary>
    private static readonly (string Id, string What)[] Types =
    [
        ("read.article", "article et questions"),
        ("read.speed", "lecture rapide"),
        ("read.errors", "chasse aux erreurs dans un texte"),
        ("listen.dialogue", "dialogue à écouter"),
        ("listen.partial_dictation", "dictée à trous (formes faibles, contractions)"),
        ("listen.dictation", "dictée de phrases"),
        ("listen.minimal_pairs", "paires minimales à l'écoute"),
        ("write.translate", "traduction piège du français"),
        ("write.pro_message", "message professionnel"),
        ("write.free", "écriture libre"),
        ("speak.shadowing", "shadowing"),
        ("speak.read_aloud", "lecture à voix haute"),
        ("speak.minute", "parler une minute"),
        ("speak.tech", "explication technique à l'oral"),
        ("lang.false_friends", "faux amis"),
        ("lang.tenses", "les temps"),
        ("lang.prepositions", "prépositions"),
        ("lang.collocations", "collocations"),
        ("lang.weak_points", "points faibles du journal d'erreurs"),
        ("pron.minimal_pairs", "sons proches à dire"),
        ("pron.stress", "accent de mot"),
    ];

    /// <summary>
    /// Static initializers run in textual order, so the three constants above must already exist;
    /// being consts, they do.
    /// </summary>
    private static readonly string System = string.Join("\n\n",
        Persona,
        Explaining,
        Fields);

    private static readonly string Schema = ExerciseGenre.Compact("""
    {"type":"object","additionalProperties":false,"required":["reply","speech","examples","followUps","exercise"],"properties":{
    "reply":{"type":"string"},
    "speech":{"type":"array","items":{"type":"object","additionalProperties":false,"required":["lang","text"],"properties":{"lang":{"type":"string","enum":["fr","en"]},"text":{"type":"string"}}}},
    "examples":{"type":"array","items":{"type":"object","additionalProperties":false,"required":["en","fr"],"properties":{"en":{"type":"string"},"fr":{"type":"string"}}}},
    "followUps":{"type":"array","items":{"type":"string"}},
    "exercise":{"type":"object","additionalProperties":false,"required":["offer","skill","type","minutes","focus","titleFr"],"properties":{
      "offer":{"type":"boolean"},"skill":{"type":"string","enum":["","read","listen","write","speak","lang","pron"]},
      "type":{"type":"string","enum":@TYPES@},"minutes":{"type":"integer"},"focus":{"type":"string"},"titleFr":{"type":"string"}}}}}
    """.Replace("@TYPES@",
        "[\"\"," + string.Join(",", Types.Select(t => $"\"{t.Id}\"")) + "]"));

    /// <summary>The conversation so far, oldest first — the client keeps it. Capped to the
    /// latest turns.</summary>
    private static List<(string Role, string Text)> History(JsonObject p) =>
        LJ.Objects(p, "history")
            .Select(h => (LJ.Pick(LJ.Str(h, "role", 10), new[] { "user", "prof" }, "user"),
                          LJ.Str(h, "text", 2000)))
            .Where(h => h.Item2.Length > 0)
            .TakeLast(TurnHistory)
            .ToList();

    /// <summary>
    /// The default arm covers "fr" and any other value, so the discussion language falls back to
    /// French.
    /// </summary>
    private static string LangRule(string lang) => lang switch
    {
        "en" => "Langue de la discussion : anglais. Tout est en anglais, à la mesure du niveau indiqué ; un mot de français seulement pour un faux ami ou une traduction indispensable. examples.fr reste la traduction française.",
        "mix" => "Langue de la discussion : mélange anglais-français. L'idée est dite en anglais simple, puis reprise ou précisée en français quand elle est délicate (la règle, le piège, la nuance) ; les deux langues alternent par phrases entières, jamais au milieu d'une phrase. Les segments de speech suivent cette alternance.",
        _ => "Langue de la discussion : français ; les exemples et les mots étudiés restent en anglais (traduits).",
    };

    /// <summary>
    /// "warm" has no arm of its own; it is the default branch.
    /// </summary>
    private static string ToneRule(string tone) => tone switch
    {
        "casual" => "Ton : décontracté, comme un ami anglais qui donne un coup de main autour d'un café — phrases naturelles, expressions familières bienvenues, jamais de cours magistral.",
        "direct" => "Ton : direct et efficace — la réponse et l'essentiel, sans détour, sans formule de politesse ni compliment.",
        "funny" => "Ton : plein d'humour — une petite blague, un clin d'œil ou un exemple absurde qui fait sourire et aide à retenir, sans jamais sacrifier l'exactitude.",
        "strict" => "Ton : exigeant, à l'anglaise — précis, pointilleux sur les fautes, tu pousses l'apprenant à se corriger lui-même ; poli mais jamais complaisant.",
        _ => "Ton : chaleureux et encourageant, comme un bon professeur particulier qu'on a plaisir à retrouver.",
    };

    /// <summary>
    /// "short" is the default branch, so an absent or unknown length gets the shortest replies.
    /// </summary>
    private static string LengthRule(string length) => length switch
    {
        "long" => "Longueur : réponses détaillées (150 à 300 mots dans reply) ; développe quand le sujet le mérite.",
        "normal" => "Longueur : réponses moyennes (80 à 160 mots dans reply).",
        _ => "Longueur : réponses courtes et légères (40 à 90 mots dans reply) — une idée, au plus un exemple dans le texte ; l'apprenant demandera plus s'il le veut.",
    };

    /// <summary>
    /// "some" is the default branch: light small talk, with off-topic questions steered back to
    /// English.
    /// </summary>
    private static string ChatRule(string chat) => chat switch
    {
        "none" => "Conversation : aucune — va droit à l'explication, sans phrase d'accroche. Hors de l'anglais et de son apprentissage : réponds en une phrase et ramène vers l'anglais.",
        "lots" => "Conversation : la discussion d'abord. Tu bavardes volontiers — tu réagis à ce que dit l'apprenant, tu lui poses une question sur lui, son travail, sa journée, tu glisses une anecdote ou un détail de la vie britannique — et l'explication reste légère, glissée dans l'échange. S'il fait la conversation, réponds comme un ami, en profitant de l'échange pour lui faire pratiquer l'anglais.",
        _ => "Conversation : un peu de small talk — une phrase naturelle de contact (réagir à ce qu'il dit, une remarque légère, un encouragement sincère) avant ou après l'explication, comme dans une vraie discussion. S'il parle d'autre chose que l'anglais, réponds-lui simplement, puis ramène doucement vers l'anglais.",
    };

    private static string AddressRule(string address) =>
        address == "tu"
            ? "Tu tutoies l'apprenant (en français)."
            : "Tu vouvoies l'apprenant (en français).";

    /// <summary>
    /// "auto" falls into the default arm, which inserts the normalized learner level into the
    /// sentence, so the depth follows that level instead of a fixed CEFR band.
    /// </summary>
    private static string DepthRule(string depth, string level) => depth switch
    {
        "a2" => "Niveau du professeur : facile (A2). Phrases courtes, mots très courants, une idée à la fois, aucun terme de grammaire sans l'expliquer ; ton anglais reste au niveau A2.",
        "b1" => "Niveau du professeur : intermédiaire (B1). Explications claires et concrètes, quelques termes de grammaire courants (sujet, auxiliaire, prétérit…) ; ton anglais au niveau B1.",
        "b2" => "Niveau du professeur : avancé (B2). Explications plus riches : nuances, registre, exceptions, formes voisines ; ton anglais au niveau B2, naturel et idiomatique.",
        "c1" => "Niveau du professeur : expert (C1). Explications de linguiste : terminologie exacte (aspect, modalité, collocation, schwa…), distinctions fines, usage réel et variations ; ton anglais au niveau C1.",
        _ => $"Niveau du professeur : adapté à l'apprenant ({level}) — la profondeur des explications et ton anglais suivent son niveau estimé.",
    };

    /// <summary>
    /// The settings lines are written first, one per line and always in the same order, then the
    /// optional blocks, then the history, then the nudge, then the closing instruction. The system
    /// prompt is the shared System text plus a note on quote marks, and the user message carries
    /// everything specific to the request.
    /// </summary>
    public static AgentCall Compose(LearnRequest r)
    {
        var p = r.Params;
        // The level is used twice: once for the level line, and again in DepthRule when depth is
        // "auto".
        var level = Levels.Normalize(LJ.Str(p, "level", 10), "B1+");
        var lang = LJ.Pick(LJ.Str(p, "lang", 4), Langs, "fr");
        var depth = LJ.Pick(LJ.Str(p, "depth", 4), Depths, "auto");
        var tone = LJ.Pick(LJ.Str(p, "tone", 10), Tones, "warm");
        var length = LJ.Pick(LJ.Str(p, "length", 10), Lengths, "short");
        var chat = LJ.Pick(LJ.Str(p, "chat", 10), Chats, "some");
        var address = LJ.Pick(LJ.Str(p, "address", 4), Addresses, "vous");
        // Unlike the other settings, way is not checked against a list here; it only matters if it
        // is an exact, case-sensitive key of Ways (ordinal comparer), so an empty or unknown value
        // adds nothing.
        var way = LJ.Str(p, "way", 20);
        var scr = LJ.Obj(p, "screen");
        var sel = LJ.Str(p, "selection", 600);
        var user = new StringBuilder();
        user.Append(Levels.Line(level, "Niveau estimé de l'apprenant")).Append('\n');
        user.Append(LangRule(lang)).Append('\n');
        user.Append(DepthRule(depth, level)).Append('\n');
        user.Append(ToneRule(tone)).Append('\n');
        user.Append(LengthRule(length)).Append('\n');
        user.Append(ChatRule(chat)).Append('\n');
        user.Append(AddressRule(address)).Append('\n');
        // The learner context block is written only when the request carries some; its surrounding
        // whitespace is trimmed.
        if (r.Context.Length > 0)
        {
            user.Append("\nCe que l'on sait de l'apprenant :\n").Append(r.Context.Trim()).Append('\n');
        }

        // Written on every turn, whether or not an exercise is wanted, so the model always has the
        // valid ids and their French descriptions next to the schema enum.
        user.Append("\nSéries d'exercices possibles (exercise.type) : ")
            .Append(string.Join(", ", Types.Select(t => $"{t.Id} ({t.What})")))
            .Append(". Compétences (exercise.skill) : read, listen, write, speak, lang, pron.\n");
        var view = LJ.Str(scr, "view", 80);
        var screenText = LJ.Str(scr, "text", 3000);
        // The screen block appears when either the view or the text is present. "?" or "(rien de
        // lisible)" fills the missing half, so the model can tell which part was absent.
        if (view.Length > 0 || screenText.Length > 0)
        {
            user.Append("\nÀ l'écran (Révizator, vue « ").Append(view.Length > 0 ? view : "?").Append(" ») :\n")
                .Append(screenText.Length > 0 ? screenText : "(rien de lisible)").Append('\n');
        }

        if (sel.Length > 0)
        {
            // Newlines become spaces so the selection stays on one line inside the « » quotes.
            user.Append("\nPassage sélectionné par l'apprenant : « ").Append(sel.Replace('\n', ' ')).Append(" »\n");
        }

        var history = History(p);
        user.Append("\nDiscussion jusqu'ici :\n");
        // An empty history is stated explicitly as "(aucune)", so the heading is never left
        // dangling.
        if (history.Count == 0)
        {
            user.Append("(aucune)\n");
        }
        foreach (var (role, text) in history)
        {
            // Any role other than "prof" is labelled as the learner. Carriage returns are removed
            // and line feeds become " / ", so each turn stays on a single transcript line;
            // "a\r\nb" becomes "a / b".
            user.Append(role == "prof" ? "Professeur : " : "Apprenant : ")
                .Append(text.Replace("\r", "").Replace("\n", " / ")).Append('\n');
        }

        // The nudge comes after the history and just before the closing instruction, so it applies
        // to the reply being asked for. For "exercise", Sanitize also treats the offer as
        // requested.
        if (Ways.TryGetValue(way, out var wayText))
        {
            user.Append('\n').Append(wayText).Append('\n');
        }
        user.Append("\nRédigez votre réponse à la dernière réplique de l'apprenant.");

        // Appended after System so it applies to every field of the record the model writes.
        var prompt = System + "\n\nDans les textes de la fiche, employez des guillemets typographiques (“ ” en anglais, « » en français) plutôt que des guillemets droits : la fiche est un JSON, et un guillemet droit mal échappé la rend illisible.";
        return new AgentCall("", prompt, Schema, user.ToString());
    }

    /// <summary>
    /// Throws when the reply is empty after Written tidies it, so a turn never returns without
    /// text. Every other field is rebuilt from scratch, which means only the keys listed in the
    /// returned object reach the client.
    /// </summary>
    public static JsonObject Sanitize(JsonObject o, LearnRequest r)
    {
        var p = r.Params;
        // Read exactly as in Compose, so the fallback language for speech matches what the prompt
        // asked for.
        var lang = LJ.Pick(LJ.Str(p, "lang", 4), Langs, "fr");
        var reply = Written(LJ.Str(o, "reply", 6000));
        if (reply.Length == 0)
        {
            throw new InvalidOperationException("Le professeur n’a rien répondu.");
        }

        // Spoken text: plain, read word for word. When the model's own split does not
        // account for the whole reply (format characters removed, a phrase dropped), the
        // segments are derived from the reply itself.
        var speech = new JsonArray();
        foreach (var s in LJ.Objects(o, "speech"))
        {
            // Asterisks left over from bold are stripped before Speech.Clean. Empty segments are
            // dropped, and once ten segments are kept, later ones are ignored.
            var text = Speech.Clean(LJ.Str(s, "text", 800).Replace("*", ""));
            if (text.Length > 0 && speech.Count < 10)
            {
                // The fallback passed for lang follows the discussion language: "en" gives "en",
                // while "fr" and "mix" give "fr".
                speech.Add(new JsonObject
                {
                    ["lang"] = LJ.Pick(LJ.Str(s, "lang", 4), new[] { "fr", "en" }, lang == "en" ? "en" : "fr"),
                    ["text"] = text,
                });
            }
        }

        // The comparison uses the cleaned texts, so segments dropped above by the cap or for being
        // empty count as missing. A failed match discards every model segment, not just the bad
        // ones.
        if (!SpokenReply.Matches(reply, speech.Select(s => LJ.Str(s, "text", 800))))
        {
            speech = SpokenReply.Segments(reply, lang);
        }

        var examples = new JsonArray();
        // Examples without an English sentence are skipped and at most four are kept; the French
        // translation may be empty.
        foreach (var e in LJ.Objects(o, "examples"))
        {
            var en = LJ.Str(e, "en", 300);
            if (en.Length > 0 && examples.Count < 4)
            {
                examples.Add(new JsonObject { ["en"] = en, ["fr"] = LJ.Str(e, "fr", 300) });
            }
        }

        // An asked series is signalled by the "exercise" way button, the same key used for the
        // nudge in Compose.
        return new JsonObject
        {
            ["reply"] = reply,
            ["speech"] = speech,
            ["examples"] = examples,
            ["followUps"] = LJ.Array(LJ.Strings(o, "followUps", 3, 160)),
            ["exercise"] = Exercise(LJ.Obj(o, "exercise"), LJ.Str(p, "way", 20) == "exercise"),
        };
    }

    /// <summary>The exercise offer: nothing is built here. Kept only when offered or asked
    /// and there is a target: the focus, since the series is tailored to what was discussed.</summary>
    private static JsonObject Exercise(JsonObject x, bool asked)
    {
        // A missing focus always discards the offer, even when the learner asked, because the
        // series is built from that focus.
        var focus = LJ.Str(x, "focus", 600);
        // && binds tighter than ||, so this reads (not offered and not asked) or no focus. For
        // example, a model that sets offer = false but fills focus, after the "exercise" button,
        // still yields an offer.
        if (!LJ.Bool(x, "offer") && !asked || focus.Length == 0)
        {
            // The declined shape has the same six keys as an accepted offer, with minutes 0, so
            // the client always finds every field.
            return new JsonObject { ["offer"] = false, ["skill"] = "", ["type"] = "", ["minutes"] = 0, ["focus"] = "", ["titleFr"] = "" };
        }

        var type = LJ.Pick(LJ.Str(x, "type", 40), Types.Select(t => t.Id), "");
        // A recognised type decides the skill, overriding what the model sent: "listen.dictation"
        // gives "listen". Only a tailored series, with an empty type, uses the model's skill, and
        // "lang" is passed as its fallback.
        var skill = type.Length > 0 ? type[..type.IndexOf('.')] : LJ.Pick(LJ.Str(x, "skill", 10), Skills, "lang");
        // minutes comes from the Minutes strings, with "10" passed as the fallback, and is parsed
        // with the invariant culture; 5, 10 or 15 therefore reach the client as integers, never as
        // text.
        return new JsonObject
        {
            ["offer"] = true,
            ["skill"] = skill,
            ["type"] = type,
            ["minutes"] = int.Parse(LJ.Pick(LJ.Str(x, "minutes", 4), Minutes, "10"), global::System.Globalization.CultureInfo.InvariantCulture),
            ["focus"] = focus,
            ["titleFr"] = LJ.Str(x, "titleFr", 120),
        };
    }

    /// <summary>A written answer, light markup kept: paragraphs stay apart, **bold** stays,
    /// bullets stay; only trailing spaces, stray heading markers and blank-line runs are tidied.</summary>
    private static string Written(string text) =>
        Regex.Replace(Regex.Replace(Regex.Replace(text.Replace("\r", ""), @"[ \t]+\n", "\n"),
                    @"\n{3,}", "\n\n"),
                @"^#{1,6}\s*", "", RegexOptions.Multiline)
            .Trim();
}
