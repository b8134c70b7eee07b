/*
 * Draws a fixture in an editor view, resolving it through a getter on every call so it follows
 * whatever fixture the getter currently returns. Enabled slot anchors are drawn in white. Each
 * hung solid is then drawn in the fixture theme color under its anchor's matrix. Visibility and
 * rendering mode come from a config created with defaults on first access. Bounds, assembly and
 * anchor queries forward to the fixture and yield nothing when there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hi.Disp;
using Hi.Geom;
using TalvoVan.Topo;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Fixtures
{
    public class FixtureEditorDisplayee : IDisplayee,
                                                IExpandToBox3d,
                                                IGetAsmb,
                                                IGetTopoIndex,
                                                IGetAnchor
    {
        private Func<Fixture> fixtureGetter;

        public Func<Fixture> FixtureGetter
        {
            get => fixtureGetter;
            set => fixtureGetter = value;
        }

        public Fixture Fixture => FixtureGetter?.Invoke();


        private FixtureEditorDisplayeeConfig config;

        public FixtureEditorDisplayeeConfig Config
        {
            // On first read, a config with defaults is created and kept. Assigning null makes the
            // next read create a fresh one.
            get => config ??= new FixtureEditorDisplayeeConfig();
            set => config = value;
        }

        public bool ShowGeomAnchor
        {
            get => Config.ShowGeomAnchor;
            set => Config.ShowGeomAnchor = value;
        }

        public bool ShowWorkpieceMount
        {
            get => Config.ShowWorkpieceMount;
            set => Config.ShowWorkpieceMount = value;
        }

        public bool ShowTableMount
        {
            get => Config.ShowTableMount;
            set => Config.ShowTableMount = value;
        }

        public Solid.RenderingModeEnum RenderingMode
        {
            get => Config.RenderingMode;
            set => Config.RenderingMode = value;
        }

        public void Display(Bind bind)
        {
            var fixture = this.Fixture;
            if (fixture is null)
                return;

            // Matrices are computed once per call from the root anchor. Anchors absent from this
            // map are skipped, both for slots and for solids.
            Dictionary<Anchor, mat4d_t> anchorMatrices = fixture.Asmb.GetMat4dMap(fixture.GetAnchor());
            DisplayAnchor(ShowGeomAnchor, fixture.GeomAnchor, bind, anchorMatrices);
            DisplayAnchor(ShowWorkpieceMount, fixture.WorkpieceMount, bind, anchorMatrices);
            DisplayAnchor(ShowTableMount, fixture.TableMount, bind, anchorMatrices);
            bind.PushColorByRgb(Fixture.ThemeColor);
            // These two pushes are popped in reverse order after the loop.
            bind.PushLineWidth(1);
            // ToList snapshots the entries so drawing works on a fixed list.
            foreach (var entry in fixture.AnchorToSolid.ToList())
            {
                if (entry.Value == null)
                    continue;

                if (!anchorMatrices.TryGetValue(entry.Key, out var anchorMat))
                    continue;

                // Each solid's anchor matrix is multiplied onto the model stack and popped right
                // after, so matrices never accumulate across solids.
                bind.ModelMatStack.PushMul(anchorMat);
                entry.Value.Display(bind, RenderingMode);
                bind.ModelMatStack.Pop();
            }
            bind.PopLineWidth();
            bind.PopColor();
        }

        private static void DisplayAnchor(bool show, Anchor anchor, Bind bind,
                                     Dictionary<Anchor, mat4d_t> anchorMatrices)
        {
            // An anchor is drawn only when its switch is on, it is non-null and it has a matrix.
            if (!(show &&
                  anchor != null &&
                  anchorMatrices.TryGetValue(anchor, out var anchorMat)))
                return;

            bind.PushColorByRgb(1, 1, 1);
            DispUtil.Display(anchor, bind, anchorMat);
            bind.PopColor();
        }

        /// <summary>
        /// With no fixture, dst is left unchanged.
        /// </summary>
        public void ExpandToBox3d(ref box3d_t dst) =>
            this.Fixture?.ExpandToBox3d(ref dst);

        public Asmb GetAsmb() => this.Fixture?.GetAsmb();

        public Anchor GetAnchor() => this.Fixture?.GetAnchor();
    }
}
