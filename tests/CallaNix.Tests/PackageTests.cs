/*
 * These tests check that packages built by PackageAssembler pass PackageVerifier, and that each
 * named check in the verdict fails on its own when the matching part of a package is changed. Each
 * test builds a manifest from the fixtures, assembles a package and serializes it to bytes. Some
 * tests parse those bytes back with CanonicalJson, change one member and verify the bytes again. A
 * failed check is then found by its name in the verdict. A single P-256 signer is shared by every
 * test, both to seal packages and to build the verifying key.
 */
using System.Security.Cryptography;
using CallaNix.Canonical;
using CallaNix.Manifest;
using CallaNix.Merkle;
using CallaNix.Package;
using static CallaNix.Tests.Fixtures;

namespace CallaNix.Tests;

public class PackageTests
{
    /// <summary>
    /// Seals made with this key verify only when Key(Signer) is passed; a stranger's key or another
    /// key name makes the seal check fail.
    /// </summary>
    static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Seals over the manifest's own digest, so the result verifies both with no expected digest
    /// and with Digest(manifest).
    /// </summary>
    static async Task<byte[]> CompleteAsync(AttestationManifest manifest) =>
        (await PackageAssembler.CompleteAsync(manifest, Salts, Sealed(Digest(manifest), Signer))).ToBytes();

    [Fact]
    public async Task EachKindOfPackageVerifies()
    {
        var manifest = await ManifestAsync();
        string digest = Digest(manifest);
        var proof = Prove(manifest, TreeKind.Decisions, 1);
        // The leaves are put in ordinal order before the closure is built, so their order does not
        // depend on the current culture.
        var closure = Closure(new[] { Leaf("a"), Leaf("b") }.Order(StringComparer.Ordinal).ToArray(), 3, 2);

        // One package of each kind: complete, ponctual with one decision proof, and a closure
        // whose sealing is unanchored.
        byte[][] packages =
        [
            await CompleteAsync(manifest),
            PackageAssembler.Ponctual(manifest, proof, Sealed(digest, Signer)).ToBytes(),
            PackageAssembler.Closure(closure, SealingStatement.Unanchored).ToBytes(),
        ];

        foreach (var package in packages)
        {
            var verdict = PackageVerifier.Verify(package);
            // On failure, the message joins the names of the failed checks with "; ", so the cause
            // is visible in the test output.
            Assert.True(verdict.IsValid, string.Join("; ", verdict.Checks.Where(c => !c.Passed)));
        }
        // An expected digest given in upper case still passes, so the digest comparison ignores
        // case for this input.
        Assert.True(PackageVerifier.Verify(packages[1], digest.ToUpperInvariant()).IsValid);
    }

    [Fact]
    public async Task ChangedContentIsRefusedByItsCheck()
    {
        var manifest = await ManifestAsync();
        byte[] original = await CompleteAsync(manifest);

        // Each change gets its own parsed copy, so every failed check can be traced to a single
        // change.
        var decision = CanonicalJson.Parse(original);
        ((CanonicalObject)((CanonicalArray)decision.Members["decisions"]).Items[0]).Set("verdict", "révoquer");
        var swapped = CanonicalJson.Parse(original);
        // The scope salt is overwritten with the decisions salt, so only the scope tree should
        // stop matching.
        Member(swapped, "salts").Set("scope", Member(swapped, "salts").Members["decisions"]);

        var changedDecision = PackageVerifier.Verify(decision.ToBytes());
        Assert.False(Passed(changedDecision, "decisions.list"));
        Assert.False(Passed(changedDecision, "tree.decisions"));
        Assert.False(Passed(PackageVerifier.Verify(swapped.ToBytes()), "tree.scope"));
        // The decisions tree still passes after the swap, which shows that each tree check uses
        // only its own salt.
        Assert.True(Passed(PackageVerifier.Verify(swapped.ToBytes()), "tree.decisions"));
        Assert.False(Passed(PackageVerifier.Verify(original, Leaf("autre")), "digest.expected"));
    }

    [Fact]
    public async Task AProofSchemaOutOfRangeGivesAVerdict()
    {
        var manifest = await ManifestAsync();
        var package = PackageAssembler.Ponctual(manifest, Prove(manifest, TreeKind.Scope, 0), SealingStatement.Unanchored);
        // A schema number this large must produce a failed format check in the verdict rather than
        // an exception.
        Member(package, "proof").Set("schema", long.MaxValue);
        Assert.False(Passed(PackageVerifier.Verify(package.ToBytes()), "format"));
    }

    [Fact]
    public async Task SealSignatureIsCheckedOnlyWithTheSignersKey()
    {
        var manifest = await ManifestAsync();
        byte[] package = await CompleteAsync(manifest);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This helper parses the package again on every call, so changes made for one case do not
        // carry over to the next.
        byte[] Altered(string member, string value)
        {
            var altered = CanonicalJson.Parse(package);
            Member(Member(altered, "sealing"), "seal").Set(member, value);
            return altered.ToBytes();
        }

        var signed = PackageVerifier.Verify(package, Digest(manifest), Key(Signer));
        Assert.True(signed.IsValid && signed.SealVerified);
        var unkeyed = PackageVerifier.Verify(package);
        Assert.True(unkeyed.IsValid && !unkeyed.SealVerified);
        // Without a key, the seal check is left out entirely: the package stays valid but
        // SealVerified is false.
        Assert.DoesNotContain(unkeyed.Checks, c => c.Name == "seal");

        foreach (var (bytes, key) in new[]
                 {
                     (package, Key(stranger)), (package, Key(Signer, "sceau-2")),
                     (Altered("signature", Convert.ToBase64String(Sign(Signer, "autre charge"))), Key(Signer)),
                     (Altered("signature", "pas du base64!"), Key(Signer)),
                     (Altered("algorithm", "md5"), Key(Signer)),
                 })
        {
            // Every case must make the package invalid and leave SealVerified false. The cases are
            // a wrong key, the signer's key under another name, a signature over other data, a
            // signature that is not Base64, and an unsupported algorithm.
            var verdict = PackageVerifier.Verify(bytes, null, key);
            Assert.False(verdict.IsValid || verdict.SealVerified);
            Assert.False(Passed(verdict, "seal"));
        }
    }

    [Fact]
    public async Task SealingBlockMustProveItsDeclaredState()
    {
        var manifest = await ManifestAsync();
        var sealedWithoutReference = CanonicalJson.Parse(await CompleteAsync(manifest));
        // Each copy changes or nulls one part of the sealing block. Every one of them must fail
        // the sealing check, even when no key is given.
        Member(Member(sealedWithoutReference, "sealing"), "seal").Set("reference", (CanonicalValue?)null);
        var unsigned = CanonicalJson.Parse(await CompleteAsync(manifest));
        Member(Member(unsigned, "sealing"), "seal").Set("signature", (CanonicalValue?)null);
        var unknownState = CanonicalJson.Parse(await CompleteAsync(manifest));
        Member(unknownState, "sealing").Set("state", "scellé");
        var missing = CanonicalJson.Parse(await CompleteAsync(manifest));
        missing.Set("sealing", (CanonicalValue?)null);

        foreach (var package in new[] { sealedWithoutReference, unsigned, unknownState, missing })
            Assert.False(Passed(PackageVerifier.Verify(package.ToBytes()), "sealing"));
        // Even with the right key, a seal without a reference fails the seal check.
        var verdict = PackageVerifier.Verify(sealedWithoutReference.ToBytes(), null, Key(Signer));
        Assert.False(Passed(verdict, "seal"));
    }

    [Fact]
    public async Task StoredArtifactsGiveTheInMemoryDigest()
    {
        var manifest = await ManifestAsync();
        // Reversing the decisions gives identical sealed bytes, so the writer orders the decisions
        // itself.
        var reordered = manifest with { Decisions = manifest.Decisions.Reverse().ToArray() };
        Assert.Equal(ManifestWriter.ComposeSealed(manifest).ToBytes(), ManifestWriter.ComposeSealed(reordered).ToBytes());
        // Two separate manifest builds hash the same, so the hash is repeatable.
        Assert.Equal(ManifestWriter.Hash(manifest), ManifestWriter.Hash(await ManifestAsync()));

        var sealing = Sealed(Digest(manifest), Signer);
        var stored = CanonicalJson.Parse(ManifestWriter.ComposeSealed(manifest).ToBytes());
        var full = CanonicalJson.Parse(ManifestWriter.ToBytes(manifest));
        // Assembling from the stored sealed and full documents must give exactly the bytes of the
        // in-memory path.
        var fromStored = await PackageAssembler.CompleteFromStoredAsync(stored, full, Salts, sealing);
        Assert.Equal((await PackageAssembler.CompleteAsync(manifest, Salts, sealing)).ToBytes(), fromStored.ToBytes());

        var proof = Prove(manifest, TreeKind.Scope, 2);
        // The ponctual package built from stored data must match the in-memory one byte for byte
        // and must verify against the manifest's digest.
        Assert.Equal(PackageAssembler.Ponctual(manifest, proof, sealing).ToBytes(),
            PackageAssembler.PonctualFromStored(stored, proof, sealing).ToBytes());
        Assert.True(PackageVerifier.Verify(PackageAssembler.PonctualFromStored(stored, proof, sealing).ToBytes(), Digest(manifest)).IsValid);
    }
}
