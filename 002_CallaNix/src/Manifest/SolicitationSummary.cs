using CallaNix.Canonical;

namespace CallaNix.Manifest;

/// <summary>
/// Sollicitations émises avant la signature (§ 8.3 kernel v1.2).
///
/// Sollicitations relayées à l'autorité signataire avant sa décision, pour
/// déterminer le caractère raisonnable du délai octroyé. Ces compteurs ne
/// contredisent pas la solennité de l'acte, mais son exercice effectif :
/// disponibilité de la signature. C'est pourquoi elles figurent dans le
/// manifeste et non simplement comme métadonnées d'opérationnalisation.
/// </summary>
/// <param name="Reminders">Rappels adressés avant la signature.</param>
/// <param name="Escalations">Escalades adressées avant la signature.</param>
/// <param name="FirstAt">Datation de la première sollicitation, le cas échéant.</param>
/// <param name="LastAt">Datation de la dernière, le cas échéant.</param>
/// <remarks>
/// Compteurs plutôt que liste : suffisants pour l'analyse, sans alourdir le
/// manifeste.
/// </remarks>
public sealed record SolicitationSummary(
    long Reminders,
    long Escalations,
    DateTimeOffset? FirstAt,
    DateTimeOffset? LastAt)
{
    /// <summary>
    /// Keys are set in alphabetical order, as in every block here. FirstAt and LastAt are null when
    /// nothing was sent. CanonicalJson rejects any JSON null, so a document that can be read back
    /// cannot carry them as null.
    /// </summary>
    public CanonicalObject ToCanonical() => new CanonicalObject()
        .Set("escalations", Escalations)
        .Set("firstAt", FirstAt)
        .Set("lastAt", LastAt)
        .Set("reminders", Reminders);
}
