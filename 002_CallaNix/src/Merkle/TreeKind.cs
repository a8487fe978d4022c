namespace CallaNix.Merkle;

/// <summary>
/// Les deux arbres d'une attestation <c>EVVARO_SIGNOFF_V1</c>.
/// </summary>
/// <remarks>
/// Les racines restent <b>distinctes et jamais mélangées</b> : c'est ce qui
/// permet, après une rectification qui laisse l'un intact, de montrer lequel a
/// changé sans pouvoir réécrire l'autre en douce. Une seule racine globale
/// rendrait ce constat impossible.
/// </remarks>
public enum TreeKind
{
    /// <summary>Unset sentinel — not a valid wire value.</summary>
    None = 0,

    /// <summary>Arbre <c>scope</c> : les items condensés par H(salt || identité stable UTF-8).</summary>
    Scope = 1,

    /// <summary>Arbre <c>decisions</c> : les décisions canonisées.</summary>
    Decisions = 2,
}

/// <summary>
/// Le nom canonique d'un arbre, celui qui apparaît dans l'engagement.
/// </summary>
public static class TreeKindNames
{
    /// <summary>
    /// default(TreeKind) is None, which has no wire name. An unset or cast kind is therefore
    /// rejected here.
    /// </summary>
    public static string Of(TreeKind kind) => kind switch
    {
        TreeKind.Scope => "scope",
        TreeKind.Decisions => "decisions",
        _ => throw new ArgumentOutOfRangeException(
            nameof(kind), kind, "Un arbre doit être désigné : périmètre ou décisions."),
    };

    /// <summary>Réciproque, à la lecture d'une preuve.</summary>
    /// <exception cref="FormatException">Le nom n'est ni <c>scope</c> ni <c>decisions</c>.</exception>
    public static TreeKind Parse(string name) => name switch
    {
        "scope" => TreeKind.Scope,
        "decisions" => TreeKind.Decisions,
        _ => throw new FormatException($"Arbre inconnu : « {name} »."),
    };
}
