/*
 * Hosts the automation server as a TPU plug-in. Initialize creates the listening Server and
 * subscribes to the application's automation events, each of which is forwarded to all connected
 * clients: key, window and popup events and the XML dump as text, the screen dump as PNG bytes.
 * Each accepted connection gets a text-event handler that maps the three client requests onto
 * ITpuAutomation calls, and a disconnect handler that drops it from the local list.
 */
using DRAVEVIO.Robotics.Paint.TPU.Attributes;
using System;
using System.Collections.Generic;
using System.IO;
using DRAVEVIO.Robotics.Paint.TPU;
using DRAVEVIO.Robotics.Paint.Logging;
using System.Drawing;
using System.Drawing.Imaging;

namespace DRAVEVIO.Robotics.Paint.TPU.Automation
{
    [TpuPlugin]
    public class TpuAutomationServer : ITpuPlugIn
    {
        private Server m_Server;
        private ITpuApplication m_iTpuApplication;
        private ITpuAutomation m_iTpuAutomation;
        /// <summary>
        /// Mirrors the connections Server tracks; added and removed under its own lock.
        /// </summary>
        private List<ServerConnection> m_lstServerConnections;

        /// <summary>
        /// Creating Server here opens port 5518, so no traffic flows before this runs. The
        /// application must also implement ITpuAutomation, as the subscriptions below use the cast
        /// result directly.
        /// </summary>
        void ITpuPlugIn.Initialize(ITpuApplication iTpuApplication)
        {
            Log.Msg(Log.Severity.TRACE, this.GetType().ToString() + "::ITpuPlugIn.Initialize(...) >");
            m_iTpuApplication = iTpuApplication;
            m_iTpuAutomation = iTpuApplication as ITpuAutomation;

            m_lstServerConnections = new List<ServerConnection>();
            m_Server = new Server();
            m_Server.NewServerConnection += new NewServerConnectionHandler(m_Server_NewServerConnection);

            m_iTpuAutomation.OnTpuKeyDown += new Handler<TpuKeyEventArgs>(m_iTpuAutomation_OnTpuKeyDown);
            m_iTpuAutomation.OnTpuKeyChar += new Handler<TpuKeyEventArgs>(m_iTpuAutomation_OnTpuKeyChar);
            m_iTpuAutomation.OnTpuKeyUp += new Handler<TpuKeyEventArgs>(m_iTpuAutomation_OnTpuKeyUp);
            m_iTpuAutomation.OnScreenDumpXml += new Handler<string>(m_iTpuAutomation_OnScreenDumpXml);
            m_iTpuAutomation.OnWindowActivated += new Handler<TpuWindowBase>(m_iTpuAutomation_OnWindowActivated);
            m_iTpuAutomation.OnPopupActivated+= new Handler<TpuPopupBase>(m_iTpuAutomation_OnPopupActivated);
            m_iTpuAutomation.OnScreenDump += new Handler<Bitmap>(m_iTpuAutomation_OnScreenDump);

            Log.Msg(Log.Severity.TRACE, this.GetType().ToString() + "::ITpuPlugIn.Initialize(...) <");
        }

        /// <summary>
        /// Encodes the bitmap as PNG in memory and broadcasts it as a binary frame, which the
        /// client turns back into a Bitmap.
        /// </summary>
        void m_iTpuAutomation_OnScreenDump(Bitmap sender)
        {
            MemoryStream m = new MemoryStream();
            sender.Save(m, ImageFormat.Png);

            m_Server.Call("OnScreenDump", m.ToArray());

        }

        void m_iTpuAutomation_OnPopupActivated(TpuPopupBase sender)
        {
            // Popup and window objects travel only as their ToString text.
            m_Server.Call("OnPopupActivated", new object[] { sender.ToString() });
        }

        void m_iTpuAutomation_OnWindowActivated(TpuWindowBase sender)
        {
            m_Server.Call("OnWindowActivated", new object[] { sender.ToString() });
        }

        void m_iTpuAutomation_OnScreenDumpXml(string sender)
        {
            Log.Msg(Log.Severity.TRACE, this.GetType().ToString() + "::m_iTpuAutomation_OnScreenDumpXml()");
            // The XML goes as one text parameter; being UTF-8 it cannot contain the SEPARATOR
            // byte.
            m_Server.Call("OnTpuScreenDumpXml", new object[] { sender }); 
        }

        void m_iTpuAutomation_OnTpuKeyUp(TpuKeyEventArgs sender)
        {
            // Sent as ToString text, which the client parses back into enumKeys by name.
            m_Server.Call("OnKeyUp", new object[] { sender.ToString() });
        }

        void m_iTpuAutomation_OnTpuKeyChar(TpuKeyEventArgs sender)
        {
            m_Server.Call("OnKeyChar", new object[] { sender.ToString() });
        
        }

        void m_iTpuAutomation_OnTpuKeyDown(TpuKeyEventArgs sender)
        {
            m_Server.Call("OnKeyDown", new object[] { sender.ToString() });

        }



        /// <summary>
        /// Raised by Server on its accept callback thread. Attaching OnEvent here lets the
        /// connection's analysis thread start decoding messages it has been holding.
        /// </summary>
        void m_Server_NewServerConnection(ServerConnection connection)
        {
            Log.Msg(Log.Severity.TRACE, this.GetType().ToString() + "::m_Server_NewServerConnection(...)");

            lock (m_lstServerConnections)
            {
                m_lstServerConnections.Add(connection);
            }
            connection.OnEvent += new EventHandler(connection_OnEvent);
            connection.OnDisconnected += new Handler<Internal.CommunicationBase>(connection_OnDisconnected);
        }

        /// <summary>
        /// The cast holds because only ServerConnection objects are added in
        /// m_Server_NewServerConnection.
        /// </summary>
        void connection_OnDisconnected(Internal.CommunicationBase sender)
        {
            sender.OnDisconnected -= new Handler<Internal.CommunicationBase>(connection_OnDisconnected);
            lock (m_lstServerConnections)
            {
                m_lstServerConnections.Remove((ServerConnection)sender);
            }
        }

        /// <summary>
        /// Runs on the connection's analysis thread; names other than the three below are ignored
        /// without logging, and exceptions thrown here are logged by that thread.
        /// </summary>
        void connection_OnEvent(string function, string[] parameters)
        {
            if(m_iTpuAutomation==null)
                return;

            switch (function)
            {
                case "TpuKey":
                    {
                        // The client sends the value's name; Enum.Parse ignores case and throws on
                        // an unknown name.
                        m_iTpuAutomation.TpuKey((TpuKeyEventArgs)(Enum.Parse(typeof(TpuKeyEventArgs), parameters[0], true)));
                        return;
                    }
                case "RequestScreenDumpXml":
                    {
                        m_iTpuAutomation.RequestScreenDumpXml();
                        return;
                    }
                case "RequestScreenDump":
                    {
                        m_iTpuAutomation.RequestScreenDump();
                        return;
                    }
            }
        }

    }
}
