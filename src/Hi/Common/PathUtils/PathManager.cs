namespace Hi.Common.PathUtils
{
    public static class PathManager
    {
        /// <summary>Base directory of the data files; see <see cref="BaseDirectory"/>.</summary>
        public static string PathDataBase => BaseDirectory.i;
    }
}
