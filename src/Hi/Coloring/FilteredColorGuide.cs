/*
 * Combines two color guides. The filter guide is asked first, and the dictionary guide is asked
 * when the filter guide is missing or reports failure. Both parts are read from and written to XML
 * as child elements. Reg also registers the quantity and dictionary guide factories so those
 * children can be built. Each color query falls through the same two steps and returns false with
 * a default color only when neither guide succeeds.
 */
using System;
using Hi.Common;
using Hi.Common.Extensions;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Coloring
{
    /// <summary>
    /// 特定のカラーガイドの色またはnullだった部分は、指定した辞書の色にフォールバックする
    /// </summary>
    public class FilteredColorGuide : IMakeXmlSource, IColorGuide
    {
        public IColorGuide FilterColorGuide
        {
            get;
            set;
        }

        public DictionaryColorGuide DictionaryColorGuide
        {
            get => dictionaryColorGuide;
            set => dictionaryColorGuide = value;
        }
        /// <summary>
        /// Starts as an empty dictionary guide, so a new instance has a fallback without any setup.
        /// It can still be set to null, which the color queries check for.
        /// </summary>
        private DictionaryColorGuide dictionaryColorGuide = new DictionaryColorGuide();

        public FilteredColorGuide()
        {
        }

        #region Factory


        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, baseDirectory, relFile, progress, ctorArgs) =>
            {
                // Expects the first constructor argument to be the dictionary handed on to the
                // dictionary guide. Any other type becomes null through the as cast, and an empty
                // argument array throws on the index.
                return new FilteredColorGuide(d, baseDirectory, progress, ctorArgs[0] as global::System.Collections.Generic.Dictionary<string, object>);
            });
            Coloring.QuantityColorGuide.Reg(factory);
            Coloring.DictionaryColorGuide.Reg(factory);
        }


        #endregion Factory

        #region XElement


        public static string XName => Keys.Hi.Coloring.FilteredColorGuide;

        public FilteredColorGuide(System.Xml.Linq.XElement src, string baseDirectory, IProgress<IMessage> progress, System.Collections.Generic.Dictionary<string, object> colorGuideCtorArgDictionary)
        {
            FilterColorGuide = XFactory.GenByChild<IColorGuide>(src.Element(Keys.Hi.Coloring.FilteredColorGuide.FilterColorGuide), baseDirectory,
                progress, true);
            // The dictionary child is looked up by the dictionary guide's own element name, not
            // inside a wrapper element as the filter guide is.
            this.DictionaryColorGuide = new DictionaryColorGuide(src.Element(Coloring.DictionaryColorGuide.XName), baseDirectory, progress, colorGuideCtorArgDictionary);
        }

        public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new System.Xml.Linq.XElement(XName,
                new System.Xml.Linq.XElement(Keys.Hi.Coloring.FilteredColorGuide.FilterColorGuide, FilterColorGuide?.MakeXmlSource(baseDirectory, null, exhibitionOnly)),
                this.DictionaryColorGuide.MakeXmlSource(baseDirectory, null, exhibitionOnly));
        }


        #endregion XElement

        #region IColorGuide

        public IColorGuide GetColorGuide()
        {
            return this;
        }

        public bool TryGetRgbWithPriority(object step, out vec3d_t rgb, out double attachmentPriority)
        {
            if (FilterColorGuide is var colorGuide && colorGuide != null
                && colorGuide.TryGetRgbWithPriority(step, out rgb, out attachmentPriority))
            {
                return true;
            }
            if (DictionaryColorGuide is var dictionary && dictionary != null
                && dictionary.TryGetRgbWithPriority(step, out rgb, out attachmentPriority))
            {
                return true;
            }
            // The out values must be assigned on the failure path. This default color and the NaN
            // priority carry no meaning.
            rgb = default(vec3d_t);
            attachmentPriority = double.NaN;
            return false;
        }

        public bool TryGetRgb(object step, out vec3d_t rgb)
        {
            if (FilterColorGuide is var colorGuide && colorGuide != null 
                && colorGuide.TryGetRgb(step, out rgb))
            {
                return true;
            }
            if(DictionaryColorGuide is var dictionary && dictionary != null
                && dictionary.TryGetRgb(step, out rgb))
            {
                return true;
            }
            rgb = default(vec3d_t);
            return false;
        }

        #endregion IColorGuide
    }
}
