using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CallaNix.Package;

/// <summary>
/// Attestation de racine d'un trousseau de clés de vérification
/// (keys/keyring.json) : contenu effectif, charge utile signée et empreinte
/// de racine.
///
/// Le trousseau cesse d'être <b>nu</b> quand la racine de confiance signe
/// son <b>condensé de contenu effectif</b>. Seul le verdict ferme est
/// <see cref="KeyringTrust.Anchored"/>, qui, confronté à
/// l'empreinte de racine fixée hors bande, établit sa provenance —
/// jamais sa validité.
/// </summary>
public static class KeyringAnchor
{
    /// <summary>Version de la charge utile attestée.</summary>
    public const string Version = "seal.keyring.v1";

    /// <summary>Condensé et nombre d'entrées valides d'un trousseau.</summary>
    /// <param name="entries">Entrées du fichier de trousseau, ou <c>null</c>.</param>
    /// <returns>Un couple <c>(digest, count)</c>. Contenu effectif
    /// par lequel répond la racine : les seules entrées valides (kid/alg/spki
    /// tous non vides), triées ordinalement par <c>kid</c> avant condensé —
    /// jamais simplement l'ordre du fichier.</returns>
    public static (string Digest, int Count) ContentDigest(IEnumerable<KeyringEntry>? entries)
    {
        // An empty or null list still gives a digest, with a count of 0. Sorting makes the result
        // independent of file order for distinct kids.
        var valid = (entries ?? [])
            .Where(k => !string.IsNullOrEmpty(k.Kid)
                && !string.IsNullOrEmpty(k.Alg)
                && !string.IsNullOrEmpty(k.Spki))
            .OrderBy(k => k.Kid, StringComparer.Ordinal)
            .ToList();

        var substance = new StringBuilder();
        foreach (var entry in valid)
        {
            // Each entry contributes one line "kid|alg|spki" ending in a newline. Changing the
            // separator, the field order or the terminator changes every digest and invalidates
            // existing root signatures.
            substance.Append(entry.Kid)
                .Append('|').Append(entry.Alg)
                .Append('|').Append(entry.Spki)
                .Append('\n');
        }

        // The digest is lowercase hex, which is the exact form that Payload embeds and that the
        // root signs.
        var digest = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(substance.ToString())));
        return (digest, valid.Count);
    }

    /// <summary>Charge utile qu'une racine de confiance <b>signe</b> :
    /// la version, le nombre d'entrées valides et le condensé de
    /// contenu.</summary>
    /// <param name="count">Nombre d'entrées valides.</param>
    /// <param name="digest">Condensé hexadécimal de contenu.</param>
    public static string Payload(int count, string digest) =>
        string.Create(CultureInfo.InvariantCulture, $"{Version}|{count}|{digest}");

    /// <summary>Empreinte hexadécimale minuscule (SHA-256) d'une clé racine
    /// selon son <b>SPKI DER</b> brut.</summary>
    public static string Fingerprint(ReadOnlySpan<byte> subjectPublicKeyInfo) =>
        Convert.ToHexStringLower(SHA256.HashData(subjectPublicKeyInfo));
}
