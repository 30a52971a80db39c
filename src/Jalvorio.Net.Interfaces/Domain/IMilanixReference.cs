using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Domain;

public interface IMilanixReference
{
    string CustomerNumber { get; set; }

    /// <summary>
    /// Id selects the field that Value returns; for example, Two gives CustomerNumber.
    /// </summary>
    ReferenceId Id { get; set; }

    string IdentificationNumber { get; set; }

    string KbaNumber { get; set; }

    string LicensePlate { get; set; }

    string OrderNumber { get; set; }

    /// <summary>
    /// The field that <see cref="Id"/> selects.
    /// </summary>
    string Value { get; }
}
