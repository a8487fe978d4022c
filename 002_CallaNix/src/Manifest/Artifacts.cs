using CallaNix.Canonical;

namespace CallaNix.Manifest;

/// <summary>
/// Décision rejouable : verdict, origine, acteur, date, règle appliquée éventuelle, justification,
/// date d'expiration d'une dérogation et référence de décision précédente. La règle appliquée, sa
/// version et son motif sont obligatoires dès lors que l'origine n'est pas humaine — cette règle est
/// vérifiée ici, au niveau de l'élément, pas seulement côté lecteur.
/// </summary>
public sealed record DecisionRecord
{
    public DecisionRecord(
        StableIdentity identity,
        string verdict,
        DecisionOrigin origin,
        string actor,
        DateTimeOffset decidedAt,
        AppliedRule? rule = null,
        string? justification = null,
        DateOnly? exceptionUntil = null,
        string? previousDecisionRef = null)
    {
        // Verdict and actor must not be blank. Justification, expiry date and previous reference
        // may stay null.
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrWhiteSpace(verdict);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        // This check runs before the two rule checks, so an origin outside the lexicon fails here
        // instead of being treated as a non-human origin that needs a rule.
        DecisionOriginNames.Of(origin); // rejette une origine hors lexique canonique

        // Together with the next check, this keeps a strict pairing: a rule is present exactly
        // when the origin is not human.
        if (origin == DecisionOrigin.Human && rule is not null)
        {
            throw new ArgumentException(
                "Une décision humaine ne porte pas de règle appliquée.",
                nameof(rule));
        }

        if (origin != DecisionOrigin.Human && rule is null)
        {
            throw new ArgumentException(
                "Une décision d'origine non humaine porte obligatoirement la règle appliquée, sa version et son motif.",
                nameof(rule));
        }

        Identity = identity;
        Verdict = verdict;
        Origin = origin;
        Actor = actor;
        DecidedAt = decidedAt;
        Rule = rule;
        Justification = justification;
        ExceptionUntil = exceptionUntil;
        PreviousDecisionRef = previousDecisionRef;
    }

    public StableIdentity Identity { get; }

    public string Verdict { get; }

    public DecisionOrigin Origin { get; }

    public string Actor { get; }

    public DateTimeOffset DecidedAt { get; }

    public AppliedRule? Rule { get; }

    public string? Justification { get; }

    public DateOnly? ExceptionUntil { get; }

    public string? PreviousDecisionRef { get; }

    /// <summary>
    /// Keys are set in alphabetical order, as in every record here. Keep that order when adding a
    /// field.
    /// </summary>
    public CanonicalObject ToCanonical() => new CanonicalObject()
        .Set("actor", Actor)
        .Set("decidedAt", DecidedAt)
        .Set("exceptionUntil", ExceptionUntil)
        .Set("identity", Identity.ToCanonical())
        .Set("justification", Justification)
        .Set("origin", DecisionOriginNames.Of(Origin))
        .Set("previous", PreviousDecisionRef)
        .Set("rule", Rule?.ToCanonical())
        .Set("verdict", Verdict);

    /// <summary>
    /// Renaming a key or a lexicon value changes these bytes for the same decision.
    /// </summary>
    public byte[] ToBytes() => ToCanonical().ToBytes();
}

/// <summary>
/// Instantané de collecte datable. Référence et empreinte sont distinctes.
/// </summary>
public sealed record CollectionSnapshot(string Reference, string Hash, DateTimeOffset CollectedAt)
{
    public CanonicalObject ToCanonical() => new CanonicalObject()
        .Set("collectedAt", CollectedAt)
        .Set("hash", Hash)
        .Set("reference", Reference);
}

/// <summary>Capture d'identité, avec date d'observation.</summary>
public sealed record IdentitySnapshot(
    string Id,
    string DisplayName,
    string Entity,
    string Function,
    DateTimeOffset ObservedAt)
{
    public CanonicalObject ToCanonical() => new CanonicalObject()
        .Set("displayName", DisplayName)
        .Set("entity", Entity)
        .Set("function", Function)
        .Set("id", Id)
        .Set("observedAt", ObservedAt);
}

/// <summary>
/// Lexique canonique de la qualification juridique.
/// </summary>
public static class QualificationNames
{
    /// <summary>
    /// These strings reach canonical output and must stay fixed. Any value outside the listed
    /// members, for example a cast integer, throws instead of producing a name.
    /// </summary>
    public static string Of(AssuranceLevel level) => level switch
    {
        AssuranceLevel.Simple => "simple",
        AssuranceLevel.Reinforced => "reinforced",
        AssuranceLevel.ClientNominativeCertificate => "clientNominativeCertificate",
        _ => throw new ArgumentOutOfRangeException(nameof(level), level, "Niveau d'assurance inconnu.")
    };

    public static string Of(ActNature nature) => nature switch
    {
        ActNature.PlatformSeal => "platformSeal",
        ActNature.ClientNominativeSignature => "clientNominativeSignature",
        _ => throw new ArgumentOutOfRangeException(nameof(nature), nature, "Nature d'acte inconnue.")
    };

    public static string Of(ClosureMode mode) => mode switch
    {
        ClosureMode.Signed => "signed",
        ClosureMode.SystemClosure => "systemClosure",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Mode de clôture inconnu.")
    };
}

/// <summary>Déclaration de conflit d'intérêts : nature et nombre.</summary>
public sealed record ConflictOfInterest(string Nature, long Count)
{
    public CanonicalObject ToCanonical() => new CanonicalObject()
        .Set("count", Count)
        .Set("nature", Nature);
}

/// <summary>Événement daté : nature, état de départ et état d'arrivée.</summary>
public sealed record TitleEvent(string Kind, string? From, string? To, DateTimeOffset At)
{
    /// <summary>
    /// From and To may be null, for example for an event with no starting state.
    /// </summary>
    public CanonicalObject ToCanonical() => new CanonicalObject()
        .Set("at", At)
        .Set("from", From)
        .Set("kind", Kind)
        .Set("to", To);
}
