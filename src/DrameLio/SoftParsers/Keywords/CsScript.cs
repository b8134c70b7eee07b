/*
 * Nullable begin and end script strings, both null until assigned.
 */
namespace DrameLio.SoftParsers.Keywords
{
	public class CsScript
	{
		public string? BeginScript { get; set; }
		public string? EndScript { get; set; }
	}
}
