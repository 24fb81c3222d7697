// Stand-in for the Talmerel 3-D engine: its interfaces as XView calls them, and a plain engine that makes
// pipelines, windows, channels, cameras and the converter, keeps their callbacks and fires them when the host
// says so. It draws nothing. The converter does the real ellipsoid conversions (WGS-84).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Launcher;
using TypeLib.EnumTypes;
using TypeLib.EnumTypes.Talmerel;
using TypeLib.GraphEn.Items.Main;
using TypeLib.Talmerel.Items;

namespace TypeLib.Talmerel
{
    public interface IPipeline
    {
        IntPtr CreateWindow(string name);
        void AddCallback(IntPtr callback, CallbackType type);
    }

    public interface IWindow
    {
        void SetParent(IntPtr parent);
        void SetWindow(IntPtr dc, IntPtr handle);
        void SetIsVirtualFBOEnabled(bool enabled);
        void SetShowLogo(bool show);
        IntPtr CreateChannel(string name);
    }

    public interface IChannel
    {
        uint ID { get; }
        void SetParent(IntPtr parent);
        void SetViewport(double left, double right, double bottom, double top);
        void SetPerspective(double near, double far, double fov, double aspect);
        void SetClearColor(float r, float g, float b, float a);
        void SetClearBuffers(uint mask);
        void SetMask(ChannelMask mask, bool enabled);
        void SetObserver(ICamera camera);
        void AddCallback(IntPtr callback, CallbackType type, Priority priority);
        void ForceLoadMatrices(bool force);
    }

    public interface ICamera
    {
        void SetPosWithTargetPos(double x, double y, double z, double tx, double ty, double tz);
        void ForceUpdate(uint channelId);
        void GetCameraInfo(uint channelId, IntPtr info);
        void SetInputEnabled(bool enabled);
    }

    public interface IConverter
    {
        void LLA2ECEF(double lat, double lon, double h, ref double x, ref double y, ref double z, bool flag);
        void ECEF2LLA(double x, double y, double z, ref double lat, ref double lon, ref double h);
    }
}

namespace TypeLib.Talmerel.Maintance
{
    public class GraphEngine
    {
        private readonly Dictionary<CallbackType, List<CallBackFunction>> _bound = new Dictionary<CallbackType, List<CallBackFunction>>();
        private readonly Dictionary<string, object> _named = new Dictionary<string, object>();
        private readonly List<Pipeline> _pipelines = new List<Pipeline>();
        private readonly List<Channel> _channels = new List<Channel>();
        private readonly XorModule _xor;

        public GraphEngine(string xorAddress, int xorPort)
        {
            _xor = new XorModule { Address = xorAddress, Port = xorPort };
            Handle = GCHandle.ToIntPtr(GCHandle.Alloc(this));
        }

        // What the host hands the plug-in as instanceManager.
        public IntPtr Handle { get; }

        public IntPtr CreatePipeline(string name)
        {
            var pipeline = new Pipeline(this);
            _pipelines.Add(pipeline);
            return Register(name, pipeline);
        }

        public void Bind(CallBackFunction callback, CallbackType type)
        {
            if (!_bound.TryGetValue(type, out var list))
                _bound[type] = list = new List<CallBackFunction>();
            list.Add(callback);
        }

        public ICamera GetCamera(string name) => (ICamera)GetNamed(name, () => new Camera());

        public IConverter GetConverter(string name) => (IConverter)GetNamed(name, () => new EllipsoidConverter());

        public object GetModule(int type, int index) => _xor;

        public void Unload(string name) => _named.Remove(name);

        // An engine event, as the engine raises it: the bound callbacks, then the objects' own.
        public void Fire(CallbackType type)
        {
            if (_bound.TryGetValue(type, out var list))
                foreach (var callback in list.ToArray())
                    callback();
            if (type == CallbackType.E_Loaded)
                foreach (var pipeline in _pipelines)
                    pipeline.Fire(CallbackType.E_Loaded);
            if (type == CallbackType.E_Terminate)
                foreach (var channel in _channels)
                    channel.Fire(CallbackType.Terminate);
        }

        // One frame: each channel's pre-draw, then its post-draw.
        public void RunFrame()
        {
            foreach (var channel in _channels.ToArray())
            {
                channel.Fire(CallbackType.ChannelPreDraw);
                channel.Fire(CallbackType.ChannelPostDraw);
            }
        }

        internal IntPtr Register(string name, object item)
        {
            _named[name] = item;
            if (item is Channel channel)
                _channels.Add(channel);
            return GCHandle.ToIntPtr(GCHandle.Alloc(item));
        }

        internal uint NextChannelId() => (uint)_channels.Count + 1;

        private object GetNamed(string name, Func<object> create)
        {
            if (!_named.TryGetValue(name, out var item))
                _named[name] = item = create();
            return item;
        }

        private class XorModule : IGXor
        {
            public string Address { get; set; }
            public int Port { get; set; }
        }

        private class Callbacks
        {
            private readonly List<(IntPtr, CallbackType)> _callbacks = new List<(IntPtr, CallbackType)>();

            public void Add(IntPtr callback, CallbackType type) => _callbacks.Add((callback, type));

            public void Fire(CallbackType type, uint id)
            {
                foreach (var (ptr, t) in _callbacks.ToArray())
                {
                    if (t != type)
                        continue;
                    var callback = GCHandle.FromIntPtr(ptr).Target;
                    (callback as CallBackFunction)?.Invoke();
                    (callback as CallBackFunctionArgUint)?.Invoke(id);
                }
            }
        }

        private class Pipeline : Callbacks, IPipeline
        {
            private readonly GraphEngine _engine;

            public Pipeline(GraphEngine engine) => _engine = engine;

            public IntPtr CreateWindow(string name) => _engine.Register(name, new Window(_engine));

            public void AddCallback(IntPtr callback, CallbackType type) => Add(callback, type);

            public void Fire(CallbackType type) => Fire(type, 0);
        }

        private class Window : IWindow
        {
            private readonly GraphEngine _engine;

            public Window(GraphEngine engine) => _engine = engine;

            public void SetParent(IntPtr parent) { }
            public void SetWindow(IntPtr dc, IntPtr handle) { }
            public void SetIsVirtualFBOEnabled(bool enabled) { }
            public void SetShowLogo(bool show) { }

            public IntPtr CreateChannel(string name) => _engine.Register(name, new Channel(_engine.NextChannelId()));
        }

        private class Channel : Callbacks, IChannel
        {
            public Channel(uint id) => ID = id;

            public uint ID { get; }

            public void SetParent(IntPtr parent) { }
            public void SetViewport(double left, double right, double bottom, double top) { }
            public void SetPerspective(double near, double far, double fov, double aspect) { }
            public void SetClearColor(float r, float g, float b, float a) { }
            public void SetClearBuffers(uint mask) { }
            public void SetMask(ChannelMask mask, bool enabled) { }
            public void SetObserver(ICamera camera) { }
            public void ForceLoadMatrices(bool force) { }

            public void AddCallback(IntPtr callback, CallbackType type, Priority priority) => Add(callback, type);

            public void Fire(CallbackType type) => Fire(type, ID);
        }

        private class Camera : ICamera
        {
            public void SetPosWithTargetPos(double x, double y, double z, double tx, double ty, double tz) { }
            public void ForceUpdate(uint channelId) { }
            public void SetInputEnabled(bool enabled) { }

            public void GetCameraInfo(uint channelId, IntPtr info) =>
                Marshal.StructureToPtr(new CameraInfo { Unit = 1 }, info, false);
        }
    }

    // Geodetic latitude and longitude in degrees, height in metres, on the WGS-84 ellipsoid.
    public class EllipsoidConverter : IConverter
    {
        private const double A = 6378137.0;
        private const double F = 1 / 298.257223563;
        private const double E2 = F * (2 - F);

        public void LLA2ECEF(double lat, double lon, double h, ref double x, ref double y, ref double z, bool flag)
        {
            double phi = lat / Constants.RAD_DEG, lam = lon / Constants.RAD_DEG;
            double n = A / Math.Sqrt(1 - E2 * Math.Sin(phi) * Math.Sin(phi));
            x = (n + h) * Math.Cos(phi) * Math.Cos(lam);
            y = (n + h) * Math.Cos(phi) * Math.Sin(lam);
            z = (n * (1 - E2) + h) * Math.Sin(phi);
        }

        public void ECEF2LLA(double x, double y, double z, ref double lat, ref double lon, ref double h)
        {
            double p = Math.Sqrt(x * x + y * y);
            double phi = Math.Atan2(z, p * (1 - E2)), n = A;
            for (int i = 0; i < 10; i++)
            {
                n = A / Math.Sqrt(1 - E2 * Math.Sin(phi) * Math.Sin(phi));
                phi = Math.Atan2(z + E2 * n * Math.Sin(phi), p);
            }
            n = A / Math.Sqrt(1 - E2 * Math.Sin(phi) * Math.Sin(phi));
            h = Math.Abs(Math.Cos(phi)) > 1e-9 ? p / Math.Cos(phi) - n : Math.Abs(z) - n * (1 - E2);
            lat = phi * Constants.RAD_DEG;
            lon = Math.Atan2(y, x) * Constants.RAD_DEG;
        }
    }
}
