/*
 * Pairs one parsed Sentence with its JsonObject and gathers in ClaimList the IClaim entries
 * attached to that piece.
 */
using System.Text.Json.Nodes;
using DrameLio.SoftParsers.Raws;
using DrameLio.SoftParsers.ClaimBased;

namespace DrameLio.SoftParsers.Claims;

public class ClaimPiece(Sentence sentence, JsonObject jsonObject)
{
    public Sentence Sentence { get; set; } = sentence;
    public JsonObject JsonObject { get; set; } = jsonObject;
    public List<IClaim> ClaimList { get; } = [];
}
