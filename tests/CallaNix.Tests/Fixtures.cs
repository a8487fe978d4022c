using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CallaNix.Canonical;
using CallaNix.Manifest;
using CallaNix.Merkle;
using CallaNix.Package;

namespace CallaNix.Tests;

/// <summary>Aléas déterministes du test, ou ceux que rend <c>derive</c>.</summary>
sealed class TestSalts(Func<TreeKind, long, int, IReadOnlyList<byte[]>>? derive = null) : ILeafSaltProvider
{
    public ValueTask<IReadOnlyList<byte[]>> DeriveAsync(TreeKind tree, long firstPosition, int count, CancellationToken ct = default) =>
        ValueTask.FromResult(derive?.Invoke(tree, firstPosition, count) ?? Derive(tree, firstPosition, count));

    public static IReadOnlyList<byte[]> Derive(TreeKind tree, long first, int count) =>
        Enumerable.Range(0, count).Select(k => SHA256.HashData(Encoding.UTF8.GetBytes($"{tree}|{first + k}"))).ToArray();
}

static class Fixtures
{
    public static readonly DateTimeOffset At = new(2026, 3, 1, 9, 30, 0, TimeSpan.Zero);
    public static readonly TestSalts Salts = new();

    public static DecisionRecord Decision(string id, DecisionOrigin origin = DecisionOrigin.Human) => new(
        new StableIdentity("compte", id, "acces"), "maintenir", origin, "relecteur", At,
        origin == DecisionOrigin.Human ? null : new AppliedRule("R-1", "1", "défaut stipulé"));

    public static DecisionRecord[] Decisions() =>
        [Decision("a"), Decision("b"), Decision("c", DecisionOrigin.DefaultRule)];

    public static async Task<AttestationManifest> ManifestAsync(
        IReadOnlyList<DecisionRecord>? decisions = null, ClosureMode closure = ClosureMode.Signed)
    {
        decisions ??= Decisions();
        var ordered = MerkleTreeBuilder.Order(decisions, d => d.Identity.ToBytes());
        var identity = new IdentitySnapshot("u-1", "Anne", "DSI", "responsable", At);
        return new AttestationManifest
        {
            AttestationId = "att-1", LotId = "lot-1", CampaignId = "camp-1", PolicyId = "pol", PolicyVersion = "1",
            DispatchTrigger = "échéance", Snapshot = new CollectionSnapshot("snap-1", "abc", At),
            Decisions = decisions, Decider = identity, Signer = identity, EligibilityRuleVersion = "1",
            Assurance = AssuranceLevel.Simple, Nature = ActNature.PlatformSeal, Closure = closure,
            ChainOfTitle = [new TitleEvent("création", null, "ouvert", At)],
            Solicitations = new SolicitationSummary(0, 0, null, null), Statement = "attesté", SecretGenerationId = "g1",
            Trees = await new MerkleTreeBuilder(Salts).BuildAsync(ordered, l => l.Handle.ToBytes()),
        };
    }

    /// <summary>Preuve de la feuille <paramref name="position"/> d'un arbre du manifeste.</summary>
    public static InclusionProof Prove(AttestationManifest manifest, TreeKind tree, int position)
    {
        var leaf = MerkleTreeBuilder.Order(manifest.Decisions, d => d.Identity.ToBytes())[position];
        var (target, content) = tree == TreeKind.Scope
            ? (manifest.Trees.Scope, leaf.Identity)
            : (manifest.Trees.Decisions, leaf.Handle.ToBytes());
        return target.Prove(position, content, TestSalts.Derive(tree, position, 1)[0]);
    }

    public static string Digest(AttestationManifest manifest) => Convert.ToHexStringLower(ManifestWriter.Hash(manifest));

    /// <summary>Bloc de scellement signé par <paramref name="key"/> sur l'empreinte donnée.</summary>
    public static SealingStatement Sealed(string digest, ECDsa key, string kid = "sceau-1") =>
        SealingStatement.FromRecord("sealed", "domaine", "seg-1", 1, At, "ref-1", At,
            Convert.ToBase64String(Sign(key, SealingStatement.CoveragePayload("ns", digest, "seg-1", 1, 7, "ab"))),
            "ecdsa-p256-sha256", kid, 7, "ab", "ns");

    public static SealVerificationKey Key(ECDsa key, string kid = "sceau-1") => new(kid, key.ExportSubjectPublicKeyInfo());

    public static byte[] Sign(ECDsa key, string payload) =>
        key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

    public static KeyringEntry Entry(string kid, ECDsa key) =>
        new(kid, "ecdsa-p256-sha256", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// Trousseau portant <paramref name="keys"/> ; avec une racine, l'attestation engage
    /// <paramref name="attested"/> et la racine signe <paramref name="signed"/> (par défaut les clés).
    /// </summary>
    public static byte[] Keyring(IReadOnlyList<KeyringEntry> keys, ECDsa? root = null,
        IReadOnlyList<KeyringEntry>? attested = null, IReadOnlyList<KeyringEntry>? signed = null)
    {
        KeyringAttestation? attestation = null;
        if (root is not null)
        {
            var (digest, count) = KeyringAnchor.ContentDigest(attested ?? keys);
            var (signedDigest, signedCount) = KeyringAnchor.ContentDigest(signed ?? attested ?? keys);
            attestation = new KeyringAttestation("ecdsa-p256-sha256", count, digest, "racine",
                Convert.ToBase64String(root.ExportSubjectPublicKeyInfo()),
                Convert.ToBase64String(Sign(root, KeyringAnchor.Payload(signedCount, signedDigest))));
        }
        return JsonSerializer.SerializeToUtf8Bytes(new Keyring(keys, attestation), KeyringJson.Default.Keyring);
    }

    public static string Fingerprint(ECDsa root) => KeyringAnchor.Fingerprint(root.ExportSubjectPublicKeyInfo());

    /// <summary>Manifeste de clôture de schéma 2 sur des feuilles prises dans l'ordre donné.</summary>
    public static CanonicalObject Closure(string[] leaves, long lots, long attestedLots)
    {
        var published = new CanonicalArray();
        foreach (var leaf in leaves)
            published.Add(leaf);
        return new CanonicalObject()
            .Set("aggregation", new CanonicalObject()
                .Set("attestations", (long)leaves.Length)
                .Set("leaves", published)
                .Set("root", Root(leaves)))
            .Set("coverage", new CanonicalObject()
                .Set("attestedLots", attestedLots)
                .Set("lots", lots)
                .Set("unattestedLots", lots - attestedLots))
            .Set("header", new CanonicalObject()
                .Set("canonicalization", 1L)
                .Set("rectificationRank", 1L)
                .Set("schema", 2L));
    }

    public static string Root(IEnumerable<string> leaves) => Convert.ToHexStringLower(
        MerkleTree.FromLeafHashes(TreeKind.Decisions, Convert.FromHexString(string.Concat(leaves))).Root.Span);

    public static string Leaf(string seed) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(seed)));

    public static CanonicalObject Member(CanonicalObject parent, string name) => (CanonicalObject)parent.Members[name];

    public static bool Passed(PackageVerdict verdict, string check) => verdict.Checks.Single(c => c.Name == check).Passed;
}
