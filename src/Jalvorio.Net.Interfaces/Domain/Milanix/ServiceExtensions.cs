/*
 * Classifies a service by its DId string using suffixes, the five characters at index 5, or exact
 * identifiers. GetServiceType checks only the three exact identifiers, in order, and treats any
 * other DId as a customer service without consulting the suffix predicates.
 */
namespace Jalvorio.Net.Infrastructure;

using Jalvorio.Net.Interfaces.Enums;

public static class ServiceExtensions
{
    public static bool IsCustomerService(this string did) => did.EndsWith("00000");

    /// <summary>
    /// DIds shorter than ten characters make Substring throw ArgumentOutOfRangeException, whereas
    /// the other predicates just return false.
    /// </summary>
    public static bool IsM2MService(this string did) => did.Substring(5, 5).StartsWith("M2M");

    public static bool IsDataStorageService(this string did) => did.EndsWith("*****");

    public static bool IsNotificationService(this string did) => did.EndsWith("_NTFY");

    public static bool IsLiveStreamService(this string did) => did.Equals("LIVESTREAM");

    public static bool IsM2MKeyTransmissionService(this string did) => did.Equals("NETMNKTM2M");

    public static bool IsPrivateKeyService(this string did) => did.Equals("NETMNPRKEY");

    public static bool IsLocationTriggerService(this string did) => did.Equals("NETMNLOCTR");

    public static ServiceType GetServiceType(this string did)
    {
        if (did.IsM2MKeyTransmissionService())
        {
            return ServiceType.M2MKeyTransmission;
        }
        else if (did.IsPrivateKeyService())
        {
            return ServiceType.PrivateKey;
        }
        else if (did.IsLocationTriggerService())
        {
            return ServiceType.LocationTrigger;
        }
        else
        {
            return ServiceType.CustomerService;
        }
    }
}
