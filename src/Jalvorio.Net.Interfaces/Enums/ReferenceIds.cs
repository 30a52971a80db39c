/*
 * Holds a single string constant, ValidIDs, in a static class needing no instance.
 */
namespace Jalvorio.Net.Interfaces.Enums;

public static class ReferenceIds
{
    public const string ValidIDs = "0123459RXCVLMK";
}
