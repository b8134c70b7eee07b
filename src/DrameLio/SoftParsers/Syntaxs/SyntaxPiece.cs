/*
 * Pairs a Sentence with a JsonObject in one mutable holder whose constructor sets both.
 */
using DrameLio.SoftParsers.Raws;
using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.Syntaxs
{
    public class SyntaxPiece
    {
        public Sentence Sentence { get; set; }
        public JsonObject JsonObject { get; set; }

        public SyntaxPiece(Sentence sentence, JsonObject jsonObject)
        {
            Sentence = sentence;
            JsonObject = jsonObject;
        }
    }
}
