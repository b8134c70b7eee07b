/*
 * Holds the begin and end selectors of one step section and round-trips them through XML as Begin
 * and End wrapper elements. GetStepSectionBound returns either end, chosen by BoundLocale.
 */
using App.Localization;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace DrameLio.StepSelectionUtils
{
	public class BoundSelectorPair : IMakeXmlSource
	{
		public static void Reg(XFactory factory = null)
		{
			if (factory == null) factory = XFactory.Default;
			// The XML constructor builds both children through the factory, so the BoundSelector
			// generator is registered alongside this one.
			BoundSelector.Reg(factory);
			XFactory.XGeneratorDelegate genByXml = (src, baseDirectory, relFile, progress, initials) => new BoundSelectorPair(src, baseDirectory, progress);
			factory.Generators.TryAdd(XName, genByXml);
		}
		public static string XName { get => "BoundSelectorPair"; }

		private readonly BoundSelector begin;
		private readonly BoundSelector end;


		public BoundSelectorPair(XElement src, string baseDirectory, IProgress<IMessage> progress)
		{
			this.begin = XFactory.GenByChild<BoundSelector>(src.Element("Begin"), baseDirectory, progress, true);
			this.end = XFactory.GenByChild<BoundSelector>(src.Element("End"), baseDirectory, progress, true);
		}
		public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		{
			// A null selector still produces an empty wrapper element, which keeps both Begin and
			// End present in the XML.
			return new XElement(XName,
				new XElement("Begin", Begin?.MakeXmlSource(baseDirectory, null, exhibitionOnly)),
				new XElement("End", End?.MakeXmlSource(baseDirectory, null, exhibitionOnly)));
		}
		public BoundSelectorPair(BoundSelector begin, BoundSelector end)
		{
			this.begin = begin;
			this.end = end;
		}
		public BoundSelector Begin => begin;
		public BoundSelector End => end;
		public BoundSelector GetStepSectionBound(BoundLocale locale)
		{
			switch (locale)
			{
				case BoundLocale.Begin: return Begin;
				case BoundLocale.End: return End;
				// BoundLocale starts at 1, so an unset value (0) or any other undefined value
				// lands here and throws.
				default: throw new NotImplementedException(StringTable.CachedText179());
			}
		}
		public enum BoundLocale
		{
			Begin = 1,
			End,
		}
	}
}
