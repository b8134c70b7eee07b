/*
 * Holds one parsed sentence with its arranged JSON and collects the claims that semantic passes
 * attach to it; FeatureXyzSemantic, for one, reads JsonObject and adds or reuses claims in
 * ClaimList.
 */
using System.Text.Json.Nodes;
using DrameLio.SoftParsers.ClaimBased;
using DrameLio.SoftParsers.Raws;

namespace DrameLio.SoftParsers.Semantics;

public class ClaimPiece
{
    private Sentence _sentence;

    private JsonObject _jsonObject;

    private readonly List<IClaim> _claimList = new();

    public Sentence Sentence
    {
        get { return _sentence; }
        set { _sentence = value; }
    }

    public JsonObject JsonObject
    {
        get { return _jsonObject; }
        set { _jsonObject = value; }
    }

    public List<IClaim> ClaimList => _claimList;

    public ClaimPiece(Sentence sentence, JsonObject jsonObject)
    {
        Sentence = sentence;
        JsonObject = jsonObject;
    }
}
