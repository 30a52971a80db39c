namespace Jalvorio.Net.Kernel;

/// <summary>
/// Contains a list of invalid/blocked device IDs that should not be allowed.
/// </summary>
internal static class InvalidServices
{
    /// <summary>
    /// Array of device IDs that are considered invalid or blocked.
    /// </summary>
    internal static string[] InvalidDIds { get; } =
    [
        "          ", "AWNTX00000", "AWNTX*****", "AWNTP00000", "AWNTP*****", "AWNES00000", "AWNES*****",
        "AWNDX00000", "AWNDX*****", "AWNIX00000", "AWNIX*****", "LIVES00000", "LIVES*****", "AWNAX00000",
        "AWNAX*****", "AWNIJ00000", "AWNIJ*****", "----------", "_ACW_", "_ATU_", "_CDK_", "_FSD_",
        "_MMB_", "_SPX_", "_ZLS_", "ABBGH", "ACTIA", "ALTES", "ARXTS", "ASPSW", "ATAL_", "AWMBH", "BEDER",
        "BMTST", "BTECA", "CARCN", "CARDS", "CELTT", "DALNS", "DCMCG", "DCSCH", "DDATA", "DMLER", "DRNIX",
        "DRTBV", "EBNER", "EPIKO", "EYAL_", "FOGAM", "FRANK", "GEDOO", "ITEMB", "KOCH_", "KOMEC", "KTKON",
        "LIDER", "LTDTC", "LUEG_", "MODAT", "MTBD_", "MTRNC", "NAUTO", "NIGDI", "OAMTC", "OMNCN", "PRCAR",
        "PRDSS", "PREMD", "RB_BR", "RB_GR", "RB_RU", "REGTR", "RMRK_", "RSMNN", "RSVTC", "SCHNK", "SGKHK",
        "SICAM", "SIEME", "SMMLR", "SPACE", "TEAS_", "TENBV", "TIPRO", "TNVEC", "TOYOT", "TSCAN", "TTEST",
        "VIDCM", "VLKNL", "VW_AU", "_CPL_", "TRXTN", "_UCS_"
    ];
}
