/*
 * A sentence holds either one indexed file line or a list of them in one shared object field, so
 * setting either property replaces the other. The constructors choose the form.
 * FirstIndexedFileLine and BlockText read whichever form is present.
 */
using Hi.Common.FileLines;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrameLio.SoftParsers.Raws
{
	public class Sentence
	{
		/// <summary>
		/// Setting either property to null clears both forms, since they share this field.
		/// </summary>
		object? IndexedFileLineOrIndexedFileLineList;
		public IndexedFileLine? IndexedFileLine
		{
			// The as cast yields null whenever the field holds the list form instead.
			get => IndexedFileLineOrIndexedFileLineList as IndexedFileLine;
			set => IndexedFileLineOrIndexedFileLineList = value;
		}
		public List<IndexedFileLine>? IndexedFileLineList
		{
			get => IndexedFileLineOrIndexedFileLineList as List<IndexedFileLine>;
			set => IndexedFileLineOrIndexedFileLineList = value;
		}
		public IndexedFileLine? FirstIndexedFileLine
		{
			get
			{
				var fileLine = IndexedFileLine;
				if (fileLine == null)
				{
					var fileLineList = IndexedFileLineList;
					if (fileLineList == null)
					{
						// Reached when neither form is held, and an empty list also gives null
						// through FirstOrDefault below.
						return default;
					}
					fileLine = fileLineList.FirstOrDefault();
				}
				return fileLine;
			}
		}
		public string BlockText
		{
			get
			{
				var indexedFileLine = IndexedFileLine;
				if (indexedFileLine != null)
				{
					// A single line is returned unchanged, with no newline added.
					return indexedFileLine.Line;
				}
				var indexedFileLineList = IndexedFileLineList;
				if (indexedFileLineList != null)
				{
					// An empty list gives an empty string here.
					return GetBlockText(indexedFileLineList);
				}
				// Thrown when neither form is held, for example after constructing with null.
				throw new NullReferenceException(Reg.Sentence.SentenceBlockTextVar1ThrowNullReferenceException);
			}
		}

		internal static string GetBlockText(IEnumerable<IIndexedFileLine> indexedFileLineList)
		{
			// Lines "A" and "B" give "A", the platform's newline, then "B", so the separator
			// differs by operating system.
			return string.Join(Environment.NewLine, indexedFileLineList.Select(i => i.Line));
		}

		public Sentence(IndexedFileLine indexedFileLine)
		{
			IndexedFileLine = indexedFileLine;
		}
		public Sentence(List<IndexedFileLine> indexedFileLineList)
		{
			IndexedFileLineList = indexedFileLineList;
		}
	}
}
