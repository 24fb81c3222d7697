/*
 * Plugs the XView module into a host through IConnected. The constructor fixes the list of module
 * interfaces the host is asked to provide, and RequestInterfaces copies that list into memory the
 * host supplies. Initialize builds the shared GlobalVariables and stops there if they fail.
 * Otherwise it registers a preload callback that loads the configuration, then creates the window
 * and hands both to the XViewRender singleton. Release and UnloadedObject use the variables
 * created by Initialize, so Initialize must run first.
 */
using System;
using System.Collections.Generic;
using Launcher;
using Talmerel.Maintance;
using TypeLib.EnumTypes;
using TypeLib.EnumTypes.Talmerel;
using TypeLib.Helper;

namespace XView
{
    internal class Dispatcher : IConnected
    {
        private List<RequestInterface>  _requestInterfaces;
        private GlobalVariables         _variables;
        private XViewWindow             _xViewWindow;

        public Dispatcher()
        {
            // Twelve entries: GraphEn and TcpExchange are requested with false, and the other ten
            // with true.
            _requestInterfaces = new List<RequestInterface>
            {
                TalmerelRequestInterfaces.GetInterface(TalmerelModuleTypes.GraphEn, false),
                TalmerelRequestInterfaces.GetInterface(TalmerelModuleTypes.TcpExchange, false),
                TalmerelRequestInterfaces.GetInterface(TalmerelModuleTypes.LutTelbedor, true),
                TalmerelRequestInterfaces.GetInterface(TalmerelModuleTypes.C12, true),
                TalmerelRequestInterfaces.GetInterface(TalmerelModuleTypes.C195, true),
                TalmerelRequestInterfaces.GetInterface(TalmerelModuleTypes.GPS, true),
                TalmerelRequestInterfaces.GetInterface(TalmerelModuleTypes.AGIS, true),
                TalmerelRequestInterfaces.GetInterface(TalmerelModuleTypes.Proection, true),
                TalmerelRequestInterfaces.GetInterface(TalmerelModuleTypes.XOR, true),
                TalmerelRequestInterfaces.GetInterface(TalmerelModuleTypes.AuData, true),
                TalmerelRequestInterfaces.GetInterface(TalmerelModuleTypes.Terminator, true),
                TalmerelRequestInterfaces.GetInterface(TalmerelModuleTypes.Scene, true),
            };
        }
        /// <summary>
        /// Always 12, because the list is only filled in the constructor.
        /// </summary>
        public int CountRequestInterfaces => _requestInterfaces.Count;

        public void Initialize(IntPtr instanceManager, IntPtr instanceLog, IntPtr commonMemory)
        {
            _variables = new GlobalVariables(instanceManager);
            // On failure no callback is bound and no window exists, which is why Release uses a
            // null-conditional close.
            if (!_variables.IsInitialized) return;
            // The engine calls this at preload time, and only then is the configuration read.
            _variables.BindEngineCallback(OnEnginePreLoad, CallbackType.PreLoad);
            
            _xViewWindow = new XViewWindow(_variables);
            // The window and variables are shared with the render singleton, so rendering works
            // against this same state.
            Telbedor.Common.Singleton<XViewRender>.Instance.Initialize(_xViewWindow, _variables);
        }
        private void OnEnginePreLoad() => _variables.OnPreLoad();

        public void Release()
        {
            _xViewWindow?.Close();
            // Throws if Initialize was never called, because _variables is assigned only there.
            _variables.Release();
        }

        public void RequestInterfaces(IntPtr ptr)
        {
            // Writes every entry, in list order, to the buffer at ptr; CountRequestInterfaces
            // reports how many entries that is.
            PtrHelper.SaveStructToPtr(ptr, _requestInterfaces.ToArray());
        }

        public void UnloadedObject(string interfaceName, string name, string instanceName)
        {
            // Forwards the host's unload notice to the shared variables.
            _variables.Unload(interfaceName, name, instanceName);
        }
    }
}
