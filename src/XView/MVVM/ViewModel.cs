/*
 * Holds shared UI state as one instance. It has connection flags named after C11 and C12, drawing
 * and input switches, a C11 wait flag, a debug flag and camera coordinates, and each raises
 * PropertyChanged on assignment so bindings refresh. Boolean switches are written under one lock,
 * the two flags are longs updated with Interlocked, and the camera coordinates are plain fields.
 * Setting Input also pushes the value to the render camera, so XViewRender must have created its
 * camera first.
 */
using System.ComponentModel;
using System.Threading;
using Telbedor.Common;

namespace XView.MVVM
{
    public class ViewModel : Singleton<ViewModel>, INotifyPropertyChanged
    {
        /// <summary>
        /// Guards writes of the bool fields; the getters read without taking it.
        /// </summary>
        private object _locker;
        private bool _isConnectedC11;
        private bool _isConnectedC12;
        private bool _drawNormals;
        private bool _writeC12;
        private bool _autoC11;
        private bool _input;
        /// <summary>
        /// Stored as a long holding 0 or 1 so that Interlocked.Read, which accepts only long, can
        /// read it atomically.
        /// </summary>
        private long _c11WaitAnswer;
        private long _debugC11;

        private double _camLatitude;
        private double _camLongitude;
        private double _camAltitude;
        private ViewModel()
        {
            _locker = new object();
            _debugC11 = 0;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged on the calling thread; with no subscribers the null-conditional
        /// call does nothing.
        /// </summary>
        private void OnPropertyChanged(string propName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public bool IsConnectedC11
        {
            get { return _isConnectedC11; }
            set
            {
                lock (_locker)
                {
                    _isConnectedC11 = value;
                }
                // The notification is raised after the lock is released, so handlers run without
                // holding _locker.
                OnPropertyChanged("IsConnectedC11");
            }
        }

        public bool IsConnectedC12
        {
            get { return _isConnectedC12; }
            set
            {
                lock (_locker)
                {
                    _isConnectedC12 = value;
                }
                OnPropertyChanged("IsConnectedC12");
            }
        }

        public bool DrawNormals
        {
            get { return _drawNormals; }
            set
            {
                lock (_locker)
                {
                    _drawNormals = value;
                }
                OnPropertyChanged("DrawNormals");
            }
        }

        public bool WriteC12
        {
            get { return _writeC12; }
            set
            {
                lock (_locker)
                {
                    _writeC12 = value;
                }
                OnPropertyChanged("WriteC12");
            }
        }

        public bool AutoC11
        {
            get { return _autoC11; }
            set
            {
                lock (_locker)
                {
                    _autoC11 = value;
                }
                OnPropertyChanged("AutoC11");
            }
        }

        public bool Input
        {
            get { return _input; }
            set
            {
                // Unlike the other switches, the camera call and the notification both run while
                // _locker is held. Camera must be non-null; XViewRender.Initialize sets Input only
                // after CreateCamera has confirmed a camera.
                lock (_locker)
                {
                    _input = value;
                    XViewRender.Instance.Camera.SetInputEnabled(value);
                    OnPropertyChanged("Input");
                }
            }
        }

        public bool C11WaitAnswer
        {
            get { return Interlocked.Read(ref _c11WaitAnswer) == 1; }
            set
            {
                // True is stored as 1 and false as 0; the getter treats only 1 as true.
                Interlocked.Exchange(ref _c11WaitAnswer, value ? 1 : 0);
                OnPropertyChanged("C11WaitAnswer");
            }
        }

        public bool DebugC11
        {
            get { return Interlocked.Read(ref _debugC11) == 1; }
            set
            {
                // While C11WaitAnswer is true the assignment is dropped and no notification is
                // raised. For example, if DebugC11 is false, setting it to true while waiting
                // leaves it false.
                if (C11WaitAnswer)
                {
                    return;
                }
                Interlocked.Exchange(ref _debugC11, value ? 1 : 0);
                OnPropertyChanged("DebugC11");
            }
        }

        /// <summary>
        /// The camera coordinates are written without the lock or Interlocked, unlike the switches
        /// above.
        /// </summary>
        public double CamLatitude
        {
            get { return _camLatitude; }
            set
            {
                _camLatitude = value;
                OnPropertyChanged("CamLatitude");
            }
        }

        public double CamLongitude
        {
            get { return _camLongitude; }
            set
            {
                _camLongitude = value;
                OnPropertyChanged("CamLongitude");
            }
        }

        public double CamAltitude
        {
            get { return _camAltitude; }
            set
            {
                _camAltitude = value;
                OnPropertyChanged("CamAltitude");
            }
        }
    }
}
