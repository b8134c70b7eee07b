/*
 * Represents one tool-location sample in a strip: its programmed position and orientation, an
 * attached State that sets its colour, and the picking and drawing for that sample. Setting State
 * to a machining step informs the owning strip and recolours the sample, and GetLastTime walks
 * back through earlier samples in the same strip to find a time. Mouse and key events are passed
 * on to any pickable the State provides, and the strip is used to track hover, press-and-release
 * matching and selection. Display draws the segment from the previous sample, an on-screen
 * direction arrow with its shadow, an index label, a pin and the tool normal.
 */
using Hi.Coloring;
using Hi.Disp;
using Hi.Geom;
using Hi.MachiningSteps;
using MathNet.Numerics;
using System;
using System.Linq;

namespace Hi.CutterLocations.ClStrips
{
    public class ClStripPos : Cbtr.CbtrPickable,
        IGetProgramCl, Hi.MachiningSteps.IMotionStepIndex
    {
        readonly dvec3d_t programCl;
        object state;

        private readonly ClStrip clStrip;

        /// <summary>
        /// Always returns a value; the result is never null.
        /// </summary>
        public dvec3d_t? GetProgramCl()
        {
            return new dvec3d_t?(programCl);
        }

        public dvec3d_t ProgramCl { get { return programCl; } }

        private ClStrip GetStrip() { return clStrip; }

        #region Display

        private static readonly PinDrawing positionPin = new (

            $@"_" +
                $@"





___@___ " +
                $@"

__@@@__ " +
                $@"
_@@@@@_ " +
                $@"
@@@@@@@ " +
                $@"
_@@@@@_ " +
                $@"
__@@@__ " +
                $@"

___@___ "
            )
        { IsAlwaysOnTop = true };

        const double TangentHalfWidth = 6;
        const double TangentLength = 14;
        const double TangentTipOffset = TangentHalfWidth;
        const double IndexLabelOffset = 24;
        const double MinProjectedLength = 1e-06;
        const double ShadowDepthOffset = 8;
        const double TangentDepthOffset = TangentHalfWidth * 2;
        /// <summary>
        /// Projects the direction from d to e through the rotation part of f and builds a triangle
        /// in screen-aligned coordinates. Its tip lies 6 units behind the origin along that
        /// direction, and its base lies 20 units behind with corners 6 units to either side. i
        /// holds the triangle at depth z0 and j holds the same corners at depth z1. The result is
        /// false, with both arrays null, when the projected length times g is below 1e-6 or is NaN,
        /// or when z0 is not finite.
        /// </summary>
        private static bool TryComputeTangentArrow(vec3d_t d, vec3d_t e, mat4d_t f, 
            double g, double h, out double[] i, out double[] j)
        {
            i = j = null;
            vec3d_t c = (e - d) * f.NoTransMat;
            var xy_norm = Math.Sqrt(c.x * c.x + c.y * c.y);
            // The negated comparison also rejects a NaN length, which a plain less-than test would
            // let through.
            if (!(xy_norm * g >= MinProjectedLength)) return false;

            var zi = (e * f).z;
            var z0 = h - TangentDepthOffset - zi;
            var z1 = h - ShadowDepthOffset - zi;

            if (!double.IsFinite(z0)) return false;

            var x = c.x / xy_norm;
            var y = c.y / xy_norm;

            var xx = -y;
            var yx = x;

            var seta = 20d;

            d = new vec3d_t(-TangentTipOffset * x, -TangentTipOffset * y
                , z0);
            var nx = new vec3d_t(-seta * x + TangentHalfWidth * xx
                , -seta * y + TangentHalfWidth * yx, z0);
            var nx_ = new vec3d_t(-seta * x - TangentHalfWidth * xx
                , -seta * y - TangentHalfWidth * yx, z0);

            i = new double[]
            {
                d.x, d.y, d.z,
                nx.x, nx.y, nx.z,
                nx_.x, nx_.y, nx_.z,
            };
            j = new double[]
            {
                d.x, d.y, z1,
                nx.x, nx.y, z1,
                nx_.x, nx_.y, z1,
            };

            return true;
        }

        #endregion Display

        public MachiningStep MachiningStep
        {
            get { return State as MachiningStep; }
            set { State = value; }
        }

        /// <summary>
        /// Uses this sample's own step when it has one. Otherwise it scans earlier indices down to
        /// the strip's lower bound and returns the end time of the first step it finds. It returns
        /// null as soon as a sample in that range is missing, or when none has a step.
        /// </summary>
        public TimeSpan? GetLastTime(bool isLocked = false)
        {
            var step = MachiningStep;
            if (step is { })
            {
                return step.EndTimecode;
            }

            var sI = GetStrip().FirstStepIndexLowerBound;
            for (int i = Index - 1; i >= sI; i--)
            {
                var cpd = GetStrip().GetStripPos(i, isLocked);
                if (cpd is null) return null;

                step = cpd.MachiningStep;
                if (step is { }) return step.EndTimecode;
            }

            return null;
        }

        internal ClStripPos(int index, ClStrip clStrip,
            dvec3d_t? program_cl)
            : base(new vec3f_t(1, 1, 1), DefaultPriority)
        {
            this.index = index;

            this.clStrip = clStrip;

            // Without a programmed location, a sample takes the previous sample's location, so
            // that entry must already be in StripPoses. The sample at index 0 gets NaN instead.
            this.programCl = program_cl ?? (
                index > 0 ? clStrip.StripPoses[index - 1].ProgramCl
                : dvec3d_t.GenNaN());
        }

        public int Index => index;
        private readonly int index;
        internal const int DefaultPriority = 1;
        int IMotionStepIndex.StepIndex => Index;

        internal bool IsInStrip()
        {
            return GetStrip().StripPosesCount > Index;
        }

        /// <summary>
        /// Assigning the same object again does nothing. A machining step first lowers the strip's
        /// step-index bound to this index, so the backward scan in GetLastTime reaches it.
        /// </summary>
        public object State
        {
            get { return state; }
            set
            {
                if (state == value) return;

                if (value is MachiningStep)
                {
                    GetStrip().LowerStepIndexBound(Index);
                }

                state = value;
                UpdateColor();
            }
        }

        /// <summary>
        /// A guide that reports priority wins over one that reports colour only, and a failed
        /// lookup gives white. The colour-only branch leaves AttachmentPriority as it was; a State
        /// with neither interface gives the no-value green and a NaN priority.
        /// </summary>
        internal void UpdateColor()
        {
            if (State is IGetRgbWithPriority step1)
            {
                Rgb = step1.TryGetRgbWithPriority(out var rgb, out double priority)
                    ? rgb : new vec3d_t(1, 1, 1);
                this.AttachmentPriority = priority;
            }
            else if (State is IGetRgb step2)
            {
                vec3d_t rgb = default;
                Rgb = step2.TryGetRgb(ref rgb)
                    ? rgb : new vec3d_t(1, 1, 1);
                return;
            }
            else
            {
                Rgb = ColorUtil.NoValueGreen;
                AttachmentPriority = double.NaN;
            }
        }

        public override void OnMouseDown(Native.mouse_button_event_t e, DispEngine dispEngine)
        {
            base.OnMouseDown(e, dispEngine);
            var gp = State as IGetPickable;
            gp?.GetPickable()?.OnMouseDown(e, dispEngine);

            if (dispEngine is { })
            {
                GetStrip().UpdateHitState(dispEngine, this, e.mouse_button,
                    dispEngine.CursorX, dispEngine.CursorY);
            }
        }

        /// <summary>
        /// The click is only reported when the strip matches this release to an earlier press by
        /// the same button, and when this object is still the sample stored at its index.
        /// </summary>
        public override void OnMouseUp(Native.mouse_button_event_t e, DispEngine dispEngine)
        {
            var gp = State as IGetPickable;
            gp?.GetPickable()?.OnMouseUp(e, dispEngine);

            base.OnMouseUp(e, dispEngine);
            
            if (dispEngine is null) return;
            var r = GetStrip().ConsumeHitMatch(dispEngine, this, e.mouse_button,
                dispEngine.CursorX, dispEngine.CursorY);
            if (!r) return;

            if (GetStrip().GetStripPos(Index, false) != this) return;

            GetStrip().SetSelectedPos(this, GetStrip());
            GetStrip().RaisePosClicked(dispEngine, this);
        }

        public override void OnMouseEnter(Native.ui_event_type e, DispEngine dispEngine)
        {
            base.OnMouseEnter(e, dispEngine);
            var gp = State as IGetPickable;
            gp?.GetPickable()?.OnMouseEnter(e, dispEngine);

            if (GetStrip().GetStripPos(Index, false) != this) return;

            GetStrip().SetEnteredPos(this, this);
        }

        /// <summary>
        /// Clears the hover entry and the pending press state, so a release after leaving does not
        /// count as a click.
        /// </summary>
        public override void OnMouseLeave(Native.ui_event_type e, DispEngine dispEngine)
        {
            var gp = State as IGetPickable;
            gp?.GetPickable()?.OnMouseLeave(e, dispEngine);

            GetStrip().SetEnteredPos((ClStripPos)null, this);

            base.OnMouseLeave(e, dispEngine);

            GetStrip().ClearHitState(dispEngine, this);
        }

        public override void OnMouseMove(Native.mouse_move_event_t e, DispEngine dispEngine)
        {
            base.OnMouseMove(e, dispEngine);
            var gp = State as IGetPickable;
            gp?.GetPickable()?.OnMouseMove(e, dispEngine);
            
            GetStrip().SetHitState(dispEngine, this, e.cursor_x, e.cursor_y);
        }

        public override void OnMouseWheel(Native.mouse_wheel_event_t e, DispEngine dispEngine)
        {
            base.OnMouseWheel(e, dispEngine);
            var gp = State as IGetPickable;
            gp?.GetPickable()?.OnMouseWheel(e, dispEngine);
        }

        public override void OnKeyDown(Native.key_event_t e, DispEngine dispEngine)
        {
            base.OnKeyDown(e, dispEngine);
            var gp = State as IGetPickable;
            gp?.GetPickable()?.OnKeyDown(e, dispEngine);
        }

        public override void OnKeyUp(Native.key_event_t e, DispEngine dispEngine)
        {
            var gp = State as IGetPickable;
            gp?.GetPickable()?.OnKeyUp(e, dispEngine);
            base.OnKeyUp(e, dispEngine);
        }

        /// <summary>
        /// The read lock is held only while checking that this object is still at its index and
        /// while reading it and its neighbour. A sample that has been removed or replaced draws
        /// nothing.
        /// </summary>
        public void Display(Bind bind)
        {
            GetStrip().StripPosesClearLock.EnterReadLock();
            if (GetStrip().StripPoses.Count <= Index ||
                GetStrip().StripPoses[Index] != this)
            {
                GetStrip().StripPosesClearLock.ExitReadLock();
                return;
            }

            bind.PickID = PickingID;

            // The first sample uses itself as the previous one, so its segment has zero length and
            // no arrow is drawn.
            var pre = GetStrip().StripPoses[Index == 0 ? 0 : Index - 1];
            var cur = GetStrip().StripPoses[Index];
            GetStrip().StripPosesClearLock.ExitReadLock();

            var rgb0 = pre.Rgb;
            var rgb1 = cur.Rgb;

            var cl0 = pre.ProgramCl.Point;
            var cl1 = cur.ProgramCl.Point;

            bind.PushPointSize(8);
            Drawing.Display(bind, new double[] {
                rgb1.x, rgb1.y, rgb1.z,
                cl1.x, cl1.y, cl1.z,
            }, Stamp.CV, 0);
            bind.PopPointSize();


            bind.PushLineWidth(2);
            Drawing.Display(bind, new double[] {
                rgb0.x, rgb0.y, rgb0.z,
                cl0.x, cl0.y, cl0.z,
                rgb1.x, rgb1.y, rgb1.z,
                cl1.x, cl1.y, cl1.z,
            }, Stamp.CV, 1);
            bind.PopLineWidth();

            // The arrow is measured in the standard projection, with the pixel depth term taken
            // from PixelProjMat. It is drawn in no-rotation pixel mode around cl1, so its size is
            // in screen units.
            var cpt_std_proj_mat = bind.ModelMatStack.Current
                * bind.ViewMat * bind.ScaleProjMat;

            bool c_drawable = TryComputeTangentArrow(cl0, cl1, cpt_std_proj_mat,
                bind.Reciprocal_vs_scale, -1 / bind.PixelProjMat.At(2, 2),
                out double[] tangent_vertexes,
                out double[] tangent_shadow_vertexes);

            bind.ModelMatStack.Push();
            bind.ModelMatStack.Mul(new mat4d_t(cl1));
            bind.PushNoRotationPixelMode();
            if (c_drawable)
            {
                bind.PushColorByRgb(1d, 1d, 1d);
                Drawing.Display(bind, tangent_vertexes, Stamp.V, 4);
                bind.PopColor();
            }

            if (c_drawable)
            {
                bind.PushColorByRgb(.1, .1, .1);
                bind.PushLineWidth(2);
                Drawing.Display(bind, tangent_shadow_vertexes, Stamp.V, 2);
                bind.PopLineWidth();
                bind.PopColor();
            }
            StringDrawing.Display(bind, $"#{Index}", new vec3d_t(IndexLabelOffset, 0, 0), true);
            bind.ModelMatStack.Pop();

            bind.ModelMatStack.Pop();

            positionPin.Display(bind, cl1);

            bind.PushLineWidth(1);

            bind.PushColorByRgb(new vec3d_t(0.2, 0.2, 0.2));


            bind.ModelMatStack.Push();
            bind.ModelMatStack.Mul(new mat4d_t(cl1));
            // The normal is drawn as a point and a line from cl1, in a frame scaled by
            // Reciprocal_vs_scale times 64.
            bind.ModelMatStack.Scale(bind.Reciprocal_vs_scale * 64);
            vec3d_t sideway_ts = cur.ProgramCl.Normal;

            bind.PushPointSize();
            GL.glPointSize(8f);
            Drawing.Display(bind, new double[] { sideway_ts.x, sideway_ts.y, sideway_ts.z },
                Stamp.V, 0);
            bind.PopPointSize();


            Drawing.Display(bind, new double[] { sideway_ts.x, sideway_ts.y, sideway_ts.z,
                0, 0, 0 },
                Stamp.V, 1);
            

            bind.ModelMatStack.Pop();


            bind.PopColor();
            bind.PopLineWidth();
            bind.PickID = 0;
        }

        public override string ToString()
        {
            return $@"{Index}|{ProgramCl}|{State}";
        }

        /// <summary>
        /// Clears the field directly, so the strip bound and the colour are not touched during
        /// disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            state = null;
            base.Dispose(disposing);
        }
    }
}
