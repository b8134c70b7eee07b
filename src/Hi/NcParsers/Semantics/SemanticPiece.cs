using Hi.NcParsers.Claims;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using wa;

namespace Hi.NcParsers.Semantics
{
    /// <remarks>
    /// SemanticPiece is a relic of the obsoleted IClaim pattern.
    /// The new architecture uses SyntaxPiece directly.
    /// </remarks>
    [Obsolete("Use SyntaxPiece directly. SemanticPiece is no longer needed since IClaim pattern is obsoleted.")]
    public class SemanticPiece
    {
        /// <summary>
        /// Both properties are settable after construction; the constructor does not check them for
        /// null.
        /// </summary>
        public Sentence Sentence { get; set; }
        public JsonObject JsonObject { get; set; }
        /// <summary>
        /// Exposes the private list itself, so callers add claims by changing it in place.
        /// </summary>
        public List<IClaim> ClaimList => claimList;
        private readonly List<IClaim> claimList = new();

        public SemanticPiece(Sentence sentence, JsonObject jsonObject)
        {
            Sentence = sentence;
            JsonObject = jsonObject;
        }
    }
}
