/*
 * Holds one GNSS measurement record: codes and counts as uint, a flag, begin and end times in UTC,
 * and sixteen double values. The default constructor marks every value as unset, and the copy
 * constructor takes all fields from another record. Write puts the fields into a
 * RALVITECMessageBlockWrite in a fixed order, and DataLength states the size of that order.
 */
using System;

namespace RALVITEC
{
    public class GNSSMessungStruct
    {
        public uint uiMethode;
        public uint uiAufstellung;
        public uint uiReferenzstationID;
        public uint uiMessungen;
        public bool oKeineMessung;

        public DateTime tUTCBeginn;
        public DateTime tUTCEnde;

        public double dBreite;
        public double dLaenge;
        public double dHoehe;
        public double dQB;
        public double dQL;
        public double dQP;
        public double dQH;
        public double dQ3D;
        public double dHDOP;
        public double dVDOP;
        public double dTDOP;
        public double dPDOP;
        public double dGDOP;
        public double dKorrekturdatenalter;
        public double dUndulation;
        public double dMessintervall;

        /// <summary>
        /// Unset means 0 for the uint fields, false for the flag, DateTime.MinValue for the times
        /// and NaN for every double, so a missing double can be told apart from a measured 0.
        /// </summary>
        public GNSSMessungStruct()
        {
            uiMethode = 0;
            uiAufstellung = 0;
            uiReferenzstationID = 0;
            uiMessungen = 0;
            oKeineMessung = false;

            tUTCBeginn = DateTime.MinValue;
            tUTCEnde = DateTime.MinValue;

            dBreite = double.NaN;
            dLaenge = double.NaN;
            dHoehe = double.NaN;
            dQB = double.NaN;
            dQL = double.NaN;
            dQP = double.NaN;
            dQH = double.NaN;
            dQ3D = double.NaN;
            dHDOP = double.NaN;
            dVDOP = double.NaN;
            dTDOP = double.NaN;
            dPDOP = double.NaN;
            dGDOP = double.NaN;
            dKorrekturdatenalter = double.NaN;
            dUndulation = double.NaN;
            dMessintervall = double.NaN;
        }

        /// <summary>
        /// Every field is a value type, so the copy shares nothing with obQuelle afterwards; a null
        /// obQuelle throws NullReferenceException.
        /// </summary>
        public GNSSMessungStruct(GNSSMessungStruct obQuelle)
        {
            uiMethode = obQuelle.uiMethode;
            uiAufstellung = obQuelle.uiAufstellung;
            uiReferenzstationID = obQuelle.uiReferenzstationID;
            uiMessungen = obQuelle.uiMessungen;
            oKeineMessung = obQuelle.oKeineMessung;

            tUTCBeginn = obQuelle.tUTCBeginn;
            tUTCEnde = obQuelle.tUTCEnde;

            dBreite = obQuelle.dBreite;
            dLaenge = obQuelle.dLaenge;
            dHoehe = obQuelle.dHoehe;
            dQB = obQuelle.dQB;
            dQL = obQuelle.dQL;
            dQP = obQuelle.dQP;
            dQH = obQuelle.dQH;
            dQ3D = obQuelle.dQ3D;
            dHDOP = obQuelle.dHDOP;
            dVDOP = obQuelle.dVDOP;
            dTDOP = obQuelle.dTDOP;
            dPDOP = obQuelle.dPDOP;
            dGDOP = obQuelle.dGDOP;
            dKorrekturdatenalter = obQuelle.dKorrekturdatenalter;
            dUndulation = obQuelle.dUndulation;
            dMessintervall = obQuelle.dMessintervall;
        }

        //  4 x uint, bool (auf 8 ausgerichtet), 2 x Datum, 16 x double
        public static int DataLength(bool oMitMittelwert)
        {
            // 16 + 8 + 16 + 128 = 168 bytes, counting 8 per date. This must match Write, which
            // writes exactly 4 uint, 1 bool, 2 DateTime and 16 double values.
            int iLength = 4 * 4 + 8 + 2 * 8 + 16 * 8;

            // true gives 2 * 168 = 336 bytes.
            if (oMitMittelwert) return 2 * iLength;
            return iLength;
        }

        /// <summary>
        /// This order is the order in the block. Adding, removing or reordering a field changes
        /// what the receiving side reads, and DataLength must change with it.
        /// </summary>
        public void Write(RALVITECMessageBlockWrite obWrite)
        {
            obWrite.UnsignedIntegerSet(uiMethode);
            obWrite.UnsignedIntegerSet(uiAufstellung);
            obWrite.UnsignedIntegerSet(uiReferenzstationID);
            obWrite.UnsignedIntegerSet(uiMessungen);
            obWrite.BooleanSet(oKeineMessung);

            obWrite.DateTimeSet(tUTCBeginn);
            obWrite.DateTimeSet(tUTCEnde);

            obWrite.DoubleSet(dBreite);
            obWrite.DoubleSet(dLaenge);
            obWrite.DoubleSet(dHoehe);
            obWrite.DoubleSet(dQB);
            obWrite.DoubleSet(dQL);
            obWrite.DoubleSet(dQP);
            obWrite.DoubleSet(dQH);
            obWrite.DoubleSet(dQ3D);
            obWrite.DoubleSet(dHDOP);
            obWrite.DoubleSet(dVDOP);
            obWrite.DoubleSet(dTDOP);
            obWrite.DoubleSet(dPDOP);
            obWrite.DoubleSet(dGDOP);
            obWrite.DoubleSet(dKorrekturdatenalter);
            obWrite.DoubleSet(dUndulation);
            obWrite.DoubleSet(dMessintervall);
        }
    }
}
