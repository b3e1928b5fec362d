// Stand-in for the teach pendant's host framework, which can't be had here:
// only the types and members that the plug-in and the client library use.
using System;
using System.Drawing;

namespace DRAVEVIO.Robotics.Paint
{
    public delegate void Handler<T>(T sender);
}

namespace DRAVEVIO.Robotics.Paint.Logging
{
    public static class Log
    {
        public enum Severity
        {
            TRACE,
            WARNING
        }

        public static void Msg(Severity severity, string message)
        {
            Console.Error.WriteLine(severity + ": " + message);
        }

        public static void Exception(System.Exception exception)
        {
            Console.Error.WriteLine("EXCEPTION: " + exception);
        }
    }
}

namespace DRAVEVIO.Robotics.Paint.TPU.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TpuPluginAttribute : Attribute
    {
    }
}

namespace DRAVEVIO.Robotics.Paint.TPU
{
    public interface ITpuApplication
    {
    }

    public interface ITpuPlugIn
    {
        void Initialize(ITpuApplication iTpuApplication);
    }

    public interface ITpuAutomation
    {
        event Handler<TpuKeyEventArgs> OnTpuKeyDown;
        event Handler<TpuKeyEventArgs> OnTpuKeyChar;
        event Handler<TpuKeyEventArgs> OnTpuKeyUp;
        event Handler<string> OnScreenDumpXml;
        event Handler<TpuWindowBase> OnWindowActivated;
        event Handler<TpuPopupBase> OnPopupActivated;
        event Handler<Bitmap> OnScreenDump;

        void TpuKey(TpuKeyEventArgs key);
        void RequestScreenDumpXml();
        void RequestScreenDump();
    }

    // The pendant's keys; the server parses key names into this type.
    public enum TpuKeyEventArgs
    {
        F1, F2, F3, F4, Up, Down, Left, Right, Enter, Escape
    }

    // The same keys as the client library hands them on.
    public enum enumKeys
    {
        F1, F2, F3, F4, Up, Down, Left, Right, Enter, Escape
    }

    public abstract class TpuWindowBase
    {
    }

    public abstract class TpuPopupBase
    {
    }
}
