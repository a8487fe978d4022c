using CallaNix.Hashing;

namespace CallaNix.Merkle;

/// <summary>
/// Vérification d'une preuve d'inclusion <b>et</b> d'ordre.
/// </summary>
/// <remarks>
/// Un booléen ne suffit pas : un validateur doit pouvoir distinguer « ce n'est pas
/// le bon lot » de « c'est un autre item », et « avec ce périmètre » de « avec
/// ces décisions ». Chaque verdict reçoit une raison stable et documentée.
/// </remarks>
public static class MerkleVerifier
{
    /// <summary>
    /// Prouve que la feuille reconstruite est <b>la</b> feuille de tel arbre, et
    /// non une autre feuille du même lot.
    /// </summary>
    public static VerificationResult Verify(InclusionProof proof, ReadOnlySpan<byte> expectedRoot)
    {
        ArgumentNullException.ThrowIfNull(proof);

        if (proof.SchemaVersion != RootCommitment.SchemaVersion)
            return VerificationResult.Refused(
                $"Version de schéma d'arbre {proof.SchemaVersion} inconnue ; "
                + $"ce vérificateur connaît la version {RootCommitment.SchemaVersion}.");

        if (proof.Tree != TreeKind.Scope && proof.Tree != TreeKind.Decisions)
            return VerificationResult.Refused("La preuve ne désigne pas son arbre.");

        if (proof.LeafCount <= 0)
            return VerificationResult.Refused("Un arbre vide ne contient aucune feuille à prouver.");

        // Position is checked against LeafCount, which the commitment binds into the root. A proof
        // therefore cannot claim a place outside the attested tree.
        if (proof.Position < 0 || proof.Position >= proof.LeafCount)
            return VerificationResult.Refused(
                $"Position {proof.Position} hors de l'arbre de {proof.LeafCount} feuille(s).");

        if (proof.Salt.Length != MerkleTreeBuilder.SaltLength)
            return VerificationResult.Refused(
                $"Un aléa de feuille fait {MerkleTreeBuilder.SaltLength} octets ; reçu {proof.Salt.Length}.");

        // La racine portée par la preuve doit être la racine attestée, et le
        // recalcul final se compare à la racine attestée, jamais à celle de la preuve.

        if (!ArtifactHash.Equal(proof.Root.Span, expectedRoot))
            return VerificationResult.Refused(
                "La racine portée par la preuve n'est pas la racine attestée.");

        var leafCount = proof.LeafCount;
        var position = proof.Position;

        // The salt length was checked just above, so this call cannot throw on a malformed proof.
        var current = MerkleTreeBuilder.HashLeaf(proof.Salt.Span, proof.Content.Span);

        var step = 0;

        while (leafCount > 1)
        {
            if (step >= proof.Steps.Count)
                return VerificationResult.Refused("Chemin plus court que la structure de l'arbre ne l'impose.");

            var proofStep = proof.Steps[step++];

            // The last node of an odd-sized level is carried up unchanged. For 5 leaves at
            // position 4, the steps are promotion, promotion, then a sibling on the left.
            if (position % 2 == 0 && position + 1 == leafCount)
            {
                // Nœud isolé en bout de niveau : promotion, pas de hachage.
                if (!proofStep.IsPromotion)
                    return VerificationResult.Refused(
                        $"Niveau impair : une promotion était attendue à l'étape {step}.");
            }
            else
            {
                if (proofStep.IsPromotion)
                    return VerificationResult.Refused(
                        $"Une promotion est déclarée à l'étape {step} là où un nœud frère existe.");

                var positionIsRight = position % 2 == 1;

                // The side must follow from the position. Otherwise the same sibling hashes could
                // be presented for a different position.
                if (proofStep.SiblingOnLeft != positionIsRight)
                    return VerificationResult.Refused(
                        $"Côté du nœud frère incohérent avec la position à l'étape {step}.");

                current = proofStep.SiblingOnLeft
                    ? MerkleTreeBuilder.HashNode(proofStep.SiblingHash.Span, current)
                    : MerkleTreeBuilder.HashNode(current, proofStep.SiblingHash.Span);
            }

            position /= 2;
            // Level sizes round up: 5, 3, 2, 1.
            leafCount = (leafCount + 1) / 2;
        }

        // Trailing steps are refused too, so one tree has exactly one valid path per position.
        if (step != proof.Steps.Count)
            return VerificationResult.Refused("Chemin plus long que la structure de l'arbre ne l'impose.");

        // Hashing the commitment ties the result to this tree kind and leaf count.
        var rebuilt = MerkleTreeBuilder.HashRoot(proof.Commitment.ToBytes(), current);

        // Jamais de « == » sur une racine.
        return ArtifactHash.Equal(rebuilt, expectedRoot)
            ? VerificationResult.Valid
            : VerificationResult.Refused(
                "La racine recalculée depuis la feuille et le chemin diffère de la racine attestée.");
    }
}
