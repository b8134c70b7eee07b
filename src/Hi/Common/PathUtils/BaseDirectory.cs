namespace Hi.Common.PathUtils
{
    /// <summary>Directory of the application, the base of paths given without one.</summary>
    public static class BaseDirectory
    {
        public static string i => AppContext.BaseDirectory;
    }
}
