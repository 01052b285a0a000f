using Profiler.Models;
using Xunit;

namespace Profiler.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void ChangeCallKeepsId()
		{
			var f = new Frame("a", 3);
			f.ChangeCall("b");
			Assert.Equal("b", f.call);
			Assert.Equal(3, f.id);
		}
	}
}
