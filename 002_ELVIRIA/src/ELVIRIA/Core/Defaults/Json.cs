/*
 * Holds one serializer options instance that the core options factory builds once and everything
 * else shares.
 */
using System.Text.Json;

namespace ELVIRIA.Core.Defaults
{
    internal static class Json
    {
        internal static readonly JsonSerializerOptions defaultSerializerOptions =
            ELVIRIA.Core.Json.createDefaultSerializerOptions();
    }
}
