using System;
using System.Collections.Generic;

namespace CallaNix.Package;

/// <summary>One structural check performed during verification.</summary>
public sealed record VerificationCheck(string Name, bool Passed, string Detail);

/// <summary>
/// Overall verdict for a verified package, with the individual checks and
/// whether its seal was verified.
/// </summary>
public sealed record PackageVerdict(
    bool IsValid,
    string Kind,
    string SealingState,
    string Digest,
    IReadOnlyList<VerificationCheck> Checks,
    bool SealVerified = false);

/// <summary>
/// Verification key material for the sealing artifact: the key identifier and
/// the SubjectPublicKeyInfo bytes of the verifying public key.
/// </summary>
public sealed record SealVerificationKey(string KeyId, ReadOnlyMemory<byte> SubjectPublicKeyInfo);
