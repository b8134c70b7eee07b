/*
 * Describes one end of a step section: an anchor mode, an optional step shift, a file/line
 * position and a bound step index. It round-trips through XML via XFactory. Reg adds a generator
 * under XName, so elements of that name are rebuilt through the XML constructor. That constructor
 * reads the same child elements that MakeXmlSource writes.
 */
using Hi.Common;
using Hi.Common.FileLines;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using System;
using System.Xml;
using System.Xml.Linq;

namespace DrameLio.StepSelectionUtils
{
	public class BoundSelector : IFileLineIndex, IGetFileLineIndex, IMakeXmlSource
	{
		public static void Reg(XFactory factory = null)
		{
			if (factory == null) factory = XFactory.Default;
			XFactory.XGeneratorDelegate genByXml = (src, baseDirectory, relFile, progress, initials) => new BoundSelector(src, baseDirectory, progress);
			// TryAdd keeps any generator already registered under this name, so calling Reg more
			// than once keeps the first registration.
			factory.Generators.TryAdd(XName, genByXml);
		}
		public static string XName { get => "BoundSelector"; }

		private int boundStepIndex;
		private AnchorMode anchorMode;
		private IStepShift shift;


		public BoundSelector(XElement src, string baseDirectory, IProgress<IMessage> progress)
		{
			// Every child element read here is required, because a missing one makes .Value throw.
			// Enum.Parse also throws on a name that is not an AnchorMode member.
			KeyAnchorMode = Enum.Parse<AnchorMode>(src.Element("KeyAnchorMode").Value);
			// Shift is rebuilt from the element inside the Shift wrapper, matching the wrapper
			// MakeXmlSource writes around the shift's own XML. A null shift is written as an empty
			// wrapper.
			this.Shift = XFactory.GenByChild<IStepShift>(src.Element("Shift"), baseDirectory, progress, true);
			this.FileLineIndex = new FileLineIndex(src.Element(FileLineIndex.XName));
			this.BoundStepIndex = XmlConvert.ToInt32(src.Element("BoundStepIndex").Value);
		}
		public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		{
			return new XElement(XName,
				new XElement("KeyAnchorMode", this.KeyAnchorMode),
				new XElement("Shift", this.Shift?.MakeXmlSource(baseDirectory, null, exhibitionOnly)),
				this.FileLineIndex?.MakeXmlSource(baseDirectory, null, exhibitionOnly),
				new XElement("BoundStepIndex", this.BoundStepIndex));
		}


		public BoundSelector(AnchorMode anchorMode, IStepShift shift, FileLineIndex fileLineIndex, int boundStepIndex)
		{
			KeyAnchorMode = anchorMode;
			Shift = shift;
			FileLineIndex = fileLineIndex;
			BoundStepIndex = boundStepIndex;
		}
		public int BoundStepIndex { get => boundStepIndex; set => boundStepIndex = value; }
		public AnchorMode KeyAnchorMode { get => anchorMode; set => anchorMode = value; }
		public IStepShift Shift { get => shift; set => shift = value; }

		/// <summary>
		/// These four forward to FileLineIndex, so they throw if FileLineIndex has been set to
		/// null.
		/// </summary>
		public int FileIndex { get => FileLineIndex.FileIndex; set => FileLineIndex.FileIndex = value; }
		public int LineIndex { get => FileLineIndex.LineIndex; set => FileLineIndex.LineIndex = value; }
		public int FileNo { get => FileLineIndex.FileNo; set => FileLineIndex.FileNo = value; }
		public int LineNo { get => FileLineIndex.LineNo; set => FileLineIndex.LineNo = value; }

		private FileLineIndex fileLineIndex = new FileLineIndex();
		public FileLineIndex FileLineIndex { get => fileLineIndex; set => fileLineIndex = value; }

		public FileLineIndex GetFileLineIndex()
		{
			return FileLineIndex;
		}
	}
}
