using System;

namespace Hi.Geom.UnitUtils;

/// <summary>
/// 列挙値に表記用の文字列を付与する属性
/// </summary>
public class StringValueAttribute : Attribute
{
	private string _Value;

	/// <summary>表記文字列</summary>
	public string Value { get => _Value; set => _Value = value; }

	/// <summary>
	/// コンストラクタ
	/// </summary>
	/// <param name="value">表記文字列</param>
	public StringValueAttribute(string value)
	{
		Value = value;
	}
}
