using System.ComponentModel;
using Talmerel.Xor.Common;

namespace XView
{
    public class C11Wrapper : INotifyPropertyChanged
    {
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
            set
            {
                _c11Data.Vect_Sost.X = value;
                OnPropertyChnaged("X");
            }
        }

        public double Y
        {
            get => _c11Data.Vect_Sost.Y;
            set
            {
                _c11Data.Vect_Sost.Y = value;
                OnPropertyChnaged("Y");
            }
        }

        public double Z
        {
            get => _c11Data.Vect_Sost.Z;
            set
            {
                _c11Data.Vect_Sost.Z = value;
                OnPropertyChnaged("Z");
            }
        }

        public double X_cu
        {
            get => _c11Data.X_cu;
            set
            {
                _c11Data.X_cu = value;
                OnPropertyChnaged("X_cu");
            }
        }

        public double Y_cu
        {
            get => _c11Data.Y_cu;
            set
            {
                _c11Data.Y_cu = value;
                OnPropertyChnaged("Y_cu");
            }
        }

        public double Z_cu
        {
            get => _c11Data.Z_cu;
            set
            {
                _c11Data.Z_cu = value;
                OnPropertyChnaged("Z_cu");
            }
        }

        public double phi_tp
        {
            get => _c11Data.phi_tp;
            set
            {
                _c11Data.phi_tp = value;
                OnPropertyChnaged("phi_tp");
            }
        }

        public double lamda_tp
        {
            get => _c11Data.lamda_tp;
            set
            {
                _c11Data.lamda_tp = value;
                OnPropertyChnaged("lamda_tp");
            }
        }

        public double phi_to
        {
            get => _c11Data.phi_to;
            set
            {
                _c11Data.phi_to = value;
                OnPropertyChnaged("phi_to");
            }
        }

        public double lamda_to
        {
            get => _c11Data.lamda_to;
            set
            {
                _c11Data.lamda_to = value;
                OnPropertyChnaged("lamda_to");
            }
        }

        public double Alfa
        {
            get => _c11Data.DNA.Alfa;
            set
            {
                _c11Data.DNA.Alfa = value;
                OnPropertyChnaged("Alfa");
            }
        }

        public double Betta
        {
            get => _c11Data.DNA.Betta;
            set
            {
                _c11Data.DNA.Betta = value;
                OnPropertyChnaged("Betta");
            }
        }

        public uint lDetailTer
        {
            get => _c11Data.lDetailTer;
            set
            {
                _c11Data.lDetailTer = value;
                OnPropertyChnaged("lDetailTer");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChnaged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
