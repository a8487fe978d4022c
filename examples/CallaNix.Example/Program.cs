// Exemple : la part de l'appelant. Il bâtit un manifeste, le scelle, et écrit dans le dossier
// donné complete.json, ponctual.json et keyring.json, que artifactcheck vérifie.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CallaNix.Manifest;
using CallaNix.Merkle;
using CallaNix.Package;

const string Alg = "ecdsa-p256-sha256";
string folder = Directory.CreateDirectory(args.Length > 0 ? args[0] : "paquets").FullName;
DateTimeOffset at = DateTimeOffset.UtcNow;
var salts = new HmacSalts(RandomNumberGenerator.GetBytes(32));

DecisionRecord[] decisions =
[
    new(new StableIdentity("compte", "u-1042", "acces-paie"), "maintenir", DecisionOrigin.Human, "relecteur", at),
    new(new StableIdentity("compte", "u-2077", "acces-paie"), "retirer", DecisionOrigin.Human, "relecteur", at),
    new(new StableIdentity("compte", "u-3391", "acces-paie"), "maintenir", DecisionOrigin.DefaultRule, "système", at,
        new AppliedRule("R-DEFAUT", "1", "aucune réponse à l'échéance")),
];
var ordered = MerkleTreeBuilder.Order(decisions, d => d.Identity.ToBytes());
var person = new IdentitySnapshot("p-7", "Anne Martin", "DSI", "responsable d'application", at);
var manifest = new AttestationManifest
{
    AttestationId = "att-2026-001", LotId = "lot-1", CampaignId = "revue-2026", PolicyId = "revue-acces",
    PolicyVersion = "3", DispatchTrigger = "échéance", Snapshot = new CollectionSnapshot("collecte-1", "sha256:0", at),
    Decisions = decisions, Decider = person, Signer = person, EligibilityRuleVersion = "1",
    Assurance = AssuranceLevel.Reinforced, Nature = ActNature.PlatformSeal, Closure = ClosureMode.Signed,
    ChainOfTitle = [], Solicitations = new SolicitationSummary(1, 0, at, at),
    Statement = "Revue des accès close.", SecretGenerationId = "gen-1",
    Trees = await new MerkleTreeBuilder(salts).BuildAsync(ordered, l => l.Handle.ToBytes()),
};

// Le sceau signe la couverture de l'empreinte ; premier maillon, la tête est le paquet lui-même.
string digest = Convert.ToHexStringLower(ManifestWriter.Hash(manifest));
using var sealKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var sealing = SealingStatement.FromRecord("sealed", "revue-2026", "segment-1", 1, at, "sceau-0001", at,
    Sign(sealKey, SealingStatement.CoveragePayload("exemple", digest, "segment-1", 1, 1, digest)),
    Alg, "sceau-2026", 1, digest, "exemple");

var leaf = ordered[0];
var proof = manifest.Trees.Decisions.Prove(leaf.Position, leaf.Handle.ToBytes(),
    (await salts.DeriveAsync(TreeKind.Decisions, leaf.Position, 1))[0]);
KeyringEntry[] keys = [new("sceau-2026", Alg, Convert.ToBase64String(sealKey.ExportSubjectPublicKeyInfo()))];
var (keysDigest, count) = KeyringAnchor.ContentDigest(keys);
byte[] rootSpki = rootKey.ExportSubjectPublicKeyInfo();
var keyring = new Keyring(keys, new KeyringAttestation(Alg, count, keysDigest, "racine-2026",
    Convert.ToBase64String(rootSpki), Sign(rootKey, KeyringAnchor.Payload(count, keysDigest))));

File.WriteAllBytes(Path.Combine(folder, "complete.json"), (await PackageAssembler.CompleteAsync(manifest, salts, sealing)).ToBytes());
File.WriteAllBytes(Path.Combine(folder, "ponctual.json"), PackageAssembler.Ponctual(manifest, proof, sealing).ToBytes());
File.WriteAllBytes(Path.Combine(folder, "keyring.json"), JsonSerializer.SerializeToUtf8Bytes(keyring, KeyringJson.Default.Keyring));
Console.WriteLine($"empreinte : {digest}");
Console.WriteLine($"racine : {KeyringAnchor.Fingerprint(rootSpki)}");

static string Sign(ECDsa key, string payload) => Convert.ToBase64String(
    key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

/// <summary>Aléas dérivés d'un secret, de l'arbre et de la position : les mêmes à chaque demande.</summary>
sealed class HmacSalts(byte[] secret) : ILeafSaltProvider
{
    public ValueTask<IReadOnlyList<byte[]>> DeriveAsync(TreeKind tree, long firstPosition, int count, CancellationToken ct = default) =>
        ValueTask.FromResult<IReadOnlyList<byte[]>>(Enumerable.Range(0, count)
            .Select(k => HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes($"{TreeKindNames.Of(tree)}|{firstPosition + k}")))
            .ToArray());
}
