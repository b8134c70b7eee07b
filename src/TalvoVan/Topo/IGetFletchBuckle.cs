namespace TalvoVan.Topo
{
    /// <summary>
    /// Provides access to an <see cref="Anchor"/> whose Parent is null.
    /// </summary>
    public interface IGetFletchBuckle
    {
        /// <summary>
        /// Gets an <see cref="Anchor"/> whose Parent is null.
        /// </summary>
        Anchor GetFletchBuckle();
    }
}
