/*
 * Loads the XView assembly as a launcher would and finds its single concrete IConnected type. It
 * reads that type's requested modules through unmanaged memory and checks twelve distinct module
 * types, of which exactly GraphEn and TcpExchange are required. It then builds GlobalVariables on
 * a GraphEngine handle, fires PreLoad and checks that the configuration holds the engine's address
 * and port. A zero handle must leave the variables uninitialized.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Launcher;
using TypeLib.EnumTypes;
using TypeLib.EnumTypes.Talmerel;
using TypeLib.Talmerel.Maintance;
using XView;
using Xunit;

namespace XView.Tests
{
    [Collection("XView")]
    public class StartTests
    {
        [Fact]
        public void LauncherFindsDispatcher_ItRequestsTwelveModules_AndVariablesNeedTheEngine()
        {
            // WPF types do not load here: the scan takes the types that do, as a launcher skips the rest.
            Type[] types;
            try { types = typeof(GlobalVariables).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            // Single throws unless there is exactly one concrete IConnected type.
            var type = types.Single(t => typeof(IConnected).IsAssignableFrom(t) && !t.IsAbstract);
            var connected = (IConnected)Activator.CreateInstance(type);
            int size = Marshal.SizeOf<RequestInterface>();
            // The buffer holds CountRequestInterfaces structures back to back, each Marshal.SizeOf
            // bytes, so entry i is read at offset i * size. With 12 requests the buffer is 12 *
            // size bytes.
            IntPtr ptr = Marshal.AllocHGlobal(size * connected.CountRequestInterfaces);
            connected.RequestInterfaces(ptr);
            var requests = Enumerable.Range(0, connected.CountRequestInterfaces)
                .Select(i => Marshal.PtrToStructure<RequestInterface>(ptr + i * size)).ToArray();
            // The structures were copied out by PtrToStructure above, so the buffer can be freed
            // now.
            Marshal.FreeHGlobal(ptr);

            Assert.Equal(12, requests.Length);
            Assert.Equal(12, requests.Select(r => r.ModuleType).Distinct().Count());
            // Assert.Equal on sequences also checks order, so GraphEn must come before TcpExchange
            // among the required modules.
            Assert.Equal(new[] { TalmerelModuleTypes.GraphEn, TalmerelModuleTypes.TcpExchange },
                requests.Where(r => r.IsOptional == 0).Select(r => r.ModuleType));

            var engine = new GraphEngine("127.0.0.1", 5000);
            var variables = new GlobalVariables(engine.Handle);
            Assert.True(variables.IsInitialized);
            variables.BindEngineCallback(variables.OnPreLoad, CallbackType.PreLoad);
            engine.Fire(CallbackType.PreLoad);
            // Firing PreLoad must keep the variables initialized and make the configuration ready.
            Assert.True(variables.IsInitialized);
            Assert.True(variables.Configuration.IsReady());
            Assert.Equal(new byte[] { 127, 0, 0, 1 }, variables.Configuration.Address);
            Assert.Equal(5000, variables.Configuration.Port);

            Assert.False(new GlobalVariables(IntPtr.Zero).IsInitialized);
        }
    }
}
