/*
 * Exposes fields of a wrapped C11 record as properties that raise change notifications. Each
 * getter reads the field, and each setter writes the field into the record and then raises
 * PropertyChanged with the property's name. X, Y and Z go through Vect_Sost, Alfa and Betta go
 * through DNA, and the others map to same-named fields of C11 itself. Edits made to the record
 * without going through these setters raise no notification.
 */
using System.ComponentModel;
using Talmerel.Xor.Common;

namespace XView
{
    public class C11Wrapper : INotifyPropertyChanged
    {
        /// <summary>
        /// Set only by the constructor; every property below reads and writes through this field.
        /// </summary>
        private C11 _c11Data;

        public C11Wrapper(C11 c11Data)
        {
            _c11Data = c11Data;
        }

        public C11 C11
        {
            get { return _c11Data; }
        }

        public double X
        {
            get => _c11Data.Vect_Sost.X;
            // The notification follows the write and is raised even when the new value equals the
            // old one; every other setter here behaves the same way.
            set
            {
                _c11Data.Vect_Sost.X = value;
                OnPropertyChanged("X");
            }
        }

        public double Y
        {
            get => _c11Data.Vect_Sost.Y;
            set
            {
                _c11Data.Vect_Sost.Y = value;
                OnPropertyChanged("Y");
            }
        }

        public double Z
        {
            get => _c11Data.Vect_Sost.Z;
            set
            {
                _c11Data.Vect_Sost.Z = value;
                OnPropertyChanged("Z");
            }
        }

        public double X_cu
        {
            get => _c11Data.X_cu;
            set
            {
                _c11Data.X_cu = value;
                OnPropertyChanged("X_cu");
            }
        }

        public double Y_cu
        {
            get => _c11Data.Y_cu;
            set
            {
                _c11Data.Y_cu = value;
                OnPropertyChanged("Y_cu");
            }
        }

        public double Z_cu
        {
            get => _c11Data.Z_cu;
            set
            {
                _c11Data.Z_cu = value;
                OnPropertyChanged("Z_cu");
            }
        }

        public double phi_tp
        {
            get => _c11Data.phi_tp;
            set
            {
                _c11Data.phi_tp = value;
                OnPropertyChanged("phi_tp");
            }
        }

        public double lamda_tp
        {
            get => _c11Data.lamda_tp;
            set
            {
                _c11Data.lamda_tp = value;
                OnPropertyChanged("lamda_tp");
            }
        }

        public double phi_to
        {
            get => _c11Data.phi_to;
            set
            {
                _c11Data.phi_to = value;
                OnPropertyChanged("phi_to");
            }
        }

        public double lamda_to
        {
            get => _c11Data.lamda_to;
            set
            {
                _c11Data.lamda_to = value;
                OnPropertyChanged("lamda_to");
            }
        }

        /// <summary>
        /// Alfa and Betta read and write through the nested DNA member rather than through fields
        /// of C11 directly.
        /// </summary>
        public double Alfa
        {
            get => _c11Data.DNA.Alfa;
            set
            {
                _c11Data.DNA.Alfa = value;
                OnPropertyChanged("Alfa");
            }
        }

        public double Betta
        {
            get => _c11Data.DNA.Betta;
            set
            {
                _c11Data.DNA.Betta = value;
                OnPropertyChanged("Betta");
            }
        }

        /// <summary>
        /// This is the only property typed uint; the rest are double.
        /// </summary>
        public uint lDetailTer
        {
            get => _c11Data.lDetailTer;
            set
            {
                _c11Data.lDetailTer = value;
                OnPropertyChanged("lDetailTer");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Listeners match on the exact string, so a name passed here that differs from its
        /// property leaves that property's listeners unrefreshed; with no subscribers the call does
        /// nothing.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
