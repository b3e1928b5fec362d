/*
 * Opens TCP links on port 5518 for the automation protocol. Client resolves a host name or dotted
 * address to an IPv4 endpoint and connects before the shared base class starts receiving. Server
 * listens on every local IPv4 address, wraps each accepted socket in a ServerConnection and keeps
 * the live ones in a list. Accepting is a chain of asynchronous callbacks, each starting the next,
 * and disconnects remove connections through the base class's OnDisconnected event. Server.Call
 * broadcasts one message to the connections listed at that moment, under the same lock that guards
 * additions and removals.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using DRAVEVIO.Robotics.Paint;
using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.Paint.TPU.Automation.Internal;

namespace DRAVEVIO.Robotics.Paint.TPU.Automation
{
    class Client : CommunicationBase
    {
        /// <summary>
        /// Runs inside the base-constructor call of Client, so the socket is already connected when
        /// CommunicationBase starts its receive loop and analysis thread; a DNS or connect failure
        /// throws out of the Client constructor.
        /// </summary>
        private static Socket Connect(string host)
        {
            IPEndPoint hostIPEndPoint;
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

            // Determine if the server address is a URL or an IP
            IPAddress hostIPAddress = null;
            // IPAddress.Parse throws on text that is not an address, such as a host name; the
            // failure is swallowed and only marks that a DNS lookup is needed.
            try
            {
                hostIPAddress = IPAddress.Parse(host);
            }
            catch (Exception)
            {
                hostIPAddress = null;
            }

            // If host address is URL, then get Host information (IP address list, Alias, etc.) for this server
            if (hostIPAddress == null)
            {
                // Resolution errors are not caught here and reach the caller of the Client
                // constructor.
                IPHostEntry hostInfo = Dns.GetHostEntry(host);

                // Use the 1st IPv4 address listed in the host info, as the socket and the server are IPv4
                hostIPAddress = Array.Find(hostInfo.AddressList, address => address.AddressFamily == AddressFamily.InterNetwork);
            }

            // The port is fixed and matches the one Server binds.
            hostIPEndPoint = new IPEndPoint(hostIPAddress, 5518);

            // Connects to the Host using the IPEndPoint object
            socket.Connect(hostIPEndPoint);

            return socket;
        }
        public Client(string host):base(Connect(host))
        {
        }
    }

    internal class ServerConnection : CommunicationBase
    {
        /// <summary>
        /// Adds nothing to CommunicationBase beyond a trace; the type lets Server and the plug-in
        /// cast to accepted connections.
        /// </summary>
        public ServerConnection(Socket socket):base(socket)
        {
            Log.Msg(Log.Severity.TRACE, this.GetType().ToString() + "::ServerConnection(...) ><");
        }
    }

    internal delegate void NewServerConnectionHandler(ServerConnection connection);

    /// <summary>
    /// Accepts clients and fans out messages to them; construction binds and starts listening at
    /// once, so the port is taken as soon as the object exists.
    /// </summary>
    internal class Server
    {
        internal event NewServerConnectionHandler NewServerConnection;
        private Socket m_Socket;
        /// <summary>
        /// Filled by the accept callback and emptied by disconnect callbacks, both on callback
        /// threads, while Call iterates it; every use takes a lock on the list itself.
        /// </summary>
        private List<CommunicationBase> m_lstConnections;

        public Server()
        {
            Log.Msg(Log.Severity.TRACE, this.GetType().ToString() + "::Server() >");

            m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

            IPEndPoint ipEndpoint = new IPEndPoint(IPAddress.Any, 5518);
            m_Socket.Bind(ipEndpoint);
            // Backlog of one pending connection; further connects that arrive before the next
            // BeginAccept may be refused.
            m_Socket.Listen(1);

            m_lstConnections = new List<CommunicationBase>();
            // Only one accept is outstanding at a time; NewConnection issues the next.
            m_Socket.BeginAccept(NewConnection, null);

            Log.Msg(Log.Severity.TRACE, this.GetType().ToString() + "::Server() <");
        }

        /// <summary>
        /// Callback for each accepted client. The inner try keeps an EndAccept or setup failure
        /// from stopping the chain, so the next BeginAccept is still issued; the outer try logs a
        /// failure of BeginAccept itself, after which no further clients are accepted.
        /// </summary>
        private void NewConnection(IAsyncResult ar)
        {
            try
            {
                Log.Msg(Log.Severity.TRACE, this.GetType().ToString() + "::NewConnection(...) >");

                try
                {
                    Socket socket = m_Socket.EndAccept(ar);
                    if (socket != null)
                    {
                        ServerConnection connection = new ServerConnection(socket);
                        lock (m_lstConnections)
                        {
                            m_lstConnections.Add(connection);
                        }
                        // Subscribed after the connection is listed, so a disconnect can find and
                        // remove it.
                        connection.OnDisconnected += new Handler<CommunicationBase>(connection_OnDisconnected);

                        // Subscribers get the connection after it is already receiving; its
                        // analysis thread holds incoming messages until they attach an event
                        // handler.
                        if (NewServerConnection != null)
                            NewServerConnection(connection);
                    }
                }
                catch (Exception E)
                {
                    Log.Exception(E);
                }

                m_Socket.BeginAccept(NewConnection, null);

                Log.Msg(Log.Severity.TRACE, this.GetType().ToString() + "::NewConnection(...) <");
            }
            catch (Exception err)
            {
                Log.Exception(err);
            }
        }

        /// <summary>
        /// Runs on the thread that detected the disconnect; the handler is detached before the
        /// connection is dropped from the list.
        /// </summary>
        private void connection_OnDisconnected(CommunicationBase sender)
        {
            if (null != sender)
            {
                sender.OnDisconnected -= new Handler<CommunicationBase>(connection_OnDisconnected);
                lock (m_lstConnections)
                {
                    m_lstConnections.Remove(sender);
                }
            }
        }

        /// <summary>
        /// Sends one text message to every listed connection, in list order. A send failure on one
        /// connection is logged and the rest still receive the message. The list lock is held
        /// during all sends, so accepts and disconnect removals wait until the broadcast ends.
        /// </summary>
        public void Call(string function, object[] parameters)
        {
            lock(m_lstConnections)
            {
                foreach (ServerConnection connection in m_lstConnections)
                {
                    try
                    {
                        connection.Call(function, parameters);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
            }
        }

        /// <summary>
        /// Same broadcast as the overload above, for a binary payload framed as TYPE_BYTES.
        /// </summary>
        public void Call(string function, byte[] data)
        {
            lock (m_lstConnections)
            {
                foreach (ServerConnection connection in m_lstConnections)
                {
                    try
                    {
                        connection.Call(function, data);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
            }
        }

    }
}
