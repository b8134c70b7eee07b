/*
 * Tracks two collision indices together with a safe distance and an A-to-B transform, and caches a
 * collision flag. The flag falls back to Unk whenever the distance or transform is changed through
 * its setter. Reg registers a generator under XName so an XFactory can rebuild pairs through the
 * XElement constructor. MakeXmlSource writes the IndexA, IndexB and SafeDistance elements that
 * this constructor reads back. Equality and hashing use only the two indices, so pairs that differ
 * only in distance or transform compare equal.
 */
namespace Hi.Collision
{
    /// <summary>
    /// 表示碰撞的索引对类。
    /// </summary>
    public class CollisionIndexPair : Hi.Common.XmlUtils.IMakeXmlSource
    {
        public static void Reg(Hi.Common.XmlUtils.XFactory? factory = null)
        {
            // Uses XFactory.Default when no factory is given.
            factory ??= Hi.Common.XmlUtils.XFactory.Default;
            // TryAdd leaves any generator already registered under XName in place, and the
            // relative file argument is not passed on to the constructor.
            factory.Generators.TryAdd(XName, new Hi.Common.XmlUtils.XFactory.XGeneratorDelegate(
                static (_src, _baseDirectory, _relFile, _progress, _res) => new CollisionIndexPair(_src, _baseDirectory, _progress, _res)));
        }
        /// <summary>
        /// 索引对A
        /// </summary>
        public ICollisionIndex IndexA => this.indexA;
        /// <summary>
        /// 索引对B
        /// </summary>
        public ICollisionIndex IndexB => this.indexB;
        /// <summary>
        /// 安全距离
        /// </summary>
        public double SafeDistance { get => this.safeDistance; set { if (value == this.safeDistance) return; this.CollisionFlag = CollisionFlag.Unk; this.safeDistance = value; } }
        /// <summary>
        /// A到B的变换矩阵
        /// </summary>
        public Hi.Geom.mat4d_t MatAB
        {
            get => this.matAB;
            // Assigning an equal matrix keeps the cached flag, but the field is written in either
            // case.
            set { if (!value.Equals(this.matAB)) this.CollisionFlag = CollisionFlag.Unk; this.matAB = value; }
        }
        /// <summary>
        /// 碰撞检测标志
        /// </summary>
        public CollisionFlag CollisionFlag { get => this.collisionFlag; internal set => this.collisionFlag = value; }
        /// <summary>
        /// Writes the field directly instead of through MatAB, so the flag becomes d rather than
        /// being reset to Unk. This stores a transform together with the result that belongs to it.
        /// </summary>
        internal void UpdateMatrixAndFlag(in Hi.Geom.mat4d_t matAB, CollisionFlag d)
        {
            this.matAB = matAB;
            this.CollisionFlag = d;
        }
        private readonly ICollisionIndex indexA;
        private readonly ICollisionIndex indexB;
        private double safeDistance = default;
        /// <summary>
        /// No constructor sets this, so both a new pair and a loaded pair start with a zero
        /// transform.
        /// </summary>
        private Hi.Geom.mat4d_t matAB = Hi.Geom.mat4d_t.Zero;
        private CollisionFlag collisionFlag = CollisionFlag.Unk;
        /// <summary>
        /// This is mutable and read both by Reg and by MakeXmlSource. Changing it alters both the
        /// registered name and the written element name.
        /// </summary>
        public static string XName = @$"CollisionIndexPair";

        public CollisionIndexPair(ICollisionIndex indexA, ICollisionIndex indexB)
        {
            this.indexA = indexA;
            this.indexB = indexB;
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public CollisionIndexPair(System.Xml.Linq.XElement src, string baseDirectory, System.IProgress<Hi.Common.Messages.IMessage> progress, object[] res)
        {
            // Each index is rebuilt through the factory from the content of its own child element,
            // mirroring what MakeXmlSource writes.
            this.indexA = Hi.Common.XmlUtils.XFactory.GenByChild<ICollisionIndex>(src.Element(@"IndexA")!, baseDirectory, progress, true, res);
            this.indexB = Hi.Common.XmlUtils.XFactory.GenByChild<ICollisionIndex>(src.Element(@"IndexB")!, baseDirectory, progress, true, res);
            // XmlConvert parses in the invariant XML format, which is the format XElement uses
            // when it writes the double.
            this.SafeDistance = System.Xml.XmlConvert.ToDouble(src.Element(@"SafeDistance")!.Value);
        }
        /// <summary>
        /// 获取xml源。
        /// </summary>
        public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // Children get a null relative file. Each index must implement IMakeXmlSource, or the
            // cast throws InvalidCastException.
            return new System.Xml.Linq.XElement(
XName,
                new System.Xml.Linq.XElement(@"IndexA", ((Hi.Common.XmlUtils.IMakeXmlSource)this.IndexA).MakeXmlSource(baseDirectory, null, exhibitionOnly)),
                new System.Xml.Linq.XElement(@"IndexB", ((Hi.Common.XmlUtils.IMakeXmlSource)this.IndexB).MakeXmlSource(baseDirectory, null, exhibitionOnly)),
                new System.Xml.Linq.XElement(@"SafeDistance", this.SafeDistance));
        }
        /// <summary>
        /// SafeDistance, MatAB and CollisionFlag are ignored here, which keeps Equals consistent
        /// with GetHashCode.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is CollisionIndexPair d
                && System.Collections.Generic.EqualityComparer<ICollisionIndex>.Default.Equals(this.IndexA, d.IndexA)
                && System.Collections.Generic.EqualityComparer<ICollisionIndex>.Default.Equals(this.IndexB, d.IndexB);
        }
        public override int GetHashCode()
        {
            return System.HashCode.Combine(this.IndexA, this.IndexB);
        }
    }
}
