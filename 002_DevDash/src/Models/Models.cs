/*
 * Defines message and trace-list item kinds with explicit numeric values; MessageType uses short
 * storage.
 */
using System;
using Newtonsoft.Json;
using Profiler.UIConverters;

namespace DevDash.Models
{
    public enum MessageType : short
    {
        Info = 0,
        Message = 1,
        Version = 99,
	    Banner = 1001,
	    PopUp = 1002,
    }

	public enum TraceListItemType
	{
		RequestSummary = 1,
		Banner = 2
	}
}
