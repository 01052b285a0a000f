// Stand-in for the vendor's own logging and tracing library, which can't be used here:
// only the members the dashboard calls. ProfileTracer runs the traced action; MimeMapping hands on
// to the framework's MIME table.
using System;

namespace StackifyLib
{
	public class ProfileTracer
	{
		public static ProfileTracer CreateAsOperation(string operationName)
		{
			return new ProfileTracer();
		}

		/// <summary>
		/// Runs the action on the calling thread; its exceptions reach the caller.
		/// </summary>
		public void Exec(Action action)
		{
			action();
		}
	}
}

namespace StackifyLib.utils
{
	public static class MimeMapping
	{
		/// <summary>
		/// The MIME type for the file's extension; application/octet-stream when it is unknown.
		/// </summary>
		public static string GetMimeMapping(string fileName, bool useDefault)
		{
			return System.Web.MimeMapping.GetMimeMapping(fileName);
		}
	}
}
