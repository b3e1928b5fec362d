// Stand-in for the teach pendant's host program, which can't be had here: it loads
// the plug-ins, keeps the current window and popup, and answers the automation calls.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Xml;
using DRAVEVIO.Robotics.Paint.TPU.Attributes;

namespace DRAVEVIO.Robotics.Paint.TPU
{
    public class TpuApplication : ITpuApplication, ITpuAutomation
    {
        private TpuWindowBase m_Window;
        private TpuPopupBase m_Popup;

        public event Handler<TpuKeyEventArgs> OnTpuKeyDown;
        public event Handler<TpuKeyEventArgs> OnTpuKeyChar;
        public event Handler<TpuKeyEventArgs> OnTpuKeyUp;
        public event Handler<string> OnScreenDumpXml;
        public event Handler<TpuWindowBase> OnWindowActivated;
        public event Handler<TpuPopupBase> OnPopupActivated;
        public event Handler<Bitmap> OnScreenDump;

        public void LoadPlugIns(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsDefined(typeof(TpuPluginAttribute), false) && typeof(ITpuPlugIn).IsAssignableFrom(type))
                {
                    ((ITpuPlugIn)Activator.CreateInstance(type)).Initialize(this);
                }
            }
        }

        public void Activate(TpuWindowBase window)
        {
            m_Window = window;
            if (null != OnWindowActivated)
                OnWindowActivated(window);
        }

        public void Show(TpuPopupBase popup)
        {
            m_Popup = popup;
            if (null != OnPopupActivated)
                OnPopupActivated(popup);
        }

        public void TpuKey(TpuKeyEventArgs key)
        {
            if (null != OnTpuKeyDown)
                OnTpuKeyDown(key);
            if (null != OnTpuKeyChar)
                OnTpuKeyChar(key);
            if (null != OnTpuKeyUp)
                OnTpuKeyUp(key);
        }

        public void RequestScreenDumpXml()
        {
            StringWriter text = new StringWriter();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(text, settings))
            {
                writer.WriteStartElement("Screen");
                writer.WriteAttributeString("Window", "" + m_Window);
                writer.WriteAttributeString("Popup", "" + m_Popup);
                writer.WriteEndElement();
            }
            if (null != OnScreenDumpXml)
                OnScreenDumpXml(text.ToString());
        }

        public void RequestScreenDump()
        {
            Bitmap screen = new Bitmap(320, 240);
            using (Graphics graphics = Graphics.FromImage(screen))
            using (Font font = new Font(FontFamily.GenericSansSerif, 12))
            {
                graphics.Clear(Color.White);
                graphics.DrawString("Window: " + m_Window + "\nPopup: " + m_Popup, font, Brushes.Black, 8, 8);
            }
            if (null != OnScreenDump)
                OnScreenDump(screen);
        }
    }
}
