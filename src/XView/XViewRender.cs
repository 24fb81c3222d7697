/*
 * Builds the OpenGL rendering chain for the view window as a sequence of engine objects, each
 * created from the handle of the one before. The chain is a pipeline, a window bound to the host
 * window's DC and handle, one channel, and a camera attached to the channel as its observer.
 * Initialize runs this chain; on success it binds engine load, loaded and terminate callbacks and
 * resets view-model switches. The created interfaces are exposed read-only, so that ViewModel, for
 * example, can reach the camera. When the engine loads, the C12 renderer is initialized with the
 * same global variables.
 */
#region #using directives

using System;
using Telbedor.Common;
using Launcher;
using Talmerel.Maintance;
using TypeLib;
using TypeLib.EnumTypes;
using TypeLib.EnumTypes.Talmerel;
using TypeLib.Helper;
using TypeLib.Talmerel;
using TypeLib.Talmerel.Maintance;
using XView.MVVM;
using Talmerel.OpenglLibrary;
using Talmerel.Xor;
#endregion

namespace XView
{
    /// <summary>
    ///     Синглтон, который инициализирует рендер. Этот класс перехватывает события перерисовки, изменения размера и клика
    ///     мышью у
    ///     окна рендера.
    /// </summary>
    internal class XViewRender : Singleton<XViewRender>
    {
        /// <summary>
        /// These are the names given to the engine objects this class creates; the camera is looked
        /// up by CameraName.
        /// </summary>
        private const string PipelineName = "XViewPipeline";
        private const string WindowName = "XViewWindow";
        private const string ChannelName = "XViewChannel";
        private const string CameraName = "XViewCamera";

        /// <summary>
        /// Each object is kept both as the raw handle its creator returns and as the interface
        /// obtained from that handle; the handles are passed as parents to the next object.
        /// </summary>
        private nint _pipelinePtr;
        private IPipeline _pipeline;
        private nint _windowPtr;
        private IWindow _window;
        private nint _channelPtr;
        private IChannel _channel;
        private ICamera _camera;

        private XViewWindow _xViewWindow;
        private GlobalVariables _variables;

        public IPipeline Pipeline
        {
            get { return _pipeline; }
        }

        public IWindow Window
        {
            get { return _window; }
        }

        public IChannel Channel
        {
            get { return _channel; }
        }

        public ICamera Camera
        {
            get { return _camera; }
        }

        public XViewWindow XViewWindow
        {
            get { return _xViewWindow; }
            set { _xViewWindow = value; }
        }

        protected XViewRender() { }

        /// <summary>
        /// Returns false as soon as a step fails. In that case no engine callbacks are bound, the
        /// view-model flags are not reset, and objects already created stay in the fields.
        /// </summary>
        public bool Initialize(XViewWindow xViewWindow, GlobalVariables variables)
        {
            _variables = variables;
            if (_variables == null)
            {
                return false;
            }
            _xViewWindow = xViewWindow;
            if (_xViewWindow == null)
            {
                return false;
            }

            // The window is shown before the chain runs, which later reads its DC and Handle in
            // CreateWindow.
            _xViewWindow.Show();

            if (!CreatePipeline())
            {
                return false;
            }
            _variables.BindEngineCallback(new CallBackFunction(OnEngineLoad), CallbackType.E_Load);
            _variables.BindEngineCallback(new CallBackFunction(OnEngineLoaded), CallbackType.E_Loaded);
            _variables.BindEngineCallback(new CallBackFunction(OnEngineTerminate), CallbackType.E_Terminate);

            // Input = false calls Camera.SetInputEnabled. The camera is non-null here because
            // CreatePipeline returning true means CreateCamera found one.
            ViewModel.Instance.DrawNormals = false;
            ViewModel.Instance.WriteC12 = false;
            ViewModel.Instance.AutoC11 = false;
            ViewModel.Instance.Input = false;
            
            return true;
        }

        private bool CreatePipeline()
        {
            _pipelinePtr = _variables.Engine.CreatePipeline(PipelineName);
            _pipeline = PtrHelper.GetInterfaceFromPtr<IPipeline>(_pipelinePtr);
            if (_pipeline == null)
            {
                return false;
            }
            // The pipeline callback is registered before the window exists; when it fires it only
            // writes a line to WpfLog.
            _pipeline.AddCallback(_variables.CreateCallback(new CallBackFunction(OnPipelineLoaded)), CallbackType.E_Loaded);
            return CreateWindow();
        }

        private bool CreateWindow()
        {
            _windowPtr = _pipeline.CreateWindow(WindowName);
            _window = PtrHelper.GetInterfaceFromPtr<IWindow>(_windowPtr);
            if (_window == null)
            {
                return false;
            }
            
            _window.SetParent(_pipelinePtr);
            _window.SetWindow(_xViewWindow.DC, _xViewWindow.Handle);
            _window.SetIsVirtualFBOEnabled(false);
            _window.SetShowLogo(false);
            return CreateChannel();
        }

        private bool CreateChannel()
        {
            _channelPtr = _window.CreateChannel(ChannelName);
            _channel = PtrHelper.GetInterfaceFromPtr<IChannel>(_channelPtr);
            if (_channel == null)
            {
                return false;
            }
            
            _channel.SetParent(_windowPtr);
            _channel.SetViewport(0, 1, 0, 1);
            _channel.SetPerspective(0.1, 500000, 60, 0);
            
            // Both the OpenGL colour and depth buffer bits are passed as the buffers to clear.
            _channel.SetClearColor(0.78f, 0.78f, 0.78f, 1);
            _channel.SetClearBuffers(Gl.GL_COLOR_BUFFER_BIT | Gl.GL_DEPTH_BUFFER_BIT);
            // Only lighting is switched on; every other mask listed below, including objects,
            // planet and layers, is switched off.
            _channel.SetMask(ChannelMask.E_LIGHTING, true);
            
            _channel.SetMask(ChannelMask.E_OBJECTS, false);
            _channel.SetMask(ChannelMask.E_PLANET, false);
            _channel.SetMask(ChannelMask.E_OCEANIZE, false);
            _channel.SetMask(ChannelMask.E_VEGETATION, false);
            _channel.SetMask(ChannelMask.E_ELLIPSOID, false);
            _channel.SetMask(ChannelMask.E_TRANSLATOR, false);
            _channel.SetMask(ChannelMask.E_GEOSPLINE, false);
            _channel.SetMask(ChannelMask.E_SPLINE, false);
            _channel.SetMask(ChannelMask.E_GEORASTER, false);
            _channel.SetMask(ChannelMask.LAYERS_DISABLE, false);
            
            return CreateCamera();
        }

        private bool CreateCamera()
        {
            _camera = _variables.GetICamera(CameraName);
            // SetObserver runs before the null check, so a missing camera is still handed to the
            // channel before CreateCamera reports false.
            _channel.SetObserver(_camera);
            
            return _camera != null;
        }

        // Инициализация C12 рендера.
        private void OnEngineLoad()
        {
            // Runs from the engine's E_Load callback bound in Initialize and passes along the same
            // GlobalVariables.
            C12Render.Instance.Initialize(_variables);
        }

        private void OnEngineLoaded()
        {
            
        }

        private void OnEngineTerminate()
        {
            
        }

        private void OnPipelineLoaded()
        {
            // Bound to the pipeline's E_Loaded callback in CreatePipeline.
            WpfLog.Instance.Info("XViewPipeline loaded");
        }
    }
}
