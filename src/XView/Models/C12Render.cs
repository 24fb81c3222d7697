/*
 * Takes mesh messages called C12 from a server, copies their vertices and triangles into this
 * singleton, and draws them as coloured triangles from an OpenGL channel callback. The constructor
 * subscribes to the static C12 event, Initialize registers the pre-draw, post-draw and terminate
 * callbacks, and ConnectToServer opens one C11 and one C12 client on the same address. Each
 * pre-draw frame sends a C11 request. When a C12 arrives, ProcessData dequeues it under _locker,
 * rebuilds the arrays, sums a complex scattering value into an RCS figure, and can dump the mesh
 * to text files. OnChannelPostDraw reads the same arrays under the same lock, so the rebuild and
 * the drawing never overlap.
 */
using Telbedor.Common;
using System;
using Talmerel.Xor.Common;
using TypeLib.Talmerel.Items;
using System.Runtime.InteropServices;
using Talmerel.Maintance;
using XView.MVVM;
using Talmerel.OpenglLibrary;
using Talmerel.Xor;
using System.Net;
using Talmerel.Tools;
using XViewRender = XView.XViewRender;
using System.Collections.Generic;
using TypeLib.Talmerel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Globalization;
using System.Linq;
using TypeLib.EnumTypes;
using TypeLib.EnumTypes.Talmerel;

namespace XView
{
    /// <summary>
    /// Process-wide singleton whose only constructor is private, so the single instance comes from
    /// Singleton&lt;C12Render&gt;.
    /// </summary>
    internal class C12Render : Singleton<C12Render>
    {
        #region Variables

        private GlobalVariables _variables;

        private C11Client _c11Client;
        private C12Client _c12Client;
        private C11 lastC11;
        /// <summary>
        /// Holds the most recent message taken from the C12 client queue, or null when the queue
        /// was empty on the last poll.
        /// </summary>
        private C12? _currentC12;

        private readonly object dataLocker = new object();

        private Vector4d[] _frustrumPoints;

        private Vector3d[] _vertices;
        private Triangle[] _triangles;
        private uint[] _indices;

        private bool _flag1 = false;

        private float _r, _g, _b;
        private CameraInfo _cameraInfo;
        private double _unit;
        private double _unitInverse;
        private double _offsetX;
        private double _offsetY;
        private double _offsetZ;
        private IntPtr _mvMtrxPtr,
            _prjMtrxPtr;
        private MadConverter _madConverter;
        /// <summary>
        /// Guards _vertices and _triangles between ProcessData, which replaces them, and
        /// OnChannelPostDraw, which draws them.
        /// </summary>
        private object _locker = new object();

        private double testMoveOffset = 1;
        private double offsetIncr = 1;

        bool recievedFlag = true;
        Stopwatch sender_c11 = new Stopwatch();

        #endregion

        /// <summary>
        /// A complex number: x is the real part and y is the imaginary part.
        /// </summary>
        private struct complex
        {
            public double x;
            public double y;
        }

        #region RCS Moments

        /// <summary>
        /// Running complex sum of the triangle contributions for the current C12. Calculations
        /// zeroes it first.
        /// </summary>
        complex RCS;
        /// <summary>
        /// Counts triangles after whose addition either running RCS component is exactly zero.
        /// </summary>
        int Bad_RCS;
        /// <summary>
        /// RCS values in square metres, one per processed C12. They feed the running average until
        /// ResetCalculationVariables replaces the list.
        /// </summary>
        List<double> Global_RCS = new List<double>();

        /// <summary>
        /// Maps each triangle Fabric value to the number of triangles with that value in the last
        /// C12.
        /// </summary>
        Dictionary<uint, int> typesRecieved = new Dictionary<uint, int>();
        #endregion
        #region Flags
        XorTriangleType _xtt;
        XorVisibilityType _visibility;
        XorScatterType _scater;
        bool _disabled, _zonefar, _dynamic;
        #endregion

        private int _index;
        private int c_index;

        #region Initialize

        /// <summary>
        /// Allocates two unmanaged buffers the size of a 4x4 double matrix; OnChannelTerminate
        /// frees them. Because the class is a singleton, the static event gets one subscription.
        /// </summary>
        private C12Render()
        {
            _cameraInfo = default;
            _locker = new object();
            _unit = _unitInverse = 1;
            _mvMtrxPtr = Marshal.AllocHGlobal(TalmerelManager.Size_Mat4x4d);
            _prjMtrxPtr = Marshal.AllocHGlobal(TalmerelManager.Size_Mat4x4d);
            _madConverter = new MadConverter();
            // The handler is static-event driven, so it runs on whatever thread the C12 client
            // raises it from, not on the render thread.
            C12Client.OnC12Recieved += OnC12Recieved;
        }

        /// <summary>
        /// Must run before ConnectToServer, which returns silently while _variables is null.
        /// Returns false when the mad converter fails, when the render channel is missing, or when
        /// the terminate callback cannot be created.
        /// </summary>
        public bool Initialize(GlobalVariables variables)
        {
            _variables = variables;

            if (!_madConverter.Initialize(variables))
            {
                TalmerelManager.Log?.Exception("Failed to initialize mad converter!");
                return false;
            }

            // _variables is assigned above before this check, so a null argument still overwrites
            // any earlier value.
            if (_variables == null || XViewRender.Instance.Channel == null)
                return false;

            // Callbacks ---------------------------------------
            IntPtr preDrawer = _variables.CreateCallback(new Launcher.CallBackFunctionArgUint(OnChannelPreDraw));
            XViewRender.Instance.Channel.AddCallback(preDrawer, CallbackType.ChannelPreDraw, Priority.Below_Normal);

            IntPtr postDrawer = _variables.CreateCallback(new Launcher.CallBackFunctionArgUint(OnChannelPostDraw));
            XViewRender.Instance.Channel.AddCallback(postDrawer, CallbackType.ChannelPostDraw, Priority.Below_Normal);

            // Of the three callback handles, only this one is checked for zero before it is
            // registered.
            IntPtr terminator = _variables.CreateCallback(new Launcher.CallBackFunctionArgUint(OnChannelTerminate));
            if (terminator == IntPtr.Zero)
                return false;
            XViewRender.Instance.Channel.AddCallback(terminator, CallbackType.Terminate, Priority.Below_Normal);

            return true;
        }

        /// <summary>
        /// The ip bytes go straight to IPAddress, which accepts 4 bytes for IPv4 or 16 bytes for
        /// IPv6 and throws otherwise. Both clients use the same port.
        /// </summary>
        public void ConnectToServer(byte[] ip, int port)
        {
            if (_variables == null)
                return;

            if (_variables.Configuration == null)
                return;

            IPAddress ip_address = new IPAddress(ip);
            Singleton<MVVM.WpfLog>.Instance.Info($"Подключение Клиента XView. IP: {ip_address} | Port: {port}");

            _c11Client = new C11Client(ip_address, port);
            _c11Client.ConnectAsync();

            _c12Client = new C12Client(ip_address, port);
            _c12Client.ConnectAsync();
        }

        #endregion

        #region Logic

        /// <summary>
        /// Returns true only if the C11 client is connected and the send succeeds. The message is
        /// kept in lastC11 even when the send fails, because CalcRCS reads its wavelength.
        /// </summary>
        public bool SetC11(C11 c11)
        {
            if (_c11Client == null || !_c11Client.IsConnected)
                return false;

            lastC11 = c11;
            // The wait flag is raised before sending, cleared here on failure, and cleared again
            // when a C12 arrives.
            ViewModel.Instance.C11WaitAnswer = true;
            if (_c11Client.SendAsync(c11.ToByteArray()))
                return true;
            ViewModel.Instance.C11WaitAnswer = false;
            return false;
        }

        /// <summary>
        /// Each event dequeues at most one C12, so messages queued faster than events arrive stay
        /// in the queue until later events.
        /// </summary>
        private void OnC12Recieved(C12RecievedEventArgs args)
        {
            ProcessData();
            ViewModel.Instance.C11WaitAnswer = false;
        }

        /// <summary>
        /// Runs before every channel draw. While the C11 client is connected, it lets the window
        /// send its periodic C11 requests.
        /// </summary>
        private void OnChannelPreDraw(uint id)
        {
            if (_c11Client == null || !_c11Client.IsConnected)
                return;

            // Отправка С11 на сервер
            XViewRender.Instance.XViewWindow.SendC11_Around();

            XViewRender.Instance.XViewWindow.AutoSender();
        }

        /// <summary>
        /// Exceptions from parsing or calculating are logged and swallowed, so one bad message does
        /// not break the event source.
        /// </summary>
        public void ProcessData()
        {
            try
            {
                lock (_locker)
                {
                    GetData();
                }
            }
            catch (Exception ex)
            {
                TalmerelManager.Log.Information("XView ProcessData exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Draws the last mesh each frame. A mesh being rebuilt in ProcessData is never drawn
        /// half-updated, because both sides hold _locker.
        /// </summary>
        public void OnChannelPostDraw(uint id)
        {

            try
            {
                lock (_locker)
                {
                    // Reloads the channel matrices before DrawTr scales them.
                    XViewRender.Instance.Channel.ForceLoadMatrices(false);
                    DrawTr();
                }
            }
            catch (Exception ex)
            {
                TalmerelManager.Log.Information("XView OnChannelPostDraw exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Frees the matrix buffers and stops and disposes the C12 client.
        /// </summary>
        private void OnChannelTerminate(uint id)
        {
            if (_mvMtrxPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(_mvMtrxPtr);
            if (_prjMtrxPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(_prjMtrxPtr);

            if (_c12Client != null)
            {
                _c12Client.DisconnectAndStop();
                _c12Client.Dispose();
            }
        }

        /// <summary>
        /// Does nothing when there is no C12 client or it is disconnected. An empty queue leaves
        /// the current arrays untouched.
        /// </summary>
        private void GetData()
        {
            if (_c12Client != null)
            {
                if (!_c12Client.IsConnected)
                    return;

                // C12 is a value type here, so the nullable copy is unwrapped before being passed
                // on.
                _currentC12 = _c12Client.Dequeue();
                if (_currentC12 != null)
                    SetC12((C12)_currentC12);
            }
        }

        /// <summary>
        /// Rebuilds the mesh arrays, moves the camera to the observer, counts triangle types,
        /// computes the RCS and can write text dumps. Callers outside ProcessData should hold
        /// _locker themselves.
        /// </summary>
        public void SetC12(C12 c12)
        {
            // Counts are clipped to what actually arrived. For example, with header M = 100 and 90
            // vertices received, only 90 are kept, so later index checks use the real array
            // length.
            long vertCount = Math.Min((long)c12.Header.M, c12.V == null ? 0 : c12.V.Length);
            long triCount = Math.Min((long)c12.Header.N, c12.T == null ? 0 : c12.T.Length);
            _vertices = new Vector3d[vertCount];
            _triangles = new Triangle[triCount];

            // Places the camera at the observer station, looking at the target point. It then
            // reads the camera unit used to scale the normal lines in DrawTr.
            if (XViewRender.Instance.Camera != null)
            {
                XViewRender.Instance.Camera.SetPosWithTargetPos(c12.Header.Obs.EcefST.X, c12.Header.Obs.EcefST.Y, c12.Header.Obs.EcefST.Z, c12.Header.Obs.EcefTp.X, c12.Header.Obs.EcefTp.Y, c12.Header.Obs.EcefTp.Z);
                XViewRender.Instance.Camera.ForceUpdate(XViewRender.Instance.Channel.ID);
                unsafe
                {
                    fixed (CameraInfo* c = &_cameraInfo)
                    {
                        XViewRender.Instance.Camera.GetCameraInfo(XViewRender.Instance.Channel.ID, new IntPtr(c));
                    }
                }
                _unit = _cameraInfo.Unit;

                // A unit of zero or less would make _unitInverse infinite or negative, so it falls
                // back to 1.
                if (_unit <= 0)
                    _unit = 1;

                _unitInverse = 1.0 / _unit;

                ViewModel.Instance.CamAltitude = c12.Header.Obs.Altitude;
                ViewModel.Instance.CamLatitude = c12.Header.Obs.Latitude;
                ViewModel.Instance.CamLongitude = c12.Header.Obs.Longitude;
            }

            // The arrays were already replaced above, so an empty header leaves empty or
            // zero-filled arrays, and no RCS or file output is produced.
            if (c12.Header.M == 0 || c12.Header.N == 0)
                return;

            // Each copy takes only the clipped count, so a header larger than the data does not
            // read past the source array.
            try
            {
                Array.Copy(c12.V, _vertices, vertCount);
                Array.Copy(c12.T, _triangles, triCount);
            }
            catch
            {
                TalmerelManager.Log.Information($"XView: Reading C12. " +
                    $"Expected: vert = {c12.Header.M}, tri = {c12.Header.N}. " +
                    $"Recieved: vert = {c12.V.Length}, tri = {c12.T.Length}."
                    );
            }
            
            // =============================================

            {
                // Example: fabrics 1, 1 and 5 give {1: 2, 5: 1}, and a type count of 2 is logged.
                typesRecieved.Clear();
                foreach (var t in _triangles)
                {
                    if (!typesRecieved.ContainsKey(t.Fabric))
                        typesRecieved.Add(t.Fabric, 1);
                    else
                        typesRecieved[t.Fabric]++;
                }
            }

            // Reads lastC11 for the wavelength, so at least one C11 must have been set before a
            // C12 is processed.
            Calculations(c12);

            // C12 Saving
            if (ViewModel.Instance.WriteC12)
            {
                // Runs on every processed C12 while the flag is set, each time overwriting the
                // same files.
                WriteC12File(c12);
            }
        }

        /// <summary>
        /// Starts a new averaging series. The next Calculations call zeroes the per-message RCS sum
        /// anyway.
        /// </summary>
        public void ResetCalculationVariables()
        {
            RCS = new complex() { x = 0, y = 0 };
            Global_RCS = new List<double>();
            Bad_RCS = 0;
            Singleton<WpfLog>.Instance.Info($"RCS calculation variables was reset.");
        }

        /// <summary>
        /// Mean of all stored RCS values in square metres. With an empty list, 0.0 / 0 gives NaN.
        /// </summary>
        public double GetGlobalRCSAvr()
        {
            return Global_RCS.Sum() / Global_RCS.Count;
        }

        /// <summary>
        /// Adds up every triangle's complex contribution, converts the sum to square metres and
        /// decibels, stores the square-metre value and logs it with the running average.
        /// </summary>
        private void Calculations(C12 c12) 
        {
            Bad_RCS = 0;
            RCS.x = 0;
            RCS.y = 0;

            // R is the range from the observer station to the target point. It serves as the
            // reference range in the R^4 factor below.
            double R = Vector3d.Distance(c12.Header.Obs.EcefST, c12.Header.Obs.EcefTp);

            foreach (var t in _triangles)
            {
                CalcRCS(t, c12, lastC11);
            }

            // Example: one triangle with RCS_Re = 1 and RCS_Im = 0, at zero phase and at range R,
            // adds 1/R² to the sum. That gives 4π·R⁴·(1/R²)² = 4π ≈ 12.57 m², about 10.99 dB.
            double RCS_m2 = 4 * Math.PI * R * R * R * R * (RCS.x * RCS.x + RCS.y * RCS.y);
            double RCS_dB = 10 * Math.Log10(RCS_m2); 

            // The linear value is stored, not the decibel one, so the average is taken in square
            // metres.
            Global_RCS.Add(RCS_m2);

            double avr = Global_RCS.Sum() / Global_RCS.Count;

            Singleton<WpfLog>.Instance.Info($"XView: C12 Readed. ЭПР в м2: {RCS_m2}. ЭПР в Дб: {RCS_dB}. Average RCS from all C12: {avr}. Bad RCS: {Bad_RCS}. Types count: {typesRecieved.Count}.");
        }

        /// <summary>
        /// Adds one triangle's scattered field, phase-shifted by the range to its centroid and
        /// divided by that range squared, to the running sum RCS.
        /// </summary>
        private void CalcRCS(Triangle triangle, C12 c12, C11 c11)
        {
            #region new way
            
            complex E_i, E_scat_h;
            E_i = new complex() { x = 0, y = 0 };
            E_scat_h = new complex() { x = 0, y = 0 };

            Observer o = c12.Header.Obs;

            // A triangle whose index points outside _vertices adds nothing and is not counted in
            // Bad_RCS.
            if (!HasValidIndices(triangle))
                return;

            Vector3d p1 = _vertices[triangle.n1];
            Vector3d p2 = _vertices[triangle.n2];
            Vector3d p3 = _vertices[triangle.n3];

            // Координаты середины треугольника (центра)
            double Center_X = (p1.X + p2.X + p3.X) / 3;
            double Center_Y = (p1.Y + p2.Y + p3.Y) / 3;
            double Center_Z = (p1.Z + p2.Z + p3.Z) / 3;

            // Range from the observer station to the triangle centroid. The phase below is 2π·R/λ,
            // so a range that is a whole number of wavelengths gives E_i = (1, 0).
            double R = Math.Sqrt((o.EcefST.X - Center_X) * (o.EcefST.X - Center_X) + (o.EcefST.Y - Center_Y) * (o.EcefST.Y - Center_Y) + (o.EcefST.Z - Center_Z) * (o.EcefST.Z - Center_Z)); // скаляр

            // for C11 (x - cos, y - sin)
            E_i.x = Math.Cos(2 * Math.PI / c11.DNA.Lymda * R);
            E_i.y = Math.Sin(2 * Math.PI / c11.DNA.Lymda * R);

            // for C12 E_scat_h.x = Triangle.RCS_Re, E_scat_h.y = Triangle.RCS_Im
            E_scat_h.x = triangle.RCS_Re;
            E_scat_h.y = triangle.RCS_Im;

            // Complex multiplication of E_scat_h by E_i, scaled by 1/R². The real and imaginary
            // parts follow (a+bi)(c+di) = (ac−bd) + (ad+bc)i.
            RCS.x += (E_scat_h.x * E_i.x - E_scat_h.y * E_i.y) / R/ R;
            RCS.y += (E_scat_h.y * E_i.x + E_scat_h.x * E_i.y) / R/ R;

            // This checks the running sum, not this triangle's own contribution.
            if (RCS.x == 0 || RCS.y == 0)
                Bad_RCS += 1;
            #endregion
        }

        /// <summary>
        /// Per-triangle decibel value of 4π·|E|². A zero field returns 0 and counts as bad, which
        /// avoids Log10(0).
        /// </summary>
        private double CalcRCS_old(Triangle triangle)
        {
            double RCS = 4 * Math.PI * (triangle.RCS_Re * triangle.RCS_Re + triangle.RCS_Im * triangle.RCS_Im);
            if (RCS != 0)
            {
                var db = 10 * Math.Log10(RCS);
                return db;
            }
            Bad_RCS += 1;
            return 0;
        }

        /// <summary>
        /// Writes three text files with fixed names to the working directory: one for vertices, one
        /// for raw triangle fields, and a readable C12.txt with observer data and triangle
        /// vertices.
        /// </summary>
        private void WriteC12File(C12 c12)
        {
            StreamWriter vertices_file = new StreamWriter("С12_XView_Vertices.txt");
            StreamWriter C12File_faces = new StreamWriter("С12_XView_Triangles.txt");
            StringBuilder ver_sb = new StringBuilder();
            StringBuilder fac_sb = new StringBuilder();

            int index = 0;
            foreach (var v in _vertices)
            {
                // Any coordinate beyond ±10,000,000 gets a warning line placed just before that
                // vertex, and the vertex is still written.
                if (v.X > 10000000 || v.Y > 10000000 || v.Z > 10000000)
                {
                    ver_sb.AppendLine("Обнаружено превышение ожидаемого значения координаты вершины!");
                }
                else if (v.X < -10000000 || v.Y < -10000000 || v.Z < -10000000)
                {
                    ver_sb.AppendLine("Обнаружено превышение ожидаемого значения координаты вершины!");
                }
                // The embedded newline plus AppendLine leaves a blank line before each entry.
                ver_sb.AppendLine($"\n#{index}: {v.X}, {v.Y}, {v.Z}");
                index++;
            }

            index = 0;


            foreach (var trig in _triangles)
            {
                fac_sb.AppendLine($"\n#{index}: {trig.n1}|{trig.n2}|{trig.n3}|" +
                    $"{trig.Fabric}|{trig.nx}|{trig.ny}|" +
                    $"{trig.nz}|{trig.RCS_Re}|" +
                    $"{trig.RCS_Im}|{trig.Mater}|{trig.BitMask}");
                index++;
            }

            vertices_file.Write(ver_sb.ToString());
            vertices_file.Close();

            C12File_faces.Write(fac_sb.ToString());
            C12File_faces.Close();
            
            Singleton<WpfLog>.Instance.Info($"Starting to write C12.txt ...");
            // 2. Запись в файл с-12 в удобочитаемом формате
            {
                // The readable file is built in memory and written in one call at the end.
                StreamWriter C12File = new StreamWriter("С12.txt");

                C12File.WriteLine("==== Observer information ====");
                C12File.WriteLine(c12.Header.Obs.ToString());
                C12File.WriteLine("==== Triangles information ====");

                StringBuilder sb1 = new StringBuilder();

                int j = 1;

                foreach (var t in _triangles)
                {
                    // Clearing the WriteC12 flag while this loop runs stops it early, and the
                    // triangles collected so far are still written.
                    if (!ViewModel.Instance.WriteC12)
                        break;
                    // Same decibel formula as CalcRCS_old. A triangle with both parts zero gives
                    // Log10(0), which is negative infinity.
                    double RCS_dB = 10 * Math.Log10(4 * Math.PI * (t.RCS_Re * t.RCS_Re + t.RCS_Im * t.RCS_Im));
                    // "F9" formats the counter with nine decimals, so triangle 1 prints as
                    // 1.000000000.
                    sb1.AppendLine($"\n#{j.ToString("F9", CultureInfo.InvariantCulture).PadRight(9)}    Fabric    {t.Fabric.ToString("F9", CultureInfo.InvariantCulture).PadLeft(3)}    ЭПР    {RCS_dB.ToString("F9", CultureInfo.InvariantCulture).PadLeft(9)}    ЭПР_Re    {t.RCS_Re.ToString("F9", CultureInfo.InvariantCulture).PadLeft(9)}   ЭПР_Im    {t.RCS_Im.ToString("F9", CultureInfo.InvariantCulture).PadLeft(9)}");
                    // Vertex lines are left out for triangles whose indices point outside
                    // _vertices.
                    if (HasValidIndices(t))
                    {
                        sb1.AppendLine($"V1    {_vertices[t.n1].ToString("F9")}");
                        sb1.AppendLine($"V2    {_vertices[t.n2].ToString("F9")}");
                        sb1.AppendLine($"V3    {_vertices[t.n3].ToString("F9")}");
                    }
                    j++;
                }
                C12File.Write(sb1.ToString());
                C12File.Close();
            }

            Singleton<WpfLog>.Instance.Info($"Data from C12 written in C12.txt.");
        }

        #endregion

        #region Render
        /// <summary>
        /// Draws every triangle with in-range indices, coloured by state and fabric, and optionally
        /// a white normal line per triangle. Enable and colour state are restored afterwards.
        /// </summary>
        private void DrawTr()
        {
            if (_triangles == null)
                return;
            if (_triangles.Length == 0)
                return;
            // Saves the enable and current-colour bits, so glPopAttrib restores lighting, culling
            // and colour.
            Gl.glPushAttrib(Gl.GL_ENABLE_BIT | Gl.GL_CURRENT_BIT);
            Gl.glDisable(Gl.GL_LIGHTING);
            Gl.glDisable(Gl.GL_CULL_FACE);

            // The scale changes the current matrix, not an attribute, so glPopAttrib does not undo
            // it. The matrix reload in OnChannelPostDraw happens before it on every frame.
            Gl.glScaled(0.01, 0.01, 0.01);
            Gl.glLineWidth(1);
            Gl.glBegin(Gl.GL_TRIANGLES); 
            // The loop counter is the field _index, because DrawTriangle reads the current
            // triangle through it.
            for (_index = 0; _index < _triangles.Length; _index++)
            {
                // Skips triangles whose indices point outside the vertex array, the same range
                // rule as HasValidIndices.
                if (_triangles[_index].n1 < _vertices.Length && _triangles[_index].n1 >= 0
                    && _triangles[_index].n2 < _vertices.Length && _triangles[_index].n2 >= 0
                    && _triangles[_index].n3 < _vertices.Length && _triangles[_index].n3 >= 0)
                {
                    // Splits the triangle bit mask into its flags. Only the Disable flag changes
                    // what is drawn here; the other results are kept in fields.
                    _xtt = (XorTriangleType)_triangles[_index].BitMask;
                    _visibility = (XorVisibilityType)(GetParamBits(_xtt, XorTriangleType.Visible) | GetParamBits(_xtt, XorTriangleType.Visible72));
                    _disabled = GetParam(_xtt, XorTriangleType.Disable);
                    _scater = (XorScatterType)(GetParamBits(_xtt, XorTriangleType.ScatDiffuse) | GetParamBits(_xtt, XorTriangleType.ScatSpecular));
                    _zonefar = GetParam(_xtt, XorTriangleType.ZoneFar);
                    _dynamic = GetParam(_xtt, XorTriangleType.Dynamic);
                    // Disabled triangles use the disabled colour whatever their fabric is.
                    if (_disabled)
                    {
                        Gl.glColor3f(TriangleColors.DISABLEColor.ScR, TriangleColors.DISABLEColor.ScG, TriangleColors.DISABLEColor.ScB);
                    }
                    else
                    {
                        MarkTriangleColor(_triangles[_index].Fabric);
                    }
                    DrawTriangle();
                }
            }
            Gl.glEnd();
            // Each normal line runs from the centroid, shifted by the offsets and scaled by
            // _unitInverse, to the point one normal vector back from it.
            if (Singleton<ViewModel>.Instance.DrawNormals)
            {
                Gl.glColor3f(1f, 1f, 1f);
                Gl.glBegin(Gl.GL_LINES);
                for (int i = 0; i < _triangles.Length; i++)
                {
                    if (!HasValidIndices(_triangles[i]))
                        continue;
                    // Subtracting the offset from each of the three vertices and then dividing by
                    // 3 gives the centroid minus the offset once.
                    var x = (_vertices[_triangles[i].n1].X - _offsetX +
                                 _vertices[_triangles[i].n2].X - _offsetX +
                                 _vertices[_triangles[i].n3].X - _offsetX) / 3;
                    var y = (_vertices[_triangles[i].n1].Y - _offsetY +
                                 _vertices[_triangles[i].n2].Y - _offsetY +
                                 _vertices[_triangles[i].n3].Y - _offsetY) / 3;
                    var z = (_vertices[_triangles[i].n1].Z - _offsetZ +
                                 _vertices[_triangles[i].n2].Z - _offsetZ +
                                 _vertices[_triangles[i].n3].Z - _offsetZ) / 3;
                    Gl.glVertex3d(x * _unitInverse, y * _unitInverse, z * _unitInverse);
                    // The normal is subtracted, so the line points opposite to (nx, ny, nz).
                    Gl.glVertex3d((x - _triangles[i].nx) * _unitInverse,
                        (y - _triangles[i].ny) * _unitInverse,
                        (z - _triangles[i].nz) * _unitInverse);
                }
                Gl.glEnd();
            }
            // Culling is re-enabled explicitly before the pop, and the pop then restores the saved
            // enable state.
            Gl.glEnable(Gl.GL_CULL_FACE);
            Gl.glPopAttrib();
        }

        /// <summary>
        /// Sends the three vertices of _triangles[_index] without scaling. It must only be called
        /// inside DrawTr's loop, after the index check.
        /// </summary>
        private void DrawTriangle()
        {
            Gl.glVertex3d(_vertices[_triangles[_index].n1].X,
                    _vertices[_triangles[_index].n1].Y,
                    _vertices[_triangles[_index].n1].Z);
            Gl.glVertex3d(_vertices[_triangles[_index].n2].X,
                 _vertices[_triangles[_index].n2].Y,
                  _vertices[_triangles[_index].n2].Z);
            Gl.glVertex3d(_vertices[_triangles[_index].n3].X,
                _vertices[_triangles[_index].n3].Y,
                _vertices[_triangles[_index].n3].Z);
        }

        /// <summary>
        /// Flattens the triangles into a list of three indices each. If anything fails, the indices
        /// gathered so far are kept.
        /// </summary>
        private void GetIndices()
        {
            List<uint> ind = new List<uint>();
            try
            {
                for (int i = 0; i < _triangles.Length; i++)
                {
                    ind.Add(_triangles[i].n1);
                    ind.Add(_triangles[i].n2);
                    ind.Add(_triangles[i].n3);
                }
            }
            catch (Exception)
            { }
            _indices = ind.ToArray();
        }

        /// <summary>
        /// Sets the GL colour for fabric values 0 to 10. Any other value leaves the current colour
        /// unchanged, so the triangle takes the previous triangle's colour.
        /// </summary>
        private void MarkTriangleColor(uint fabric)
        {
            switch (fabric)
            {
                case 0:
                    {
                        Gl.glColor3f(TriangleColors.NoneColor.ScR, TriangleColors.NoneColor.ScG, TriangleColors.NoneColor.ScB);
                        break;
                    }
                case 1:
                    {
                        _r = 0; _b = 0; _g = 1;
                        Gl.glColor3f(TriangleColors.EarthColor.ScR, TriangleColors.EarthColor.ScG, TriangleColors.EarthColor.ScB);
                        break;
                    }
                case 2:
                    {
                        _r = 1; _g = 1; _b = 0;
                        Gl.glColor3f(TriangleColors.WaterColor.ScR, TriangleColors.WaterColor.ScG, TriangleColors.WaterColor.ScB);
                        break;
                    }
                case 3:
                    {
                        _r = 0.4f; _g = 1; _b = 0;
                        Gl.glColor3f(TriangleColors.Grass_ForestColor.ScR, TriangleColors.Grass_ForestColor.ScG, TriangleColors.Grass_ForestColor.ScB);
                        break;
                    }
                case 4:
                    {
                        Gl.glColor3f(TriangleColors.PlowedArableLandColor.ScR, TriangleColors.PlowedArableLandColor.ScG, TriangleColors.PlowedArableLandColor.ScB);
                        _r = 0.1f; _g = 1; _b = 0;
                        break;
                    }
                case 5:
                    {
                        _r = 0.38f; _g = 0.38f; _b = 0.38f;
                        Gl.glColor3f(TriangleColors.AsphaltColor.ScR, TriangleColors.AsphaltColor.ScG, TriangleColors.AsphaltColor.ScB);
                        break;
                    }
                case 6:
                    {
                        _r = 0.4f; _g = 0.4f; _b = 0.38f;
                        Gl.glColor3f(TriangleColors.ConcreteColor.ScR, TriangleColors.ConcreteColor.ScG, TriangleColors.ConcreteColor.ScB);
                        break;
                    }
                case 7:
                    {
                        _r = _g = _g = 1;
                        Gl.glColor3f(TriangleColors.Snow_SurfaceColor.ScR, TriangleColors.Snow_SurfaceColor.ScG, TriangleColors.Snow_SurfaceColor.ScB);
                        break;
                    }
                case 8:
                    {
                        _r = _g = 0; _b = 0.65f;
                        Gl.glColor3f(TriangleColors.Sea_Surface_3PColor.ScR, TriangleColors.Sea_Surface_3PColor.ScG, TriangleColors.Sea_Surface_3PColor.ScB);
                        break;
                    }
                case 9:
                    {
                        _r = _g = 0; _b = 0.75f;
                        Gl.glColor3f(TriangleColors.Sea_Surface_4PColor.ScR, TriangleColors.Sea_Surface_4PColor.ScG, TriangleColors.Sea_Surface_4PColor.ScB);
                        break;
                    }
                case 10:
                    {
                        _r = _g = 0; _b = 0.95f;
                        Gl.glColor3f(TriangleColors.Sea_Surface_5PColor.ScR, TriangleColors.Sea_Surface_5PColor.ScG, TriangleColors.Sea_Surface_5PColor.ScB);
                        break;
                    }
            }
        }

        /// <summary>
        /// Checks that all three indices are below the vertex count. Indices are compared without a
        /// lower-bound check, so they are treated as non-negative.
        /// </summary>
        private bool HasValidIndices(Triangle t)
        {
            return _vertices != null
                && t.n1 < _vertices.Length
                && t.n2 < _vertices.Length
                && t.n3 < _vertices.Length;
        }

        /// <summary>
        /// True only when every bit of param is set in current.
        /// </summary>
        private bool GetParam(XorTriangleType current, XorTriangleType param)
        {
            return (current & param) == param;
        }
        /// <summary>
        /// Returns just the bits of param that are set. DrawTr uses this to pull out multi-bit
        /// fields and cast them to other enums.
        /// </summary>
        private XorTriangleType GetParamBits(XorTriangleType current, XorTriangleType param)
        {
            return (current & param);
        }

        #endregion
    }
}
