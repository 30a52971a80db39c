/*
 * Provides shared Newtonsoft.Json settings for the M2m models: $id, $ref and $type are not treated
 * as metadata, date-like strings stay strings during token parsing, and ISO dates without an
 * offset are read as UTC.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Globalization;

namespace Jalvorio.Net.Service.Model
{
    internal static class Converter
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
            }
        };
    }
}
