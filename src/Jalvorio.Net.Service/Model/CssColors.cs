/*
 * Holds CSS class names for theme colours as static strings, pairing each colour with a darker
 * variant, plus three extra palette classes.
 */
namespace Jalvorio.Net.Service.Model;

public static class CssColors
{
    public static string Primary = "rz-color-primary";
    public static string Secondary = "rz-color-secondary";
    public static string Info = "rz-color-info";
    public static string Success = "rz-color-success";
    public static string Warning = "rz-color-warning";
    public static string Danger = "rz-color-danger";
    /// <summary>
    /// Base uses numbered shade 400 and BaseDark uses shade 700, rather than a -darker suffix like
    /// the other colours.
    /// </summary>
    public static string Base = "rz-color-base-400";
    public static string PrimaryDark = "rz-color-primary-darker";
    public static string SecondaryDark = "rz-color-secondary-darker";
    public static string InfoDark = "rz-color-info-darker";
    public static string SuccessDark = "rz-color-success-darker";
    public static string WarningDark = "rz-color-warning-darker";
    public static string DangerDark = "rz-color-danger-darker";
    public static string BaseDark = "rz-color-base-700";
    /// <summary>
    /// These strings contain no placeholders, so the $ prefix leaves them equal to plain literals.
    /// </summary>
    public static string AsaDarkBlue = $"asa-dark-blue";
    public static string AsaLightBlue = $"asa-light-blue";
    public static string WelvalixLightBlue = "welvalix-light-blue";
}
