/*
 * Contract for an X, Y, Z, A, B, C motion chain: implementations expose three linear and three
 * rotary drives. Default methods group the drives into fixed-order arrays for callers that work
 * per group.
 */
using TalvoVan.Topo;

namespace DrameLio.Xyzabc
{
    /// <summary>
    /// 一个 Xyzabc 加工链。外界知道加工链的文件、动作组代码数字化列表
    /// </summary>
    public interface IXyzabcChain : IGetAsmb, IGetTopoIndex, IGetXyzabcChain, TalvoVan.IMachiningChain
    {
        /// <summary>
        /// x 轴
        /// </summary>
        /// <returns></returns>
        public DynamicTranslation GetTransformerX();
        /// <summary>
        /// y 轴
        /// </summary>
        /// <returns></returns>
        public DynamicTranslation GetTransformerY();
        /// <summary>
        /// z 轴
        /// </summary>
        /// <returns></returns>
        public DynamicTranslation GetTransformerZ();
        /// <summary>
        /// 自转动
        /// </summary>
        /// <returns></returns>
        public DynamicRotation GetTransformerA();
        /// <summary>
        /// 自转动
        /// </summary>
        /// <returns></returns>
        public DynamicRotation GetTransformerB();
        /// <summary>
        /// 自转动
        /// </summary>
        /// <returns></returns>
        public DynamicRotation GetTransformerC();
        /// <summary>
        /// Always returns three entries in X, Y, Z order; an entry is null when the implementation
        /// has no such axis.
        /// </summary>
        public DynamicTranslation[] GetTransformerXyz()
        {
            return [
                GetTransformerX(),
                GetTransformerY(),
                GetTransformerZ()
                ];
        }
        public IDynamicRotation[] GetTransformerAbc()
        {
            // The array is created as DynamicRotation[] and returned as IDynamicRotation[].
            // Because of array covariance, storing any other IDynamicRotation into the returned
            // array throws ArrayTypeMismatchException.
            IDynamicRotation[] rotation = new DynamicRotation[] {
                GetTransformerA(),
                GetTransformerB(),
                GetTransformerC()
                };

            return rotation;
        }
    }
}
