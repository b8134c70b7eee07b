/*
 * A keyword class with no members.
 */
namespace DrameLio.SoftParsers.Keywords
{
	public class Siemens
	{
	}
}
