/*
 * Collects timestamped INFO and ERROR lines in one growing in-memory buffer and raises
 * PropertyChanged for Message after each line; Message returns the whole text.
 */
using System;
using System.ComponentModel;
using System.Text;
using Telbedor.Common;

namespace XView.MVVM
{
    internal class WpfLog : Singleton<WpfLog>, INotifyPropertyChanged
    {
        private readonly StringBuilder _log;
        private object _locker;

        protected WpfLog()
        {
            _log = new StringBuilder();
            _locker = new object();
        }

        public string Message
        {
            // Each read builds a new string of the entire log under the lock.
            get { lock (_locker) { return _log.ToString(); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Info(string message)
        {
            lock (_locker)
            {
                // {0} formats the time to the second and {1} appends the milliseconds from a
                // separate DateTime.Now read. The event fires inside the lock, which is reentrant,
                // so a handler on this thread can still read Message.
                _log.AppendLine(string.Format("{0}.{1} <|INFO|>: {2}", DateTime.Now, DateTime.Now.Millisecond, message));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Message"));
            }
        }

        public void Error(string message)
        {
            lock (_locker)
            {
                _log.AppendLine(string.Format("{0}.{1} <|ERROR|>: {2}", DateTime.Now, DateTime.Now.Millisecond, message));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Message"));
            }
        }
    }
}
