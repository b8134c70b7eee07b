/*
 * A read-only view of M-code declarations keyed by code string, with a Try-pattern lookup plus
 * declare and remove operations.
 */
using System.Collections.Generic;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys
{
	public interface IMCodeDeclarationConfig : INcDependency, IMakeXmlSource
	{
		IReadOnlyDictionary<string, MCodeEffects> MCodeDeclarations { get; }

		bool TryGetMCodeEffects(string mCode, out MCodeEffects effects);

		void DeclareMCode(string mCode, MCodeEffects effects);

		void RemoveMCodeDeclaration(string mCode);
	}
}
