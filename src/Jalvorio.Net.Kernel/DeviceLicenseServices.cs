namespace Jalvorio.Net.Kernel;

/// <summary>
/// Contains device license service information for various equipment manufacturers,
/// including brand names and support contact URLs.
/// </summary>
internal static class DeviceLicenseServices
{
    /// <summary>
    /// Array of license device IDs corresponding to various equipment manufacturers.
    /// </summary>
    internal static string[] LicenseDIds { get; } =
    [
        "X_X_X", "BOSCH", "BBRTH", "GUTMN", "_HGS_", "_AVL_", "MSNKY", "HOFMN", "_JBC_", "CARTC",
        "_SUN_", "BLHWK", "SNAPN", "BOXER", "JOSAM", "NUSSB", "STERT", "n/a", "n/a", "CRTSY",
        "MAHA_", "SLIFT", "HETRA", "n/a", "CAROL", "ECOTN", "_ATT_", "ASERV"
    ];

    /// <summary>
    /// Array of brand names corresponding to the license device IDs.
    /// </summary>
    internal static string[] LicenseBrands { get; } =
    [
        "", "Vendor One Ltd", "Vendor Two Ltd", "Vendor Three Ltd",
        "Vendor Three Ltd", "Vendor Four Ltd", "Vendor Five Ltd",
        "Vendor Six Ltd", "Vendor Seven", "Vendor Eight", "Vendor Nine", "Vendor Ten",
        "Vendor Six", "Vendor Twelve", "Vendor Thirteen", "Vendor Fourteen Ltd", "Vendor Fifteen Ltd",
        "", "", "Vendor Sixteen Ltd", "Vendor Seventeen Ltd",
        "Vendor Seventeen Ltd", "Vendor Seventeen Ltd", "",
        "Vendor Eighteen", "Vendor Nineteen Ltd",
        "Vendor Twenty Ltd", "Vendor Five Ltd"
    ];

    /// <summary>
    /// Array of support URLs corresponding to the license device IDs.
    /// </summary>
    internal static string[] SupportUrls { get; } =
    [
        "", "http://vendor-one.example", "https://vendor-two.example/",
        "http://vendor-three.example/service",
        "http://vendor-three.example/service",
        "http://vendor-fleet.example", "http://vendor-four.example/index.php?id=3377",
        "http://vendor-five.example/", "https://vendor-twentyone.example/",
        "http://vendor-seven.example/", "https://vendor-eight.example/de",
        "http://vendor-nine.example/", "http://vendor-ten.example/",
        "https://vendor-eleven.example/", "https://vendor-twelve.example/",
        "https://vendor-thirteen.example/", "https://vendor-fourteen.example/", "https://vendor-fifteen.example/", "", "",
        "https://vendor-sixteen.example", "https://vendor-seventeen.example/", "https://vendor-twentytwo.example/", "https://vendor-seventeen.example/",
        "", "https://vendor-eighteen.example/", "http://vendor-nineteen.example/", "https://vendor-twenty.example",
        "http://vendor-five.example/"
    ];
}
