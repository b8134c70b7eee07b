/*
 * Draws the workpiece editor scene and reports its bounds: the ideal solid, the raw solid with its
 * construction defects, optional meshed geometry, the fixture placed through the assembly
 * transforms, and the geometry and program-zero anchors. The machining equipment and workpiece
 * service are fetched through getter delegates on every access, so the displayee follows whatever
 * they currently return and draws nothing when there is no workpiece. Rendering modes and
 * visibility flags live in a lazily created config object that the wrapper properties read and
 * write.
 */
using System;

using Hi.Cbtr;
using Hi.Disp;
using Hi.Geom;
using NormeTo.MachiningEquipmentUtils;
using TalvoVan.Topo;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Workpieces
{
    public class WorkpieceEditorDisplayee : IDisplayee, IExpandToBox3d
    {
        public Func<MachiningEquipment> MachiningEquipmentGetter { get; set; }
        MachiningEquipment MachiningEquipment => MachiningEquipmentGetter?.Invoke();
        Workpiece Workpiece => MachiningEquipment?.Workpiece;
        Hi.NcMech.Fixtures.Fixture Fixture => MachiningEquipment.Fixture;

        public Func<WorkpieceService> WorkpieceServiceGetter { get; set; }
        WorkpieceService WorkpieceService => WorkpieceServiceGetter?.Invoke();

        WorkpieceEditorDisplayeeConfig _config;
        public WorkpieceEditorDisplayeeConfig Config
        {
            // Created on first read, so Config is never null, even after a null assignment.
            get => _config ??= new WorkpieceEditorDisplayeeConfig();
            set => _config = value;
        }

        public Solid.RenderingModeEnum RawGeomRenderingMode
        {
            get => Config.RawGeomRenderingMode;
            set => Config.RawGeomRenderingMode = value;
        }

        public Solid.RenderingModeEnum IdealGeomRenderingMode
        {
            get => Config.IdealGeomRenderingMode;
            set => Config.IdealGeomRenderingMode = value;
        }

        public Solid.RenderingModeEnum FixtureRenderingMode
        {
            get => Config.FixtureRenderingMode;
            set => Config.FixtureRenderingMode = value;
        }

        public bool ShowMeshedGeom
        {
            get => Config.ShowMeshedGeom;
            set => Config.ShowMeshedGeom = value;
        }

        readonly IProgress<object> _progress;

        public IProgress<object> Progress => _progress;

        public WorkpieceEditorDisplayee(IProgress<object> progress = null)
        {
            _progress = progress;
        }

        public void ClearRawGeomCache()
        {
            WorkpieceService?.ClearRawGeomCache();
        }

        public void ClearIdealGeomCache()
        {
            WorkpieceService?.ClearIdealGeomCache();
        }

        /// <summary>
        /// Meshed geometry is shown when requested explicitly, or when the initial geometry is a
        /// cube tree, as a file or in memory, drawn in Solid mode; e.g. ShowMeshedGeom false with a
        /// CubeTreeFile in Solid mode gives true, and any other mode gives false.
        /// </summary>
        bool ShowsMeshedGeometry(Workpiece workpiece)
        {
            return ShowMeshedGeom
                || ((workpiece.InitGeom is CubeTreeFile || workpiece.InitGeom is CubeTree)
                    && RawGeomRenderingMode == Solid.RenderingModeEnum.Solid);
        }

        /// <summary>
        /// Each pushed color and model matrix is popped before the next part, so a part drawn in
        /// one frame does not inherit another part's transform or color.
        /// </summary>
        public void Display(Bind bind)
        {
            bind.PushCoveringPixelMode();

            Flag.DimensionBar.Display(bind, Hi.Common.NcMechResources.WorkpieceEditorDisplayee_v3_18_1_Message1);
            bind.ModelMatStack.Pop();
            var asm = Workpiece;
            var svc = WorkpieceService;
            if (asm != null)
            {
                if (Config.ShowGeomAnchor)
                {
                    asm.GeomAnchor.Display(bind);
                }
                bind.PushColorByHsl(0.66, 0.5, 0.8);
                svc?.IdealSolid?.Display(bind, IdealGeomRenderingMode);
                bind.PopColor();
                if (ShowsMeshedGeometry(asm))
                {
                    // Draws whatever mesh is ready without blocking, reporting through Progress.
                    svc?.DisplayMeshedGeomWithoutWaiting(bind, Progress);
                }
                bind.PushColorByHsl(0.5, 0.5, 0.8);
                if (RawGeomRenderingMode != Solid.RenderingModeEnum.Hide)
                {
                    // Construction defects follow the raw geometry's visibility.
                    svc?.ConstructionDefectDisplayee?.Display(bind);
                }
                svc?.InitSolid?.Display(bind, RawGeomRenderingMode);
                bind.PopColor();

                // The fixture is drawn under the geometry-to-mounting matrix and then the
                // mounting-to-fixture-geometry matrix, so it appears placed relative to the
                // workpiece geometry frame; if either transform is unavailable, that part is
                // skipped.
                if (asm.Asmb.TryGetMat4d(asm.GeomAnchor, asm.FixtureMount, out var toMounting))
                {
                    bind.ModelMatStack.PushMul(toMounting);
                    if (Config.ShowFixtureMount)
                    {
                        asm.FixtureMount.Display(bind);
                    }
                    var fix = Fixture;
                    if (fix != null
                        && MachiningEquipment.Asmb.TryGetMat4d(asm.FixtureMount, fix.GeomAnchor, out var toFixture))
                    {
                        bind.ModelMatStack.PushMul(toFixture);
                        fix.Solid?.Display(bind, FixtureRenderingMode);
                        bind.ModelMatStack.Pop();
                    }
                    bind.ModelMatStack.Pop();
                }
                // The program-zero anchor is drawn in its own frame, placed relative to the
                // geometry frame.
                if (asm.TryGetGeomToProgramZeroMat4d(out var toZero))
                {
                    bind.ModelMatStack.PushMul(toZero);
                    if (Config.ShowProgramZeroAnchor)
                    {
                        asm.ProgramZeroAnchor.Display(bind);
                    }
                    bind.ModelMatStack.Pop();
                }
            }
        }

        /// <summary>
        /// Enlarges dst only by parts that are not hidden, in step with what Display draws; with no
        /// workpiece, dst stays unchanged.
        /// </summary>
        public void ExpandToBox3d(ref box3d_t dst)
        {
            var asm = Workpiece;
            var svc = WorkpieceService;
            if (asm == null)
            {
                return;
            }

            if (IdealGeomRenderingMode != Solid.RenderingModeEnum.Hide)
            {
                svc?.IdealSolid?.ExpandToBox3d(ref dst);
            }
            if (ShowsMeshedGeometry(asm))
            {
                svc?.ExpandToMeshedGeomBox3dWithoutWaiting(ref dst, Progress);
            }
            if (RawGeomRenderingMode != Solid.RenderingModeEnum.Hide)
            {
                // Without initial geometry, the raw extent is taken from the meshed geometry
                // instead, without progress reporting.
                if (asm.InitGeom != null)
                {
                    svc?.InitSolid?.ExpandToBox3d(ref dst);
                }
                else
                {
                    svc?.ExpandToMeshedGeomBox3dWithoutWaiting(ref dst, null);
                }
            }

            var fix = Fixture;
            // The fixture's own box is transformed by the geometry-to-fixture-anchor matrix, and
            // the resulting bounding box is merged into dst.
            if (FixtureRenderingMode != Solid.RenderingModeEnum.Hide
                && fix != null
                && MachiningEquipment.Asmb.TryGetMat4d(asm.GeomAnchor, fix.GetAnchor(), out var mat))
            {
                var newBox = new box3d_t(fix).GetTransformedBoundingBox(mat);
                newBox.ExpandToBox3d(ref dst);
            }
        }
    }
}
