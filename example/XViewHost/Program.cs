// The start: does the Talmerel launcher's part for XView on the stand-in engine.
// Usage: XViewHost [xor-server-address] [xor-server-port]   (default 127.0.0.1 5000)
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Launcher;
using TypeLib.EnumTypes;
using TypeLib.Talmerel.Maintance;

namespace XViewHost
{
    /// <summary>
    /// Loads the XView assembly, creates its first concrete IConnected type and walks it through a
    /// host's sequence: request interfaces, Initialize with the engine handle, then the PreLoad,
    /// E_Load and E_Loaded callbacks. A 40 ms dispatcher timer, about 25 ticks a second, runs
    /// engine frames until the main window closes. After that, E_Terminate fires and the plugin is
    /// released.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var engine = new GraphEngine(args.Length > 0 ? args[0] : "127.0.0.1", args.Length > 1 ? int.Parse(args[1]) : 5000);
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };

            var plugin = Assembly.Load("XView");
            var type = plugin.GetTypes().First(t => typeof(IConnected).IsAssignableFrom(t) && !t.IsAbstract);
            var connected = (IConnected)Activator.CreateInstance(type);

            // The buffer is sized as one RequestInterface per count the plugin reports. It is
            // freed right after the call, so the plugin must copy out anything it keeps.
            IntPtr requests = Marshal.AllocHGlobal(Marshal.SizeOf<RequestInterface>() * connected.CountRequestInterfaces);
            connected.RequestInterfaces(requests);
            Marshal.FreeHGlobal(requests);

            connected.Initialize(engine.Handle, IntPtr.Zero, IntPtr.Zero);
            engine.Fire(CallbackType.PreLoad);
            engine.Fire(CallbackType.E_Load);
            engine.Fire(CallbackType.E_Loaded);

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            timer.Tick += (s, e) => engine.RunFrame();
            timer.Start();
            app.Run();

            timer.Stop();
            engine.Fire(CallbackType.E_Terminate);
            connected.Release();
        }
    }
}
