/*
 * Flattens a transformer tree into an array of BranchData records in preorder and rebuilds the
 * tree from such an array. Each stack record stores its child count, so reading consumes exactly
 * the records that writing produced. The same class ties transformers to branches through their
 * TransformerLink records: it binds and unbinds branches, finds the nearest attached branch and
 * reads a step from a directly owned branch. NC key codes are packed into the record's 8-byte
 * buffer as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Localization;
using App.Motion;
using TalvoVan.Topo;
using Hi.NcMech.Topo;
using BranchData = App.Motion.TopoInterop.BranchData;
using Kind = App.Motion.TopoInterop.TopoStatus;

namespace App.Selection {
	internal static class TransformerCodec {

		// --- typed transformer snapshot ---------------------------------------------
		// One record per transformer, in preorder. The stack record carries its element
		// count so the walk cannot desync.
		internal static BranchData[] ToRecords(ITransformer transformer) {
			// A capacity of one fits the common case of a single transformer that is not a stack.
			List<BranchData> records = new(1);
			AppendRecords(transformer, records);
			return records.ToArray();
		}

		private static void AppendRecords(ITransformer transformer, List<BranchData> records) {
			// Fields a case does not set stay at their defaults. ReadTransformer relies on this
			// for the GeneralTransform parts that are absent.
			BranchData record = default;
			switch (transformer) {
				// A null still produces a record, so a stack's count and positions stay aligned.
				case null: record.SourceId = (int)Kind.Value0; break;
				case NoTransform: record.SourceId = (int)Kind.Value1; break;
				case StaticTranslation staticTranslation: record.SourceId = (int)Kind.Value2; record.ControlPoint = staticTranslation.Trans; break;
				case StaticRotation staticRotation: record.SourceId = (int)Kind.Value3; record.StartPoint = staticRotation.Axis; record.Length = staticRotation.Angle_rad; record.EndPoint = staticRotation.Pivot; break;
				case StaticFreeform staticFreeform: record.SourceId = (int)Kind.Value4; record.Transform = staticFreeform.GetMat(); record.InverseTransform = staticFreeform.GetMatInv(); break;
				case GeneralTransform general: record.SourceId = (int)Kind.Value5; record.Step = general.Scale; if (general.Rotation != null) { record.StartPoint = general.Rotation.Axis; record.Length = general.Rotation.Angle_rad; record.EndPoint = general.Rotation.Pivot; } if (general.Translation != null) { record.ControlPoint = general.Translation.Trans; } break;
				// NC and plain dynamic translations share a kind. TargetId = 1 marks the NC form,
				// with its stroke, speed and key code. The first matching case wins, and this case
				// comes before DynamicTranslation.
				case NcTranslation ncTranslation: record.SourceId = (int)Kind.Value6; record.StartPoint = ncTranslation.Axis; record.Length = ncTranslation.Len; record.TargetId = 1; record.Scale = ncTranslation.StrokeMin_mm; record.Offset = ncTranslation.StrokeMax_mm; record.Weight = ncTranslation.SpeedLimit_mmds; WriteKeyCode(ref record, ncTranslation.KeyCode); break;
				case DynamicTranslation dynamicTranslation: record.SourceId = (int)Kind.Value6; record.StartPoint = dynamicTranslation.Axis; record.Length = dynamicTranslation.Len; break;
				case NcRotation ncRotation: record.SourceId = (int)Kind.Value7; record.StartPoint = ncRotation.Axis; record.Length = ncRotation.Angle_rad; record.EndPoint = ncRotation.Pivot; record.TargetId = 1; record.Scale = ncRotation.StrokeMin_rad; record.Offset = ncRotation.StrokeMax_rad; record.Weight = ncRotation.SpeedLimit_radds; WriteKeyCode(ref record, ncRotation.KeyCode); break;
				case DynamicRotation dynamicRotation: record.SourceId = (int)Kind.Value7; record.StartPoint = dynamicRotation.Axis; record.Length = dynamicRotation.Angle_rad; record.EndPoint = dynamicRotation.Pivot; break;
				case DynamicFreeform dynamicFreeform: record.SourceId = (int)Kind.Value8; record.Transform = dynamicFreeform.GetMat(); record.InverseTransform = dynamicFreeform.GetMatInv(); break;
				// The stack record goes in before its children. Example: Stack[StaticTranslation,
				// Stack[NoTransform]] yields [Value9 count 2, Value2, Value9 count 1, Value1].
				case StackTransformer stackTransformer:
					List<ITransformer> stack = stackTransformer.GetStack();
					record.SourceId = (int)Kind.Value9; record.ErrorTermIndex = stack.Count;
					records.Add(record);
					foreach (ITransformer item in stack) { AppendRecords(item, records); }
					return;
				// Any other transformer is stored as its matrix pair and read back as
				// DynamicFreeform or StaticFreeform, so its concrete type is not rebuilt.
				default: record.SourceId = transformer is IDynamicTransformer ? (int)Kind.Value8 : (int)Kind.Value4; record.Transform = transformer.GetMat(); record.InverseTransform = transformer.GetMatInv(); break;
			}
			records.Add(record);
		}

		internal static ITransformer Deserialize(BranchData[] records) {
			// Only the first complete tree is read; records after it are not examined.
			if (records == null || records.Length == 0) { return null; }
			int index = 0;
			return ReadTransformer(records, ref index);
		}

		private static ITransformer ReadTransformer(BranchData[] records, ref int index) {
			// The index has run past the end, which happens when a stack count claims more records
			// than remain.
			if (index >= records.Length) { throw new InvalidOperationException($"{StringTable.RecordsExhaustedPrefix()}{records.Length}{StringTable.RecordsExhaustedSuffix()}"); }
			BranchData record = records[index++];
			switch ((Kind)record.SourceId) {
				case Kind.Value0: return null;
				case Kind.Value1: return new NoTransform();
				case Kind.Value2: return new StaticTranslation(record.ControlPoint);
				case Kind.Value3: return new StaticRotation(record.StartPoint, record.Length, record.EndPoint);
				case Kind.Value4: return new StaticFreeform(record.Transform, record.InverseTransform);
				// A part whose point equals its type's default reads back as null, so a rotation
				// or translation with a default point comes back as absent.
				case Kind.Value5: return new GeneralTransform(record.Step, IsDefault(record.StartPoint) ? null : new StaticRotation(record.StartPoint, record.Length, record.EndPoint), IsDefault(record.ControlPoint) ? null : new StaticTranslation(record.ControlPoint));
				case Kind.Value6:
					return record.TargetId != 0
						? new NcTranslation(record.StartPoint, record.Length) { KeyCode = ReadKeyCode(record), StrokeMin_mm = record.Scale, StrokeMax_mm = record.Offset, SpeedLimit_mmds = record.Weight }
						: new DynamicTranslation(record.StartPoint, record.Length);
				case Kind.Value7:
					return record.TargetId != 0
						? new NcRotation(record.StartPoint, record.Length, record.EndPoint) { KeyCode = ReadKeyCode(record), StrokeMin_rad = record.Scale, StrokeMax_rad = record.Offset, SpeedLimit_radds = record.Weight }
						: new DynamicRotation(record.StartPoint, record.Length, record.EndPoint);
				case Kind.Value8: return new DynamicFreeform(record.Transform, record.InverseTransform);
				case Kind.Value9:
					// Each child needs at least one record, so the count may not exceed the
					// records left. Example: for four records, after the first is read, a count of
					// up to 3 passes.
					if (record.ErrorTermIndex < 0 || record.ErrorTermIndex > records.Length - index) { throw new InvalidOperationException($"{StringTable.StackCountPrefix()}{record.ErrorTermIndex}{StringTable.StackCountMiddle()}{records.Length - index}{StringTable.StackCountSuffix()}"); }
					ITransformer[] items = new ITransformer[record.ErrorTermIndex];
					for (int i = 0; i < items.Length; i++) { items[i] = ReadTransformer(records, ref index); }
					return new StackTransformer(items);
				// A known kind with no reader here raises NotSupportedException. An unrecognized
				// number raises InvalidOperationException.
				case Kind.Value10: throw new NotSupportedException($"{StringTable.RecordKindPrefix()}{record.SourceId}{StringTable.UnsupportedKindSuffix()}");
				default: throw new InvalidOperationException($"{StringTable.RecordKindPrefix()}{record.SourceId}{StringTable.UnknownKindSuffix()}");
			}
		}

		private static bool IsDefault<T>(T value) => EqualityComparer<T>.Default.Equals(value, default);

		// --- branch attachment marker ------------------------------------------------
		internal static void BindBranch(ITransformer transformer, Branch branch) => TransformerLink.LinkOf(transformer)?.SetBranch(branch);

		/// <summary>
		/// Compare-exchange inside ClearBranchIf: a branch attached since then stays attached.
		/// </summary>
		internal static void UnbindBranch(ITransformer transformer, Branch branch) => TransformerLink.LinkOf(transformer)?.ClearBranchIf(branch);

		// Nearest attached branch along the explicit downstream chain, else null.
		internal static Branch FindBranch(ITransformer transformer) {
			// The first link holding a branch wins, so the transformer's own branch comes before
			// any branch further down the chain.
			for (TransformerLink link = TransformerLink.LinkOf(transformer); link != null; link = link.NextLinkRef) { if (link.BranchRef != null) { return link.BranchRef; } }
			return null;
		}

		// Branch on the transformer's own record whose transformer is this one, else null.
		internal static Branch GetDirectBranch(ITransformer transformer) {
			Branch branch = TransformerLink.LinkOf(transformer)?.BranchRef;
			// The reference check rejects a branch on the record that belongs to a different
			// transformer.
			return branch != null && ReferenceEquals(branch.Transformer, transformer) ? branch : null;
		}

		// The regular dynamic transformer's own branch, unless the branch is absorbed
		// or the transformer's record is chained onward.
		internal static Branch GetActiveBranch(IDynamicRegular dynamic) {
			if (dynamic == null) { return null; }
			Branch branch = GetDirectBranch(dynamic);
			// Null when there is no direct branch, when the branch is absorbed, or when the record
			// links on to a next one.
			return branch == null || branch.IsAbsorbed() || TransformerLink.LinkOf(dynamic)?.NextLinkRef != null ? null : branch;
		}

		// --- motion control ----------------------------------------------------------
		// Current step of the transformer's own branch, else the fallback.
		internal static double ComputeStep(ITransformer transformer, double fallback) {
			Branch branch = GetDirectBranch(transformer);
			// Same exclusions as GetActiveBranch, except that a broken branch also falls back, and
			// absorption is not checked.
			if (branch == null || TransformerLink.LinkOf(transformer)?.NextLinkRef != null || branch.IsBreak) { return fallback; }
			double[] steps = new double[1];
			// The batch API is used with one-element arrays.
			Branch.GetSteps(new Branch[] { branch }, steps);
			return steps[0];
		}

		internal static void SetStep(ITransformer transformer, double step) {
			switch (transformer) {
				// Other transformer types ignore the call and keep their state.
				case DynamicTranslation translation: translation.ApplyStep(step); break;
				case DynamicRotation rotation: rotation.ApplyStep(step); break;
			}
		}

		// --- key code in the record buffer ------------------------------------------
		private static void WriteKeyCode(ref BranchData record, string keyCode) {
			// Nothing is written, so the zeroed buffer makes ReadKeyCode return null.
			if (string.IsNullOrEmpty(keyCode)) { return; }
			byte[] bytes = Encoding.UTF8.GetBytes(keyCode);
			// Seven bytes at most, so in a fresh record the eighth byte stays zero.
			int count = Math.Min(bytes.Length, 7);
			// Backs off over UTF-8 continuation bytes. Example: "ABCDEFé" is 8 bytes; byte 7
			// continues é, so count drops to 6 and é is left out whole.
			while (count > 0 && count < bytes.Length && (bytes[count] & 0xC0) == 0x80) { count--; }    // no split char on truncation
			for (int i = 0; i < count; i++) { UnsafeSpans.AsSpan<TopoInterop.ByteBuffer8, byte>(ref record.Buffer, 8)[i] = bytes[i]; }
		}

		private static string ReadKeyCode(BranchData record) {
			int length = 0;
			// Reads until the first zero byte or the full 8 bytes.
			while (length < 8 && UnsafeSpans.AsSpan<TopoInterop.ByteBuffer8, byte>(ref record.Buffer, 8)[length] != 0) { length++; }
			if (length == 0) { return null; }
			byte[] bytes = new byte[length];
			for (int i = 0; i < length; i++) { bytes[i] = UnsafeSpans.AsSpan<TopoInterop.ByteBuffer8, byte>(ref record.Buffer, 8)[i]; }
			return Encoding.UTF8.GetString(bytes);
		}

	}
}
