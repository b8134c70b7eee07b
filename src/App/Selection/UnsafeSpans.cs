using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Selection
{
	/// <summary>
	/// Views an [InlineArray] buffer of a native record as elements of another blittable type.
	/// </summary>
	internal static class UnsafeSpans
	{
		internal static ref T AsRef<TBuf, T>(ref TBuf buffer) where TBuf : struct where T : struct
			=> ref Unsafe.As<TBuf, T>(ref buffer);

		internal static ref T RefAtOffset<TBuf, T>(ref TBuf buffer, int index) where TBuf : struct where T : struct
			=> ref Unsafe.Add(ref Unsafe.As<TBuf, T>(ref buffer), index);

		internal static Span<T> AsSpan<TBuf, T>(ref TBuf buffer, int length) where TBuf : struct where T : struct
			=> MemoryMarshal.CreateSpan(ref Unsafe.As<TBuf, T>(ref buffer), length);
	}
}
