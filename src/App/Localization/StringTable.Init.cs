// The table's initializer. The encoded table is not part of the project: every slot holds a
// placeholder that names it, S<number>_.
namespace App.Localization;

internal partial class StringTable
{
  static StringTable()
  {
    CachedStrings = new string[4768];
    for (int i = 0; i < CachedStrings.Length; i++)
      CachedStrings[i] = "S" + i + "_";
  }
}
