using CallaNix.Manifest;

namespace CallaNix.Package;

/// <summary>Signing keyring trust tier (spec 04 §3.2).</summary>
public enum KeyringTrust
{
    /// <summary>A keys.json with no signed_root — not trusted beyond self-consistency.</summary>
    Unsigned = 0,

    /// <summary>signed_root present and did NOT verify.</summary>
    Tampered = 1,

    /// <summary>signed_root verified, but the record signature itself did not.</summary>
    SignatureInvalid = 2,

    /// <summary>Record signature verified under a key in a signed_root that nothing anchors.</summary>
    SignedRootUnchecked = 3,

    /// <summary>signed_root verified, but its fingerprint does not match the anchored one.</summary>
    SignedRootMismatch = 4,

    /// <summary>A keyring whose signed_root verified ANCHORED: only this lifts the Anchored tier.</summary>
    Anchored = 5,
}

/// <summary>How (and whether) the sealing-key keyring read resolved (spec 04 §4.3.3).</summary>
public enum KeyringOutcome
{
    /// <summary>The artifact-named key was found and is well-formed.</summary>
    Resolved = 0,

    /// <summary>The package names no sealing key.</summary>
    PackageNamesNoKey = 1,

    /// <summary>keys.json lacks the named key.</summary>
    KeyAbsent = 2,

    /// <summary>keys.json unreadable or structurally malformed.</summary>
    KeyringUnreadable = 3,

    /// <summary>The key is present but its base64 is malformed.</summary>
    KeyNotBase64 = 4,
}

/// <summary>How far the sealing flow has progressed, derived from what the package MEMBERS prove (spec 04 §3.2.1).</summary>
public enum SealingState
{
    /// <summary>No readable document — not an envelope package.</summary>
    None = 0,

    /// <summary>Envelope sealed but no readable HEAD map — unanchored and no record signature.</summary>
    Unanchored = 1,

    /// <summary>HEAD map present, every head signature verifies, no record signature.</summary>
    Anchored = 2,

    /// <summary>Anchored AND the platform record chain verifies: the closing fact.</summary>
    Sealed = 3,
}
