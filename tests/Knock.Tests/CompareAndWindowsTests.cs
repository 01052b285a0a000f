/*
 * Tests keyed collection diffing and in-place merging, dotted version ordering with snapshot
 * suffixes, byte-wise IP address ranges with local-address checks, and the splitting of user names
 * into domain and user. Each test builds small inputs inline and asserts exact results, so these
 * values fix the behaviour the helpers must keep. The tests share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using AgentDataContracts;
using Knock.Tools;
using Xunit;

namespace Knock.Tests
{
    // Collection diff and merge, version compare, IP ranges; Windows helpers.
    public class CompareAndWindowsTests
    {
        /// <summary>
        /// Plain item for the comparers: the tests key it by Id and treat a different Name as a
        /// change.
        /// </summary>
        public class Item
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        [Fact]
        public void GetDeltaReportsAddsRemovesAndUpdates()
        {
            // Ids 1..3 against 2..4, with only id 3 renamed, give one add (4), one delete (1) and
            // one modification (3). Id 2 is unchanged and must appear in none of the three lists.
            var primary = new[] { new Item { Id = 1, Name = "a" }, new Item { Id = 2, Name = "b" }, new Item { Id = 3, Name = "c" } };
            var update = new[] { new Item { Id = 2, Name = "b" }, new Item { Id = 3, Name = "C" }, new Item { Id = 4, Name = "d" } };

            // The second lambda returns true when two items with the same key are unchanged, so an
            // item counts as modified only when it returns false.
            var delta = new CollectionComparer<Item>(i => i.Id, (x, y) => x.Name == y.Name).GetDelta(primary, update);

            Assert.Equal(new[] { 4 }, delta.AddedItems.Select(i => i.Id));
            Assert.Equal(new[] { 1 }, delta.DeletedItems.Select(i => i.Id));
            // The modified entry must be the instance from the update side, not the primary one.
            Assert.Same(update[1], delta.ModifiedItems.Single());
        }

        [Fact]
        public void MergeDeltaAppliesChangesInPlace()
        {
            var kept = new Item { Id = 3, Name = "c" };
            var list = new List<Item> { new Item { Id = 1, Name = "a" }, kept };
            var updates = new[] { Tuple.Create(3, "C"), Tuple.Create(4, "d") };

            // The two-type comparer keys items and updates separately, then uses the last lambda
            // to copy an update onto an item.
            var changes = new CollectionComparer<Item, Tuple<int, string>>(i => i.Id, u => u.Item1, (i, u) => i.Name == u.Item2, (i, u) => { i.Id = u.Item1; i.Name = u.Item2; })
                .MergeDelta(list, updates);

            // MergeDelta edits the list itself: id 1 is removed, id 3 keeps its slot and id 4 is
            // appended.
            Assert.Equal(new[] { "3:C", "4:d" }, list.Select(i => i.Id + ":" + i.Name));
            // Id 3 is changed in place, so the existing object reference sees the new name.
            Assert.Equal("C", kept.Name);
            // Changes are reported in the order modified, added, deleted, whatever the item order.
            Assert.Equal(new[] { "Modified:3", "Added:4", "Deleted:1" }, changes.Select(c => c.ChangeType + ":" + c.Item.Id));
            // The added change refers to the same object that now sits in the list.
            Assert.Same(list[1], changes[1].Item);
        }

        [Fact]
        public void VersionsCompareWithSnapshotsLower()
        {
            var compare = new Compare();
            // Parts compare as numbers, so 10 beats 9 where a string compare would pick the other.
            Assert.Equal("1.2.10", compare.GreaterVersion("1.2.10", "1.2.9"));
            // A -SNAPSHOT suffix ranks below the release with the same number.
            Assert.Equal(-1, compare.CompareVersions("1.0-SNAPSHOT", "1.0"));
            Assert.Equal(1, compare.CompareVersions("1.0.1", "1.0-SNAPSHOT"));
            Assert.Equal(1, compare.CompareVersions("2.0-SNAPSHOT", "1.0-SNAPSHOT"));
            Assert.Equal(-1, compare.CompareVersions("1.0-SNAPSHOT", "2.0-SNAPSHOT"));
            // Any suffix other than SNAPSHOT is ignored, so an rc build equals its release.
            Assert.Equal(0, compare.CompareVersions("1.5-rc1", "1.5"));
            // The release 1.9 wins over 1.10-SNAPSHOT even though 10 > 9; with only snapshots, as
            // in the next line, the highest number wins.
            Assert.Equal("1.9", compare.MaxVersion(new List<string> { "1.10-SNAPSHOT", "1.9", "1.2" }));
            Assert.Equal("2.1-SNAPSHOT", compare.MaxVersion(new List<string> { "2.1-SNAPSHOT", "1.0-SNAPSHOT", "2.0-SNAPSHOT" }));
        }

        /// <summary>
        /// Builds from the raw address bytes: 4 for IPv4 text and 16 for IPv6 text, which the tests
        /// also feed through here.
        /// </summary>
        private static ComparibleIPAddress Ip4(string text)
        {
            return new ComparibleIPAddress(IPAddress.Parse(text).GetAddressBytes());
        }

        [Fact]
        public void AddressRangesAreInclusiveAndFamilyBound()
        {
            // The upper bound is inclusive.
            Assert.True(Ip4("10.0.0.5").IsInRange(Ip4("10.0.0.1"), Ip4("10.0.0.5")));
            Assert.False(Ip4("10.0.1.0").IsInRange(Ip4("10.0.0.1"), Ip4("10.0.0.255")));
            // Ordering goes byte by byte from the first, so a lower first byte wins whatever
            // follows.
            Assert.Equal(-1, Ip4("9.255.255.255").CompareTo(Ip4("10.0.0.0")));
            // Comparing against bounds of the other address family throws instead of returning
            // false.
            Assert.Throws<ArgumentOutOfRangeException>(() => Ip4("10.0.0.1").IsInRange(Ip4("::1"), Ip4("::2")));
            // The whole IPv4 space must contain at least one address of this host.
            Assert.True(ComparibleIPAddress.IsLocalAddressInRange(Ip4("0.0.0.0"), Ip4("255.255.255.255")));
            // This host's IPv4 addresses are passed over for an IPv6 range.
            Assert.False(ComparibleIPAddress.IsLocalAddressInRange(Ip4("2001:db8::"), Ip4("2001:db8::ff")));

            // The name localhost and this machine's own host name both resolve to local addresses;
            // an outside address and an empty string do not.
            Assert.True(Ip.IsLocalAddress("localhost"));
            Assert.True(Ip.IsLocalAddress(Dns.GetHostName()));
            Assert.False(Ip.IsLocalAddress("198.51.100.7"));
            Assert.False(Ip.IsLocalAddress(""));
        }

        [Fact]
        public void CredentialsSplitIntoDomainAndUser()
        {
            // Surrounding spaces are trimmed from both the user name and the password.
            var slash = new StackCredential(@" CORP\bob ", " pw ");
            Assert.Equal(new[] { "CORP", "bob", @"CORP\bob", "pw" }, new[] { slash.Domain, slash.Username, slash.DomainedUsername, slash.Password });
            var at = new StackCredential("bob@corp.local", "pw");
            Assert.Equal(new[] { "corp.local", "bob", @"corp.local\bob" }, new[] { at.Domain, at.Username, at.DomainedUsername });
            // Without a domain, Domain is null and DomainedUsername is just the user; a null
            // password is accepted.
            var plain = new StackCredential("bob", null);
            Assert.Equal(new[] { null, "bob", "bob" }, new[] { plain.Domain, plain.Username, plain.DomainedUsername });
        }
    }
}
