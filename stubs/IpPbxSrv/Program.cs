// Stand-in for the IpPbx server (SwyxWare's IpPbxSrv), which can't be had here: answers SIP OPTIONS on
// UDP 5060 as IpPbxFind expects. Arguments: the address for its Contact, and its User-Agent (default IpPbxSrv).
namespace IpPbxSrv
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    class Program
    {
        static void Main(string[] args)
        {
            string userAgent = args.Length > 1 ? args[1] : "IpPbxSrv";
            string[] copied = { "Via:", "From:", "To:", "Call-ID:", "CSeq:" };
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, 5060));
            byte[] buffer = new byte[2048];
            while (true)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int length = socket.ReceiveFrom(buffer, ref sender);
                string[] lines = Encoding.ASCII.GetString(buffer, 0, length).Split("\r\n");
                if (!lines[0].StartsWith("OPTIONS "))
                {
                    continue;
                }

                string answer = "SIP/2.0 200 OK\r\n"
                    + string.Concat(lines.Where(l => copied.Any(c => l.StartsWith(c, StringComparison.OrdinalIgnoreCase))).Select(l => l + "\r\n"))
                    + "Contact: <sip:IpPbxSrv@" + args[0] + ":5060>\r\nUser-Agent: " + userAgent + "\r\nContent-Length: 0\r\n\r\n";
                socket.SendTo(Encoding.ASCII.GetBytes(answer), sender);
            }
        }
    }
}
