// Stand-in for Talmerel.Maintance (Talmerel core library): the plug-in's access to the engine, the log and the
// module requests. SS works on the stand-in engine (TypeLib.Talmerel.Maintance.GraphEngine) that the host hands in.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Launcher;
using TypeLib.EnumTypes;
using TypeLib.EnumTypes.Talmerel;
using TypeLib.Helper;
using TypeLib.Talmerel;
using TypeLib.Talmerel.Items;
using TypeLib.Talmerel.Maintance;

namespace Talmerel.Maintance
{
    public class SS
    {
        private readonly GraphEngine _engine;
        private readonly List<GCHandle> _callbacks = new List<GCHandle>();

        public SS(IntPtr instanceManager, GraphEnTypes type)
        {
            _engine = PtrHelper.GetInterfaceFromPtr<GraphEngine>(instanceManager);
            InstanceName = type.ToString();
            IsInitialized = _engine != null;
        }

        public bool IsInitialized { get; protected set; }
        public GraphEngine GraphEnManager => _engine;
        public GraphEngine Engine => _engine;
        public string InstanceName { get; }

        public void BindEngineCallback(CallBackFunction callback, CallbackType type) => _engine.Bind(callback, type);

        public IntPtr CreateCallback(Delegate callback)
        {
            var handle = GCHandle.Alloc(callback);
            _callbacks.Add(handle);
            return GCHandle.ToIntPtr(handle);
        }

        public ICamera GetICamera(string name) => _engine.GetCamera(name);

        public IConverter GetIConverter(string name) => _engine.GetConverter(name);

        public T GetIGrModule<T>(int type, int index) where T : class => _engine.GetModule(type, index) as T;

        public void Release()
        {
            foreach (var handle in _callbacks)
                handle.Free();
            _callbacks.Clear();
            IsInitialized = false;
        }

        public void Unload(string interfaceName, string name, string instanceName) => _engine.Unload(name);
    }

    public class TalmerelLog
    {
        public void Information(string message) => Console.WriteLine("INFO: " + message);

        public void Exception(string message) => Console.WriteLine("ERROR: " + message);
    }

    public static class TalmerelManager
    {
        public static TalmerelLog Log { get; } = new TalmerelLog();
        public static int Size_Vector3d { get; } = Marshal.SizeOf<Vector3d>();
        public static int Size_Mat4x4d { get; } = Marshal.SizeOf<Matrix4x4>();
    }

    public static class TalmerelRequestInterfaces
    {
        public static RequestInterface GetInterface(TalmerelModuleTypes type, bool isOptional) =>
            new RequestInterface { ModuleType = type, IsOptional = (byte)(isOptional ? 1 : 0) };
    }
}
