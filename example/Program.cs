// The start: a stand-in pendant loads the automation plug-in, as the pendant's host
// program does, and TpuAutomationClient drives it over the network.
// Usage: Example.exe [host] [key ...]
using System;
using System.Drawing.Imaging;
using System.Threading;
using DRAVEVIO.Robotics.Paint.TPU;
using DRAVEVIO.Robotics.Paint.TPU.Automation;

namespace Example
{
    class MainWindow : TpuWindowBase
    {
    }

    class ConfirmPopup : TpuPopupBase
    {
    }

    static class Program
    {
        static int Main(string[] args)
        {
            TpuApplication pendant = new TpuApplication();
            // The stub's LoadPlugIns creates each type in this assembly that carries
            // TpuPluginAttribute and implements ITpuPlugIn, and hands the pendant to its
            // Initialize.
            pendant.LoadPlugIns(typeof(TpuAutomationServer).Assembly);

            // The first argument, if any, names the host; without one the client connects to
            // localhost.
            TpuAutomationClient client = new TpuAutomationClient(args.Length > 0 ? args[0] : "localhost");
            // Counts the two dumps requested below: each dump handler signals once, and Wait
            // succeeds only after both have arrived.
            CountdownEvent dumps = new CountdownEvent(2);
            // Handlers go on before the pendant raises anything, so the activation events below
            // can be printed.
            client.OnKeyDown += key => Console.WriteLine("OnKeyDown: " + key);
            client.OnKeyChar += key => Console.WriteLine("OnKeyChar: " + key);
            client.OnKeyUp += key => Console.WriteLine("OnKeyUp: " + key);
            client.OnWindowActivated += window => Console.WriteLine("OnWindowActivated: " + window);
            client.OnPopupActivated += popup => Console.WriteLine("OnPopupActivated: " + popup);
            client.OnTpuScreenDumpXml += xml =>
            {
                Console.WriteLine("OnTpuScreenDumpXml: " + xml.OuterXml);
                dumps.Signal();
            };
            client.OnTpuScreenDump += image =>
            {
                Console.WriteLine("OnTpuScreenDump: " + image.Width + "x" + image.Height + ", saved as screen.png");
                image.Save("screen.png", ImageFormat.Png);
                dumps.Signal();
            };
            // The server registers the connection asynchronously after connect returns.
            Thread.Sleep(500);

            // Sets the stub's current window and popup, which both dumps then report, and raises
            // its activation events.
            pendant.Activate(new MainWindow());
            pendant.Show(new ConfirmPopup());
            // Arguments after the host are key names, parsed ignoring case, so "enter" gives
            // Enter; a name that isn't in the enum makes Enum.Parse throw.
            for (int n = 1; n < args.Length; n++)
            {
                client.TpuKey((TpuKeyEventArgs)Enum.Parse(typeof(TpuKeyEventArgs), args[n], true));
            }
            client.RequestScreenDumpXml();
            client.RequestScreenDump();

            // Exit code 1 if both dumps have not arrived within ten seconds, 0 otherwise.
            if (!dumps.Wait(10000))
            {
                Console.WriteLine("No screen dump in time");
                return 1;
            }
            return 0;
        }
    }
}
