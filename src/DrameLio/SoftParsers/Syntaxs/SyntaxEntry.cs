/*
 * Pairs a raw source block with the JSON node made from it, as two replaceable slots. The
 * constructor fills both without checks, so either may be null.
 */
using DrameLio.SoftParsers.Raws;
using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.Syntaxs
{
    public class SyntaxEntry
    {
        private RawBlock _rawNcBlock;
        public RawBlock RawBlock
        {
            get => _rawNcBlock;
            set => _rawNcBlock = value;
        }

        private JsonNode _jsonNode;
        public JsonNode JsonNode
        {
            get => _jsonNode;
            set => _jsonNode = value;
        }

        public SyntaxEntry(RawBlock rawNcBlock, JsonNode jsonNode)
        {
            RawBlock = rawNcBlock;
            JsonNode = jsonNode;
        }
    }
}
