/*
 * Wraps a trace list entry as an untyped object with a TraceListItemType tag. The generic subclass
 * hides Item with a getter that casts the stored object back to T.
 */
namespace DevDash.Models
{
    public class TraceListBanner
    {
        public System.DateTime Started { get; set; }
        public string Src { get; set; }
    }

    public class TraceListItem
    {
        public TraceListItem(object item, TraceListItemType type)
		{
			Item = item;
			Type = type;
		}

		public object Item
		{
			get; private set;
		}

		public TraceListItemType Type
		{
			get; private set;
		}
	}

	public class TraceListItem<T> : TraceListItem where T : class
	{
		public TraceListItem(T item, TraceListItemType type):
			base(item, type)
		{
		}

		public new T Item
		{
			get { return (T)base.Item; }
		}
	}
}
