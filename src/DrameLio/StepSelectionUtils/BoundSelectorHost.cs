/*
 * Collects named step sections. Begin parks a BoundSelector under a key until End with the same
 * key pairs it with an end selector and stores the pair as a BoundSelectorStepSectionBundle.
 * Closed bundles are evaluated against a ClStrip to give each key's Range<int>. Only closed
 * bundles are written to and read from XML, while unclosed begins live only in memory. For any
 * key, Begin must come before End.
 */
using Hi.CutterLocations.ClStrips;
using Hi.Common;
using Hi.Common.FileLines;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DrameLio.StepSelectionUtils
{
	/// <summary>
	/// 레이블 이름 별 div스텝영역에서의 동작영역Range를 다루는 독립적 작업수행자.
	/// </summary>
	public class BoundSelectorHost : IMakeXmlSource
	{
		public static void Reg(XFactory factory = null)
		{
			if (factory == null) factory = XFactory.Default;
			XFactory.XGeneratorDelegate genByXml = (src, baseDirectory, relFile, progress, initials) => new BoundSelectorHost(src, baseDirectory, progress);
			factory.Generators.TryAdd(XName, genByXml);
		}
		public static string XName { get => "BoundSelectorHost"; }


		/// <summary>
		/// Open begin selectors keyed by label, each waiting for its End.
		/// </summary>
		private readonly ConcurrentDictionary<string, BoundSelector> begins = new ConcurrentDictionary<string, BoundSelector>();
		/// <summary>
		/// Closed sections keyed by label; this is the only state MakeXmlSource persists and the
		/// XML constructor restores.
		/// </summary>
		private readonly ConcurrentDictionary<string, BoundSelectorStepSectionBundle> kWDic = new ConcurrentDictionary<string, BoundSelectorStepSectionBundle>();

		public BoundSelectorHost(XElement src, string baseDirectory, IProgress<IMessage> progress)
		{
			this.kWDic = new ConcurrentDictionary<string, BoundSelectorStepSectionBundle>(XmlUtil.GetDictionaryByXmlSource<BoundSelectorStepSectionBundle>(src, baseDirectory, progress, true));
		}

		public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		{
			return new XElement(XName, XmlUtil.MakeXmlSource(this.kWDic, baseDirectory, exhibitionOnly));
		}
		public BoundSelectorHost() { }
		/// <summary>
		/// Dictionary(KW,기준AnchorModeMark쌍)
		/// </summary>
		private ConcurrentDictionary<string, BoundSelector> Begins => begins;
		private ConcurrentDictionary<string, BoundSelectorStepSectionBundle> KWDic => kWDic;
		public Dictionary<string, Range<int>> GetKeyToStepSectionDictionary(ClStrip clStrip)
		{
			// Every closed key appears in the result, with its range computed against the given
			// strip; keys still only begun are absent.
			return KWDic.ToDictionary(p => p.Key, p => p.Value.CallStepSection(clStrip));
		}
		public Range<int> GetStepSection(string key, ClStrip clStrip)
		{
			if (KWDic.TryGetValue(key, out var value))
				return value.CallStepSection(clStrip);


			// An unknown key, or one that has only been begun, yields null rather than throwing.
			return null;
		}
		public void Begin(string key, BoundSelector beginMark)
		{
			// A second Begin for a key that is still open is ignored, so the first begin selector
			// wins.
			this.Begins.TryAdd(key, beginMark);
		}
		public void Begin(string key, AnchorMode anchorMode, IStepShift shift, FileLineIndex fileLineIndex, int boundStepIndex)
		{
			this.Begin(key, new BoundSelector(anchorMode, shift, fileLineIndex, boundStepIndex));
		}
		public void End(string key, BoundSelector endMark)
		{
			// The begin is removed before the pair is stored, so the key is no longer open either
			// way. End without an open Begin throws, and so does closing a key that already has a
			// stored section.
			if(begins.TryRemove(key, out BoundSelector beginMark))
			{
				var newPair = new BoundSelectorPair(beginMark, endMark);
				if (!kWDic.TryAdd(key, new BoundSelectorStepSectionBundle(newPair, null)))
					throw new InvalidProgramException($"BoundSelectorec 베르그 값이 동일합니다. raw :{endMark} kW : {key}");
			}
			else
				throw new InvalidProgramException($"BoundSelectorec 베르CODE 코드에서 kW가 겹칩니다. raw :{endMark} kW : {key}");

		}
		public void End(string key, AnchorMode anchorMode, IStepShift shift, FileLineIndex fileLineIndex, int boundStepIndex)
		{
			this.End(key, new BoundSelector(anchorMode, shift, fileLineIndex, boundStepIndex));
		}
		public void ClearUnclosed()
		{
			// Drops pending begins only; completed sections are kept.
			begins.Clear();
		}
		public void Clear()
		{
			begins.Clear();
			kWDic.Clear();
		}
	}

}
