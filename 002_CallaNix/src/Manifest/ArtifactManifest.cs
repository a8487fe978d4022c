using CallaNix.Canonical;

namespace CallaNix.Manifest;

/// <summary>
/// How a decision or the envelope came to be: a Human act, a SYSTEM DEFAULT by the recorded
/// rule (MISSING_DEFAULT), the SYSTEM's forced close with nothing written, or a decided
/// generation-1 record that could not be proven to contain a human act (spec 02 §7.1).
/// </summary>
public enum DecisionOrigin
{
    /// <summary>Unset sentinel — not a valid wire value.</summary>
    None = 0,

    /// <summary>Decided by a Reviewer.</summary>
    Human = 1,

    /// <summary>MISSING_DEFAULT resolved per the stipulated rule (spec 02 §6.2).</summary>
    DefaultRule = 2,

    /// <summary>The §6.3 forced close.</summary>
    SystemClosure = 3,

    /// <summary>Decided, generation 1, origin not provable — must never be read as Human.</summary>
    NonDecidedUncovered = 4,
}

/// <summary>The stipulated contractual gradation (spec 03 §7.3).</summary>
public enum AssuranceLevel
{
    /// <summary>Unset sentinel — not a valid wire value.</summary>
    None = 0,

    /// <summary>Non-sealed component only, nothing anchored.</summary>
    Simple = 1,

    /// <summary>Sealed platform, still unanchored.</summary>
    Reinforced = 2,

    /// <summary>Anchored platform seal. NOT "the Human signed" (spec 03 §7.3.2).</summary>
    ClientNominativeCertificate = 3,
}

/// <summary>Which mode closed the case (spec 01 §2.1; spec 02 §6.3).</summary>
public enum ClosureMode
{
    /// <summary>Unset sentinel — not a valid wire value.</summary>
    None = 0,

    /// <summary>§6.1 Signed Closure: all scope items carry a Human or default-rule decision.</summary>
    Signed = 1,

    /// <summary>§6.3 System Closure: forced close at expiry with nothing recorded.</summary>
    SystemClosure = 2,
}

/// <summary>What kind of act a signature anchors (spec 03 §5, §7.3).</summary>
public enum ActNature
{
    /// <summary>Unset sentinel — not a valid wire value.</summary>
    None = 0,

    /// <summary>"The toolkit closed the case."</summary>
    PlatformSeal = 1,

    /// <summary>"Human (name, email, timestamp) signed the per-item decisions."</summary>
    ClientNominativeSignature = 2,
}
