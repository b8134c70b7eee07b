/*
 * Keeps a block of source lines in one object-typed slot that holds either a single line or a list
 * of lines, never both, because both setters write the same field. The typed getters read that
 * slot with as-casts, so the getter for the form not stored returns null. BlockText turns either
 * form into one string.
 */
using Hi.Common.FileLines;

namespace DrameLio.SoftParsers.Raws
{
    /// <summary>
    /// RawBlock<br/>
    /// ==========<br/>
    /// このクラスは、「プログラミングの単位となる、コメント等を含んだ<br/>
    /// 自然数行番号に基づく、文字列の塊」を定義するためのクラスです。
    /// </summary>
    public class RawBlock
    {
        /// <summary>
        /// 基本的に それが単一行なら <see cref="Hi.Common.FileLines.IndexedFileLine"/> を<br/>
        /// それが複数行なら <see cref="List{IndexedFileLine}"/> が入る<br/>
        /// </summary>
        private object _indexedFileLine;
        private object Content
        {
            get => _indexedFileLine;
            set => _indexedFileLine = value;
        }

        public IndexedFileLine IndexedFileLine
        {
            get => Content as IndexedFileLine;
            // Assigning null through either setter also clears whatever the other form held.
            set => Content = value;
        }

        public List<IndexedFileLine> IndexedFileLineList
        {
            get => Content as List<IndexedFileLine>;
            set => Content = value;
        }

        public IndexedFileLine FirstIndexedFileLine
        {
            get
            {
                // A single line is returned as is; for a list, its first entry is returned, or
                // null if the list is empty.
                return IndexedFileLine ?? IndexedFileLineList?.FirstOrDefault();
            }
        }

        public string BlockText
        {
            get
            {
                if (IndexedFileLine is not null) return IndexedFileLine.Line;
                if (IndexedFileLineList is not null) return GetBlockText(IndexedFileLineList);
                // Reached only when the slot is null, for example after a constructor was given
                // null.
                throw new NullReferenceException("RawNcBlock.IndexedFileLine and RawNcBlock.IndexedFileLineList are All Null.");
            }
        }

        /// <summary>
        /// Lines are joined with the platform newline and no trailing one, so lines A, B, C give A,
        /// newline, B, newline, C.
        /// </summary>
        internal static string GetBlockText(IEnumerable<IIndexedFileLine> indexedFileLineList) => string.Join(Environment.NewLine, indexedFileLineList.Select(fileLine => fileLine.Line));


        /// <summary>
        /// RawBlock コンストラクタ
        /// </summary>
        /// <param name="indexedFileLine"></param>
        public RawBlock(IndexedFileLine indexedFileLine)
        {
            IndexedFileLine = indexedFileLine;
        }

        /// <summary>
        /// RawBlock コンストラクタ
        /// </summary>
        /// <param name="indexedFileLineList"></param>
        public RawBlock(List<IndexedFileLine> indexedFileLineList)
        {
            IndexedFileLineList = indexedFileLineList;
        }
    }
}
