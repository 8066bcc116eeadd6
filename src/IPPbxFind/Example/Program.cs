namespace Example
{
    using System;
    using IpPbxFind;

    // Does what a COM script does: finds the IpPbx servers and lists their names through Count and Item.
    class Program
    {
        static void Main()
        {
            IIpPbxServers servers = new IpPbxFinder().Servers();
            Console.WriteLine(servers.Count);
            // Item is one-based, as in COM collections: indexes run from 1 to Count.
            for (int i = 1; i <= servers.Count; i++)
            {
                Console.WriteLine(servers.Item(i));
            }
        }
    }
}
