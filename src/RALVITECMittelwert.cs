/*
 * Accumulates a weighted mean of values with given deviations. Each value is weighted by the
 * constant divided by its squared deviation. The class reports the count, the mean and the mean's
 * deviation, and Clear starts over.
 */
using System;

namespace RALVITEC
{
    public class RALVITECMittelwert
    {
        private double dGewichtskonstante;
        private uint uiCount;
        private double dSummeGewichtWert;
        private double dSummeGewichtVarianz;
        private double dSummeGewicht;

        public RALVITECMittelwert(double _dGewichtskonstante)
        {
            dGewichtskonstante = _dGewichtskonstante;
            Clear();
        }

        public void Clear()
        {
            uiCount = 0;
            dSummeGewichtWert = 0;
            dSummeGewichtVarianz = 0;
            dSummeGewicht = 0;
        }

        public bool Add(double dWert, double dAbweichung)
        {
            // NaN inputs are rejected, and so are deviations whose square is below 1e-10, because
            // the weight divides by that square.
            if (double.IsNaN(dWert) || 
                double.IsNaN(dAbweichung) || 
                Math.Abs(dAbweichung * dAbweichung) < 1e-10) return false;

            // Example with constant 1: value 10 with deviation 1 gets weight 1, and value 12 with
            // deviation 2 gets weight 0.25, so the mean is 13 / 1.25 = 10.4.
            double dGewicht = dGewichtskonstante / (dAbweichung * dAbweichung);
            
            uiCount++;
            dSummeGewichtWert += dGewicht * dWert;
            dSummeGewichtVarianz += dGewicht * dGewicht * dAbweichung * dAbweichung;
            dSummeGewicht += dGewicht;
            return true;
        }

        public uint Anzahl { get { return uiCount; } }               

        public double Mittelwert 
        { 
            get 
            {
                if (uiCount == 0 || Math.Abs(dSummeGewicht) < 1e-10) return double.NaN;

                return dSummeGewichtWert / dSummeGewicht; 
            } 
        }

        public double Abweichung 
        { 
            get 
            {
                if (uiCount == 0 || Math.Abs(dSummeGewicht) < 1e-10) return double.NaN;

                // By the weights' definition this equals sqrt(constant / sum of weights). For the
                // example above it is sqrt(1.25 / 1.5625) ≈ 0.894.
                return Math.Sqrt(dSummeGewichtVarianz / (dSummeGewicht * dSummeGewicht)); 
            } 
        }    
    }
}
