/*
 * Carries a free-form dictionary of named values as an act and prints it as comma-joined key/value
 * pairs.
 */
using System.Collections.Generic;
using System.Linq;
using App.Localization;

namespace DrameLio.Acts;

public class ActData : IAct
{
    #region プロパティ

    public Dictionary<string, object> Data { get; set; }

    #endregion

    #region 構築

    public ActData() { }

    public ActData(Dictionary<string, object> data) { Data = data; }

    #endregion

    #region text I/O

    /// <summary>
    /// A null Data, as left by the parameterless constructor, prints a fixed placeholder text
    /// instead of pairs.
    /// </summary>
    public override string ToString() => $"{StringTable.Vb()}{(Data == null ? StringTable.CachedText17() : string.Join(',', Data.Select(d => $"{d.Key}{StringTable.Ff()}{d.Value}")))}{StringTable.CachedText110()}";

    #endregion
}
