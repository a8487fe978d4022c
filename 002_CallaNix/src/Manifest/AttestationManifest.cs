using System;
using System.Collections.Generic;
using System.Text.Json;
using CallaNix.Canonical;
using CallaNix.Merkle;

namespace CallaNix.Manifest;

/// <summary>
/// Manifeste d'attestation : le dossier complet de la Revue, versionné, canonique.
/// C'est ce document que l'Enveloppe couvre, le Receipt porte son empreinte, le
/// Bundle l'intègre, et le verifier le relit en clair pour comparer les champs.
///
/// Le champ <see cref="Trees"/> est la décision nommée de l'Architecture 06 : la
/// matière passe DANS le Manifeste, sous sa forme canonique. L'alternative, garder
/// un fichier parallèle, aurait éparpillé le périmètre de l'attestation sur deux
/// objets et rendu la chaîne de signature ambiguë.
/// </summary>
public sealed record AttestationManifest
{
    public required string AttestationId { get; init; }
    public required string LotId { get; init; }
    /// <summary>
    /// Rang du lot dans la Campagne, porté en toutes lettres. C'est ce champ qui
    /// remplace la parenthèse d'origine (review-1-10) du nom de fichier : l'arbre
    /// hérite, et le rang disparaîtrait sinon de l'engagement.
    /// </summary>
    public long ComplementRank { get; init; }
    public string? OriginLotId { get; init; }
    public required string CampaignId { get; init; }
    public required string PolicyId { get; init; }
    public required string PolicyVersion { get; init; }
    public required string DispatchTrigger { get; init; }
    public required CollectionSnapshot Snapshot { get; init; }
    /// <summary>Ordonnées par <see cref="DecisionRecord.ResourceId"/> (I6).</summary>
    public required IReadOnlyList<DecisionRecord> Decisions { get; init; }
    public required IdentitySnapshot Decider { get; init; }
    public required IdentitySnapshot Signer { get; init; }
    public required string EligibilityRuleVersion { get; init; }
    public required AssuranceLevel Assurance { get; init; }
    public required ActNature Nature { get; init; }
    public required ClosureMode Closure { get; init; }
    public ConflictOfInterest? Conflict { get; init; }
    public required IReadOnlyList<TitleEvent> ChainOfTitle { get; init; }
    public required SolicitationSummary Solicitations { get; init; }
    public ExerciseIndicators? Indicators { get; init; }
    public required string Statement { get; init; }
    public required string SecretGenerationId { get; init; }
    /// <summary>
    /// Les deux arbres, dans le Manifeste principal. Aucun défaut : l'appelant les
    /// fournit.
    /// </summary>
    public required MerkleForest Trees { get; init; }

    /// <summary>
    /// Preflight fail-closed amont (paradigme EvvaRo, décision d'architecte D1),
    /// porté par l'attestation quand la Revue a fait l'objet d'un preflight Ledger.
    /// <c>null</c> quand la Revue n'a pas de preflight.
    /// </summary>
    public PreflightReference? Preflight { get; init; }
}

/// <summary>
/// This is used only when the review had a preflight. Preflight on the manifest is null otherwise.
/// </summary>
public sealed record PreflightReference(string Reference, string Hash, DateTimeOffset ComputedAt);

public static class DecisionOriginNames
{
    /// <summary>
    /// Each origin maps to one fixed name. A value outside the four known members throws instead of
    /// producing a name, so a decision can never carry an unnamed origin.
    /// </summary>
    public static string Of(DecisionOrigin origin) => origin switch
    {
        DecisionOrigin.Human => "human",
        DecisionOrigin.DefaultRule => "defaultRule",
        DecisionOrigin.SystemClosure => "systemClosure",
        DecisionOrigin.NonDecidedUncovered => "nonDecidedUncovered",
        _ => throw new System.ArgumentOutOfRangeException(nameof(origin), origin, "Une décision porte une origine explicite."),
    };

    /// <summary>
    /// This lists the same four origins that Of names, in the same order. A new DecisionOrigin
    /// member must be added both here and to the switch above, or it will be missing here or throw
    /// there.
    /// </summary>
    public static IReadOnlyList<DecisionOrigin> All { get; } =
    [
        DecisionOrigin.Human,
        DecisionOrigin.DefaultRule,
        DecisionOrigin.SystemClosure,
        DecisionOrigin.NonDecidedUncovered,
    ];
}

public sealed record AppliedRule(string RuleId, string RuleVersion, string Motive)
{
    /// <summary>
    /// The keys are fixed strings independent of the property names, so renaming a property leaves
    /// the canonical form unchanged, while changing a key string changes it.
    /// </summary>
    public CanonicalObject ToCanonical() => new CanonicalObject()
        .Set("id", RuleId)
        .Set("motive", Motive)
        .Set("version", RuleVersion);
}
