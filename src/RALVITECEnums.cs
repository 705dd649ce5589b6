/*
 * Fixed uint codes for camera types, camera capabilities, laser modes, reflector types and a
 * three-state setting, plus one internal averaging-mode set; every member has an explicit number,
 * so each code stays stable no matter how members are ordered.
 */
namespace RALVITEC
{
    /// <summary>
    /// Internal, so it is not part of the public value sets below.
    /// </summary>
    internal enum BTSIGNSSMittelungsart : uint { maUnbekannt = 0, maEpochen = 1, maStatisch = 2, maPoletipStatisch = 3, maRoving = 4 }

    #region Enums

    public enum RALVITECPolarKameraTyp : uint
    {
        Unbekannt   = 0,
        Standard    = 1,
        Laser       = 2,
        Uebersicht  = 3,
        Messung     = 4,
        Teleskop    = 5,
        Lot         = 6
    };

    /// <summary>
    /// Members are single bits and can be combined, e.g. Positionierung | Fokus gives 5; Keine (0)
    /// means no bit is set.
    /// </summary>
    [System.Flags]
    public enum RALVITECPolarKameraEigenschaft : uint
    {
        Keine                               = 0,
        Positionierung                      = 1,
        Bildmenge                           = 2,
        Fokus                               = 4,
        FadenkreuzHauptpunkt                = 8,
        /// <summary>
        /// Hex 0x10 is the next bit after 8, i.e. 16.
        /// </summary>
        TargetLaserPointerAdvancedKonflikt  = 0x10
    };

    public enum RALVITECPolarLaserOperationMode : uint
    {
        lomAus                  = 0,
        lomWenigLicht           = 1,
        lomStandard             = 2,
        lomLangstreckenBlinken  = 3
    };

    public enum RALVITECPolarReflektortyp : uint
    {
        rtUnbekannt             = 0,
        rtReflektorlos          = 1,
        rtReflektorRund         = 2,
        rtReflektorMini         = 3,
        rtReflektorFolie        = 4,
        rtReflektor360          = 5,
        rtReflektorMini360      = 6,
        rtReflektorMini0mm      = 7,
        rtReflektorHDS          = 8
    };

    public enum RALVITECPolarTILStatus : uint
    {
        tilAus      = 0,
        tilAn       = 1,
        tilLangsam  = 2
    };
    #endregion
}
