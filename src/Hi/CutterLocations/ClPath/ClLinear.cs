/*
 * Represents a straight tool-location move whose position changes linearly while the tool
 * orientation turns at a steady rate from the begin normal to the end normal. The rotation between
 * the two normals is computed lazily and cached, and changing Begin or End discards the cache so
 * the next access recomputes it.
 */
using Hi.Geom;
using System;
using System.Collections.Concurrent;

namespace Hi.CutterLocations.ClPath
{
    public class ClLinear : IClPath
    {
        dvec3d_t begin;
        public dvec3d_t Begin
        {
            get { return this.begin; }
            set
            {
                if (this.begin == value) return;
                this.begin = value;
                // Changing an endpoint makes the cached rotation out of date, so it is cleared and
                // rebuilt on the next read of NormalAxisDelta.
                this.normalAxisDelta = null;
            }
        }

        private AxisAngle4d normalAxisDelta;
        dvec3d_t end;
        public dvec3d_t End
        {
            get { return this.end; }
            set
            {
                if (this.end == value) return;
                this.end = value;
                this.normalAxisDelta = null;
            }
        }

        public vec3d_t Arrow => End.Point - Begin.Point;

        public double Length => Arrow.Length;

        public AxisAngle4d NormalAxisDelta
        {
            get
            {
                if (this.normalAxisDelta is null)
                {
                    this.ComputeNormalAxisDelta();
                }


                return this.normalAxisDelta;
            }
        }

        public ClLinear(dvec3d_t begin, dvec3d_t end)
        {
            this.Begin = begin;
            this.End = end;
        }


        /// <summary>
        /// Normals less than 1e-7 rad apart would give a near-zero cross product that cannot be
        /// normalized, so a zero rotation about the x axis is used instead.
        /// </summary>
        private void ComputeNormalAxisDelta()
        {
            var d = this.Begin.Normal.GetRadian(this.End.Normal);
            if (Math.Abs(d) < 1e-7)
            {
                this.normalAxisDelta = new AxisAngle4d(new vec3d_t(1, 0, 0), 0);
                return;
            }

            var c = this.Begin.Normal.GetCross(this.End.Normal);
            c = c.GetNormalized();

            this.normalAxisDelta = new AxisAngle4d(c, d);
        }

        public override string ToString()
        {
            // AxisDelta shows the cached field, which stays empty until NormalAxisDelta has been
            // read.
            return $@"Begin={this.Begin.ToString()}
End={this.End.ToString()}
Arrow={this.Arrow.ToString()}
Dis={this.Length.ToString()}
AxisDelta={this.normalAxisDelta?.ToString()}";
        }

        public dvec3d_t GetBegin()
        {
            return this.Begin;
        }

        public dvec3d_t GetEnd()
        {
            return this.End;
        }

        /// <summary>
        /// Position is a straight-line interpolation; orientation is the begin normal rotated by
        /// ratio times the full angle. Example: normals 90° apart at ratio 0.25 turn by 22.5°.
        /// </summary>
        public dvec3d_t At(double ratio)
        {
            if (ratio <= 0) return this.GetBegin();
            if (ratio >= 1) return this.GetEnd();

            var p = vec3d_t.Interpolate(this.Begin.Point, this.End.Point,
                ratio);

            var q = this.Begin.Normal.GetMulWithoutTrans(new mat4d_t(
                new AxisAngle4d(this.NormalAxisDelta.Axis,
                this.NormalAxisDelta.Angle_rad * ratio)));

            return new dvec3d_t(p, q);
        }
    }
}
