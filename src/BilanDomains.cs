/*
 * Picks distinct topic domains for generated assessment content and formats them as a prompt line.
 * Pick builds a seeded order in which recently used domains come last, then takes a window from
 * it; Line pairs each slot name with a picked label. The 21-entry table All is the only source of
 * domains.
 */
namespace Organizator.Services;

/// <summary>
/// Domaines professionnels &amp; courants tirés au sort pour les contenus du bilan :
/// varie d'un passage à l'autre et évite de reprendre les derniers tirages.
/// </summary>
internal static class BilanDomains
{
    public const string Neutral =
        "Bilan de placement : contenu neutre et varié, sans lien avec le métier, les objectifs ou les centres d'intérêt de l'apprenant ; chaque partie reste dans le domaine qui lui est imposé.";

    /// <summary>Prend <paramref name="count"/> domaines distincts (tirage plafonné), sans reprendre les récents.</summary>
    public static List<(string id, string label)> Pick(LearnRequest r, int offset, int count)
    {
        // An explicit non-zero seed wins; otherwise the seed is a rolling hash of the job text, so
        // the same job gives the same shuffle.
        int seed = LJ.Int(r.Params, "seed", 0);
        if (seed == 0) foreach (char ch in r.Job) seed = seed * 31 + ch;
        var rng = new Random(seed);
        var recent = LJ.Strings(r.Params, "recentDomains", 40, 40);
        // Fresh domains are shuffled by the seeded generator, so a given seed always yields the
        // same order.
        var fresh = All.Where(d => !recent.Contains(d.id)).OrderBy(_ => rng.Next()).ToList();
        // Recent ids keep their recent-list order, duplicates collapse, and ids absent from All
        // are dropped, so every domain appears exactly once in order.
        var old = recent.Distinct().SelectMany(id => All.Where(d => d.id == id)).ToList();
        var order = fresh.Concat(old).ToList();       // anciens (récents) en dernier
        // The window starts at offset and wraps modulo the order length. With 21 domains, offset
        // 19 and count 4 give indices 19, 20, 0, 1. Capping count at the order length keeps
        // results distinct.
        return Enumerable.Range(offset, Math.Min(count, order.Count))
            .Select(i => order[i % order.Count]).ToList();
    }

    public static string Line(IReadOnlyList<string> slots, List<(string, string)> picked)
    {
        var sb = new System.Text.StringBuilder("Domaines imposés (tous différents) :\n");
        // Stops at the shorter list, so extra slots or extra picks are silently ignored.
        for (int i = 0; i < slots.Count && i < picked.Count; i++)
            sb.Append("- ").Append(slots[i]).Append(" : ").Append(picked[i].Item2).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Ids must stay unique, or Pick would repeat a domain.
    /// </summary>
    private static readonly (string id, string label)[] All =
    {
        ("office", "vie de bureau (fournitures, matériel, procédures, nouveaux locaux)"),
        ("meetings", "réunions et communication interne (ordre du jour, comptes rendus, notes de service)"),
        ("hr", "ressources humaines (recrutement, entretien d'embauche, formation, congés, avantages)"),
        ("finance", "finance et comptabilité (budget, factures, notes de frais, banque)"),
        ("purchasing", "achats et fournisseurs (devis, commandes, négociation, livraisons)"),
        ("manufacturing", "fabrication (usine, chaîne de production, contrôle qualité, sécurité)"),
        ("logistics", "logistique et expédition (entrepôt, stocks, transporteurs, retards)"),
        ("sales", "ventes et marketing (lancement de produit, campagne, étude de marché, clients)"),
        ("corporate", "développement de l'entreprise (expansion, fusion, nouvelle filiale, résultats)"),
        ("technical", "domaine technique (laboratoire, maintenance, réparation, mode d'emploi d'un appareil)"),
        ("travel", "voyages d'affaires (avion, train, hôtel, réservations, correspondances)"),
        ("dining", "restaurants et repas (réservation, traiteur, repas d'affaires, menu)"),
        ("health", "santé (cabinet médical, dentiste, pharmacie, assurance, salle de sport)"),
        ("housing", "logement et immobilier (location, achat, travaux, déménagement, syndic)"),
        ("shopping", "commerce et achats (magasin, commande en ligne, retour, garantie, soldes)"),
        ("entertainment", "loisirs et culture (cinéma, théâtre, musée, concert, exposition)"),
        ("events", "événements professionnels (salon, conférence, séminaire, inauguration)"),
        ("customer", "service client (réclamation, remboursement, abonnement, assistance)"),
        ("transport", "transports et vie locale (bus, travaux de voirie, stationnement, bibliothèque, mairie)"),
        ("legal", "contrats et règlements (bail, contrat de prestation, conditions, licences)"),
        ("environment", "environnement et énergie (recyclage, économies d'énergie, météo, parc)"),
    };
}
