/*
 * Picks one colour guide out of a keyed collection and acts as that guide, so callers can switch
 * between colouring schemes by changing a key. Setting SelectedKey looks the key up in
 * KeyToColorGuide and caches the match as SelectedColorGuide, and both colour queries forward to
 * that cached guide. The XML constructor rebuilds the map from either of two element layouts and
 * then restores the selection, while MakeXmlSource always writes the layout that reads back
 * through the branch taking per-key constructor arguments. Reg adds this type's generator to a
 * factory together with four other guide types.
 */
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Hi.Coloring
{
    public partial class DictionaryColorGuide : IMakeXmlSource, IColorGuide, IGetColorGuide
    {
        /// <summary>
        /// A null factory means XFactory.Default. TryAdd keeps any generator already registered
        /// under XName. The generator hands the first factory argument to the XML constructor, cast
        /// to a dictionary, which becomes null if it is another type.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, b, f, p, args) =>
                new DictionaryColorGuide(d, b, p,
                args[0] as Dictionary<string, object>));
            QuantityColorGuide.Reg(factory);
            PlainColorGuide.Reg(factory);
            DiscreteQuantityColorGuide.Reg(factory);
            FuncRangeColorGuide.Reg(factory);
        }

        private string selectedKey;
        public string SelectedKey
        {
            get { return this.selectedKey; }
            set
            {
                // Setting the same key again skips the lookup and leaves the cached guide as it
                // is.
                if (this.selectedKey == value) return;

                this.selectedKey = value;
                RefreshSelectedColorGuide();
            }
        }

        /// <summary>
        /// A null key, or a key not in KeyToColorGuide, clears the selection, and both colour
        /// queries then return false.
        /// </summary>
        public void RefreshSelectedColorGuide()
        {
            if (this.selectedKey is { } && this.KeyToColorGuide.
                TryGetValue(this.selectedKey, out var d))
            {
                this.SelectedColorGuide = d;
            }
            else
            {
                this.SelectedColorGuide = null;
            }
        }

        private IColorGuide selectedColorGuide;
        public IColorGuide SelectedColorGuide
        {
            get { return this.selectedColorGuide; }
            private set { this.selectedColorGuide = value; }

        }

        private Dictionary<string, IColorGuide> keyToColorGuide
            = new Dictionary<string, IColorGuide>();
        /// <summary>
        /// Replacing or editing this dictionary does not update SelectedColorGuide; call
        /// RefreshSelectedColorGuide afterwards so the cached guide matches the new contents.
        /// </summary>
        public Dictionary<string, IColorGuide> KeyToColorGuide
        {
            get
            {
                return this.keyToColorGuide;
            }

            set
            {
                this.keyToColorGuide = value;
            }
        }

        /// <summary>
        /// Returns true only for the four guide types listed, and false for any other guide,
        /// including this type and null.
        /// </summary>
        public static bool IsStepPropertyKeyed(IColorGuide guide)
        {
            return guide is FuncRangeColorGuide
                || guide is FuncDiscreteColorGuide
                || guide is QuantityColorGuide
                || guide is DiscreteQuantityColorGuide
                ;
        }

        public DictionaryColorGuide()
        {

        }

        /// <summary>
        /// The new map holds the same guide objects as src, not clones. The selection is applied
        /// last so it resolves against the copied entries.
        /// </summary>
        public DictionaryColorGuide(DictionaryColorGuide src)
        {
            foreach (var item in src.KeyToColorGuide)
            {
                this.KeyToColorGuide[item.Key] = item.Value;
            }

            this.SelectedKey = src.SelectedKey;
        }

        public static string XName => "DictionaryColorGuide";

        public DictionaryColorGuide(XElement src,
            string baseDirectory,
            IProgress<IMessage> progress,
            Dictionary<string, object> colorGuideCtorArgDictionary
            )
        {
            this.keyToColorGuide = new Dictionary<string, IColorGuide>();
            // The layout that has an XName_ttt_xg element builds each item with no constructor
            // argument. The other layout looks each item's key up in colorGuideCtorArgDictionary
            // and passes a match as a one-element argument array. In both layouts ToDictionary
            // throws if two items share a key.
            if (src.Element(XName_ttt_xg) is { })
            {
                KeyToColorGuide = src.Element(XName_ttt_xg).Elements(Hi.Coloring.DictionaryColorGuide.XName_item_xg).ToDictionary(
                    d => d.Attribute(Hi.Coloring.DictionaryColorGuide.XName_key_xg).Value,
                    d => XFactory.GenByChild<IColorGuide>(d,
                    baseDirectory, progress, true, null));
            }
            else
            {
                KeyToColorGuide = src.Element(XName_color_guide_dictionary).Elements(Hi.Coloring.DictionaryColorGuide.XName_item_xg).ToDictionary(
                d => d.Attribute(Hi.Coloring.DictionaryColorGuide.XName_key_xg).Value,
                d =>
                {
                    object arg = null;
                    colorGuideCtorArgDictionary?.TryGetValue(
                        d.Attribute(Hi.Coloring.DictionaryColorGuide.XName_key_xg).Value,
                        out arg);
                    return XFactory.GenByChild<IColorGuide>(d,
                        baseDirectory, progress, true, arg is { } ? new object[] { arg } : null);
                });
            }
            // Runs after the map is built, so the stored key resolves to its guide right away.
            this.SelectedKey = src.Element(XName_selected_key).Value;
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // Each child guide gets a null relFile. Entries whose guide produces no XML are
            // dropped, so saving and loading again can leave fewer keys than before.
            return new XElement(XName,
                new XElement(XName_selected_key, this.SelectedKey),
                new XElement(XName_color_guide_dictionary,
                this.KeyToColorGuide.Select(p => (p.Key,
                p.Value.MakeXmlSource(baseDirectory, null, exhibitionOnly)))
                .Where(p => p.Item2 is { })
                .Select(p => new XElement(Hi.Coloring.DictionaryColorGuide.XName_item_xg,
                    new XAttribute(Hi.Coloring.DictionaryColorGuide.XName_key_xg, p.Key),
                    p.Item2))));
        }

        public IColorGuide GetColorGuide()
        {
            return this;
        }

        /// <summary>
        /// With no selected guide this returns false, a default colour and a NaN priority;
        /// otherwise the selected guide's answer is returned unchanged.
        /// </summary>
        public bool TryGetRgbWithPriority(object step, 
            out vec3d_t rgb, out double attachmentPriority)
        {
            var d = SelectedColorGuide;
            if (d is null)
            {
                rgb = default;
                attachmentPriority = double.NaN;
                return false;
            }
            return d.TryGetRgbWithPriority(step, out rgb,out attachmentPriority);
        }

        public bool TryGetRgb(object step, out vec3d_t rgb)
        {
            var d = this.SelectedColorGuide;
            if (d is null)
            {
                rgb = default;
                return false;
            }
            return d.TryGetRgb(step, out rgb);
        }
    }
}
