using Hi.Common.XmlUtils;

namespace TalvoVan
{
    /// <summary>
    /// Provides access to an <see cref="IMachiningChain"/>
    /// and inherits the XML source capability of <see cref="IMakeXmlSource"/>.
    /// </summary>
    public interface IMachiningChainSource : IMakeXmlSource
    {
        /// <summary>
        /// Gets the machine chain.
        /// </summary>
        /// <returns>
        /// The machine chain; always a valid, non-null instance.
        /// </returns>
        IMachiningChain GetMachiningChain();
    }
}
