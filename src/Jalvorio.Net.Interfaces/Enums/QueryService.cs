namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// Which records a service gets, by the kind of its DId.
/// </summary>
public enum QueryService
{
    // (DId = :DId)
    All,

    // (TypeId = '00000')
    Customer,

    // no condition: DId "*****"
    DataStorage,

    // (TypeId like 'M2M%')
    M2M,

    /// <summary>
    /// Aliases name the same four queries by the kind of DId they serve.
    /// </summary>
    TargetedRequest = All,
    SpecificDid = All,
    Polling = Customer,
    TypeIdDid = Customer,
    GenericDid = DataStorage,
    Responsible = M2M,
    M2MDid = M2M
}
