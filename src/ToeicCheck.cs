using System.Text;
using System.Text.Json.Nodes;

namespace Organizator.Services
{
	/// <summary>
	/// The reviser's control of the toeic module.
	/// For each question a second reader answers again from the audio, the graphic or the passage
	/// and judges the question itself: the choice, the options any defensible reading would accept,
	/// the confidence and any issue. When the set carries support, a second pass reads the questions
	/// without it, to find those a candidate could answer from the options alone. A question whose
	/// verdict disagrees with its key, or that admits several answers, is neutralised.
	/// </summary>
	internal static class ToeicCheck
	{
		private static readonly string[] Letters = {"A", "B", "C", "D"};

		/// <summary>The fiche, compact because the set is read inside it.</summary>
		private static readonly string Schema = ExerciseGenre.Compact(
			"""
			{"type":"object","additionalProperties":false,"required":["answers"],"properties":{"answers":{"type":"array","items":{"type":"object","additionalProperties":false,"required":["id","choice","defensible","confidence","issue"],"properties":{
			"id":{"type":"string"},"choice":{"type":"string","enum":["A","B","C","D"]},"defensible":{"type":"array","items":{"type":"string","enum":["A","B","C","D"]}},
			"confidence":{"type":"string","enum":["high","medium","low"]},"issue":{"type":"string"}}}}}}
			""");

		private const string System =
			"Tu relis un module de test d'anglais à choix multiples au format type TOEIC®, écrit par un autre auteur, avant qu'un apprenant le passe. " +
			"Réponds à chaque question comme un candidat expert et scrupuleux, puis juge la question elle-même. Tu rends uniquement la fiche demandée.\r\n\r\n" +
			"Pour chaque question (id) :\r\n" +
			"- choice : la lettre de l'option que tu choisis.\r\n" +
			"- defensible : toutes les lettres qu'un lecteur attentif pourrait défendre comme bonne réponse d'après le support (au moins ta réponse) ; plusieurs lettres seulement si le support ne permet vraiment pas de trancher.\r\n" +
			"- confidence : high si le support tranche sans hésitation, medium si tu hésites un peu, low si tu devines.\r\n" +
			"- issue : en anglais, une phrase courte s'il y a un problème (deux réponses possibles, aucune réponse juste, réponse absente du support, question qui ne correspond pas au texte) ; sinon vide.\r\n" +
			"Partie 2 : la question ou l'affirmation est entendue, les options sont les réponses entendues ; une seule convient. Partie 6 : chaque question correspond à un trou [n] du texte, dans l'ordre.";

		/// <summary>The pass over a set that has support: the same fiche, the reader this time is told the support is gone.</summary>
		private const string BlindSystem =
			"Tu passes un test d'anglais à choix multiples, mais SANS le support : ni l'audio, ni le texte, ni le graphique ; seulement les questions et leurs options. " +
			"Choisis pour chaque question l'option la plus probable d'après la question et les options seules (bon sens, cohérence entre les questions d'un même ensemble, formulation des options). " +
			"Tu rends uniquement la fiche demandée.\r\n\r\n" +
			"Pour chaque question (id) : choice = ta lettre ; defensible = les lettres vraisemblables sans le support ; confidence = high seulement si une seule option est vraisemblable sans le support, medium si deux ou trois le sont encore, low si tu devines ; issue vide.";

		/// <summary>Whether the check has anything to do (a module always has questions).</summary>
		public static bool Any(JsonObject content, bool blind) =>
			Sets(content).Any(s => !blind || NeedsSupport(s));

		/// <summary>The call that reads the module out, the audio and graphic and text with it, or the questions alone for the blind pass.</summary>
		public static AgentCall Compose(JsonObject content, bool blind)
		{
			var sb = new StringBuilder();
			sb.Append(blind ? "Questions du module, sans leur support :\n" : "Le module, avec son support :\n");
			// The blind pass carries only parts 3, 4 and 7, so only their questions can be flagged
			// guessable.
			foreach (var set in Sets(content).Where(s => !blind || NeedsSupport(s)))
			{
				var part = LJ.Int(set, "part");
				sb.Append("\n=== Ensemble ").Append(LJ.Str(set, "id", 10)).Append(" — partie ").Append(part).Append(" ===\n");
				if (!blind) AppendSupport(sb, set);
				var gap = 0;
				foreach (var q in LJ.Objects(set, "questions"))
				{
					var stem = LJ.Str(q, "stem", 600);
					// Part 2 always gets this fixed instruction, whatever its stem holds; the
					// heard prompt reaches the reader only through the transcript.
					if (part == 2) stem = "Choose the best response to what was said.";
					else if (part == 6 && stem.Length == 0) stem = $"Gap [{++gap}]";
					sb.Append(LJ.Str(q, "id", 10)).Append(". ").Append(stem).Append('\n');
					var options = LJ.Strings(q, "options", 4, 400);
					// Options are capped at four, so the index never passes Letters' last entry.
					for (var i = 0; i < options.Count; i++)
						sb.Append("   ").Append(Letters[i]).Append(". ").Append(options[i]).Append('\n');
				}
			}
			sb.Append("\nRendez la fiche : une réponse par question, avec son id.");
			return new AgentCall("", (blind ? BlindSystem : System) + "\n\nDans les textes de la fiche, employez des guillemets typographiques (“ ” en anglais, « » en français) plutôt que des guillemets droits : la fiche est un JSON, et un guillemet droit mal échappé la rend illisible.", Schema, sb.ToString());
		}

		/// <summary>A set needs its support read when the part cannot be answered without it.</summary>
		private static bool NeedsSupport(JsonObject set) => LJ.Int(set, "part") is 3 or 4 or 7;

		private static IEnumerable<JsonObject> Sets(JsonObject content) =>
			LJ.Objects(content, "listening").Concat(LJ.Objects(content, "reading"));

		private static void AppendSupport(StringBuilder sb, JsonObject set)
		{
			var audio = LJ.Objects(set, "audio").ToList();
			if (audio.Count > 0)
			{
				sb.Append("Transcript of the audio:\n");
				foreach (var line in audio)
					sb.Append("  ").Append(LJ.Str(line, "speaker", 4)).Append(": ").Append(LJ.Str(line, "text", 2000)).Append('\n');
			}
			var graphic = LJ.Obj(set, "graphic");
			if (graphic is not null)
			{
				sb.Append("Graphic: ").Append(LJ.Str(graphic, "title", 120)).Append(" — ")
					.Append(string.Join(" | ", LJ.Strings(graphic, "columns", 6, 60))).Append('\n');
				foreach (var row in LJ.Arr(graphic, "rows") ?? new JsonArray())
					sb.Append("  ").Append(string.Join(" | ", LJ.StringsOf(row as JsonArray, 6, 120))).Append('\n');
			}
			var n = 0;
			// Documents are numbered from 1 within each set.
			foreach (var document in LJ.Objects(set, "documents"))
			{
				sb.Append("Document ").Append(++n).Append(" (").Append(LJ.Str(document, "kind", 20)).Append(")");
				var title = LJ.Str(document, "title", 200);
				sb.Append(title.Length > 0 ? " — " + title : "").Append('\n');
				foreach (var m in LJ.Strings(document, "meta", 8, 200)) sb.Append("  ").Append(m).Append('\n');
				foreach (var p in LJ.Strings(document, "paragraphs", 20, 2000)) sb.Append("  ").Append(p).Append('\n');
			}
		}

		/// <summary>Merges the verdicts into the questions, the keyed one first and the blind one where a set had both. Never raises.</summary>
		public static void Apply(JsonObject content, JsonObject? solved, JsonObject? blind, string model, HostLog log)
		{
			var bySolved = Index(solved);
			var byBlind = Index(blind);
			int checkedCount = 0, neutral = 0, guessable = 0;
			foreach (var set in Sets(content))
			{
				foreach (var q in LJ.Objects(set, "questions"))
				{
					var key = LJ.Str(q, "id", 10);
					var n = LJ.Strings(q, "options", 4, 400).Count;
					var keyed = LJ.Int(q, "answer", -1);
					// A question with no key, or a key outside its options, is skipped by both
					// passes and gets no check.
					if (keyed < 0 || keyed >= n) continue;
					var check = new JsonObject();
					if (bySolved.TryGetValue(key, out var s))
					{
						checkedCount++;
						// An unknown or missing letter gives -1, which can never equal a valid
						// key, so such a question is neutralised as doubtful.
						var choice = Array.IndexOf(Letters, LJ.Str(s, "choice", 2));
						// A letter beyond this question's options drops the whole question: no
						// neutralising, no blind verdict and no check are written, though it still
						// counts as checked.
						if (choice >= n) continue;
						// Only letters within the option count are kept, each once; the choice is
						// then put first if missing. For example, choice B with defensible ["A"]
						// gives [1, 0], two answers.
						var defensible = LJ.Strings(s, "defensible", 4, 2).Select(l => Array.IndexOf(Letters, l)).Where(i => i >= 0 && i < n).Distinct().ToList();
						if (choice >= 0 && !defensible.Contains(choice)) defensible.Insert(0, choice);
						check["choice"] = choice;
						check["defensible"] = new JsonArray(defensible.Select(i => (JsonNode)i).ToArray());
						check["confidence"] = LJ.Pick(LJ.Str(s, "confidence", 10), ["high", "medium", "low"], "medium");
						check["issue"] = LJ.Str(s, "issue", 300);
						// A disagreement with the key takes precedence over several defensible
						// answers, so only one reason is recorded.
						var why = choice != keyed
							? "Relue par un second lecteur, la question a donné une autre réponse que sa clé : la clé est douteuse."
							: defensible.Count > 1
							? "Relue par un second lecteur, la question admet plusieurs réponses défendables."
							: "";
						if (why.Length > 0)
						{
							q["neutral"] = true;
							q["neutralWhy"] = why;
							neutral++;
						}
					}
					if (byBlind.TryGetValue(key, out var b))
					{
						var choice = Array.IndexOf(Letters, LJ.Str(b, "choice", 2));
						// Guessable needs the raw confidence to be exactly "high"; the stored
						// blindConfidence is normalised and falls back to "medium".
						var confident = LJ.Str(b, "confidence", 10) == "high";
						check["blindChoice"] = choice;
						check["blindConfidence"] = LJ.Pick(LJ.Str(b, "confidence", 10), ["high", "medium", "low"], "medium");
						if (choice == keyed && confident)
						{
							q["guessable"] = true;
							guessable++;
						}
					}
					// A question found in neither output gets no "check" property.
					if (check.Count > 0) q["check"] = check;
				}
			}
			content["check"] = new JsonObject
			{
				["status"] = checkedCount > 0 ? "ok" : "failed",
				["checked"] = checkedCount,
				["neutral"] = neutral,
				["guessable"] = guessable,
				["blind"] = blind is not null,
				["model"] = model,
			};
			// The total includes questions skipped for a bad key, so "checked/total" can stay
			// below the full count even when every keyed question was answered.
			var total = Sets(content).Sum(s => (LJ.Arr(s, "questions") ?? new JsonArray()).Count);
			log.Info($"Revizator toeic : verification {checkedCount}/{total} questions, {neutral} neutralisee(s), {guessable} devinable(s) sans support.");
		}

		private static Dictionary<string, JsonObject> Index(JsonObject? output)
		{
			var map = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
			foreach (var a in LJ.Objects(output, "answers"))
			{
				// Ids are trimmed and compared ordinally; on a duplicate id the first answer is
				// kept.
				var id = LJ.Str(a, "id", 10).Trim();
				if (id.Length > 0) map.TryAdd(id, a);
			}
			return map;
		}

		/// <summary>
		/// Measures each section of a module (its support with its questions) against the learner's
		/// vocabulary: the profile rides on the section, and each question carries its own gap
		/// to the section's 95% level.
		/// </summary>
		public static void Profile(JsonObject content)
		{
			foreach (var set in Sets(content))
			{
				var sb = new StringBuilder();
				foreach (var line in LJ.Objects(set, "audio"))
					sb.Append(LJ.Str(line, "text", 2000)).Append('\n');
				foreach (var document in LJ.Objects(set, "documents"))
					foreach (var paragraph in LJ.Strings(document, "paragraphs", 20, 2000))
						sb.Append(paragraph).Append('\n');
				foreach (var q in LJ.Objects(set, "questions"))
				{
					// The seven-dash blank marker is replaced with a space so it does not enter
					// the vocabulary measure.
					sb.Append(LJ.Str(q, "stem", 600).Replace("-------", " ")).Append('\n');
					foreach (var option in LJ.Strings(q, "options", 4, 400))
						sb.Append(option).Append(".\n");
				}
				var p = LexicalProfile.Of(sb.ToString(), null);
				// With no profile, the set gets no "lex" and its questions no "lexGap".
				if (p is null) continue;
				set["lex"] = LexicalProfile.ToJson(p);
				foreach (var q in LJ.Objects(set, "questions"))
					q["lexGap"] = LexicalProfile.Gap(p.Level95, LJ.Str(q, "cefr", 4));
			}
		}
	}
}
