using Hi.Collision;
using Hi.Coloring;
using Hi.Common;
using Hi.Disp;
using Hi.Geom;
using TalvoVan.Topo;
using Hi.NcMech.Solids;
using Hi.NcMech.Topo;
using System;

namespace NormeTo;

public interface ICutter : IGetSweptable, IVolumeRemover, IAnchoredCollidableStem, IDuplicate, IDisposable, IClearCache, INameNote, ITopo, IGetFletchMount
{
    private static readonly vec3d_t cutterThemeColor = new(0.4, 0.6, 0.8);
    private static readonly vec3d_t shankThemeColor = new(0.275, 0.431, 0.588);
    private static readonly vec3d_t clampedThemeColor = ColorUtil.HslToRgb(5d / 6, 1, 0.5);

    static vec3d_t CutterThemeColor => cutterThemeColor;
    static vec3d_t ShankThemeColor => shankThemeColor;
    static vec3d_t ClampedThemeColor => clampedThemeColor;

    bool IsSpinningCutter { get; }
    Anchor? CutterTip => ShaperTopoBrick?.GetAnchor();
    ITopoBrick StrutTopoBrick { get; }
    ITopoBrick ShaperTopoBrick { get; }
}
