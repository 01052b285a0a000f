/*
 * Suggestion with a numeric type id and a message, shown by ToString.
 */
namespace Profiler.Models
{
	public class Suggestion
	{
		public short TypeID { get; set; }
		public string Msg { get; set; }
		public override string ToString()
		{
			return Msg;
		}
	}
}
