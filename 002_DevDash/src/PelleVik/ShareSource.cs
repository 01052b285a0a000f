/*
 * Share sources; referencing the Obsolete-marked TeamSystem or Jira values produces build
 * warnings.
 */
using System;
using Profiler.Models;

namespace DevDash.PelleVik
{
	public enum ShareSource
	{
		FileSystem,
		Stackify,
		[Obsolete("not implemented yet")]
		TeamSystem,
		[Obsolete("not implemented yet")]
		Jira
	}
}
