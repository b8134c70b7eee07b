namespace DrameLio.Xyzabc
{
    /// <summary>
    /// Provides access to an <see cref="IXyzabcChain"/>.
    /// </summary>
    public interface IGetXyzabcChain
    {
        /// <summary>
        /// Gets the xyzabc chain.
        /// </summary>
        /// <returns>
        /// The xyzabc chain; always a valid, non-null instance.
        /// </returns>
        IXyzabcChain GetXyzabcChain();
    }
}
