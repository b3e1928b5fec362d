/*
 * Gives a remote program a typed view of the TPU automation interface. It connects to the server
 * on construction, turns outgoing requests into text messages, and turns incoming messages back
 * into .NET events: key events become enumKeys values, XML screen dumps an XmlDocument and binary
 * screen dumps a Bitmap. Incoming events are raised on the connection's background analysis
 * thread; failures while converting a message are logged, not thrown.
 */
using System;
using System.Xml;
using System.Drawing;
using System.IO;
using DRAVEVIO.Robotics.Paint;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.TPU.Automation
{
    public class TpuAutomationClient
    {
        private Client m_Client;

        /// <summary>
        /// Connects before returning; messages that arrive before the first handler is attached
        /// wait in the connection's queue.
        /// </summary>
        public TpuAutomationClient(string host)
        {
            m_Client = new Client(host);
            m_Client.OnEvent += new EventHandler(m_Client_OnEvent);
            m_Client.OnEventRaw += new EventHandlerRaw(m_Client_OnEventRaw);
        }

        /// <summary>
        /// Handles binary messages; only "OnScreenDump" is known, and its bytes are decoded as an
        /// image only when someone subscribes. Other names are logged as a warning.
        /// </summary>
        void m_Client_OnEventRaw(string function, byte[] data)
        {
            try
            {
                switch (function)
                {
                    case "OnScreenDump":
                        {
                            if (null != OnTpuScreenDump)
                            {
                                // create a Image Object by Passing Array to Memory stream object
                                MemoryStream objMemStrm = new MemoryStream(data, false);
                                Bitmap image = new Bitmap(objMemStrm);

                                OnTpuScreenDump(image);
                            }
                            return;
                        }
                }
                Log.Msg(Log.Severity.WARNING, this.GetType().ToString() + "::m_Client_OnEvent(function=" + function + ", ...): Unkown function");
            }
            catch (Exception error)
            {
                Log.Exception(error);
            }
        }

        /// <summary>
        /// Maps each text message to its event; the first parameter carries the value. Key names
        /// are parsed ignoring case and must match an enumKeys member; a name that matches none
        /// throws, which is logged here, as is a missing parameter.
        /// </summary>
        void m_Client_OnEvent(string function, string[] parameters)
        {
            try
            {
                switch (function)
                {
                    case "OnKeyDown":
                        {
                            if (null != OnKeyDown)
                            {
                                OnKeyDown((enumKeys)(Enum.Parse(typeof(enumKeys), parameters[0], true)));
                            }
                        }
                        return;
                    case "OnKeyChar":
                        {
                            if (null != OnKeyChar)
                            {
                                OnKeyChar((enumKeys)(Enum.Parse(typeof(enumKeys), parameters[0], true)));
                            }
                            return;
                        }
                    case "OnKeyUp":
                        {
                            if (null != OnKeyUp)
                            {
                                OnKeyUp((enumKeys)(Enum.Parse(typeof(enumKeys), parameters[0], true)));
                            }
                            return;
                        }
                    case "OnTpuScreenDumpXml":
                        {
                            if (null != OnTpuScreenDumpXml)
                            {
                                XmlDocument xmlDoc = new XmlDocument();
                                // LoadXml throws on malformed XML; the exception is logged and no
                                // event is raised.
                                xmlDoc.LoadXml(parameters[0]);

                                OnTpuScreenDumpXml(xmlDoc);
                            }
                            return;
                        }
                    case "OnWindowActivated":
                        {
                            if (null != OnWindowActivated)
                            {
                                OnWindowActivated(parameters[0]);
                            }
                            return;
                        }
                    case "OnPopupActivated":
                        {
                            if (null != OnPopupActivated)
                            {
                                OnPopupActivated(parameters[0]);
                            }
                            return;
                        }
                        
                }
                Log.Msg(Log.Severity.WARNING, this.GetType().ToString() + "::m_Client_OnEvent(function=" + function + ", ...): Unkown function");
            }
            catch (Exception error)
            {
                Log.Exception(error);
            }
        }

        /// <summary>
        /// Sends the key as its ToString text; the server parses it back with Enum.Parse.
        /// </summary>
        public void TpuKey(TpuKeyEventArgs key)
        {
            m_Client.Call("TpuKey", new object[] { key.ToString() } );
        }

        /// <summary>
        /// Returns without waiting; any XML dump the server forwards arrives through
        /// OnTpuScreenDumpXml, and the server sends it to every connected client.
        /// </summary>
        public void RequestScreenDumpXml()
        {
            m_Client.Call("RequestScreenDumpXml", new object[] {  } );
        }

        /// <summary>
        /// Returns without waiting; a dump arrives as a binary "OnScreenDump" message and is raised
        /// through OnTpuScreenDump.
        /// </summary>
        public void RequestScreenDump()
        {
            m_Client.Call("RequestScreenDump", new object[] {  } );
        }

        /// <summary>
        /// These events are raised on the connection's background thread, not on the thread that
        /// created this object.
        /// </summary>
        public event Handler<enumKeys> OnKeyDown;
        public event Handler<enumKeys> OnKeyChar;
        public event Handler<enumKeys> OnKeyUp;
        public event Handler<XmlDocument> OnTpuScreenDumpXml;
        public event Handler<Bitmap> OnTpuScreenDump;
        public event Handler<string> OnWindowActivated; // : TpuWindowBase 
        public event Handler<string> OnPopupActivated; // : TpuPopupBase 
    }
}
