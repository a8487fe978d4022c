/*
 * Turns an AttestationManifest into a canonical object, and from that into bytes and a SHA-256
 * hash. Compose checks that both Merkle trees count as many leaves as there are decisions, orders
 * the decisions once, and builds the scope items, the decision entries and the per-origin tallies
 * from that single pass. ComposeSealed starts from the output of Compose and swaps the two lists
 * for count-and-hash commitments. Hash hashes only that sealed form, so the full lists reach the
 * hash only through their commitment hashes.
 */
using System.Linq;

using CallaNix.Canonical;
using CallaNix.Hashing;
using CallaNix.Merkle;

namespace CallaNix.Manifest;

/// <summary>
/// Projection des faits en manifeste canonique.
/// Fonction pure : mêmes faits, mêmes octets, donc même hash.
///
/// Présents dans le manifeste : cryptography.preflight, originLot,
/// chainOfTitle, complementRank, snapshot.
///
/// Dans le manifeste scellé, les listes du périmètre et des décisions sont
/// remplacées par leurs engagements : le manifeste lie la liste complète par
/// son hash et son nombre d'entrées, sans l'incorporer.
/// </summary>
public static class ManifestWriter
{
    public const int SchemaVersion = 1;

    public static CanonicalObject Compose(AttestationManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Les deux arbres sont bâtis sur les mêmes faits, dans cet ordre :
        // un commitment qui ne compte pas la liste est une preuve fausse.
        if (manifest.Trees.Scope.LeafCount != manifest.Decisions.Count
            || manifest.Trees.Decisions.LeafCount != manifest.Decisions.Count)
        {
            throw new ArgumentException(
                $"Les arbres comptent {manifest.Trees.Scope.LeafCount} et "
                + $"{manifest.Trees.Decisions.LeafCount} feuille(s) pour "
                + $"{manifest.Decisions.Count} décision(s) : ils n'ont pas "
                + "été construits sur ce lot.",
                nameof(manifest));
        }
        // Items and decisions are both filled from this one ordering, so scope entry i and
        // decision entry i always describe the same record.
        IReadOnlyList<OrderedLeaf<DecisionRecord>> ordered = MerkleTreeBuilder.Order(
            manifest.Decisions,
            d => d.Identity.ToBytes());

        CanonicalArray items = new CanonicalArray();
        CanonicalArray decisions = new CanonicalArray();
        // Every origin starts at zero, so each origin appears under "origins" even with no
        // decisions. This also means DecisionMode can index any origin without a missing-key
        // exception.
        Dictionary<DecisionOrigin, long> breakdown = DecisionOriginNames.All
            .ToDictionary(o => o, _ => 0L);
        foreach (OrderedLeaf<DecisionRecord> leaf in ordered)
        {
            items.Add(leaf.Handle.Identity.ToCanonical());
            decisions.Add(leaf.Handle.ToCanonical());
            breakdown[leaf.Handle.Origin]++;
        }

        // Origin keys are written in the order DecisionOriginNames.All yields them, with counts
        // taken from the tally built in the loop above.
        CanonicalObject byOrigin = new CanonicalObject();
        foreach (DecisionOrigin origin in DecisionOriginNames.All)
        {
            byOrigin.Set(DecisionOriginNames.Of(origin), breakdown[origin]);
        }

        CanonicalArray titleChain = new CanonicalArray();
        foreach (TitleEvent title in manifest.ChainOfTitle)
        {
            titleChain.Add(title.ToCanonical());
        }

        // An absent Indicators value becomes the explicit "collected": false block rather than
        // being omitted, so readers can tell "not collected" apart from zero values.
        return new CanonicalObject()
            .Set("actors", new CanonicalObject()
                .Set("assurance", QualificationNames.Of(manifest.Assurance))
                .Set("decider", manifest.Decider.ToCanonical())
                .Set("eligibilityRuleVersion", manifest.EligibilityRuleVersion)
                .Set("nature", QualificationNames.Of(manifest.Nature))
                .Set("signer", manifest.Signer.ToCanonical()))
            .Set("context", new CanonicalObject()
                .Set("campaign", manifest.CampaignId)
                .Set("dispatchTrigger", manifest.DispatchTrigger)
                .Set("policy", new CanonicalObject()
                    .Set("id", manifest.PolicyId)
                    .Set("version", manifest.PolicyVersion)))
            .Set("cryptography", new CanonicalObject()
                .Set("hash", ArtifactHash.Algorithm)
                .Set("preflight", PreflightBlock(manifest.Preflight))
                .Set("secretGeneration", manifest.SecretGenerationId)
                .Set("trees", new CanonicalObject()
                    .Set("decisions", TreeBlock(manifest.Trees.Decisions))
                    .Set("scope", TreeBlock(manifest.Trees.Scope))))
            .Set("decisions", decisions)
            .Set("governance", new CanonicalObject()
                .Set("chainOfTitle", titleChain)
                .Set("indicators", manifest.Indicators?.ToCanonical()
                                   ?? ExerciseIndicators.NotCollected())
                .Set("solicitations", manifest.Solicitations.ToCanonical()))
            .Set("header", new CanonicalObject()
                .Set("attestation", manifest.AttestationId)
                .Set("canonicalization", 1L)
                .Set("complementRank", manifest.ComplementRank)
                .Set("lot", manifest.LotId)
                .Set("originLot", manifest.OriginLotId)
                .Set("schema", 1L))
            .Set("qualification", new CanonicalObject()
                .Set("closure", QualificationNames.Of(manifest.Closure))
                .Set("conflictOfInterest", manifest.Conflict?.ToCanonical())
                .Set("coverage", "complete")
                .Set("decisionMode", DecisionMode(manifest.Closure, breakdown))
                .Set("origins", byOrigin))
            .Set("scope", new CanonicalObject().Set("items", items))
            .Set("snapshot", manifest.Snapshot.ToCanonical())
            .Set("statement", manifest.Statement);
    }

    public static byte[] ToBytes(AttestationManifest manifest) => Compose(manifest).ToBytes();

    /// <summary>
    /// Manifeste scellé : on signe ce qui est scellé.
    ///
    /// Les listes du périmètre et des décisions y sont remplacées par leur
    /// engagement — hash ET nombre d'entrées. C'est cette forme qui est hachée.
    /// </summary>
    public static CanonicalObject ComposeSealed(AttestationManifest manifest)
    {
        // The sealed form reuses the open composition, so the two forms cannot drift apart. The
        // casts rely on the shapes Compose has just built: "scope" is an object holding "items",
        // and "decisions" is an array.
        CanonicalObject open = Compose(manifest);
        CanonicalArray items = (CanonicalArray)((CanonicalObject)open.Members["scope"]).Members["items"];
        CanonicalArray decisions = (CanonicalArray)open.Members["decisions"];

        // The "scope" and "decisions" keys are overwritten with their commitments. Every other
        // member keeps the value Compose gave it.
        return open
            .Set("scope", ListCommitment(items))
            .Set("decisions", ListCommitment(decisions));
    }

    /// <summary>
    /// The hash covers the sealed bytes, not the bytes of ToBytes. The two outputs differ whenever
    /// the lists are non-empty, so they must not be compared with each other.
    /// </summary>
    public static byte[] Hash(AttestationManifest manifest) =>
        ArtifactHash.Compute(ComposeSealed(manifest).ToBytes());

    /// <summary>
    /// Engagement sur une liste : le hash de sa forme canonique, et son nombre
    /// d'entrées.
    /// </summary>
    public static CanonicalObject ListCommitment(CanonicalArray list)
    {
        ArgumentNullException.ThrowIfNull(list);
        // For a list of three decisions this yields count 3 and the hex SHA-256 of the array's
        // canonical bytes. Pairing the count with the hash lets a reader check the length before
        // recomputing the hash.
        return new CanonicalObject()
            .Set("count", (long)list.Items.Count)
            .SetHex("hash", ArtifactHash.Compute(list.ToBytes()));
    }

    private static CanonicalObject TreeBlock(Merkle.MerkleTree tree) => new CanonicalObject()
        .Set("commitment", tree.Commitment.ToCanonical())
        .SetHex("root", tree.Root);

    /// <summary>
    /// With no preflight reference only "state": "unavailable" is written. Otherwise the
    /// computedAt, hash and reference fields sit alongside "state": "sealed".
    /// </summary>
    private static CanonicalObject PreflightBlock(PreflightReference? preflight)
    {
        return preflight is null
            ? new CanonicalObject().Set("state", "unavailable")
            : new CanonicalObject()
                .Set("computedAt", preflight.ComputedAt)
                .Set("hash", preflight.Hash)
                .Set("reference", preflight.Reference)
                .Set("state", "sealed");
    }

    /// <summary>
    /// A SystemClosure closure wins outright. Otherwise any decision from a default rule, a system
    /// closure or a non-decided uncovered item makes the mode "mixed". For example, with a
    /// non-system closure and a DefaultRule count of 2, the result is "mixed". Only when all three
    /// counts are zero is the mode "fullyHuman".
    /// </summary>
    private static string DecisionMode(ClosureMode closure, Dictionary<DecisionOrigin, long> breakdown)
    {
        if (closure == ClosureMode.SystemClosure)
            return "systemClosure";
        bool someHumanOrTacit = breakdown[DecisionOrigin.DefaultRule] > 0
            || breakdown[DecisionOrigin.SystemClosure] > 0
            || breakdown[DecisionOrigin.NonDecidedUncovered] > 0;
        return someHumanOrTacit ? "mixed" : "fullyHuman";
    }
}
