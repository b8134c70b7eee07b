/*
 * Implementers expose one parameterless method that returns a Sentence.
 */
namespace Hi.NcParsers
{
    public interface IGetSentence
    {
        Sentence GetSentence();
    }
}
