/*
 * Frame link directions as combinable bits, and short-backed suggestion kinds.
 */
using System;

namespace Profiler.Models
{
	[Flags]
	public enum LinkType : byte
	{
		Start = 1,
		End = 2,
		Either = 4
	}
	public enum SuggestionType : short
	{
		DuplicateQuery = 1,
		QueryInView = 2,
		ConnectionLeftOpen = 3,
	}

}
