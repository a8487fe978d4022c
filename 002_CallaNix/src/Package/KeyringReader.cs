using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CallaNix.Package;

/// <summary>
/// Résolution et attestation d'un trousseau de clés de vérification.
///
/// Un outillage hors ligne qui ne possède que ce fichier résout le
/// <c>seal.kid</c> d'un paquet en une clé vérifiable. Le trousseau ne
/// fabrique aucun verdict ; il fournit la matière que
/// <see cref="PackageVerifier"/> confronte au contenu du paquet.
/// </summary>
/// <remarks>
/// <para>Le trousseau, nu ou de forme <c>{ attestation, keys }</c> : sans
/// <c>attestation.signature</c> ou sans racine déclarée, il est
/// <b>toujours</b> de confiance <see cref="KeyringTrust.Unsigned"/>. Avec
/// signature, le trousseau est attesté par une racine qui signe
/// <see cref="KeyringAnchor.Payload(int, string)"/> sur son contenu
/// effectif. La clé racine arrive en Base64 dans l'attestation ; seule une
/// empreinte <b>fixée</b> hors bande par l'appelant via
/// <c>expectedRootFingerprintHex</c> en établit la provenance — jamais la
/// validité.</para>
/// </remarks>
public static class KeyringReader
{
    /// <summary>
    /// Détermine la confiance d'un trousseau.
    ///
    /// Le contenu effectif est le résultat de
    /// <see cref="KeyringAnchor.ContentDigest(IEnumerable{KeyringEntry})"/>,
    /// condensé sur les seules entrées valides (triées ordinalement par
    /// <c>kid</c>) — jamais simplement l'ordre du fichier.
    /// </summary>
    /// <param name="keyringUtf8">Fichier de trousseau, octets UTF-8.</param>
    /// <param name="expectedRootFingerprintHex">Empreinte de racine
    /// <b>fixée hors bande</b> par l'appelant : SHA-256 hexadécimal du
    /// <b>SPKI DER</b> de la racine. Sans (nulle) : signé mais
    /// <b>d'empreinte de racine non vérifiée</b>.</param>
    /// <returns>La confiance, la racine affirmée (si elle est lisible), son
    /// empreinte, le nombre d'entrées valides et un détail —
    /// <see cref="KeyringTrust.Anchored"/> uniquement lors de la
    /// correspondance scellement–contenu et de la correspondance avec
    /// l'empreinte de racine fixée, qui tient lieu de provenance pour
    /// l'outillage hors ligne — jamais une validité à elle seule.</returns>
    public static KeyringInspection Inspect(ReadOnlySpan<byte> keyringUtf8, string? expectedRootFingerprintHex = null)
    {
        // A keyring that is not valid JSON is reported as Unsigned with zero entries and the
        // parser message as detail. It is never reported as Tampered, because there is no content
        // to compare.
        Keyring? ring;
        try
        {
            ring = JsonSerializer.Deserialize(keyringUtf8, KeyringJson.Default.Keyring);
        }
        catch (JsonException exception)
        {
            return new KeyringInspection(KeyringTrust.Unsigned, null, null, 0, exception.Message);
        }

        // Contenu effectif — jamais le seul ordre du fichier :
        // même contenu désordonné, même condensé.
        var (digest, count) = KeyringAnchor.ContentDigest(ring?.Keys);
        // The keyring needs both a signature and a root key before it counts as signed. Either one
        // alone is treated like a bare keyring.
        var attest = ring?.Attestation;
        var sig = attest?.Signature;
        if (string.IsNullOrEmpty(sig) || string.IsNullOrEmpty(attest?.RootSpki))
        {
            // Aucune signature ou aucune racine ⇒ Unsigned, exactement
            // comme un trousseau nu.
            return new KeyringInspection(KeyringTrust.Unsigned, null, null, count,
                "ce trousseau ne porte aucune attestation de racine");
        }

        // Mutation ⇒ échec.
        if (!string.Equals(digest, attest!.Digest, StringComparison.OrdinalIgnoreCase) || count != attest.Count)
        {
            // The content check runs before any Base64 decoding. A tampered keyring is therefore
            // reported as Tampered even when its signature or root key is malformed, and no
            // fingerprint is computed. Hex case is ignored here, but a different entry count fails
            // on its own.
            return new KeyringInspection(KeyringTrust.Tampered, attest.RootKid, null, count,
                $"contenu recalculé {count} entrée(s) / {digest}, attesté {attest.Count} / {attest.Digest}");
        }

        // These are decoded only after the content matched. A decoding error at this point means
        // the attestation itself is unreadable, so it is reported as SignatureInvalid with no
        // fingerprint.
        byte[] spki, signature;
        try
        {
            spki = Convert.FromBase64String(attest.RootSpki!);
            signature = Convert.FromBase64String(sig!);
        }
        catch (FormatException exception)
        {
            return new KeyringInspection(KeyringTrust.SignatureInvalid, attest.RootKid, null, count, exception.Message);
        }

        var fingerprint = KeyringAnchor.Fingerprint(spki);
        // The payload is built from the recomputed count and digest, which equal the attested ones
        // at this point. Because the digest is always lowercase, the root must have signed the
        // lowercase form, for example "seal.keyring.v1|2|" followed by 64 lowercase hex digits.
        var payload = KeyringAnchor.Payload(count, digest);
        bool valid;
        try
        {
            // A missing alg becomes an empty name, which reaches the default branch and throws.
            // That exception and an unreadable SPKI both end up as SignatureInvalid, still
            // reporting the fingerprint.
            valid = VerifyRootSignature(attest.Alg ?? "", spki, payload, signature);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            return new KeyringInspection(KeyringTrust.SignatureInvalid, attest.RootKid, fingerprint, count, exception.Message);
        }

        if (!valid)
        {
            return new KeyringInspection(KeyringTrust.SignatureInvalid, attest.RootKid, fingerprint, count,
                "la racine déclarée n'a pas signé ce contenu");
        }

        // Correspondance optionnelle avec l'empreinte de racine fixée hors bande — tient
        // lieu de provenance pour l'outillage hors ligne. Jamais une preuve de validité.
        if (string.IsNullOrWhiteSpace(expectedRootFingerprintHex))
        {
            // A null, empty or whitespace pin gives SignedRootUnchecked. The signature is valid,
            // but the key's provenance is not tied to anything the caller holds.
            return new KeyringInspection(KeyringTrust.SignedRootUnchecked, attest.RootKid, fingerprint, count,
                "aucune empreinte de racine fournie : la provenance n'est pas établie");
        }

        // The pin is trimmed and compared without regard to case, so an uppercase pin or one with
        // trailing spaces still matches the lowercase fingerprint.
        var pinned = string.Equals(fingerprint, expectedRootFingerprintHex.Trim(), StringComparison.OrdinalIgnoreCase);
        return new KeyringInspection(
            pinned ? KeyringTrust.Anchored : KeyringTrust.SignedRootMismatch,
            attest.RootKid,
            fingerprint,
            count,
            pinned ? null : "racine attendue " + expectedRootFingerprintHex.Trim());
    }

    /// <summary>Vérifie la signature de la racine selon son algorithme —
    /// <c>ecdsa-p256-sha256</c> (signature DER) ou <c>rsa-pkcs1-sha256</c>
    /// (RSASSA-PKCS1-v1_5, SHA-256) —, strictement sur la charge utile
    /// <see cref="KeyringAnchor.Payload"/>. Tout autre algorithme est
    /// refusé.</summary>
    private static bool VerifyRootSignature(
        string algorithm, ReadOnlySpan<byte> subjectPublicKeyInfo, string payload, byte[] signature)
    {
        // The bytes verified are the UTF-8 form of the payload string, so the signer must hash the
        // same encoding.
        byte[] data = Encoding.UTF8.GetBytes(payload);
        switch (algorithm)
        {
            case "ecdsa-p256-sha256":
                using (var key = ECDsa.Create())
                {
                    key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
                    // The signature must be a DER sequence. A fixed-width r||s signature of the
                    // same key fails verification here.
                    return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
                }
            case "rsa-pkcs1-sha256":
                using (var key = RSA.Create())
                {
                    key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
                    return key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            default:
                throw new CryptographicException($"Algorithme de racine non reconnu : « {algorithm} ».");
        }
    }

    /// <summary>
    /// Résout la clé qui a vraisemblablement signé <paramref name="packageUtf8"/>
    /// en lisant le <c>kid</c> qu'a porté le sceau — ce kid est porté en
    /// clair par le sceau, il n'est pas protégé par la signature : c'est une
    /// indication avant d'essayer, non un fait (cf. <see cref="SealVerificationKey"/>).
    /// </summary>
    /// <param name="keyringUtf8">Fichier <c>keys/keyring.json</c>.</param>
    /// <param name="packageUtf8">Paquet tel que reçu (UTF-8).</param>
    public static KeyringLookup Resolve(ReadOnlySpan<byte> keyringUtf8, byte[] packageUtf8)
    {
        // Only a null package throws. A package that names no kid is a normal outcome, not an
        // error.
        ArgumentNullException.ThrowIfNull(packageUtf8);

        var kid = PackageVerifier.DeclaredSealKeyId(packageUtf8);
        return string.IsNullOrWhiteSpace(kid)
            ? new KeyringLookup(null, KeyringOutcome.PackageNamesNoKey, null)
            : ResolveKid(keyringUtf8, kid);
    }

    /// <summary>Résout la clé <b>nommée</b> par un <c>kid</c> donné, sans lire un paquet.
    /// Même sémantique que <see cref="Resolve"/>.</summary>
    /// <param name="keyringUtf8">Fichier de trousseau.</param>
    /// <param name="named">Kid cherché.</param>
    public static KeyringLookup ResolveKid(ReadOnlySpan<byte> keyringUtf8, string named)
    {
        // A null, empty or whitespace kid throws instead of returning KeyAbsent.
        ArgumentException.ThrowIfNullOrWhiteSpace(named);

        Keyring? ring;
        try
        {
            ring = JsonSerializer.Deserialize(keyringUtf8, KeyringJson.Default.Keyring);
        }
        catch (JsonException exception)
        {
            return new KeyringLookup(null, KeyringOutcome.KeyringUnreadable, exception.Message);
        }

        // The kid comparison is ordinal and case-sensitive. Entries with no alg or spki are
        // dropped before counting, so an incomplete duplicate cannot make a kid ambiguous. This is
        // the same validity rule ContentDigest applies.
        var matches = (ring?.Keys ?? [])
            .Where(k => string.Equals(k.Kid, named, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(k.Alg)
                && !string.IsNullOrEmpty(k.Spki))
            .ToList();

        if (matches.Count != 1)
        {
            // Zéro, ou plusieurs : on n'élit pas — un kid doit identifier sans
            // ambiguïté ou ne rien dire. Élire « la première » ferait dépendre
            // une preuve de l'ordre d'un fichier.
            return new KeyringLookup(null, KeyringOutcome.KeyAbsent, named);
        }

        var entry = matches[0];
        try
        {
            // Un matériel qui n'est pas du Base64 → KeyNotBase64, jamais une
            // exception. L'algorithme de l'entrée n'est pas repris : c'est
            // 'alg' dans le scellement qui dit ce qui est protégé.
            return new KeyringLookup(
                new SealVerificationKey(entry.Kid, Convert.FromBase64String(entry.Spki)),
                KeyringOutcome.Resolved,
                entry.Kid);
        }
        catch (FormatException)
        {
            // Here the detail is the kid that was asked for, not the parser message.
            return new KeyringLookup(null, KeyringOutcome.KeyNotBase64, named);
        }
    }
}

/// <summary>Résultat d'une résolution de trousseau.</summary>
/// <param name="Key">La clé trouvée, ou <c>null</c>.</param>
/// <param name="Outcome">Ce qui a été constaté — une clé absente peut
/// cacher plusieurs causes.</param>
/// <param name="Detail">Ce qui a conduit à ce constat.</param>
public sealed record KeyringLookup(SealVerificationKey? Key, KeyringOutcome Outcome, string? Detail);

/// <summary>Résultat de l'inspection d'un trousseau.</summary>
/// <param name="Trust">Confiance établie en ce trousseau.</param>
/// <param name="RootKid">kid de la racine déclarée, ou <c>null</c>.</param>
/// <param name="RootFingerprint">Empreinte de la racine déclarée, ou
/// <c>null</c> si elle n'a pu être lue.</param>
/// <param name="Count">Nombre d'entrées valides du trousseau.</param>
/// <param name="Detail">Ce qui a conduit à ce constat.</param>
public sealed record KeyringInspection(
    KeyringTrust Trust, string? RootKid, string? RootFingerprint, int Count, string? Detail);
