using CallaNix.Canonical;

namespace CallaNix.Manifest;

/// <summary>
/// Indicateurs d'exercice de la signature (§ 8.3 kernel v1.2).
///
/// Mesures objectives visant à établir que l'autorité solennelle a
/// effectivement donné à l'acte son espace délibératif. Ils établissent
/// l'exercice de la décision et non le sens de l'avis.
/// </summary>
/// <param name="InstructionDurationSeconds">Temps réel passé sur l'écran d'instruction.</param>
/// <param name="BulkActionsPerTenThousand">Actions de masse rapportées au nombre d'items du périmètre.</param>
/// <param name="UndecidedItems">Items explicitement non décidés.</param>
/// <param name="SolicitationsBeforeSignature">Sollicitations émises avant la signature ; leurs datations détaillées figurent dans le résumé de sollicitations.</param>
public sealed record ExerciseIndicators(
    long InstructionDurationSeconds,
    long BulkActionsPerTenThousand,
    long UndecidedItems,
    long SolicitationsBeforeSignature)
{
    /// <summary>
    /// "collected" is true here and is the only member of the NotCollected block. A reader tells
    /// measured values from missing ones by this flag alone. Zero counts under collected = true
    /// assert an absence that was actually checked.
    /// </summary>
    public CanonicalObject ToCanonical() => new CanonicalObject()
        .Set("bulkActionsPerTenThousand", BulkActionsPerTenThousand)
        .Set("collected", true)
        .Set("instructionDurationSeconds", InstructionDurationSeconds)
        .Set("solicitationsBeforeSignature", SolicitationsBeforeSignature)
        .Set("undecidedItems", UndecidedItems);

    /// <summary>
    /// Bloc émis lorsque les indicateurs n'ont pas été collectés.
    ///
    /// Certains indicateurs ne sont pas reconstituables : fournir des zéros
    /// serait affirmer une absence non constatée.
    /// </summary>
    public static CanonicalObject NotCollected() => new CanonicalObject().Set("collected", false);
}
