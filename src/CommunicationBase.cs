/*
 * Implements a framed message protocol over a connected TCP socket, shared by both ends. An
 * asynchronous receive chain appends raw bytes to a shared queue and signals an event; a
 * background thread wakes on that signal or every 50 ms, cuts complete frames out of the queue
 * under its lock, splits them into a function name and parts, and raises OnEvent for text frames
 * or OnEventRaw for byte frames. Each frame is an 8-byte header, the payload and two STOP bytes.
 * The two Call overloads build such frames and send them under a lock on the socket.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;
using DRAVEVIO.Robotics.Paint;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.TPU.Automation
{
    /// <summary>
    /// Raised with the function name and each decoded text parameter of a TYPE_TEXT frame.
    /// </summary>
    internal delegate void EventHandler(string function, string[] parameters);
    /// <summary>
    /// Raised with the function name and the payload bytes of a TYPE_BYTES frame.
    /// </summary>
    internal delegate void EventHandlerRaw(string function, byte[] data);
}

namespace DRAVEVIO.Robotics.Paint.TPU.Automation.Internal
{
    /// <summary>
    /// Subclasses only add construction; all sending, receiving and decoding live here.
    /// </summary>
    internal abstract class CommunicationBase
    {

        #region Declarations

        /// <summary>
        /// Size of each receive buffer; a longer frame arrives over several reads and is rejoined
        /// in m_Queue.
        /// </summary>
        const int BUFFER_SIZE = 1500;

        /// <summary>
        /// HEADER1 and HEADER2 open every frame; the reader discards bytes up to HEADER1 to
        /// resynchronise.
        /// </summary>
        internal const byte HEADER1 = 0xAE;
        internal const byte HEADER2 = 0xFD;
        const byte ETX = 0xDE;
        /// <summary>
        /// Inside a payload, STOP followed by SEPARATOR ends each part, including the last; STOP
        /// STOP is the frame trailer and also ends part scanning in NextPart.
        /// </summary>
        internal const byte STOP = 0;
        internal const byte SEPARATOR = 0xFF;
        /// <summary>
        /// Type byte at header offset 2, set by whichever Call overload sent the frame.
        /// </summary>
        internal const byte TYPE_TEXT = 0;
        internal const byte TYPE_BYTES = 1;

        protected Socket m_Socket;
        internal event EventHandler OnEvent;
        internal event EventHandlerRaw OnEventRaw;
        public event Handler<CommunicationBase> OnDisconnected;
        /// <summary>
        /// Bytes received but not yet decoded; shared between the receive callback and the analysis
        /// thread, and changed only under lock (m_Queue).
        /// </summary>
        protected List<byte> m_Queue;

        /// <summary>
        /// Set after each receive so the analysis thread wakes at once instead of waiting out its
        /// 50 ms timeout.
        /// </summary>
        private AutoResetEvent m_eventData;
        /// <summary>
        /// Set by the receive callback; together with the queue count it tells the analysis thread
        /// when to stop.
        /// </summary>
        private bool m_bDisconnected;

        #endregion

        #region Constructors

        /// <summary>
        /// Create new CommunicationBase object
        /// </summary>
        /// <param name="socket">A connected socket</param>
        internal CommunicationBase(Socket socket)
        {
            Log.Msg(Log.Severity.TRACE, this.GetType().ToString() + "::CommunicationBase(...) >");

            m_eventData = new AutoResetEvent(false);

            m_Queue = new List<byte>();

            // Start the recieve loop            
            byte[] buffer = new byte[BUFFER_SIZE];
            m_Socket = socket;
            // The buffer travels as the async state so NewData knows which array the bytes landed
            // in.
            m_Socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.Partial, new AsyncCallback(NewData), buffer);

            // Decoding runs on its own background thread, so it does not keep the process alive,
            // and event handlers run there rather than on the caller's thread.
            Thread thrdAnalyze = new Thread(AnalyzeMessage);
            thrdAnalyze.Name = "AnalyzeMessage";
            thrdAnalyze.IsBackground = true;
            thrdAnalyze.Start();

            Log.Msg(Log.Severity.TRACE, this.GetType().ToString() + "::CommunicationBase(...) <");
        }
        
        #endregion

        #region Private

        /// <summary>
        /// Receive callback: appends the bytes read, wakes the analyzer and starts the next receive
        /// with a new buffer, so the array just copied is not reused. It returns without starting
        /// another receive on disconnect or error, which ends the receive chain.
        /// </summary>
        private void NewData(IAsyncResult ar)
        {
            byte[] buffer = null;
            try
            {
                int intRead = m_Socket.EndReceive(ar);

                // EndReceive returns 0 when the peer has closed the connection.
                if (intRead > 0)
                {
                    buffer = ar.AsyncState as byte[];

                    if (buffer != null)
                    {
                        lock (m_Queue)
                        {
                            for (int n = 0; n < intRead; n++)
                            {
                                m_Queue.Add(buffer[n]);
                            }
                        }

                        m_eventData.Set();
                    }
                }
                else
                {
                    // Set before the event, so the analysis thread can wind down once it has
                    // drained the queue.
                    m_bDisconnected = true;
                    m_Socket.Close();
                    if (OnDisconnected != null)
                        OnDisconnected(this);
                    return;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);

                m_bDisconnected = true;
                m_Socket.Close();
                if(OnDisconnected != null)
                    OnDisconnected(this);
                return;
            }

            buffer = new byte[BUFFER_SIZE];
            m_Socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.Partial, new AsyncCallback(NewData), buffer);
        }

        /// <summary>
        /// Reads one part of a payload from position as UTF-8 text, advancing position past the
        /// STOP SEPARATOR that ends it, or setting it to -1 when no further part follows. Example:
        /// for the bytes "F", STOP, SEPARATOR, "a", STOP, SEPARATOR (length 6), the first call
        /// returns "F" with position 3; the second returns "a" and, as 6 is past the end, sets
        /// position to -1.
        /// </summary>
        private string NextPart(byte[] buffer, ref int position)
        {
            int len = buffer.Length;
            int start = position;
            int count;
            for (count = position; count < len; count++)
            {
                byte b = buffer[count];
                // The last byte cannot start a terminator, so reaching it means the rest has no
                // STOP SEPARATOR; that tail is dropped and an empty string returned.
                if (count < len - 1)
                {
                    if (b == STOP && buffer[count + 1] == SEPARATOR)
                    {
                        position = count + 2;
                        break;
                    }
                    else if (b == STOP && buffer[count + 1] == STOP)
                    {
                        count--;
                        position = -1;
                        break;
                    }
                }
                else
                {
                    position = -1;
                    return string.Empty;
                }
            }

            // A STOP STOP right after the terminator also marks the end of the parts.
            if (position != -1 && position < len - 1 && buffer[position] == STOP && buffer[position + 1] == STOP)
            {
                position = -1;
            }
            if (position >= len)
            {
                position = -1;
            }

            // count now holds the part's length, without its terminator.
            count -= start;

            if (count <= 0)
            {
                return string.Empty;
            }
            return Encoding.UTF8.GetString(buffer, start, count);
        }

        /// <summary>
        /// Decoding loop; it handles at most one frame per pass, then waits. Once disconnected it
        /// keeps going only while a pass still changes the queue, so frames already received are
        /// drained before the thread ends.
        /// </summary>
        private void AnalyzeMessage()
        {    
            int intQueued = -1;
            while (!m_bDisconnected || m_Queue.Count != intQueued)
            {
                lock (m_Queue)
                {
                    // A message waits for its handler, which is attached after the receive loop starts;
                    // till then -1 keeps the loop going, even once disconnected.
                    intQueued = (null != OnEvent || null != OnEventRaw) ? m_Queue.Count : -1;
                    // Eight bytes is the header size; nothing is parsed until a handler exists.
                    if (m_Queue.Count >= 8 && intQueued != -1)
                    {
                        // Remove till first HEADER1.
                        {
                            // Drops stray bytes before the next frame start.
                            while (m_Queue.Count > 0 && m_Queue[0] != HEADER1)
                            {
                                m_Queue.RemoveAt(0);
                            }
                        }

                        // Check for HEADER2.
                        if (m_Queue.Count > 8 && m_Queue[1] == HEADER2)
                        {
                            byte type = m_Queue[2];
                            // Payload length from header bytes 3 to 6, most significant first;
                            // byte 7 is not read. For a 21-byte payload those bytes are 0, 0, 0,
                            // 21.
                            uint dataLength = ((uint)m_Queue[3] << 24) | ((uint)m_Queue[4] << 16) | ((uint)m_Queue[5] << 8) | m_Queue[6];

                            // Waits until header, payload and the two trailer bytes are all
                            // queued; otherwise the frame stays for a later pass.
                            if (m_Queue.Count >= 8 + dataLength + 1 + 1)
                            {
                                m_Queue.RemoveRange(0, 8);

                                // Read all the data
                                byte[] data = new byte[dataLength];
                                for (int n = 0; n < dataLength; n++)
                                {
                                    if (m_Queue.Count > 1)
                                    {
                                        data[n] = m_Queue[0];
                                        m_Queue.RemoveAt(0);
                                    }
                                }

                                // Removes the two STOP bytes of the trailer.
                                if (m_Queue.Count > 0)
                                {
                                    m_Queue.RemoveAt(0);
                                }
                                if (m_Queue.Count > 0)
                                {
                                    m_Queue.RemoveAt(0);
                                }

                                int position = 0;
                               // The first part of every frame is the function name.
                               string function = NextPart(data, ref position);

                                if(type == TYPE_TEXT)
                                {
                                    List<string> plist = new List<string>();
                                    // A message sent with no parameters arrives here with one
                                    // empty string, since the empty part after the function's
                                    // terminator is still read.
                                    while(position!= -1)
                                    {
                                        string parameter = NextPart(data, ref position);
                                        plist.Add(parameter);
                                    }

                                    try
                                    {
                                        // Handlers run while m_Queue is locked, so received bytes
                                        // wait in NewData until they return; their exceptions are
                                        // logged and do not stop the loop.
                                        if(OnEvent!=null)
                                            OnEvent(function, plist.ToArray());
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Exception(e);
                                    }
                                }
                                else
                                {
                                    // The data lies between the function's STOP and SEPARATOR and its own.
                                    position = Encoding.UTF8.GetByteCount(function) + 2;
                                    // Example: function "OnScreenDump" (12 bytes) and 1000 data
                                    // bytes give a 1016-byte payload, so position is 14, end is
                                    // 1014 and bdata holds the 1000 bytes.
                                    int end = Math.Max(position, (int)dataLength - 2);
                                    byte[] bdata = new byte[end - position];
                                    for (int n = position; n < end; n++)
                                    {
                                        bdata[n - position] = data[n];
                                    }

                                    try
                                    {
                                        if(OnEventRaw!=null)
                                            OnEventRaw(function, bdata);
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
                // Wakes on new data or after 50 ms, whichever comes first.
                m_eventData.WaitOne(50, false);
            }
        }

        /// <summary>
        /// For internal use only.
        /// </summary>
        /// <param name="function"></param>
        /// <param name="data"></param>
		public void Call(string function, byte[] data)
        {
            byte[] bData;

            MemoryStream m = new MemoryStream();

            bData = Encoding.UTF8.GetBytes(function);
            m.Write(bData, 0, bData.Length);
            m.WriteByte(STOP);
            m.WriteByte(SEPARATOR);
            m.Write(data, 0, data.Length);
            m.WriteByte(STOP);
            m.WriteByte(SEPARATOR);

            bData = m.ToArray();

            // Locking the socket keeps header, payload and trailer of one frame together when
            // several threads send on the same connection.
            lock (m_Socket)
            {
                UInt32 len = (UInt32)(bData.Length);

                // Byte 7 stays 0.
                byte[] barHeader = new byte[] { HEADER1, HEADER2, TYPE_BYTES, 0, 0, 0, 0, 0 };
                barHeader[3] = (byte)((len >> 24) & 0xFF);
                barHeader[4] = (byte)((len >> 16) & 0xFF);
                barHeader[5] = (byte)((len >> 8) & 0xFF);
                barHeader[6] = (byte)((len) & 0xFF);

                m_Socket.Send(barHeader);
                m_Socket.Send(bData);

                byte[] barETX = new byte[] { STOP, STOP };
                m_Socket.Send(barETX);
            }
        }

        /// <summary>
        /// For internal use only.
        /// </summary>
        /// <param name="function"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public void Call(string function, object[] parameters)
        {
            byte[] bData;

            MemoryStream m = new MemoryStream();

            bData = Encoding.UTF8.GetBytes(function);
            m.Write(bData, 0, bData.Length);
            m.WriteByte(STOP);
            m.WriteByte(SEPARATOR);
            // Separators go between parameters; the one after the last is written after the loop.
            bool firstpass = true;
            foreach (object para in parameters)
            {
                if (!firstpass)
                {
                    m.WriteByte(STOP);
                    m.WriteByte(SEPARATOR);
                }
                else
                {
                    firstpass = false;
                }

                if (para == null)
                {
                    // A null parameter becomes the text "null"; others become text by string
                    // concatenation.
                    bData = Encoding.UTF8.GetBytes("null");
                }
                else
                {
                    bData = Encoding.UTF8.GetBytes("" + para);
                }
                m.Write(bData, 0, bData.Length);
            }
            m.WriteByte(STOP);
            m.WriteByte(SEPARATOR);

            bData = m.ToArray();

            lock (m_Socket)
            {
                UInt32 len = (UInt32)(bData.Length);

                byte[] barHeader = new byte[] { HEADER1, HEADER2, TYPE_TEXT, 0, 0, 0, 0, 0 };
                barHeader[3] = (byte)((len >> 24) & 0xFF);
                barHeader[4] = (byte)((len >> 16) & 0xFF);
                barHeader[5] = (byte)((len >> 8) & 0xFF);
                barHeader[6] = (byte)((len) & 0xFF);
                
                m_Socket.Send(barHeader);
                m_Socket.Send(bData);

                byte[] barETX = new byte[] { STOP, STOP };
                m_Socket.Send(barETX);
            }
        }
        #endregion
    }

}
