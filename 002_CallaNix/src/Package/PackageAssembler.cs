using CallaNix.Canonical;
using CallaNix.Hashing;
using CallaNix.Manifest;
using CallaNix.Merkle;

namespace CallaNix.Package;

/// <summary>
/// Compose un paquet de vérification (§ 5) à partir des artéfacts qu'un
/// <em>scelleur</em> peut produire : le manifeste <b>scellé</b> (§ 4.2),
/// les aléas des feuilles, le transport de scellement et tout ou partie
/// des décisions.
///
/// <b>Invariant de non-concordance, par construction :</b> le manifeste
/// inséré dans le paquet est celui-là même que <see cref="ManifestWriter.Compose"/>
/// sérialise pour son empreinte — il n'est jamais recomposé. Un paquet
/// scellé contient donc le condensé à l'octet près, et un vérificateur
/// neuf qui lit le paquet le retrouve tel quel.
///
/// <b>Trois soumissions distinctes</b> (§ 5 étendu) :
/// <list type="bullet">
///   <item><description><see cref="CompleteAsync"/> et
///     <see cref="CompleteFromStoredAsync"/> soumission <b>complète</b> :
///     toutes les décisions, tous les aléas ;</description></item>
///   <item><description><see cref="Ponctual"/> et
///     <see cref="PonctualFromStored"/> soumission <b>ponctuelle</b> : une
///     décision, une preuve ;</description></item>
///   <item><description><see cref="Closure"/> soumission de <b>clôture</b> :
///     l'attestation de sortie (§ 13.7) et le ticket de clôture (§ 7.5),
///     scellés à l'identique — aucun aléa, l'attestation de
///     sortie ne détenant que des identifiants.</description></item>
/// </list>
/// </summary>
public static class PackageAssembler
{
    /// <summary>Spécification du format de paquet.</summary>
    public const string Specification = "EVVARO-SignOff-Verification/1";

    /// <summary>
    /// These strings are written into the "kind" member of every package. Renaming one changes what
    /// existing readers see.
    /// </summary>
    public const string CompleteKind = "complete";
    public const string PonctualKind = "ponctual";
    public const string ClosureKind = "closure";

    /// <summary>Paquet de <b>soumission complète</b> (§ 5) : toutes les
    /// décisions, tous les aléas, le scellement.</summary>
    /// <param name="manifest">Manifeste déjà fermé et scellé en mémoire.</param>
    /// <param name="salts">Fournisseur des aléas de feuilles.</param>
    /// <param name="sealing">Transport du scellement.</param>
    /// <param name="sliceSize">Taille des tranches d'aléas demandées ;
    /// défaut 5000.</param>
    /// <param name="ct">Annulation — défaut <see cref="CancellationToken.None"/>.</param>
    public static async ValueTask<CanonicalObject> CompleteAsync(
        AttestationManifest manifest,
        ILeafSaltProvider salts,
        SealingStatement sealing,
        int sliceSize = 5000,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(salts);
        ArgumentNullException.ThrowIfNull(sealing);

        // The full composition is used only for its decisions and scope members. The attestation
        // itself is the sealed composition, and its digest comes from ManifestWriter.Hash, never
        // from this object.
        var full = ManifestWriter.Compose(manifest);
        // Both trees are asked for one salt per decision. This means the scope tree is assumed to
        // have exactly as many leaves as there are decisions.
        var count = manifest.Decisions.Count;

        return new CanonicalObject()
            .Set("attestation", ManifestWriter.ComposeSealed(manifest))
            .Set("decisions", full.Members["decisions"])
            .SetHex("digest", ManifestWriter.Hash(manifest))
            .Set("kind", CompleteKind)
            .Set("salts", new CanonicalObject()
                .Set("decisions", await AllSaltsAsync(salts, TreeKind.Decisions, count, sliceSize, ct).ConfigureAwait(false))
                .Set("scope", await AllSaltsAsync(salts, TreeKind.Scope, count, sliceSize, ct).ConfigureAwait(false)))
            .Set("scope", full.Members["scope"])
            .Set("sealing", sealing.ToCanonical())
            .Set("specification", Specification);
    }

    /// <summary>Paquet de <b>soumission ponctuelle</b> (§ 5) : une décision
    /// accompagnée d'une preuve, aucun aléa. Garde la concordance entre la
    /// preuve fournie et la racine attestée.</summary>
    /// <param name="manifest">Manifeste déjà fermé et scellé.</param>
    /// <param name="proof">Preuve d'inclusion de la décision.</param>
    /// <param name="sealing">Transport du scellement.</param>
    public static CanonicalObject Ponctual(
        AttestationManifest manifest,
        InclusionProof proof,
        SealingStatement sealing)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(proof);
        ArgumentNullException.ThrowIfNull(sealing);

        // Garde la concordance entre la preuve fournie et la racine
        // attestée.
        var expected = proof.Tree == TreeKind.Scope ? manifest.Trees.Scope : manifest.Trees.Decisions;
        // The check picks Scope when the proof says so and Decisions for any other tree kind. A
        // proof for the wrong tree or a stale root is rejected before any package is built.
        if (!ArtifactHash.Equal(expected.Root.Span, proof.Root.Span))
            throw new ArgumentException("La preuve ne porte pas la racine attestée par ce manifeste.", nameof(proof));

        return new CanonicalObject()
            .Set("attestation", ManifestWriter.ComposeSealed(manifest))
            .SetHex("digest", ManifestWriter.Hash(manifest))
            .Set("kind", PonctualKind)
            .Set("proof", proof.ToCanonical())
            .Set("sealing", sealing.ToCanonical())
            .Set("specification", Specification);
    }

    /// <summary>Paquet de <b>soumission complète</b> composé à partir
    /// d'artéfacts déjà stockés : l'attestation scellée telle qu'elle a été
    /// conservée et le manifeste complet. Le condensé est recalculé sur les
    /// octets de l'attestation stockée.</summary>
    /// <param name="sealedAttestation">Attestation scellée stockée.</param>
    /// <param name="fullManifest">Manifeste complet stocké (décisions et
    /// périmètre).</param>
    /// <param name="salts">Fournisseur des aléas de feuilles.</param>
    /// <param name="sealing">Transport du scellement.</param>
    /// <param name="sliceSize">Taille des tranches d'aléas demandées ;
    /// défaut 5000.</param>
    /// <param name="ct">Annulation.</param>
    public static async ValueTask<CanonicalObject> CompleteFromStoredAsync(
        CanonicalObject sealedAttestation,
        CanonicalObject fullManifest,
        ILeafSaltProvider salts,
        SealingStatement sealing,
        int sliceSize = 5000,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sealedAttestation);
        ArgumentNullException.ThrowIfNull(fullManifest);
        ArgumentNullException.ThrowIfNull(salts);
        ArgumentNullException.ThrowIfNull(sealing);

        // The cast throws if "decisions" is not an array, so a malformed stored manifest fails
        // here and never produces a package.
        var decisions = (CanonicalArray)fullManifest.Members["decisions"];
        var count = decisions.Items.Count;

        return new CanonicalObject()
            .Set("attestation", sealedAttestation)
            .Set("decisions", decisions)
            .SetHex("digest", ArtifactHash.Compute(sealedAttestation.ToBytes()))
            .Set("kind", CompleteKind)
            .Set("salts", new CanonicalObject()
                .Set("decisions", await AllSaltsAsync(salts, TreeKind.Decisions, count, sliceSize, ct).ConfigureAwait(false))
                .Set("scope", await AllSaltsAsync(salts, TreeKind.Scope, count, sliceSize, ct).ConfigureAwait(false)))
            .Set("scope", fullManifest.Members["scope"])
            .Set("sealing", sealing.ToCanonical())
            .Set("specification", Specification);
    }

    /// <summary>Paquet de <b>soumission ponctuelle</b> composé à partir de
    /// l'attestation scellée stockée. La racine attendue est lue dans
    /// <c>cryptography.trees.&lt;arbre&gt;.root</c> de l'attestation.</summary>
    /// <param name="sealedAttestation">Attestation scellée stockée.</param>
    /// <param name="proof">Preuve d'inclusion de la décision.</param>
    /// <param name="sealing">Transport du scellement.</param>
    public static CanonicalObject PonctualFromStored(
        CanonicalObject sealedAttestation,
        InclusionProof proof,
        SealingStatement sealing)
    {
        ArgumentNullException.ThrowIfNull(sealedAttestation);
        ArgumentNullException.ThrowIfNull(proof);
        ArgumentNullException.ThrowIfNull(sealing);

        var trees = (CanonicalObject)((CanonicalObject)sealedAttestation.Members["cryptography"]).Members["trees"];
        var attestedRoot = (CanonicalString)((CanonicalObject)trees.Members[TreeKindNames.Of(proof.Tree)]).Members["root"];
        // FromHexString accepts either case but throws FormatException on a root that is not hex.
        // A missing member or a wrong type in the path also throws before the comparison.
        if (!ArtifactHash.Equal(Convert.FromHexString(attestedRoot.Value), proof.Root.Span))
            throw new ArgumentException("La preuve ne porte pas la racine attestée par ce manifeste.", nameof(proof));

        return new CanonicalObject()
            .Set("attestation", sealedAttestation)
            .SetHex("digest", ArtifactHash.Compute(sealedAttestation.ToBytes()))
            .Set("kind", PonctualKind)
            .Set("proof", proof.ToCanonical())
            .Set("sealing", sealing.ToCanonical())
            .Set("specification", Specification);
    }

    /// <summary>Paquet de <b>clôture</b> (§ 5, § 13.7 et § 7.5) : l'attestation
    /// de sortie et le ticket de clôture, scellés d'un seul tenant, avec le
    /// transport de scellement. Autonome : aucun aléa, l'attestation de
    /// sortie ne détenant que des identifiants.</summary>
    /// <param name="closureManifest">Manifeste de sortie.</param>
    /// <param name="sealing">Transport du scellement.</param>
    public static CanonicalObject Closure(CanonicalObject closureManifest, SealingStatement sealing)
    {
        ArgumentNullException.ThrowIfNull(closureManifest);
        ArgumentNullException.ThrowIfNull(sealing);

        // The closure manifest sits under the member named by the kind, not under "attestation".
        // Its digest is taken over its own bytes, and there are no salts or proof.
        return new CanonicalObject()
            .Set(ClosureKind, closureManifest)
            .Set("digest", Convert.ToHexStringLower(ArtifactHash.Compute(closureManifest.ToBytes())))
            .Set("kind", ClosureKind)
            .Set("sealing", sealing.ToCanonical())
            .Set("specification", Specification);
    }

    /// <summary>Rassemble les aléas de 0 à <paramref name="count"/>-1 pour
    /// un arbre, par tranches bornées dès la source. Un tableau ordonné :
    /// l'index est porté par l'ordre du tableau, pas par une étiquette
    /// redondante.</summary>
    private static async ValueTask<CanonicalArray> AllSaltsAsync(
        ILeafSaltProvider salts, TreeKind tree, int count, int sliceSize, CancellationToken ct)
    {
        var array = new CanonicalArray();
        // Salts are fetched in slices, so no single request exceeds sliceSize. For example, count
        // 12001 with sliceSize 5000 requests (0, 5000), (5000, 5000), then (10000, 2001). A count
        // of 0 returns an empty array without calling the provider.
        for (int first = 0; first < count; first += sliceSize)
        {
            var size = Math.Min(sliceSize, count - first);
            var values = await salts.DeriveAsync(tree, first, size, ct).ConfigureAwait(false);
            // A short or long slice would shift every later salt off its leaf index, because the
            // index is only the position in the array. Any mismatch therefore stops the whole
            // package.
            if (values.Count != size)
                throw new InvalidOperationException(
                    $"Le fournisseur d'aléas a rendu {values.Count} valeur(s) pour {size} demandée(s).");
            // Le rang est implicite par l'ordre du tableau.
            foreach (var salt in values)
                array.Add(Convert.ToHexStringLower(salt));
        }
        return array;
    }
}
