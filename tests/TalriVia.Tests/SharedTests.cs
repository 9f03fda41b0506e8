using System;
using TalriVia;
using TalriVia.SharedUtility;
using Xunit;

namespace TalriVia.Tests
{
	public class SharedTests
	{
		[Fact]
		public void Taglist_round_trips_through_xml()
		{
			TAGLIST tl = new TAGLIST();
			tl.SetProperty("Name", "fax");
			TAGLIST back = TAGLIST.Deserialize(tl.ToXml("TAGLIST").DocumentElement);
			Assert.Equal("fax", back.GetProperty("Name"));
		}
	}
}
