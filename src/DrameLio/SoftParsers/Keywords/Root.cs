/*
 * Nullable keyword settings: single strings for unmanaged, skipped, ignored and unsupported text,
 * and string lists for general, skipped, unsupported, unexpected and unknown flags. Every member
 * stays null until assigned.
 */
using System;
using System.Collections.Generic;

namespace DrameLio.SoftParsers.Keywords
{
	public class Root
	{
		public string? UnManagedText { get; set; }
		public List<string>? Flags { get; set; }
		public List<string>? SkippedFlags { get; set; }
		public string? Skipped { get; set; }
		public string? Ignored { get; set; }
		public List<string>? UnSupportedFlags { get; set; }
		public string? UnSupported { get; set; }
		public List<string>? UnExpectedFlags { get; set; }
		public List<string>? UnknownFlags { get; set; }
	}
}
