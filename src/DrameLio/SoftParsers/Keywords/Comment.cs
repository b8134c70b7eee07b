/*
 * Four nullable strings for a comment keyword: its symbol, its content with and without the
 * symbol, and OralContent.
 */
namespace DrameLio.SoftParsers.Keywords
{
	public class Comment
	{
		public string? Symbol { get; set; }
		public string? ContentWithSymbol { get; set; }
		public string? ContentWithoutSymbol { get; set; }
		public string? OralContent { get; set; }
	}
}
