/*
 * Holds one nullable keyword string, CyclHead.
 */
namespace DrameLio.SoftParsers.Keywords
{
	public class Heidenhain
	{
		public string? CyclHead { get; set; }
	}
}
