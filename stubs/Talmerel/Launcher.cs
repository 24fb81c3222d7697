// Stand-in for the Talmerel launcher's plug-in contract (Launcher namespace).
using System;
using System.Runtime.InteropServices;
using TypeLib.EnumTypes.Talmerel;

namespace Launcher
{
    public delegate void CallBackFunction();

    public delegate void CallBackFunctionArgUint(uint id);

    [StructLayout(LayoutKind.Sequential)]
    public struct RequestInterface
    {
        public TalmerelModuleTypes ModuleType;
        public byte IsOptional;
    }

    public interface IConnected
    {
        int CountRequestInterfaces { get; }
        void Initialize(IntPtr instanceManager, IntPtr instanceLog, IntPtr commonMemory);
        void Release();
        void RequestInterfaces(IntPtr ptr);
        void UnloadedObject(string interfaceName, string name, string instanceName);
    }
}
