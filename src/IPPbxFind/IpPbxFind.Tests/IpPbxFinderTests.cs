// Run inside stubs/lan: it starts IpPbxSrv stand-ins for pbx-a and pbx-b, a third-party device (phone)
// and an IpPbxSrv whose address has no name.
namespace IpPbxFind.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Xunit;

    public class IpPbxFinderTests
    {
        static List<string> ByItem(IIpPbxServers servers)
        {
            // Item is one-based, hence the range starting at 1.
            return Enumerable.Range(1, servers.Count).Select(i => (string)servers.Item(i)).ToList();
        }

        [Fact]
        public void ServersFindsOnlyNamedIpPbxServers()
        {
            // Sorted because replies arrive in no fixed order.
            Assert.Equal(new[] { "pbx-a", "pbx-b" }, ByItem(new IpPbxFinder().Servers()).OrderBy(n => n));
        }

        [Fact]
        public void ItemAndNewEnumGiveTheSameNames()
        {
            IIpPbxServers servers = new IpPbxFinder().Servers();
            List<string> enumerated = new List<string>();
            for (var e = servers.NewEnum; e.MoveNext();)
            {
                enumerated.Add((string)e.Current);
            }

            // Enumeration must yield the names in Item's order, not just the same set.
            Assert.Equal(ByItem(servers), enumerated);
        }
    }
}
