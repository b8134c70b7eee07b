/*
 * Colors a step by calling a supplied function and mapping its result to a discrete color,
 * optionally through a table from integer IDs to hues. Values that are null, not whole, or outside
 * the int range get the no-value green. The function cannot be serialized, so the XML output is
 * null.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Collections.Generic;

namespace Hi.Coloring
{
    /// <summary>
    /// ユーザ定義の関数で各オブジェクトから整数値を取得し、離散色を割り当てるカラーガイド
    /// （IDをRGBに変換する）
    /// </summary>
    public class FuncDiscreteColorGuide : IColorGuide, IMakeXmlSource, IGetColorGuide
    {
        private readonly System.Func<object, double?> f;
        private readonly IReadOnlyDictionary<int, double> idHues;

        public FuncDiscreteColorGuide(System.Func<object, double?> valueFunc)
            : this(valueFunc, null)
        {
        }

        public FuncDiscreteColorGuide(System.Func<object, double?> valueFunc, IReadOnlyDictionary<int, double> idHues)
        {
            this.f = valueFunc;
            this.idHues = idHues;
        }

        public System.Func<object, double?> ValueFunc => f;

        public IReadOnlyDictionary<int, double> IdHues => idHues;

        public static vec3d_t GetRgb(double? value)
        {
            // For example, 3.0 passes every check and maps to discrete color 3. By contrast, 3.5
            // fails the floor test and NaN fails the equality, so both give green.
            return value is double intValue && intValue == global::System.Math.Floor(intValue) && intValue >= int.MinValue && intValue <= int.MaxValue && true
                ? ColorUtil.GetDiscreteRgb((int)intValue)
                : ColorUtil.NoValueGreen;
        }

        /// <summary>
        /// 指定ハッシュの色
        /// </summary>
        public vec3d_t GetIdRgb(double? value)
        {
            // A whole value found in the table, such as 4 mapped to hue h, gives the fully
            // saturated, mid-lightness color of that hue. A missing table or a missing key falls
            // back to GetRgb.
            return IdHues is var idHue_ && idHue_ != null
                && value is double intValue_ && intValue_ == global::System.Math.Floor(intValue_) && intValue_ >= int.MinValue && intValue_ <= int.MaxValue
                && idHue_.TryGetValue((int)intValue_, out double hue)
                ? ColorUtil.HslToRgb(hue, 1, 0.5)
                : GetRgb(value);
        }

        /// <summary>
        /// Treats a null function, or any exception thrown by the function, as no value, so such an
        /// exception does not leave this method.
        /// </summary>
        double? F(object step)
        {
            double? value;
            try
            {
                value = ValueFunc?.Invoke(step);
            }
            catch (System.Exception)
            {
                value = default(double?);
            }
            return value;
        }

        public bool TryGetRgb(object step, out vec3d_t rgb)
        {
            rgb = GetIdRgb(F(step));
            return true;
        }

        public bool TryGetRgbWithPriority(object step, out vec3d_t rgb, out double attachmentPriority)
        {
            rgb = GetIdRgb(F(step));
            attachmentPriority = double.NaN;
            return true;
        }

        public IColorGuide GetColorGuide()
        {
            return this;
        }

        #region IMakeXmlSource


        /// <summary>
        /// 保存不可
        /// </summary>
        public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return null;
        }


        #endregion IMakeXmlSource
    }
}
