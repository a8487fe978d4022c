using System.Text;
using CallaNix.Canonical;

namespace CallaNix.Tests;

public class CanonicalTests
{
    [Fact]
    public void WritesSortedUnindentedNfcBytesThatParseBack()
    {
        var value = new CanonicalObject()
            .Set("b", true)
            .Set("a", "e\u0301 <a> & 1+1")
            .Set("Zeta", new CanonicalArray().Add(new CanonicalInteger(-3)).Add(new CanonicalObject().Set("y", 1L).Set("x", 2L)));

        byte[] bytes = value.ToBytes();
        Assert.Equal("{\"Zeta\":[-3,{\"x\":2,\"y\":1}],\"a\":\"\u00e9 <a> & 1+1\",\"b\":true}", Encoding.UTF8.GetString(bytes));
        Assert.Equal(bytes, CanonicalJson.Parse(bytes).ToBytes());
    }

    [Theory]
    [InlineData("{\"a\":1.5}")]
    [InlineData("{\"a\":9223372036854775808}")]
    [InlineData("{\"a\":null}")]
    [InlineData("{\"a\":1,\"a\":2}")]
    [InlineData("[1]")]
    public void ParseRefusesWhatTheWriterNeverProduces(string json) =>
        Assert.Throws<FormatException>(() => CanonicalJson.Parse(Encoding.UTF8.GetBytes(json)));
}
