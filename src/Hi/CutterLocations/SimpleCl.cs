using System.CodeDom;

namespace Hi.CutterLocations;

/// <summary>
/// CutterLocation座標保持クラス
/// CutterLocationインタフェイス対応
/// </summary>
public class SimpleCl : IGetProgramCl
{
	/// <summary>Cl値</summary>
	public Geom.dvec3d_t? Cl { get; set; }
	/// <summary>
	/// コンストラクタ
	/// </summary>
	public SimpleCl()
	{
	}
	/// <summary>
	/// コンストラクタ
	/// </summary>
	/// <param name="cl"></param>
	public SimpleCl(Geom.dvec3d_t cl)
	{
		Cl = cl;
	}
	/// <summary>
	/// コンストラクタ <see cref="SimpleCl"/>
	/// </summary>
	/// <param name="src"></param>
	public SimpleCl(SimpleCl src)
	{
		Cl = src.Cl;
	}
	/// <summary>
	/// <see cref="IGetProgramCl"/> の実装
	/// </summary>
	/// <returns></returns>
	public Geom.dvec3d_t? GetProgramCl() => Cl;
	/// <summary>文字列取得</summary>
	/// <returns>文字列</returns>
	public override string ToString()
	{
		return Cl?.ToString() ?? "-";
	}
}
