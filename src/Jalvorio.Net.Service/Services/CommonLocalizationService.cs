using System.Net;
using Jalvorio.Net.Resources;

namespace Jalvorio.Net.Service.Services;

/// <summary>
/// The texts of the components from <see cref="Translations"/>, in the current UI culture.
/// </summary>
public class CommonLocalizationService
{
    /// <summary>
    /// The text of the key; the key itself when there is no text for it.
    /// </summary>
    public string Get(string key)
    {
        // With Translations.Culture null, ResourceManager uses the current UI culture.
        return Translations.ResourceManager.GetString(key, Translations.Culture) ?? key;
    }

    /// <summary>
    /// The text of the key as HTML, its line breaks as &lt;br/&gt;.
    /// </summary>
    public string GetHtml(string key)
    {
        // Encoding comes first, so the inserted <br/> stays markup while a "<" inside the text is
        // escaped.
        return WebUtility.HtmlEncode(Get(key)).ReplaceLineEndings("<br/>");
    }
}
