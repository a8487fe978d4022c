using System.Globalization;
using CallaNix.Canonical;

namespace CallaNix.Package;

/// <summary>État probant explicite d'un paquet.</summary>
public sealed record SealingStatement(
    SealingState State,
    string? ChainDomain = null,
    string? SegmentId = null,
    long? ChainRank = null,
    DateTimeOffset? AnchoredAt = null,
    string? SealReference = null,
    DateTimeOffset? SealedAt = null,
    string? SealSignature = null,
    string? SealAlgorithm = null,
    string? SealKeyId = null,
    long? SealedHead = null,
    string? HeadHash = null,
    string? SealNamespace = null)
{
    /// <summary>
    /// One shared instance. FromRecord returns it for any state string other than "anchored" or
    /// "sealed".
    /// </summary>
    public static SealingStatement Unanchored { get; } =
        new(SealingState.Unanchored);

    /// <summary>Nommage total et bijectif des états.</summary>
    public static string NameOf(SealingState state) => state switch
    {
        SealingState.Unanchored => "unanchored",
        SealingState.Anchored => "anchored",
        SealingState.Sealed => "sealed",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state,
            "Un paquet déclare son état probant."),
    };

    /// <summary>
    /// Bloc <c>sealing</c> d'un paquet. Keys are set in alphabetical order; the seal's fields go in
    /// a <c>seal</c> object, written only for a sealed statement.
    /// </summary>
    public CanonicalObject ToCanonical() => new CanonicalObject()
        .Set("anchoredAt", AnchoredAt)
        .Set("chainDomain", ChainDomain)
        .Set("chainRank", ChainRank)
        .Set("seal", State != SealingState.Sealed ? null : new CanonicalObject()
            .Set("algorithm", SealAlgorithm)
            .Set("headHash", HeadHash)
            .Set("keyId", SealKeyId)
            .Set("namespace", SealNamespace)
            .Set("reference", SealReference)
            .Set("sealedAt", SealedAt)
            .Set("sealedHead", SealedHead)
            .Set("signature", SealSignature))
        .Set("segmentId", SegmentId)
        .Set("state", NameOf(State));

    /// <summary>Ce que la signature scelle : domaine explicite, graine de chaîne et sceau.</summary>
    public static string CoveragePayload(string sealNamespace, string digest, string segment,
        long rank, long sealedHead, string headHash) =>
        string.Create(CultureInfo.InvariantCulture,
            $"seal.coverage.v2|{sealNamespace}|{digest}|{segment}|{rank}|{sealedHead}|{headHash}");

    /// <summary>Ce que scelle la signature de tête : domaine, clef de chaîne, rang et empreinte
    /// de tête.</summary>
    public static string HeadPayload(string sealNamespace, string chainKey, long headSequence,
        string headHash) =>
        string.Create(CultureInfo.InvariantCulture,
            $"seal.head.v2|{sealNamespace}|{chainKey}|{headSequence}|{headHash}");

    /// <summary>Canonique : scellée avec sceau, ancrée sans sceau, unanchored sinon.</summary>
    public static SealingStatement FromRecord(string anchorState, string? chainDomain,
        string? segmentId, long? chainRank, DateTimeOffset? anchoredAt,
        string? sealReference, DateTimeOffset? sealedAt,
        string? sealSignature = null, string? sealAlgorithm = null,
        string? sealKeyId = null, long? sealedHead = null, string? headHash = null,
        string? sealNamespace = null)
    {
        // A full seal needs every signature field present and non-empty. The signature covers
        // CoveragePayload, so each of these inputs must exist.
        if (anchorState == "sealed" &&
            sealReference is { Length: > 0 } && sealedAt is not null
            && sealSignature is { Length: > 0 } && sealAlgorithm is { Length: > 0 }
            && sealKeyId is { Length: > 0 } && sealedHead is not null
            && headHash is { Length: > 0 } && sealNamespace is { Length: > 0 })
        {
            return new SealingStatement(SealingState.Sealed, chainDomain, segmentId,
                chainRank, anchoredAt, sealReference, sealedAt,
                sealSignature, sealAlgorithm, sealKeyId, sealedHead, headHash, sealNamespace);
        }
        // A "sealed" record with a reference and time, but with any signature field missing, falls
        // back to Anchored: without a signature there is no seal to verify. All signature fields
        // are dropped, so partial signature data is never carried.
        if (anchorState == "sealed" &&
            sealReference is { Length: > 0 } && sealedAt is not null)
        {
            return new SealingStatement(SealingState.Anchored, chainDomain, segmentId,
                chainRank, anchoredAt, sealReference, sealedAt);
        }
        // "sealed" without both a reference and a seal time falls back to Anchored. The chain
        // position is kept and all seal data is dropped.
        if (anchorState is "anchored" or "sealed")
        {
            return new SealingStatement(SealingState.Anchored, chainDomain, segmentId,
                chainRank, anchoredAt);
        }
        // Covers "unanchored" and any unrecognised string, with no error raised.
        return Unanchored;
    }
}
