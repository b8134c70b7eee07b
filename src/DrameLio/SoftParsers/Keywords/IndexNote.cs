/*
 * A nullable symbol paired with an integer number that defaults to zero.
 */
namespace DrameLio.SoftParsers.Keywords
{
	public class IndexNote
	{
		public string? Symbol { get; set; }
		public int Number { get; set; }
	}
}
