/*
 * Lets an implementer expose a settable string-keyed dictionary of T values.
 */
using System.Collections.Generic;

namespace DrameLio
{
    public interface IFlexDictionaryHost<T>
    {
        Dictionary<string, T> FlexDictionary { get; set; }
    }
}
