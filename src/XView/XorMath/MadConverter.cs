/*
 * Converts C11 and C12 records between a local frame anchored at a station point and Earth-centred
 * coordinates handled by an engine converter. SetC11External stores the station (tp) and target
 * (to) latitude and longitude and derives the bearing from station to target. Every later
 * conversion reuses that station and bearing, so SetC11External must run first. The local frame
 * rotates Earth-centred axes so that one axis points outward through the station and the other two
 * are turned in the horizontal plane by the bearing. C11ToInternal and C12ToInternal map local
 * vectors to Earth-centred ones through geodetic coordinates, and C12ToExternal does the reverse.
 */
#region #using directives

using System;
using Talmerel.Maintance;
using Talmerel.Xor.Common;
using TypeLib.Talmerel;
using TypeLib.Talmerel.Maintance;

#endregion

namespace Talmerel.Xor
{
    internal class MadConverter
    {
        #region Данные и конструкторы

        // Большая полуось земного эллипсоида, м.
        private const double R = 6378136.0;

        // Сжатие земного эллипсоида.
        private const double e = 0.0033528037430194764;

        private SS _variables;
        public IConverter _converter;

        /// <summary>
        /// These fields are set only by SetC11External and are 0 before it runs. The bearing lies
        /// in [0, 2π) and, with _phi_tp and _lamda_tp, defines the local frame used by every
        /// conversion.
        /// </summary>
        private double _currDistance;
        private double _currBearing;
        private double _phi_tp;
        private double _lamda_tp;
        private double _phi_to;
        private double _lamda_to;

        /// <summary>
        /// Only C12ToExternal checks this flag; the constructor sets it to true.
        /// </summary>
        private bool _useMadConvertion;

        public MadConverter()
        {
            _useMadConvertion = true; 
        }

        /// <summary>
        /// Returns false when variables is null or GetIConverter returns null for InstanceName +
        /// "_Converter"; the conversion methods then return without changing their argument.
        /// </summary>
        public bool Initialize(SS variables)
        {
            _variables = variables;
            if (_variables == null)
            {
                return false;
            }
            _converter = _variables.GetIConverter(_variables.InstanceName + "_Converter");
            return _converter != null;
        }

        #endregion

        // Передача с11
        public void SetC11External(C11 c11)
        {
            // The values go straight into Math.Tan, Sin and Cos, so they are taken as radians.
            _phi_tp = c11.phi_tp;
            _lamda_tp = c11.lamda_tp;
            _phi_to = c11.phi_to;
            _lamda_to = c11.lamda_to;

            phiglam2DP(_phi_tp, _lamda_tp, _phi_to, _lamda_to, out _currDistance, out _currBearing);
        }

        public void C11ToInternal(ref C11 c11)
        {
            if (_converter == null) return;

            double phig, lam, H;
            // с11 -> Виде XR.
            XYZ2phiglamH(_currBearing, _phi_tp, _lamda_tp, c11.Vect_Sost.X, c11.Vect_Sost.Y, c11.Vect_Sost.Z, out phig, out lam, out H);
            // Each vector goes from the local frame to geodetic radians through XYZ2phiglamH, then
            // to degrees through RAD_DEG, then to Earth-centred coordinates through LLA2ECEF.
            // LLA2ECEF writes back into the same three locals it received as values.
            _converter.LLA2ECEF(phig * TypeLib.Constants.RAD_DEG, lam * TypeLib.Constants.RAD_DEG, H, ref phig, ref lam, ref H, false);
            c11.Vect_Sost.X = phig;
            c11.Vect_Sost.Y = lam;
            c11.Vect_Sost.Z = H;

            XYZ2phiglamH(_currBearing, _phi_tp, _lamda_tp, c11.X_cu, c11.Y_cu, c11.Z_cu, out phig, out lam, out H);
            _converter.LLA2ECEF(phig * TypeLib.Constants.RAD_DEG, lam * TypeLib.Constants.RAD_DEG, H, ref phig, ref lam, ref H, false);
            c11.X_cu = phig;
            c11.Y_cu = lam;
            c11.Z_cu = H;
        }

        // с12 -> Виде Вся земля.
        public void C12ToExternal(ref C12 c12)
        {
            if (!_useMadConvertion) return;
            if (_converter == null) return;

            // The locals start at zero because ECEF2LLA takes them by ref, and ref arguments must
            // be definitely assigned.
            double phig = 0, lam = 0, H = 0;

            if (c12.V != null)
            {
                for (int i = 0; i < c12.V.Length; i++)
                {
                    _converter.ECEF2LLA(c12.V[i].X, c12.V[i].Y, c12.V[i].Z, ref phig, ref lam, ref H);
                    // The angles from ECEF2LLA are scaled by 0.0174532925199433 (π/180), turning
                    // degrees into the radians phiglamH2XYZ uses. A null V is skipped and an empty
                    // one does nothing.
                    phiglamH2XYZ(_currBearing, _phi_tp, _lamda_tp, phig * 0.0174532925199433, lam * 0.0174532925199433, H, out phig, out lam, out H);
                    c12.V[i].SetVector(phig, lam, H);
                }
            }

            _converter.ECEF2LLA(c12.Header.Obs.EcefST.X, c12.Header.Obs.EcefST.Y, c12.Header.Obs.EcefST.Z, ref phig, ref lam, ref H);
            phiglamH2XYZ(_currBearing, _phi_tp, _lamda_tp, phig * 0.0174532925199433, lam * 0.0174532925199433, H, out phig, out lam, out H);
            c12.Header.Obs.EcefST.SetVector(phig, lam, H);

            // The local observer vector is turned straight back into geodetic form, so Latitude,
            // Longitude and Altitude reproduce the station values from ECEF2LLA, scaled by
            // RAD_DEG.
            XYZ2phiglamH(_currBearing, _phi_tp, _lamda_tp, phig, lam, H, out phig, out lam, out H);

            c12.Header.Obs.Latitude = phig * TypeLib.Constants.RAD_DEG;
            c12.Header.Obs.Longitude = lam * TypeLib.Constants.RAD_DEG;
            c12.Header.Obs.Altitude = H;

            // EcefTp goes through the same steps as EcefST and fills the Offset fields.
            _converter.ECEF2LLA(c12.Header.Obs.EcefTp.X, c12.Header.Obs.EcefTp.Y, c12.Header.Obs.EcefTp.Z, ref phig, ref lam, ref H);
            phiglamH2XYZ(_currBearing, _phi_tp, _lamda_tp, phig * 0.0174532925199433, lam * 0.0174532925199433, H, out phig, out lam, out H);
            c12.Header.Obs.EcefTp.SetVector(phig, lam, H);

            XYZ2phiglamH(_currBearing, _phi_tp, _lamda_tp, phig, lam, H, out phig, out lam, out H);

            c12.Header.Obs.OffsetLatitude = phig * TypeLib.Constants.RAD_DEG;
            c12.Header.Obs.OffsetLongitude = lam * TypeLib.Constants.RAD_DEG;
            c12.Header.Obs.OffsetAltitude = H;
        }

        // Виде Всю землю -> Виде XR.
        public void C12ToInternal(ref C12 c12)
        {
            if (_converter == null) return;

            double phig, lam, H;

            if (c12.V != null)
            {
                for (int i = 0; i < c12.V.Length; i++)
                {
                    XYZ2phiglamH(_currBearing, _phi_tp, _lamda_tp, c12.V[i].X, c12.V[i].Y, c12.V[i].Z, out phig, out lam, out H);

                    _converter.LLA2ECEF(phig * TypeLib.Constants.RAD_DEG, lam * TypeLib.Constants.RAD_DEG, H, ref phig, ref lam, ref H, false);
                    c12.V[i].SetVector(phig, lam, H);
                }
            }

            XYZ2phiglamH(_currBearing, _phi_tp, _lamda_tp, c12.Header.Obs.EcefST.X, c12.Header.Obs.EcefST.Y, c12.Header.Obs.EcefST.Z, out phig,
                out lam, out H);

            // Latitude and Longitude are stored first and then passed to LLA2ECEF, so EcefST is
            // rebuilt from the stored scaled angles and H.
            c12.Header.Obs.Latitude = phig * TypeLib.Constants.RAD_DEG;
            c12.Header.Obs.Longitude = lam * TypeLib.Constants.RAD_DEG;
            c12.Header.Obs.Altitude = H;

            _converter.LLA2ECEF(c12.Header.Obs.Latitude, c12.Header.Obs.Longitude, H, ref phig, ref lam, ref H, false);
            c12.Header.Obs.EcefST.SetVector(phig, lam, H);

            XYZ2phiglamH(_currBearing, _phi_tp, _lamda_tp, c12.Header.Obs.EcefTp.X, c12.Header.Obs.EcefTp.Y, c12.Header.Obs.EcefTp.Z, out phig,
                out lam, out H);

            c12.Header.Obs.OffsetLatitude = phig * TypeLib.Constants.RAD_DEG;
            c12.Header.Obs.OffsetLongitude = lam * TypeLib.Constants.RAD_DEG;
            c12.Header.Obs.OffsetAltitude = H;

            _converter.LLA2ECEF(c12.Header.Obs.OffsetLatitude, c12.Header.Obs.OffsetLongitude, H, ref phig, ref lam, ref H, false);

            c12.Header.Obs.EcefTp.SetVector(phig, lam, H);
        }

        // Перевод из геодезической системы координат (phig, lam, H) - в центральную XYZ
        private void phiglamH2XYZ(double p_c, double phig_st, double lam_st, double phig, double lam, double H,
            out double X, out double Y, out double Z)
        {
            // Формулы 6-9, 6-10, 6-11 ИКД СК33Э-0049 4-Я ВЕРСИЯ.
            // Переходим к приведенным широтам
            double y = Math.Atan(Math.Tan(phig) * (1 - e) * (1 - e));
            // The code sets tan y = (1 − e)^2 tan phig, which relates geodetic to geocentric
            // latitude on the ellipsoid, and x is the ellipsoid's distance from the centre in
            // direction y. With (1 − e)^2 ≈ 0.9933056, x = R at y = 0 and R(1 − e) ≈ 6356751 m at
            // y = ±90°.
            double x = R * (1 - e) / (Math.Sqrt((1 - e) * Math.Cos(y) * (1 - e) * Math.Cos(y) + Math.Sin(y) * Math.Sin(y)));

            double y_st = Math.Atan(Math.Tan(phig_st) * (1 - e) * (1 - e));
            double x_st = R * (1 - e) / (Math.Sqrt((1 - e) * Math.Cos(y_st) * (1 - e) * Math.Cos(y_st) + Math.Sin(y_st) * Math.Sin(y_st)));

            // The rows a1, a2 and a3 form an orthonormal matrix, with a1 pointing from the centre
            // through the station. With p_c = 0, a2 points east and a3 north, giving Y outward, Z
            // east and X north. For other p_c, X points along bearing p_c measured from north
            // toward east.
            double a11 = Math.Cos(y_st) * Math.Cos(lam_st);
            double a12 = Math.Cos(y_st) * Math.Sin(lam_st);
            double a13 = Math.Sin(y_st);

            double a21 = Math.Sin(p_c) * Math.Sin(y_st) * Math.Cos(lam_st) - Math.Cos(p_c) * Math.Sin(lam_st);
            double a22 = Math.Sin(p_c) * Math.Sin(y_st) * Math.Sin(lam_st) + Math.Cos(p_c) * Math.Cos(lam_st);
            double a23 = -Math.Sin(p_c) * Math.Cos(y_st);

            double a31 = -Math.Cos(p_c) * Math.Sin(y_st) * Math.Cos(lam_st) - Math.Sin(p_c) * Math.Sin(lam_st);
            double a32 = -Math.Cos(p_c) * Math.Sin(y_st) * Math.Sin(lam_st) + Math.Sin(p_c) * Math.Cos(lam_st);
            double a33 = Math.Cos(p_c) * Math.Cos(y_st);

            // H is added along the same centre direction as x, so the point sits at distance x + H
            // from the centre. No station position is subtracted, so the origin stays at the Earth
            // centre.
            double d1 = (x + H) * Math.Cos(y) * Math.Cos(lam);
            double d2 = (x + H) * Math.Cos(y) * Math.Sin(lam);
            double d3 = (x + H) * Math.Sin(y);

            // Components are assigned out of row order: row 1 becomes Y, row 2 becomes Z and row 3
            // becomes X.
            Y = a11 * d1 + a12 * d2 + a13 * d3;
            Z = a21 * d1 + a22 * d2 + a23 * d3;
            X = a31 * d1 + a32 * d2 + a33 * d3;
        }

        // Перевод из центральной XYZ системы координат в геодезическую (phig, lam, H)
        private void XYZ2phiglamH(double p_c, double phig_st, double lam_st, double X, double Y, double Z,
            out double phig, out double lam, out double H)
        {
            // Формулы 6-9, 6-10 ИКД СК33Э-0049 4-Я ВЕРСИЯ.
            // Переходим к приведенным широтам
            double y_st = Math.Atan(Math.Tan(phig_st) * Math.Pow((1 - e), 2));
            double x_st = R * (1 - e) / (Math.Pow(Math.Pow((1 - e) * Math.Cos(y_st), 2) + Math.Pow(Math.Sin(y_st), 2), 0.5));

            double a11 = Math.Cos(y_st) * Math.Cos(lam_st);
            double a12 = Math.Cos(y_st) * Math.Sin(lam_st);
            double a13 = Math.Sin(y_st);

            double a21 = Math.Sin(p_c) * Math.Sin(y_st) * Math.Cos(lam_st) - Math.Cos(p_c) * Math.Sin(lam_st);
            double a22 = Math.Sin(p_c) * Math.Sin(y_st) * Math.Sin(lam_st) + Math.Cos(p_c) * Math.Cos(lam_st);
            double a23 = -Math.Sin(p_c) * Math.Cos(y_st);

            double a31 = -Math.Cos(p_c) * Math.Sin(y_st) * Math.Cos(lam_st) - Math.Sin(p_c) * Math.Sin(lam_st);
            double a32 = -Math.Cos(p_c) * Math.Sin(y_st) * Math.Sin(lam_st) + Math.Sin(p_c) * Math.Cos(lam_st);
            double a33 = Math.Cos(p_c) * Math.Cos(y_st);

            // Multiplying by the transpose of the same orthonormal matrix undoes the rotation. The
            // outward component feeds atan2 to give y, and d1 and d2 give lam in (−π, π].
            double d1 = a11 * Y + a21 * Z + a31 * X;
            double d2 = a12 * Y + a22 * Z + a32 * X;


            double y = Math.Atan2(a13 * Y + a23 * Z + a33 * X, Math.Sqrt(d1 * d1 + d2 * d2));
            lam = Math.Atan2(d2, d1);

            // This reverses the latitude relation used in phiglamH2XYZ, and H is the distance from
            // the centre minus x. The method therefore exactly inverts phiglamH2XYZ whenever x + H
            // > 0 and the latitude lies strictly between the poles.
            phig = Math.Atan(Math.Tan(y) / Math.Pow((1 - e), 2));

            double x = R * (1 - e) / (Math.Pow(Math.Pow((1 - e) * Math.Cos(y), 2) + Math.Pow(Math.Sin(y), 2), 0.5));

            H = Math.Pow(X * X + Y * Y + Z * Z, 0.5) - x;
        }

        private void phiglam2DP(double phig_st, double lam_st, double phig, double lam, out double d, out double p)
        {
            // Формулы 6-6, 6-8, 6-11, 6-17 ИКД СК33Э-0049 4-Я ВЕРСИЯ.
            // Переходим к приведенным широтам
            double y_st = Math.Atan(Math.Tan(phig_st) * (1 - e) * (1 - e));
            double x_st = R * (1 - e) / (Math.Sqrt((1 - e) * Math.Cos(y_st) * (1 - e) * Math.Cos(y_st) + Math.Sin(y_st) * Math.Sin(y_st)));

            // The station and the target are both placed on the ellipsoid surface (H = 0) in
            // Earth-centred coordinates.
            double X_st = x_st * Math.Cos(y_st) * Math.Cos(lam_st);
            double Y_st = x_st * Math.Cos(y_st) * Math.Sin(lam_st);
            double Z_st = x_st * Math.Sin(y_st);

            double y = Math.Atan(Math.Tan(phig) * (1 - e) * (1 - e));
            double x = R * (1 - e) / (Math.Sqrt((1 - e) * Math.Cos(y) * (1 - e) * Math.Cos(y) + Math.Sin(y) * Math.Sin(y)));

            double X_t = x * Math.Cos(y) * Math.Cos(lam);
            double Y_t = x * Math.Cos(y) * Math.Sin(lam);
            double Z_t = x * Math.Sin(y);

            // курс по ортодромии
            double cosphi;
            // chisl is the cross product S × T dotted with the horizontal vector (Y_st, −X_st, 0),
            // and znam is the product of their lengths. Their ratio is therefore the cosine of the
            // angle between the normal of the plane through centre, station and target and that
            // vector.
            double chisl = (Y_st * Z_t - Z_st * Y_t) * Y_st - (-X_st * Z_t + X_t * Z_st) * X_st;

            double znam = Math.Sqrt(
                              (Y_st * Z_t - Z_st * Y_t) * (Y_st * Z_t - Z_st * Y_t) +
                              (-X_st * Z_t + X_t * Z_st) * (-X_st * Z_t + X_t * Z_st) +
                              (X_st * Y_t - X_t * Y_st) * (X_st * Y_t - X_t * Y_st)) * Math.Sqrt(Y_st * Y_st + X_st * X_st);

            // znam is 0 when station and target are collinear with the centre or the station lies
            // on the polar axis, giving 0. A ratio past ±1 is clamped through sign to an angle of
            // 0 or π. An eastern target, with lam − lam_st in [0, π) or below −π, keeps acos in
            // [0, π]; otherwise the result is 2π − acos. For example, lam − lam_st = −0.5 gives a
            // value above π. cosphi thus holds the angle itself.
            if (znam == 0) cosphi = 0;
            else if (Math.Abs(chisl / znam) >= 1) cosphi = Math.Acos(sign(chisl / znam));
            else if ((lam - lam_st) >= 0 && (lam - lam_st) < Math.PI || (lam - lam_st) < -Math.PI)
                cosphi = Math.Acos(chisl / znam);
            else cosphi = 2 * Math.PI - Math.Acos(chisl / znam);

            double p_c = cosphi;
            p = p_c;

            // Формулы 6-6, 6-8, 6-11 ИКД СК33Э-0049 4-Я ВЕРСИЯ.

            double a11 = Math.Cos(y_st) * Math.Cos(lam_st);
            double a12 = Math.Cos(y_st) * Math.Sin(lam_st);
            double a13 = Math.Sin(y_st);

            double a21 = Math.Sin(p_c) * Math.Sin(y_st) * Math.Cos(lam_st) - Math.Cos(p_c) * Math.Sin(lam_st);
            double a22 = Math.Sin(p_c) * Math.Sin(y_st) * Math.Sin(lam_st) + Math.Cos(p_c) * Math.Cos(lam_st);
            double a23 = -Math.Sin(p_c) * Math.Cos(y_st);

            double a31 = -Math.Cos(p_c) * Math.Sin(y_st) * Math.Cos(lam_st) - Math.Sin(p_c) * Math.Sin(lam_st);
            double a32 = -Math.Cos(p_c) * Math.Sin(y_st) * Math.Sin(lam_st) + Math.Sin(p_c) * Math.Cos(lam_st);
            double a33 = Math.Cos(p_c) * Math.Cos(y_st);

            // d11 and d13 are the target's components along the outward axis and the bearing axis.
            // atan2 of them gives the central angle toward the target, and x_st turns it into
            // metres of arc; for example, 0.01 rad with x_st near 6.37e6 m gives about 63,700 m.
            double d11 = a11 * X_t + a12 * Y_t + a13 * Z_t;
            double d13 = a31 * X_t + a32 * Y_t + a33 * Z_t;
            d = x_st * Math.Atan2(d13, d11);
        }

        /// <summary>
        /// Returns −1, 0 or 1. In phiglam2DP it only receives ratios of magnitude at least 1, so
        /// there it always yields ±1.
        /// </summary>
        private double sign(double a)
        {
            if (a == 0.0) return 0.0;
            return (a > 0.0) ? 1.0 : -1.0;
        }
    }
}
