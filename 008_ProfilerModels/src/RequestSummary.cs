/*
 * Holds a captured request's totals as settable properties with no logic of its own, while the
 * nested Item describes one piece of the request's work.
 */
using System;
using System.Collections.Generic;

namespace Profiler.Models
{
	/// <summary>
	/// One row of the trace list: what a captured request did, built by ExtensionMethods.GetSummary.
	/// </summary>
	public class RequestSummary
	{
		public string ID { get; set; }
		public string RelativeUrl { get; set; }
		public string ReportingUrl { get; set; }
		public string RawUrl { get; set; }
		public string HttpMethod { get; set; }
		public string UrlKey { get; set; }
		public string Lang { get; set; }
		public string AppName { get; set; }
		public short? Status { get; set; }
		public DateTime Started { get; set; }
		public DateTime Ended { get; set; }
		public int TookMs { get; set; }
		public int DBCalls { get; set; }
		public int CacheCalls { get; set; }
		public int WSCalls { get; set; }
		public int Errors { get; set; }
		public int Suggestions { get; set; }
		public List<Item> Items { get; set; }
		/// <summary>
		/// Slowest is held apart from Items, and nothing here keeps the two in step.
		/// </summary>
		public Item Slowest { get; set; }

		/// <summary>
		/// Item's TookMs is a float, while the request's own TookMs is a whole number of
		/// milliseconds.
		/// </summary>
		public class Item
		{
			public string Name { get; set; }
			public string ItemType { get; set; }
			public float Percentage { get; set; }
			public float TookMs { get; set; }
		}
	}
}
