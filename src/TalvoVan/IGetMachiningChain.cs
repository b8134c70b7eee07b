/*
 * A single method that returns an IMachiningChain.
 */
using Hi.Common;

namespace TalvoVan
{
	public interface IGetMachiningChain
	{
		IMachiningChain GetMachiningChain();
	}
}
