using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace CallaNix.Canonical;

/// <summary>
/// One node of the canonical representation — the strict projection of a component onto what it
/// has the right to assert (spec 01 §2.1). A closed set: object / array / string / integer /
/// boolean. There is no number, no real, no date type on the wire: an instant is an RFC 3339 UTC
/// string, and a date is a YYYY-MM-DD string.
/// </summary>
public abstract class CanonicalValue
{
    /// <summary>The canonical-form rules version (spec 01 §2.1); sealed into the manifest.</summary>
    public const int RulesVersion = 1;

    // UnsafeRelaxedJsonEscaping is load-bearing: it stops the serializer turning '<', '>', '&' and
    // '+' into \u escapes, which would make a note containing them fail a verbatim idempotence
    // check.
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = false,             // no formatting whitespace
        SkipValidation = false,       // the writer still validates the JSON structure
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Streams this value as canonical UTF-8 into a caller-owned writer.</summary>
    public abstract void WriteTo(Utf8JsonWriter writer);

    /// <summary>The canonical UTF-8 serialization of this single value (spec 01 §2.1).</summary>
    public byte[] ToBytes()
    {
        // A fresh buffer is used on every call, so the result reflects the tree as it is now.
        // Changing a node afterwards changes the next call's bytes.
        var buffer = new ArrayBufferWriter<byte>();
        // The using block must end before WrittenSpan is read. The writer only commits its pending
        // bytes to the buffer when it flushes or is disposed, so reading earlier can return
        // truncated output.
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
        {
            // Nested nodes write into this same writer, so the writer's structure validation
            // covers the whole tree, not just this node.
            WriteTo(writer);
        }

        // ToArray copies the bytes out, so the caller owns the result after the buffer is dropped.
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>Canonical text: the exact string whose UTF-8 bytes are hashed and signed (spec 01 §2.1).</summary>
    public string ToText() => Encoding.UTF8.GetString(ToBytes());

    /// <summary>An instant as an RFC 3339 UTC timestamp with microsecond precision and the Z suffix (spec 01 §2.1).</summary>
    public static string FormatInstant(DateTimeOffset instant)
        => instant.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>A calendar date as a YYYY-MM-DD string (no time, no timezone) (spec 01 §2.1).</summary>
    public static string FormatDate(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Applies the Unicode-normalization canonicalization rule (idempotent NFC) to a string (spec 01 §2.1).</summary>
    public static string Normalize(string value)
    {
        // Null is rejected here. The nullable Set overloads turn null into a member deletion
        // before a string ever reaches this point.
        ArgumentNullException.ThrowIfNull(value);
        // The check skips reallocating strings that are already NFC, and the result is the same
        // either way. A string with a lone surrogate makes the normalization calls throw
        // ArgumentException.
        return value.IsNormalized(NormalizationForm.FormC) ? value : value.Normalize(NormalizationForm.FormC);
    }
}

/// <summary>A string node; canonicalized through idempotent NFC at construction (spec 01 §2.1).</summary>
public sealed class CanonicalString : CanonicalValue
{
    /// <summary>Wraps a string, applying the NFC normalization rule immediately.</summary>
    public CanonicalString(string value) => Value = Normalize(value);

    /// <summary>The (NFC-normalized) string value.</summary>
    public string Value { get; }

    /// <inheritdoc/>
    public override void WriteTo(Utf8JsonWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteStringValue(Value);
    }
}

/// <summary>An integer node; must fit the decoder's signed 64-bit range (spec 01 §2.1).</summary>
public sealed class CanonicalInteger : CanonicalValue
{
    /// <summary>Wraps a signed 64-bit integer (the decoder's range).</summary>
    public CanonicalInteger(long value) => Value = value;

    /// <summary>The integer value.</summary>
    public long Value { get; }

    /// <inheritdoc/>
    public override void WriteTo(Utf8JsonWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The full signed 64-bit range is written as plain integer digits, including negatives,
        // with no exponent or fraction.
        writer.WriteNumberValue(Value);
    }
}

/// <summary>A boolean node; always one of exactly two representations (spec 01 §2.1).</summary>
public sealed class CanonicalBoolean : CanonicalValue
{
    /// <summary>Wraps a boolean value.</summary>
    public CanonicalBoolean(bool value) => Value = value;

    /// <summary>The boolean value.</summary>
    public bool Value { get; }

    /// <inheritdoc/>
    public override void WriteTo(Utf8JsonWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteBooleanValue(Value);
    }
}

/// <summary>An array node; element ORDER is significant, so it is preserved exactly (spec 01 §2.1).</summary>
public sealed class CanonicalArray : CanonicalValue
{
    private readonly List<CanonicalValue> _items = [];

    /// <summary>The elements in order (order is significant and preserved).</summary>
    public IReadOnlyList<CanonicalValue> Items => _items;

    /// <summary>Appends a child node and returns this array for chaining.</summary>
    public CanonicalArray Add(CanonicalValue item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Order of insertion is the wire order. The same node may be added more than once and is
        // then written once per occurrence.
        _items.Add(item);
        return this;
    }

    /// <summary>Appends a string node (a normalized string) and returns this array for chaining.</summary>
    public CanonicalArray Add(string item) => Add(new CanonicalString(item));

    /// <inheritdoc/>
    public override void WriteTo(Utf8JsonWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteStartArray();
        foreach (var item in _items)
        {
            item.WriteTo(writer);
        }

        writer.WriteEndArray();
    }
}

/// <summary>An object node; keys sort by ORDINAL UTF-16, unqualified by culture (spec 01 §2.1).</summary>
public sealed class CanonicalObject : CanonicalValue
{
    // Ordinal, never culture: the canonical object encoding must not depend on the serializing
    // machine. This sort is what makes two equivalent objects byte-identical (spec 01 §2.1).
    private readonly SortedDictionary<string, CanonicalValue> _members = new(StringComparer.Ordinal);

    /// <summary>The member nodes, keyed by name, sorted ordinally (UTF-16) by the dictionary.</summary>
    public IReadOnlyDictionary<string, CanonicalValue> Members => _members;

    /// <summary>
    /// Sets a member to a child node (replacing an existing name). A NULL value DELETES the member.
    /// </summary>
    public CanonicalObject Set(string name, CanonicalValue? value)
    {
        // Names are used exactly as given and are not NFC-normalized. Two names that look alike
        // but differ in code units stay separate members.
        ArgumentException.ThrowIfNullOrEmpty(name);
        // Null means absent, so no JSON null is ever written. A missing value and a deleted one
        // give the same bytes.
        if (value is null)
        {
            _members.Remove(name);
        }
        else
        {
            // The indexer replaces an existing entry, so a repeated name can never produce a
            // duplicate key in the output.
            _members[name] = value;
        }

        return this;
    }

    // string/long?/bool?/DateTimeOffset?/DateOnly? overloads delegate through the CanonicalValue
    // setter so "may this be absent?" and the canonicalization constraints are answered in ONE
    // place.

    /// <summary>Sets a member to a string node (NFC-normalized), or deletes it when the value is null.</summary>
    public CanonicalObject Set(string name, string? value) => Set(name, value is null ? null : new CanonicalString(value));

    /// <summary>Sets a member to an integer node, or deletes it when the value is null.</summary>
    public CanonicalObject Set(string name, long? value) => Set(name, value is null ? null : new CanonicalInteger(value.Value));

    /// <summary>Sets a member to a boolean node, or deletes it when the value is null.</summary>
    public CanonicalObject Set(string name, bool? value) => Set(name, value is null ? null : new CanonicalBoolean(value.Value));

    /// <summary>Sets a member to an RFC 3339 UTC instant string, or deletes it when the value is null.</summary>
    public CanonicalObject Set(string name, DateTimeOffset? value) => Set(name, value is null ? null : new CanonicalString(FormatInstant(value.Value)));

    /// <summary>Sets a member to a YYYY-MM-DD date string, or deletes it when the value is null.</summary>
    public CanonicalObject Set(string name, DateOnly? value) => Set(name, value is null ? null : new CanonicalString(FormatDate(value.Value)));

    /// <summary>
    /// Lower-hex of a byte sequence as a string member. A MISSING value (empty) DELETES the member
    /// rather than setting an empty string (spec 01 §2.1).
    /// </summary>
    public CanonicalObject SetHex(string name, ReadOnlyMemory<byte> value)
        => Set(name, value.IsEmpty ? null : new CanonicalString(Convert.ToHexStringLower(value.Span)));

    /// <inheritdoc/>
    public override void WriteTo(Utf8JsonWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteStartObject();
        // SortedDictionary enumerates in ordinal UTF-16 order. For example, "Zeta" comes before
        // "alpha" because 'Z' (0x5A) is less than 'a' (0x61). A key whose first character lies
        // above U+FFFF starts with a surrogate unit (0xD800 to 0xDBFF), so it sorts before a key
        // starting at U+E000.
        foreach (var (key, value) in _members)
        {
            writer.WritePropertyName(key);
            value.WriteTo(writer);
        }

        writer.WriteEndObject();
    }
}
