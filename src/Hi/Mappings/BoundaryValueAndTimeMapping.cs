/*
 * Holds the node and attribute names of the boundary-value and time mapping as string constants,
 * each equal to its own identifier through nameof, so a rename changes the written name too.
 */
namespace Hi.Mappings
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class BoundaryValueAndTimeMapping
    {
        public const string BoundaryValueNode = nameof(BoundaryValueNode);
        public const string KeyAttributePathName = nameof(KeyAttributePathName);
        public const string KeyAttributePathValue = nameof(KeyAttributePathValue);
        public const string KeyBoundaryTimeValueMapNode = nameof(KeyBoundaryTimeValueMapNode);
        public const string MappingAnchorDateTimeNode = nameof(MappingAnchorDateTimeNode);
        public const string TimeMappingNodeName = nameof(TimeMappingNodeName);
    }
}
