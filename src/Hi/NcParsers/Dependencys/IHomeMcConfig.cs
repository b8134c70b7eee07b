/*
 * Contract for per-axis home positions, whose default members bundle three named axes into one
 * vec3d_t by calling GetHomePosition or SetHomePosition once per axis.
 */
using App.Localization;
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Collections.Generic;

namespace Hi.NcParsers.Dependencys
{
	/// <summary>
	/// Home machine coordinates by axis name.
	/// HomeMcXyz reads and writes the linear axes, HomeMcAbc_deg the rotary axes in degrees.
	/// Missing values read as 0.
	/// </summary>
	public interface IHomeMcConfig : INcDependency, IMakeXmlSource
	{
		double? GetHomePosition(string axisName);
		void SetHomePosition(string axisName, double value);

		vec3d_t HomeMcXyz
		{
			get
			{
				// GetValueOrDefault turns a null result into 0, so an axis with no stored position
				// is indistinguishable from one at 0.
				double v = GetHomePosition(StringTable.CachedText152()).GetValueOrDefault(),
					v2 = GetHomePosition(StringTable.CachedText153()).GetValueOrDefault(),
					v3 = GetHomePosition(StringTable.CachedText154()).GetValueOrDefault();
				return new vec3d_t(v, v2, v3);
			}
			set
			{
				// Setting always writes all three axes, sending the vector's X, Y and Z to the
				// first, second and third names in turn.
				SetHomePosition(StringTable.CachedText152(), value.X);
				SetHomePosition(StringTable.CachedText153(), value.Y);
				SetHomePosition(StringTable.CachedText154(), value.Z);
			}
		}
		vec3d_t HomeMcAbc_deg
		{
			get
			{
				double v = GetHomePosition(StringTable.CachedText155()).GetValueOrDefault(),
					v2 = GetHomePosition(StringTable.CachedText156()).GetValueOrDefault(),
					v3 = GetHomePosition(StringTable.CachedText157()).GetValueOrDefault();
				return new vec3d_t(v, v2, v3);
			}
			set
			{
				SetHomePosition(StringTable.CachedText155(), value.X);
				SetHomePosition(StringTable.CachedText156(), value.Y);
				SetHomePosition(StringTable.CachedText157(), value.Z);
			}
		}
	}
}
