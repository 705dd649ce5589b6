/*
 * Groups uint codes for GNSS measurement methods (1 to 5) and instrument-height handling (1 to 3).
 * As the group comments say, 0 means unknown, so no constant uses it.
 */
namespace RALVITEC
{
    public class RALVITECProtocol
    {
        //  GNSS Messmethode (0 = unbekannt)  :
        public const uint RALVITEC_GNSS_MESSMETHODE_MASCHINELL = 1;
        public const uint RALVITEC_GNSS_MESSMETHODE_RTK = 2;
        public const uint RALVITEC_GNSS_MESSMETHODE_RTK_NETZWERK = 3;
        public const uint RALVITEC_GNSS_MESSMETHODE_STAR = 4;
        public const uint RALVITEC_GNSS_MESSMETHODE_FLOAT = 5;

        //  GNSS Gerätehöhe-Handling (0 = unbekannt)  :
        public const uint RALVITEC_GNSS_GERAETEHOEHEHANDLING_IHOEHE = 1;
        public const uint RALVITEC_GNSS_GERAETEHOEHEHANDLING_BODENPUNKT = 2;
        public const uint RALVITEC_GNSS_GERAETEHOEHEHANDLING_BODENPUNKT_BAKEN = 3;
    }
}
