/*
 * Holds one parsed unit at three stages: the raw source block, the JSON node made from it, and the
 * command block built from it. Each is a plain read-write slot that later steps may replace.
 */
using DrameLio.SoftParsers.Raws;
using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.Cmds
{
    public class BlockEntry
    {
        private RawBlock _rawNcBlock;
        public RawBlock RawNcBlock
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

        private CmdBlock _cmdBlock;
        public CmdBlock CmdBlock
        {
            get => _cmdBlock;
            set => _cmdBlock = value;
        }

        /// <summary>
        /// No argument is checked, so any of the three slots may start out null.
        /// </summary>
        public BlockEntry(RawBlock rawNcBlock, JsonNode jsonNode, CmdBlock cmdBlock)
        {
            RawNcBlock = rawNcBlock;
            JsonNode = jsonNode;
            CmdBlock = cmdBlock;
        }
    }
}
