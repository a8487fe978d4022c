namespace CallaNix.Merkle;

/// <summary>
/// Verdict d'une vérification : valide, ou refusé avec sa raison.
/// </summary>
public sealed record VerificationResult(bool IsValid, string? Reason)
{
    /// <summary>Verdict positif, sans raison.</summary>
    public static VerificationResult Valid { get; } = new VerificationResult(true, null);

    /// <summary>Verdict négatif, avec la raison du refus.</summary>
    public static VerificationResult Refused(string reason) => new VerificationResult(false, reason);
}
