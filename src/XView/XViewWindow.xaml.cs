/*
 * Hosts the render surface and the current C11 record, and turns window commands into calls on the
 * C12Render singleton. The current C11 lives in a C11Wrapper bound to C11Panel, and every
 * replacement goes through SetCurrentC11 so the panel follows. The public per-frame methods
 * AutoSender and SendC11_Around both hold back while ViewModel.Instance.C11WaitAnswer is set. Two
 * file loaders exist: one reads a C11 from Name=value lines, the other reads a binary C12 laid out
 * as header, vertices, then triangles.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Talmerel.Maintance;
using Talmerel.Tools;
using Talmerel.Xor.Common;
using TypeLib.Talmerel.Items;
using XView.MVVM;

namespace XView
{
    /// <summary>
    ///     Окно рендера: область отрисовки, текущий С11, флаги и журнал.
    /// </summary>
    public partial class XViewWindow : Window
    {
        // Облёт цели: столько шагов на полный оборот.
        private const int AroundSteps = 36;

        private readonly GlobalVariables _variables;
        private C11Wrapper _c11;
        /// <summary>
        /// -1 means no orbit is running. Values from 0 to AroundSteps count the steps already sent,
        /// and C11Around_Executed sets it to 0.
        /// </summary>
        private int _aroundStep = -1;
        /// <summary>
        /// The device context is fetched on the first read of DC and cached here for later reads.
        /// </summary>
        private IntPtr _dc;

        public XViewWindow(GlobalVariables variables)
        {
            _variables = variables;
            InitializeComponent();
            DataContext = ViewModel.Instance;
            LogBox.DataContext = WpfLog.Instance;
            // Starts with a default C11 whose DNA.Lymda is 0.03, so _c11 is never null once
            // construction finishes.
            SetCurrentC11(new C11 { DNA = new DNA { Lymda = 0.03 } });
        }

        public IntPtr Handle => RenderPanel.Handle;

        public IntPtr DC => _dc != IntPtr.Zero ? _dc : (_dc = GetDC(Handle));

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        // Каждый кадр: автоматическая отправка текущего С11.
        public void AutoSender()
        {
            // Sends only when auto mode is on, the C11 link is connected and no answer is awaited.
            if (ViewModel.Instance.AutoC11 && ViewModel.Instance.IsConnectedC11 && !ViewModel.Instance.C11WaitAnswer)
                C12Render.Instance.SetC11(_c11.C11);
        }

        // Каждый кадр: облёт цели, наблюдатель поворачивается вокруг вертикали цели.
        public void SendC11_Around()
        {
            if (_aroundStep < 0 || ViewModel.Instance.C11WaitAnswer)
                return;
            // After 36 steps of 10 degrees each, the observer is back at its start angle. The next
            // call ends the orbit and resets the counter.
            if (_aroundStep == AroundSteps)
            {
                _aroundStep = -1;
                WpfLog.Instance.Info("C11 around the target done.");
                return;
            }
            // 2π/36 ≈ 0.1745 rad, which is 10 degrees per step.
            TurnObserver(2 * Math.PI / AroundSteps);
            C12Render.Instance.SetC11(_c11.C11);
            _aroundStep++;
        }

        private void TurnObserver(double angle)
        {
            // Rodrigues rotation of the observer point (X,Y,Z) about the unit axis through the
            // origin along (X_cu,Y_cu,Z_cu). For example, axis (0,0,1), point (1,0,0) and a 90°
            // angle give dot 0, so X becomes 0 and Y becomes 1. A zero-length axis makes len 0 and
            // the components NaN.
            double len = Math.Sqrt(_c11.X_cu * _c11.X_cu + _c11.Y_cu * _c11.Y_cu + _c11.Z_cu * _c11.Z_cu);
            double kx = _c11.X_cu / len, ky = _c11.Y_cu / len, kz = _c11.Z_cu / len;
            double x = _c11.X, y = _c11.Y, z = _c11.Z;
            double dot = kx * x + ky * y + kz * z, cos = Math.Cos(angle), sin = Math.Sin(angle);
            _c11.X = x * cos + (ky * z - kz * y) * sin + kx * dot * (1 - cos);
            _c11.Y = y * cos + (kz * x - kx * z) * sin + ky * dot * (1 - cos);
            _c11.Z = z * cos + (kx * y - ky * x) * sin + kz * dot * (1 - cos);
        }

        private void SetCurrentC11(C11 c11)
        {
            // Each replacement gets a fresh wrapper and rebinds the panel, so the shown fields and
            // the record sent later stay the same object.
            _c11 = new C11Wrapper(c11);
            C11Panel.DataContext = _c11;
        }

        private void Exit_Executed(object sender, ExecutedRoutedEventArgs e) => Close();

        private void Connect_Executed(object sender, ExecutedRoutedEventArgs e) =>
            C12Render.Instance.ConnectToServer(_variables.Configuration.Address, _variables.Configuration.Port);

        private void C11_Executed(object sender, ExecutedRoutedEventArgs e) => C12Render.Instance.SetC11(_c11.C11);

        private void AutoC11_Executed(object sender, ExecutedRoutedEventArgs e) =>
            ViewModel.Instance.AutoC11 = !ViewModel.Instance.AutoC11;

        private void C11Around_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Clears the render's calculation state before the orbit starts at step 0. The steps
            // themselves advance only in SendC11_Around.
            C12Render.Instance.ResetCalculationVariables();
            _aroundStep = 0;
        }

        private void StopSending_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ViewModel.Instance.AutoC11 = false;
            // Setting -1 makes the next SendC11_Around call return at once.
            _aroundStep = -1;
        }

        // Файл строк «Имя=значение» с именами свойств C11Wrapper.
        private void OpenIni_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "C11 (*.ini)|*.ini|All files|*.*" };
            if (dialog.ShowDialog(this) != true)
                return;
            try
            {
                // Lines without '=' or naming no writable C11Wrapper property are skipped. A value
                // that fails conversion throws into the catch below, and SetCurrentC11 is then not
                // reached.
                var wrapper = new C11Wrapper(_c11.C11);
                foreach (var line in File.ReadAllLines(dialog.FileName))
                {
                    // A count of 2 keeps later '=' signs in the value, so "Name=a=b" yields the
                    // value "a=b". Values are parsed with the invariant culture, so decimals use a
                    // dot.
                    var pair = line.Split('=', 2);
                    var property = pair.Length == 2 ? typeof(C11Wrapper).GetProperty(pair[0].Trim()) : null;
                    if (property != null && property.CanWrite)
                        property.SetValue(wrapper, Convert.ChangeType(pair[1].Trim(), property.PropertyType, CultureInfo.InvariantCulture));
                }
                var file = new C11File { FileName = dialog.FileName, Data = wrapper.C11 };
                SetCurrentC11(file.Data);
                WpfLog.Instance.Info($"C11 read from {file.FileName}");
            }
            catch (Exception ex)
            {
                WpfLog.Instance.Error($"C11 file: {ex.Message}");
            }
        }

        // Двоичный С12, как по сети: заголовок, M вершин, N треугольников.
        private void OpenC12_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            if (dialog.ShowDialog(this) != true)
                return;
            try
            {
                byte[] data = File.ReadAllBytes(dialog.FileName);
                // The header sits at offset 0, the M vertices follow it, and the N triangles start
                // at Size_C12Header + M*Size_Vector3d. With M = 3, for example, triangles begin
                // three vertex sizes after the header.
                var c12 = new C12 { Header = data.ToStruct<C12Header>(DEFS.Size_C12Header, 0) };
                c12.V = new Vector3d[c12.Header.M];
                c12.T = new Triangle[c12.Header.N];
                int verticesSize = (int)c12.Header.M * TalmerelManager.Size_Vector3d;
                data.ToArray(c12.V, DEFS.Size_C12Header, verticesSize);
                data.ToArray(c12.T, DEFS.Size_C12Header + verticesSize, (int)c12.Header.N * DEFS.Size_Triangle);
                C12Render.Instance.SetC12(c12);
            }
            catch (Exception ex)
            {
                WpfLog.Instance.Error($"C12 file: {ex.Message}");
            }
        }

        private void Colors_Click(object sender, RoutedEventArgs e) => new ColorSettings { Owner = this }.Show();

        private void ResetRcs_Click(object sender, RoutedEventArgs e) => C12Render.Instance.ResetCalculationVariables();
    }
}
