using System.Security.Cryptography;
using System.Text;
using CallaNix.Package;
using static CallaNix.Tests.Fixtures;

namespace CallaNix.Tests;

public class KeyringTests
{
    [Fact]
    public void InspectGradesTheKeyringTrust()
    {
        using var seal = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var root = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        KeyringEntry[] keys = [Entry("sceau-1", seal), Entry("sceau-2", other)];
        byte[] attested = Keyring(keys, root);

        Assert.Equal(KeyringTrust.Unsigned, KeyringReader.Inspect(Keyring(keys)).Trust);
        Assert.Equal(KeyringTrust.Unsigned, KeyringReader.Inspect("pas du json"u8).Trust);
        Assert.Equal(KeyringTrust.Tampered,
            KeyringReader.Inspect(Keyring([keys[0], Entry("sceau-2", seal)], root, attested: keys)).Trust);
        Assert.Equal(KeyringTrust.SignatureInvalid, KeyringReader.Inspect(Keyring(keys, root, signed: [keys[0]])).Trust);
        Assert.Equal(KeyringTrust.SignedRootUnchecked, KeyringReader.Inspect(attested).Trust);
        Assert.Equal(KeyringTrust.Anchored, KeyringReader.Inspect(attested, Fingerprint(root)).Trust);
        Assert.Equal(KeyringTrust.SignedRootMismatch, KeyringReader.Inspect(attested, Fingerprint(seal)).Trust);
    }

    [Fact]
    public void ResolveFindsOnlyOneWellFormedKey()
    {
        using var seal = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] keyring = Keyring([Entry("sceau-1", seal), Entry("double", seal), Entry("double", seal),
            new KeyringEntry("abîmée", "ecdsa-p256-sha256", "pas du base64!")]);
        byte[] package = Encoding.UTF8.GetBytes("""{"sealing":{"seal":{"keyId":"sceau-1"},"state":"sealed"}}""");

        KeyringLookup found = KeyringReader.Resolve(keyring, package);
        Assert.Equal(KeyringOutcome.Resolved, found.Outcome);
        Assert.Equal(seal.ExportSubjectPublicKeyInfo(), found.Key!.SubjectPublicKeyInfo.ToArray());
        Assert.Equal(KeyringOutcome.KeyAbsent, KeyringReader.ResolveKid(keyring, "inconnue").Outcome);
        Assert.Equal(KeyringOutcome.KeyAbsent, KeyringReader.ResolveKid(keyring, "double").Outcome);
        Assert.Equal(KeyringOutcome.KeyNotBase64, KeyringReader.ResolveKid(keyring, "abîmée").Outcome);
        Assert.Equal(KeyringOutcome.KeyringUnreadable, KeyringReader.Resolve("{"u8, package).Outcome);
        Assert.Equal(KeyringOutcome.PackageNamesNoKey, KeyringReader.Resolve(keyring, "pas du json"u8.ToArray()).Outcome);
        Assert.Equal(KeyringOutcome.PackageNamesNoKey,
            KeyringReader.Resolve(keyring, Encoding.UTF8.GetBytes("""{"sealing":{"seal":{"keyId":" "}}}""")).Outcome);
    }
}
