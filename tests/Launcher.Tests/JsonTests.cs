using Quarevo.Tools;
using Xunit;

namespace Launcher.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ParsesNestedObjectsArraysNumbersAndEscapes()
        {
            JSONNode lNode = JSON.Parse("{\"a\": {\"b\": [1, 2.5e1, true, null]}, \"s\": \"q\\\"\\n\\u00e9\", \"n\": -3}");

            JSONArray lArray = (JSONArray)lNode["a"]["b"];
            Assert.Equal(4, lArray.Count);
            // Numbers keep their source text, so the exponent form is not turned into 25.
            Assert.Equal("2.5e1", lArray[1].Value);
            Assert.Equal("true", lArray[2].Value);
            // A JSON null gives a null node, the same as a missing key.
            Assert.Null(lArray[3]);
            Assert.Equal("q\"\n\u00e9", lNode["s"].Value);
            Assert.Equal("-3", lNode["n"].Value);
            Assert.Null(lNode["missing"]);
            // Unclosed input gives null instead of throwing.
            Assert.Null(JSON.Parse("{\"a\": {\"b\": 1}"));
            Assert.Null(JSON.Parse("[[1]"));
        }
    }
}
