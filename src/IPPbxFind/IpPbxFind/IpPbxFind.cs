/*
 * Finds servers on the local network by broadcasting a SIP OPTIONS request to UDP port 5060 and
 * keeping the host names of responders whose User-Agent contains "IpPbxSrv". COM clients call
 * IpPbxFinder.Servers. That builds an IpPbxServers collection, which runs an IpPbxSrvSIPFinder and
 * keeps its result list. The finder binds a socket and starts an asynchronous receive before it
 * sends the broadcast. It then listens for two seconds and closes the socket. ReceiveCallback and
 * FindServers share the finder's lock, its closing flag and its servers list.
 */
namespace IpPbxFind
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    [ComVisible(true)]
    [Guid("EAEA1E4C-B31A-4729-A100-A6FE76340247")]
    [ClassInterface(ClassInterfaceType.None)]
    public class IpPbxFinder : IIpPbxSrvFind
    {
        /// <summary>
        /// Each call runs a new discovery, blocks for about two seconds and returns a new
        /// collection.
        /// </summary>
        public IIpPbxServers Servers()
        {
            IpPbxServers servers = new IpPbxServers();
            servers.FindServers();
            return servers;
        }
    }
    [ComVisible(true)]
    [Guid("72F7F54E-9236-41C7-9FDF-651479EB64EA")]
    [ClassInterface(ClassInterfaceType.None)]
    public class IpPbxServers : IIpPbxServers
    {
        /// <summary>
        /// Empty until FindServers replaces it with the finder's list.
        /// </summary>
        private List<string> servers = new List<string>();

        public System.Collections.IEnumerator NewEnum
        {
            get
            {
                return servers.GetEnumerator();
            }
        }

        /// <summary>
        /// COM clients index from 1, so an index of 1 returns element 0. The argument must box an
        /// int, or the cast throws InvalidCastException.
        /// </summary>
        public object Item(object index)
        {
            int i = (int)index;
            return servers[i - 1];
        }

        public int Count
        {
            get
            {
                return servers.Count;
            }
        }

        internal void FindServers()
        {
            // Disposing the finder closes its socket if that is still open.
            using (IpPbxSrvSIPFinder finder = new IpPbxSrvSIPFinder())
            {
                servers = finder.FindServers();
            }
        }
    }

    class IpPbxSrvSIPFinder : IDisposable
    {
        /// <summary>
        /// Starts as Any:0 for binding, then receives the sender address of each datagram.
        /// </summary>
        EndPoint endpoint;
        Socket listener;
        byte[] buffer;
        StringBuilder response;
        /// <summary>
        /// Set under the lock before the socket closes, so a callback that runs late returns
        /// without touching the closed socket.
        /// </summary>
        bool closing;
        bool disposed;
        List<string> servers = new List<string>();

        static string msg = "OPTIONS sip:test@127.0.0.1 SIP/2.0\r\nVia: SIP/2.0/UDP {0}:{1}\r\nMax-Forwards: 70\r\nContact: <sip:test@{0}:{1}>\r\nTo: <sip:test@127.0.0.1>\r\nFrom: <sip:test@{0}:{1}>\r\nCall-ID: 42\r\nCSeq: 1 OPTIONS\r\nUser-Agent: ippbx\r\nContent-Length: 0\r\n\r\n";

        void ReceiveCallback(IAsyncResult ar)
        {
            // Locking on the instance serializes callbacks with the shutdown step in FindServers.
            lock (this)
            {
                if (closing)
                    return;

                int bytesRead = 0;
                try
                {
                    // A socket error leaves bytesRead at zero, so no further receive is started.
                    bytesRead = this.listener.EndReceiveFrom(ar, ref this.endpoint);
                }
                catch (SocketException ex)
                {
                    Trace.WriteLine(ex.ToString());
                }

                if (bytesRead > 0)
                {
                    string responseMessage = Encoding.ASCII.GetString(this.buffer, 0, bytesRead);
                    this.DecodeResponse(responseMessage);
                    this.response.Append(responseMessage);

                    // Re-arms the receive so each later datagram in the listening window is also
                    // handled.
                    this.listener.BeginReceiveFrom(this.buffer, 0, this.buffer.Length, SocketFlags.None, ref this.endpoint, new AsyncCallback(ReceiveCallback), null);
                }
            }
        }

        void DecodeResponse(string responseMessage)
        {
            // Splitting on both CR and LF with RemoveEmptyEntries yields just the header lines.
            var lines = responseMessage.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var useragents = lines.Where(l => l.StartsWith("User-Agent:", StringComparison.OrdinalIgnoreCase));
            foreach (var useragent in useragents)
            {
                // The match is case-sensitive; replies from other user agents are only traced.
                if (useragent.Contains("IpPbxSrv"))
                {
                    var contacts = lines.Where(l => l.StartsWith("Contact:", StringComparison.OrdinalIgnoreCase));
                    foreach (var contact in contacts)
                    {
                        Regex r = new Regex(".+sip:(.*@)*(.+):");
                        Match m = r.Match(contact);
                        var ip = string.Empty;
                        if (m.Success && m.Groups[2].Success)
                        {
                            ip = m.Groups[2].Value;
                        }

                        try
                        {
                            // Turns the address into a host name; a failed lookup is traced and
                            // the contact skipped. Duplicate host names are not removed.
                            IPHostEntry hostEntry = Dns.GetHostEntry(ip);
                            Trace.WriteLine(contact + "\t| " + ip + "\t| " + hostEntry.HostName);
                            servers.Add(hostEntry.HostName);
                        }
                        catch (SocketException ex)
                        {
                            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Exception getting DNS name of {0},{1}", ip, ex));
                        }
                    }
                }
                else
                {
                    Trace.WriteLine("Third Party SIP device:" + useragent);
                }
            }
        }

        public List<string> FindServers()
        {
            // Uses the first IPv4 address of the local host; myIP stays empty if there is none.
            string hostname = Dns.GetHostName();
            string myIP = string.Empty;
            IPHostEntry hostInfo = Dns.GetHostEntry(hostname);
            foreach (IPAddress address in hostInfo.AddressList)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    myIP = address.ToString();
                    break;
                }
            }

            Trace.WriteLine("listening for messages");

            this.listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // The socket must have the broadcast option before it can send to 255.255.255.255.
            this.listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            endpoint = new IPEndPoint(IPAddress.Any, 0);

            // Port 0 lets the system choose a free port, which is read back for the message
            // headers.
            this.listener.Bind(this.endpoint);
            int port = ((IPEndPoint)this.listener.LocalEndPoint).Port;
            this.buffer = new byte[1024];
            this.response = new StringBuilder();

            // The receive is started before the send so that early replies are not missed.
            this.listener.BeginReceiveFrom(this.buffer, 0, this.buffer.Length, SocketFlags.None, ref this.endpoint, new AsyncCallback(ReceiveCallback), null);

            Trace.WriteLine("Broadcast message");

            IPEndPoint target = new IPEndPoint(IPAddress.Broadcast, 5060);
            string message = string.Format(CultureInfo.InvariantCulture, msg, myIP, port);
            byte[] buffer = Encoding.ASCII.GetBytes(message);

            this.listener.SendTo(buffer, target);
            // A fixed two-second window in which replies are collected.
            Thread.Sleep(2000);
            lock (this)
            {
                closing = true;
                // Inside the lock, so no callback can run between setting closing and closing the
                // socket.
                this.listener.Close();
            }

            return servers;
        }

        public void Dispose()
	    {
	    	Dispose(true);
	        GC.SuppressFinalize(this);
	    }
        
        void Dispose(bool disposing)
	    {
	        // Later calls do nothing once disposed is set.
	        if(!disposed)
	        {
	            if (disposing)
	            {
	                if (this.listener != null)
	                {
	                    this.listener.Close();
	                    this.listener = null;
	                }
	            } 
	        }
	        disposed = true;
	    }
    }
    [Guid("9DD7A993-7E66-4B99-B90F-2D4CFCC18EFC")]
    [ComVisible(true)]
    public interface IIpPbxServers
    {
        /// <summary>
        /// DispId -4 marks the enumerator that COM For Each loops use.
        /// </summary>
        [System.Runtime.InteropServices.DispId(-4)]
        System.Collections.IEnumerator NewEnum
        {
            get;
        }
        /// <summary>
        /// DispId 0 makes Item the default member, so COM clients can write servers(1).
        /// </summary>
        [System.Runtime.InteropServices.DispId(0)]
        object Item(object index);

        [System.Runtime.InteropServices.DispId(1)]
        int Count { get; }
    }

    [ComVisible(true)]
    [Guid("4CBCE7DA-492C-4967-BF80-AF34C5ACB2D7")]
    public interface IIpPbxSrvFind
    {
        [System.Runtime.InteropServices.DispId(1)]
        IIpPbxServers Servers();
    }
}
