using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Domain;

/// <summary>
/// Build domain objects through this factory rather than with new. The overloads taking a header
/// start from that header.
/// </summary>
public interface IMilanixDomainFactory
{
    IMilanixBase GetBase();

    IMilanixBase GetBase(IMilanixHeader header);

    IMilanixBlob GetBlob();

    IMilanixBlob GetBlob(IMilanixHeader header);

    IMilanixData GetData();

    IMilanixData GetData(IMilanixHeader header);

    /// <summary>
    /// Unlike MilanixDomainFactory, this interface has no GetHeader overload that copies a header.
    /// </summary>
    IMilanixHeader GetHeader();

    /// <summary>
    /// ipAddress and guid may be null, but hostName may not.
    /// </summary>
    IJalvorioInternalData GetJalvorioInternalData(string? ipAddress, string? guid, string hostName, bool ourInstance);

    IMilanixLogin GetLogin();

    IMilanixLogin GetLogin(IMilanixHeader header);

    IMilanixMessage GetMessage();

    IMilanixMessage GetMessage(IMilanixHeader header);

    /// <summary>
    /// A protocol message to send: its text by number and severity, <paramref name="param"/> filled in where the text has a place for it.
    /// </summary>
    IMilanixMessage GetMessage(int messageNumber, MessageSeverity severity, string param = "");

    IMilanixReady GetReady();

    IMilanixReady GetReady(IMilanixHeader header);
}
