/*
 * Round-trips two contract types and checks their members come back: a change set through
 * Json.NET, keeping its device ID and added items, and an alert result through
 * DataContractSerializer.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Xunit;

namespace AgentDataContracts.Tests
{
	public class ContractTests
	{
		[Fact]
		public void ChangeSetKeepsItsDeviceIdAndChangesThroughJson()
		{
			var set = new CollectionItemChangeSet<string> { new CollectionItemChange<string> { Item = "a", ChangeType = ItemDeltaType.Added } };
			set.ClientDeviceID = 7;
			// Serializing and reading back in one expression means the assertions see only what
			// the JSON text carried.
			var back = JsonConvert.DeserializeObject<CollectionItemChangeSet<string>>(JsonConvert.SerializeObject(set));
			Assert.Equal(7, back.ClientDeviceID);
			Assert.Equal(new[] { "a" }, back.AddedItems);
		}

		[Fact]
		public void AlertResultKeepsItsMembersThroughDataContractSerialization()
		{
			var start = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);
			var serializer = new DataContractSerializer(typeof(MonitorAlertResult));
			using (var stream = new MemoryStream())
			{
				serializer.WriteObject(stream, new MonitorAlertResult { MonitorId = 3, AlertSeverityId = 1, PlainTextMessage = "CPU high", StartTime = start });
				// WriteObject leaves the stream at its end, so it must be rewound or ReadObject
				// finds no data.
				stream.Position = 0;
				var back = (MonitorAlertResult)serializer.ReadObject(stream);
				Assert.Equal((3, 1, "CPU high", start), (back.MonitorId, back.AlertSeverityId, back.PlainTextMessage, back.StartTime));
			}
		}
	}
}
