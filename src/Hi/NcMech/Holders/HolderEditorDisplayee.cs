/*
 * Draws a holder for an editing view: whichever of its three anchors are switched on, plus its
 * Solid in the chosen rendering mode, passed to the holder's assembly in the holder theme colour.
 * Bounding box, anchor and assembly queries are forwarded to the holder and yield nothing when it
 * is absent or does not implement the interface.
 */
using System.Collections.Generic;
using Hi.Disp;
using Hi.Geom;
using TalvoVan.Topo;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Holders
{
    /// <summary>
    /// 刃物ホルダー編集ビューにおける表示対象です。
    /// </summary>
    public class HolderEditorDisplayee : IAnchoredDisplayee
    {
        public HolderEditorDisplayee()
        {
        }

        public HolderEditorDisplayee(IHolder holder)
        {
            this.Holder = holder;
        }

        public IHolder? Holder { get => field; set => field = value; }

        public bool ShowGeomAnchor { get => field; set => field = value; } = true;

        public bool ShowSpindleMount { get => field; set => field = value; } = true;


        public bool ShowCutterMount { get => field; set => field = value; } = true;

        public Solid.RenderingModeEnum RenderingMode { get => field; set => field = value; }

        public void Display(Bind bind)
        {
            //変数の定義
            var holder = this.Holder;
            // With no holder set nothing is drawn and no colour is pushed.
            if (holder is null)
                return;

            bind.PushColorByRgb(IHolder.ThemeColor);
            {
                //変数の定義

                var list = new List<IAnchoredDisplayee>();

                if (this.ShowGeomAnchor)
                {
                    list.Add(holder.GeomAnchor);
                }

                if (this.ShowSpindleMount)
                {
                    list.Add(holder.SpindleMount);
                }

                if (this.ShowCutterMount)
                {
                    list.Add(holder.CutterMount);
                }

                // The Solid is always added, placed at the geometry anchor; the line width of 1 is
                // popped right after drawing so it does not carry over to other entries.
                list.Add(new AnchoredDisplayee(holder.GeomAnchor,
                    new FuncDisplayee(d =>
                    {
                        d.PushLineWidth(1);
                        {
                            holder.GetSolid()?.Display(d, this.RenderingMode);
                        }
                        d.PopLineWidth();
                    })
                ));

                // The collected entries are drawn through the holder's assembly from the holder's
                // own anchor.
                holder.GetAsmb()
                    .Display(bind,
                        holder.GetAnchor(),
                        list.ToArray());
            }
            // Pops the colour pushed above; push and pop must stay paired.
            bind.PopColor();
        }

        #region IExpandToBox3d インターフェースの実装

        public void ExpandToBox3d(ref box3d_t dst)
        {
            (this.Holder as IExpandToBox3d)?.ExpandToBox3d(ref dst);
        }

        #endregion IExpandToBox3d インターフェースの実装

        #region IGetAnchor の実装

        public Anchor? GetAnchor() => (this.Holder as IGetAnchor)?.GetAnchor();

        #endregion IGetAnchor の実装


        #region IGetAsmb の実装

        public Asmb? GetAsmb() => (this.Holder as IGetAsmb)?.GetAsmb();

        #endregion IGetAsmb の実装
    }
}
