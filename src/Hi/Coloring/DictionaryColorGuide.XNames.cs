/*
 * Adds XML element names to DictionaryColorGuide. Each property returns its own name as a string,
 * so the element names match the property names.
 */
namespace Hi.Coloring
{
    public partial class DictionaryColorGuide
    {
        public static string XName_item_xg => nameof(XName_item_xg);
        public static string XName_key_xg => nameof(XName_key_xg);
        public static string XName_ttt_xg => nameof(XName_ttt_xg);
        public static string XName_selected_key => nameof(XName_selected_key);
        public static string XName_color_guide_dictionary => nameof(XName_color_guide_dictionary);
    }
}
