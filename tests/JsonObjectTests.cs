/*
 * Checks the program's own JSON support. JsonObject.TryParseJson builds a tree, ToJson writes it
 * back, and typed getters and the indexer read and change it. JsonReader yields one token per
 * Read. Round trips compare exact text, so the writer must keep key order, number forms and
 * escapes exactly as these tests state them.
 */
using DriverDownloader;
using Xunit;

namespace DriverDownloader.Tests
{
    public class JsonObjectTests
    {
        [Fact]
        public void ParseThenToJsonGivesTheSameText()
        {
            string json = "{\"s\":\"q\\\"b\\\\n\\nt\\t\\u4E2D\",\"e\":\"\",\"i\":-12,\"l\":3000000000,\"d\":1.5,"
                + "\"t\":true,\"f\":false,\"n\":null,\"a\":[1,[],{\"k\":[\"x\",2.0]},{}],\"o\":{\"p\":{}}}";

            Assert.True(JsonObject.TryParseJson(json, out JsonObject root));
            Assert.Equal(json, root.ToJson());
            // ToString on a string node gives the unescaped text, so \\n becomes a backslash
            // followed by n, while \n becomes a newline.
            Assert.Equal("q\"b\\n\nt\t\u4E2D", root["s"].ToString());
            // count on an array node gives its number of elements, 4 here, with the empty array
            // and the empty object counted like any other element.
            Assert.Equal(4, root["a"].count);
            Assert.Equal("x", root["a"][2]["k"][0].ToString());
        }

        [Fact]
        public void WhitespaceAndUnescapedTextAreRead()
        {
            Assert.True(JsonObject.TryParseJson(" { \"a\" : [ 1 , \"\u00e9/\\/\" ] }\r\n", out JsonObject root));
            Assert.Equal("{\"a\":[1,\"\\u00E9//\"]}", root.ToJson());
        }

        [Fact]
        public void TypedGettersAnswerOnlyForTheirKind()
        {
            Assert.True(JsonObject.TryParseJson("{\"s\":\"\",\"i\":7,\"big\":3000000000,\"a\":[{\"x\":1}],\"o\":{}}", out JsonObject root));

            Assert.True(JsonObject.TryGetString(root, "s", out string s));
            Assert.Equal("", s);
            // Each Try getter answers only for its own kind: a number fails TryGetString. A
            // missing key or a null root gives false rather than an exception.
            Assert.False(JsonObject.TryGetString(root, "i", out _));
            Assert.False(JsonObject.TryGetString(root, "missing", out _));
            Assert.False(JsonObject.TryGetString(null, "s", out _));

            Assert.True(JsonObject.TryGetInt(root, "i", out int i));
            Assert.Equal(7, i);
            // 3000000000 exceeds int.MaxValue (2147483647), so TryGetInt refuses it.
            Assert.False(JsonObject.TryGetInt(root, "big", out _));
            Assert.False(JsonObject.TryGetInt(root, "s", out _));

            Assert.True(JsonObject.TryGetArray(root, "a", out JsonObject array));
            Assert.False(JsonObject.TryGetArray(root, "o", out _));
            // An array node can be enumerated, giving each element as a JsonObject.
            foreach (JsonObject element in array)
            {
                Assert.True(JsonObject.TryGetInt(element, "x", out int x));
                Assert.Equal(1, x);
            }

            // ContainsKey is false on array and string nodes, and indexing by a missing key gives
            // null.
            Assert.False(root["a"].ContainsKey("x"));
            Assert.False(root["s"].ContainsKey("x"));
            Assert.Null(root["missing"]);
        }

        [Fact]
        public void IndexerSetsAndAddsStringsInOrder()
        {
            Assert.True(JsonObject.TryParseJson("{\"rules\":{\"C_version\":\"\",\"Language\":\"\"}}", out JsonObject json));

            // Setting an existing key replaces its value in place, while a new key is appended
            // after the others, as the expected text shows.
            json["rules"]["C_version"] = "SKU-1";
            json["rules"]["deviceId"] = "ABC";

            Assert.Equal("{\"rules\":{\"C_version\":\"SKU-1\",\"Language\":\"\",\"deviceId\":\"ABC\"}}", json.ToJson());
        }

        /// <summary>
        /// The cases are: empty text, an unclosed object, a trailing comma, a misspelt literal, a
        /// number with two points, an unterminated string, an unknown escape, a root that is a
        /// string, and two roots. Each one must give false and a null output.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1")]
        [InlineData("{\"a\":1,}")]
        [InlineData("{\"a\":tru}")]
        [InlineData("{\"a\":1.2.3}")]
        [InlineData("{\"a\":\"open}")]
        [InlineData("{\"a\":\"\\x\"}")]
        [InlineData("\"text\"")]
        [InlineData("{}{}")]
        public void MalformedTextGivesFalse(string json)
        {
            Assert.False(JsonObject.TryParseJson(json, out JsonObject output));
            Assert.Null(output);
        }

        [Fact]
        public void ReaderReturnsFalseAfterTheLastToken()
        {
            // Each Read advances one token: gToken names its kind and gData holds its value. The
            // array [1] therefore takes three reads, and every Read after the last one returns
            // false.
            JsonReader reader = new JsonReader("[1]");
            Assert.True(reader.Read());
            Assert.Equal(EJsonToken.ArrayStart, reader.gToken);
            Assert.True(reader.Read());
            Assert.Equal(1, reader.gData);
            Assert.True(reader.Read());
            Assert.Equal(EJsonToken.ArrayEnd, reader.gToken);
            Assert.False(reader.Read());
            Assert.False(reader.Read());
        }
    }
}
