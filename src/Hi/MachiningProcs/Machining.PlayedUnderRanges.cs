/*
 * Holds, for one run, four lists of (FromStep, ToStep) step pairs, each with its own truncation
 * flag and "any" flags, plus the first recorded step, as one value that stays fixed once the
 * constructor and any object initializer finish. Equals, GetHashCode and the == and != operators
 * all go through the same fourteen properties in the same order, so instances that compare equal
 * also hash alike and can serve as dictionary keys or set members. ToString, Clone and Deconstruct
 * walk that same property list, so adding a property means updating the constructor, copy
 * constructor, ToString(StringBuilder), GetHashCode, Equals and Deconstruct together.
 */
using System.Collections.Generic;
using System.Text;

namespace Hi.MachiningProcs
{
	/// <summary>
	/// <see cref="PlayedUnderRanges"/>は、1回の実行中に記録した動作状態と記録区間（ステップの始端・終端の整数対）を保持する不変値オブジェクトである。
	/// <br/>動作状態は衝突検知（CD）、物理演算（PHY）、ファイル従属関係（CSV）、衝突検知を却下したか（Refused）。
	/// </summary>
	public sealed class PlayedUnderRanges : System.IEquatable<PlayedUnderRanges>
	{
		/// <summary>各プロパティを指定して初期化する。</summary>
		public PlayedUnderRanges(IReadOnlyList<(int FromStep, int ToStep)> CollisionDetectionOff, bool CollisionDetectionTruncated, bool AnyCollisionDetectionOff, IReadOnlyList<(int FromStep, int ToStep)> CsvProgram, bool CsvProgramTruncated, bool AnyCsvProgram, int FirstRecordedStep, IReadOnlyList<(int FromStep, int ToStep)> PhysicsOff, bool PhysicsOffTruncated, bool AnyPhysicsOff, bool AnyPhysicsOn, IReadOnlyList<(int FromStep, int ToStep)> CollisionDetectionRefused, bool CollisionDetectionRefusedTruncated, bool AnyCollisionDetectionRefused)
		{
			// Arguments are stored as given, with no null or range checks. The lists are kept by
			// reference, so a caller that later changes the underlying list also changes what this
			// instance reports and compares.
			this.CollisionDetectionOff = CollisionDetectionOff;
			this.CollisionDetectionTruncated = CollisionDetectionTruncated;
			this.AnyCollisionDetectionOff = AnyCollisionDetectionOff;
			this.CsvProgram = CsvProgram;
			this.CsvProgramTruncated = CsvProgramTruncated;
			this.AnyCsvProgram = AnyCsvProgram;
			this.FirstRecordedStep = FirstRecordedStep;
			this.PhysicsOff = PhysicsOff;
			this.PhysicsOffTruncated = PhysicsOffTruncated;
			this.AnyPhysicsOff = AnyPhysicsOff;
			this.AnyPhysicsOn = AnyPhysicsOn;
			this.CollisionDetectionRefused = CollisionDetectionRefused;
			this.CollisionDetectionRefusedTruncated = CollisionDetectionRefusedTruncated;
			this.AnyCollisionDetectionRefused = AnyCollisionDetectionRefused;
		}

		/// <summary>衝突検知（CD）がオフになっていた記録区間</summary>
		public IReadOnlyList<(int FromStep, int ToStep)> CollisionDetectionOff { get; init; }
		/// <summary><see cref="CollisionDetectionOff"/>が打ち切られたか</summary>
		public bool CollisionDetectionTruncated { get; init; }
		/// <summary>衝突検知（CD）がオフになっていたことがあったか</summary>
		public bool AnyCollisionDetectionOff { get; init; }

		/// <summary>ファイル従属関係（CSV）が登録されていた記録区間</summary>
		public IReadOnlyList<(int FromStep, int ToStep)> CsvProgram { get; init; }
		/// <summary><see cref="CsvProgram"/>が打ち切られたか</summary>
		public bool CsvProgramTruncated { get; init; }
		/// <summary>ファイル従属関係（CSV）が登録されていたことがあったか</summary>
		public bool AnyCsvProgram { get; init; }
		/// <summary>最初に記録されたステップ</summary>
		public int FirstRecordedStep { get; init; }

		/// <summary>物理演算（PHY）がオフになっていた記録区間</summary>
		public IReadOnlyList<(int FromStep, int ToStep)> PhysicsOff { get; init; }
		/// <summary><see cref="PhysicsOff"/>が打ち切られたか</summary>
		public bool PhysicsOffTruncated { get; init; }
		/// <summary>物理演算（PHY）がオフになっていたことがあったか</summary>
		public bool AnyPhysicsOff { get; init; }
		/// <summary>物理演算（PHY）がオンになっていたことがあったか</summary>
		public bool AnyPhysicsOn { get; init; }

		/// <summary>衝突検知を却下した記録区間</summary>
		public IReadOnlyList<(int FromStep, int ToStep)> CollisionDetectionRefused { get; init; }
		/// <summary><see cref="CollisionDetectionRefused"/>が打ち切られたか</summary>
		public bool CollisionDetectionRefusedTruncated { get; init; }
		/// <summary>衝突検知を却下したことがあったか</summary>
		public bool AnyCollisionDetectionRefused { get; init; }

		/// <summary><see cref="PlayedUnderRanges"/>の文字表現を返す</summary>
		/// <returns><see cref="PlayedUnderRanges"/>を表す文字列</returns>
		public override string ToString()
		{
			// Builds text of the form "PlayedUnderRanges { CollisionDetectionOff = ..., ...,
			// AnyCollisionDetectionRefused = False }".
			StringBuilder builder = new StringBuilder();
			builder.Append(nameof(PlayedUnderRanges));
			builder.Append(" {");
			// The helper always returns true here, so the space before the closing brace is always
			// written.
			if (this.ToString(builder))
				builder.Append(' ');
			builder.Append('}');
			return builder.ToString();
		}

		/// <summary>
		/// Appends each property as "Name = value", separated by ", ", in declaration order; the
		/// return value tells the caller whether anything was written.
		/// </summary>
		private bool ToString(StringBuilder builder)
		{
			// Throws InsufficientExecutionStackException when too little stack remains, rather
			// than overflowing the stack if formatting ends up recursing deeply.
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append(nameof(CollisionDetectionOff));
			builder.Append(" = ");
			// Append(object) writes the list's own ToString result. For List<T> or arrays that is
			// the type name, not the pairs, and a null list writes nothing.
			builder.Append(this.CollisionDetectionOff);
			builder.Append(", " + nameof(CollisionDetectionTruncated) + " = ");
			// bool.ToString gives "True" or "False".
			builder.Append(this.CollisionDetectionTruncated.ToString());
			builder.Append(", " + nameof(AnyCollisionDetectionOff) + " = ");
			builder.Append(this.AnyCollisionDetectionOff.ToString());
			builder.Append(", " + nameof(CsvProgram) + " = ");
			builder.Append(this.CsvProgram);
			builder.Append(", " + nameof(CsvProgramTruncated) + " = ");
			builder.Append(this.CsvProgramTruncated.ToString());
			builder.Append(", " + nameof(AnyCsvProgram) + " = ");
			builder.Append(this.AnyCsvProgram.ToString());
			builder.Append(", " + nameof(FirstRecordedStep) + " = ");
			builder.Append(this.FirstRecordedStep.ToString());
			builder.Append(", " + nameof(PhysicsOff) + " = ");
			builder.Append(this.PhysicsOff);
			builder.Append(", " + nameof(PhysicsOffTruncated) + " = ");
			builder.Append(this.PhysicsOffTruncated.ToString());
			builder.Append(", " + nameof(AnyPhysicsOff) + " = ");
			builder.Append(this.AnyPhysicsOff.ToString());
			builder.Append(", " + nameof(AnyPhysicsOn) + " = ");
			builder.Append(this.AnyPhysicsOn.ToString());
			builder.Append(", " + nameof(CollisionDetectionRefused) + " = ");
			builder.Append(this.CollisionDetectionRefused);
			builder.Append(", " + nameof(CollisionDetectionRefusedTruncated) + " = ");
			builder.Append(this.CollisionDetectionRefusedTruncated.ToString());
			builder.Append(", " + nameof(AnyCollisionDetectionRefused) + " = ");
			builder.Append(this.AnyCollisionDetectionRefused.ToString());
			return true;
		}

		/// <summary><see cref="PlayedUnderRanges"/>同士の「不等」演算子。</summary>
		/// <param name="left">左オペランド</param><param name="right">右オペランド</param>
		/// <returns>等しくなければ<see langword="true"/></returns>
		public static bool operator !=(PlayedUnderRanges left, PlayedUnderRanges right)
		{
			// Defined through == so that both operators stay consistent, including for null
			// operands.
			return !(left == right);
		}

		/// <summary><see cref="PlayedUnderRanges"/>同士の「相等」演算子。</summary>
		/// <param name="left">左オペランド</param><param name="right">右オペランド</param>
		/// <returns>等しければ<see langword="true"/></returns>
		public static bool operator ==(PlayedUnderRanges left, PlayedUnderRanges right)
		{
			// If left is non-null, its Equals decides, and that returns false for a null right. If
			// left is null, the result is true only when right is also null; for example, null ==
			// x with a non-null x gives false without calling Equals.
			return (left is {} && left.Equals(right)) || (left is null && right is null);
		}

		/// <summary>ハッシュ コードを返す。</summary>
		/// <returns>ハッシュ</returns>
		public override int GetHashCode()
		{
			// Each property is folded in by multiplying the running hash by this constant and
			// adding that property's hash, in the same order Equals compares them.
			const int factor = -1521134295;
			// unchecked lets the multiplications wrap on overflow instead of throwing when the
			// project builds in a checked context.
			unchecked
			{
				// Seeding with the type's hash means the running value starts non-zero even when
				// every property hashes to 0.
				int hash = EqualityComparer<System.Type>.Default.GetHashCode(typeof(PlayedUnderRanges));
				// The default comparer hashes a null list as 0 and otherwise calls the list's
				// GetHashCode. For List<T> or arrays that hash depends on the instance, not on the
				// pairs it holds.
				hash = hash * factor + EqualityComparer<IReadOnlyList<(int FromStep, int ToStep)>>.Default.GetHashCode(this.CollisionDetectionOff);
				// A bool hashes as 1 for true and 0 for false. Flipping
				// CollisionDetectionTruncated therefore changes the running value by 1, which the
				// twelve later multiplications then spread across the final hash.
				hash = hash * factor + EqualityComparer<bool>.Default.GetHashCode(this.CollisionDetectionTruncated);
				hash = hash * factor + EqualityComparer<bool>.Default.GetHashCode(this.AnyCollisionDetectionOff);
				hash = hash * factor + EqualityComparer<IReadOnlyList<(int FromStep, int ToStep)>>.Default.GetHashCode(this.CsvProgram);
				hash = hash * factor + EqualityComparer<bool>.Default.GetHashCode(this.CsvProgramTruncated);
				hash = hash * factor + EqualityComparer<bool>.Default.GetHashCode(this.AnyCsvProgram);
				// An int hashes to itself, so FirstRecordedStep 5 adds 5 at this point.
				hash = hash * factor + EqualityComparer<int>.Default.GetHashCode(this.FirstRecordedStep);
				hash = hash * factor + EqualityComparer<IReadOnlyList<(int FromStep, int ToStep)>>.Default.GetHashCode(this.PhysicsOff);
				hash = hash * factor + EqualityComparer<bool>.Default.GetHashCode(this.PhysicsOffTruncated);
				hash = hash * factor + EqualityComparer<bool>.Default.GetHashCode(this.AnyPhysicsOff);
				hash = hash * factor + EqualityComparer<bool>.Default.GetHashCode(this.AnyPhysicsOn);
				hash = hash * factor + EqualityComparer<IReadOnlyList<(int FromStep, int ToStep)>>.Default.GetHashCode(this.CollisionDetectionRefused);
				hash = hash * factor + EqualityComparer<bool>.Default.GetHashCode(this.CollisionDetectionRefusedTruncated);
				hash = hash * factor + EqualityComparer<bool>.Default.GetHashCode(this.AnyCollisionDetectionRefused);
				// Because Equals and this method use the same properties and comparers, equal
				// instances always return the same hash.
				return hash;
			}
		}

		/// <summary>指定された物体が現在の物体と等しいかどうかを判定する。</summary>
		/// <param name="obj">物体</param>
		/// <returns><paramref name="obj"/>が等しい<see cref="PlayedUnderRanges"/>なら<see langword="true"/>、それ以外<see langword="false"/>。</returns>
		public override bool Equals(object obj)
		{
			// Any object that is not a PlayedUnderRanges becomes null through as, and the typed
			// Equals then returns false.
			return this.Equals(obj as PlayedUnderRanges);
		}

		/// <summary>指定された物体が現在の物体と等しいかどうかを判定する。</summary>
		/// <param name="other"><see cref="PlayedUnderRanges"/></param>
		/// <returns><paramref name="other"/>が等しいなら<see langword="true"/>、それ以外<see langword="false"/>。</returns>
		public bool Equals(PlayedUnderRanges other)
		{
			// Returns true at once for the same reference. Otherwise it requires a non-null other
			// of the same runtime type, then checks each property with short-circuit && and stops
			// at the first difference. List properties use the default comparer, which calls the
			// list's Equals, so for List<T> or arrays, two separately built lists holding the same
			// pairs count as different.
			return ReferenceEquals(this, other) || other is {} && this.GetType() == other.GetType() && EqualityComparer<IReadOnlyList<(int FromStep, int ToStep)>>.Default.Equals(this.CollisionDetectionOff, other.CollisionDetectionOff) && EqualityComparer<bool>.Default.Equals(this.CollisionDetectionTruncated, other.CollisionDetectionTruncated) && EqualityComparer<bool>.Default.Equals(this.AnyCollisionDetectionOff, other.AnyCollisionDetectionOff) && EqualityComparer<IReadOnlyList<(int FromStep, int ToStep)>>.Default.Equals(this.CsvProgram, other.CsvProgram) && EqualityComparer<bool>.Default.Equals(this.CsvProgramTruncated, other.CsvProgramTruncated) && EqualityComparer<bool>.Default.Equals(this.AnyCsvProgram, other.AnyCsvProgram) && EqualityComparer<int>.Default.Equals(this.FirstRecordedStep, other.FirstRecordedStep) && EqualityComparer<IReadOnlyList<(int FromStep, int ToStep)>>.Default.Equals(this.PhysicsOff, other.PhysicsOff) && EqualityComparer<bool>.Default.Equals(this.PhysicsOffTruncated, other.PhysicsOffTruncated) && EqualityComparer<bool>.Default.Equals(this.AnyPhysicsOff, other.AnyPhysicsOff) && EqualityComparer<bool>.Default.Equals(this.AnyPhysicsOn, other.AnyPhysicsOn) && EqualityComparer<IReadOnlyList<(int FromStep, int ToStep)>>.Default.Equals(this.CollisionDetectionRefused, other.CollisionDetectionRefused) && EqualityComparer<bool>.Default.Equals(this.CollisionDetectionRefusedTruncated, other.CollisionDetectionRefusedTruncated) && EqualityComparer<bool>.Default.Equals(this.AnyCollisionDetectionRefused, other.AnyCollisionDetectionRefused);
		}

		/// <summary>現在のインスタンスのコピーを作成する。</summary>
		/// <returns>現在のインスタンスと等しいコピー。</returns>
		public PlayedUnderRanges Clone()
		{
			// The copy is shallow: the new instance shares the same list objects as this one.
			return new PlayedUnderRanges(this);
		}

		/// <summary>指定した<paramref name="original"/>のコピーを初期化する。</summary>
		/// <param name="original">コピー元。</param>
		private PlayedUnderRanges(PlayedUnderRanges original)
		{
			// Copies each reference or value directly without duplicating any list, so the clone
			// compares equal to the original under Equals even when list equality is by reference.
			this.CollisionDetectionOff = original.CollisionDetectionOff;
			this.CollisionDetectionTruncated = original.CollisionDetectionTruncated;
			this.AnyCollisionDetectionOff = original.AnyCollisionDetectionOff;
			this.CsvProgram = original.CsvProgram;
			this.CsvProgramTruncated = original.CsvProgramTruncated;
			this.AnyCsvProgram = original.AnyCsvProgram;
			this.FirstRecordedStep = original.FirstRecordedStep;
			this.PhysicsOff = original.PhysicsOff;
			this.PhysicsOffTruncated = original.PhysicsOffTruncated;
			this.AnyPhysicsOff = original.AnyPhysicsOff;
			this.AnyPhysicsOn = original.AnyPhysicsOn;
			this.CollisionDetectionRefused = original.CollisionDetectionRefused;
			this.CollisionDetectionRefusedTruncated = original.CollisionDetectionRefusedTruncated;
			this.AnyCollisionDetectionRefused = original.AnyCollisionDetectionRefused;
		}

		/// <summary>プロパティから値を取得する。</summary>
		public void Deconstruct(out IReadOnlyList<(int FromStep, int ToStep)> CollisionDetectionOff, out bool CollisionDetectionTruncated, out bool AnyCollisionDetectionOff, out IReadOnlyList<(int FromStep, int ToStep)> CsvProgram, out bool CsvProgramTruncated, out bool AnyCsvProgram, out int FirstRecordedStep, out IReadOnlyList<(int FromStep, int ToStep)> PhysicsOff, out bool PhysicsOffTruncated, out bool AnyPhysicsOff, out bool AnyPhysicsOn, out IReadOnlyList<(int FromStep, int ToStep)> CollisionDetectionRefused, out bool CollisionDetectionRefusedTruncated, out bool AnyCollisionDetectionRefused)
		{
			// Outputs follow constructor parameter order, so positional deconstruction into
			// fourteen variables lines up with the constructor's arguments.
			CollisionDetectionOff = this.CollisionDetectionOff;
			CollisionDetectionTruncated = this.CollisionDetectionTruncated;
			AnyCollisionDetectionOff = this.AnyCollisionDetectionOff;
			CsvProgram = this.CsvProgram;
			CsvProgramTruncated = this.CsvProgramTruncated;
			AnyCsvProgram = this.AnyCsvProgram;
			FirstRecordedStep = this.FirstRecordedStep;
			PhysicsOff = this.PhysicsOff;
			PhysicsOffTruncated = this.PhysicsOffTruncated;
			AnyPhysicsOff = this.AnyPhysicsOff;
			AnyPhysicsOn = this.AnyPhysicsOn;
			CollisionDetectionRefused = this.CollisionDetectionRefused;
			CollisionDetectionRefusedTruncated = this.CollisionDetectionRefusedTruncated;
			AnyCollisionDetectionRefused = this.AnyCollisionDetectionRefused;
		}
	}
}
