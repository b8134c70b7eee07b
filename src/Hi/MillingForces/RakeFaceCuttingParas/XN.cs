/*
 * Collects string constants of the rake face cutting parameter namespace, each equal to its member
 * name via nameof. RakeFaceCuttingPara2d aliases seven of them, Name, Note, Ksc, Ksn, Kpc, Kpn and
 * AnchorRakeAngleDeg, as its own XName constants, so renaming one of those changes the value of
 * its alias too.
 */
namespace Hi.MillingForces.RakeFaceCuttingParas
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class XN
    {
        /// <summary>
        /// The value drops the underscore of the AnchorRakeAngle_deg field that aliases it, so the
        /// text is AnchorRakeAngleDeg.
        /// </summary>
        public const string AnchorRakeAngleDeg = nameof(AnchorRakeAngleDeg);
        public const string ChamferToothFace = nameof(ChamferToothFace);
        public const string ChamferToothFormNum = nameof(ChamferToothFormNum);
        public const string CommonToothFace = nameof(CommonToothFace);
        public const string CommonToothFormNum = nameof(CommonToothFormNum);
        public const string CuttingFActFaceList = nameof(CuttingFActFaceList);
        public const string FluteFormNum = nameof(FluteFormNum);
        public const string Kpc = nameof(Kpc);
        public const string Kpe = nameof(Kpe);
        public const string Kpn = nameof(Kpn);
        public const string Ksc = nameof(Ksc);
        public const string Kse = nameof(Kse);
        public const string Ksn = nameof(Ksn);
        public const string MultiFormRakeFaceCuttingPara = nameof(MultiFormRakeFaceCuttingPara);
        public const string Name = nameof(Name);
        public const string Note = nameof(Note);
        public const string RakeFaceCuttingPara = nameof(RakeFaceCuttingPara);
        public const string RakeFaceCuttingParaList = nameof(RakeFaceCuttingParaList);
        public const string RakeFaceCuttingParaMap = nameof(RakeFaceCuttingParaMap);
        public const string UniCuttingParaMap = nameof(UniCuttingParaMap);
        public const string Vector3d = nameof(Vector3d);
    }
}
