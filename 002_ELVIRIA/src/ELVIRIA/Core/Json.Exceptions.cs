using System;
using System.Linq;
using System.Text.Json;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Core
{
    public static partial class Json
    {
        public static JSON serialize<T>(T value) =>
            JSON.NewJSON(JsonSerializer.Serialize<T>(value, defaultSerializerOptions));

        /// <summary>
        /// Writes an exception as an object of its type and message, then the extra part that
        /// writeRest writes into the same object.
        /// </summary>
        internal static void writeExceptionObject(Utf8JsonWriter writer, Func<string, string> convertPropertyName, Exception exn, Action writeRest)
        {
            writer.WriteStartObject();
            writer.WriteString(convertPropertyName("Type"), exn.GetType().FullName);
            writer.WriteString(convertPropertyName("Message"), exn.Message);
            writeRest();
            writer.WriteEndObject();
        }

        internal sealed partial class ExceptionConverter
        {
            /// <summary>
            /// Reads back what Write writes: the message, the data entries as text, and the inner
            /// exceptions of an aggregate. The original exception type is not restored.
            /// </summary>
            public override Exception Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                using var document = JsonDocument.ParseValue(ref reader);
                return read(document.RootElement, options.PropertyNamingPolicy.ConvertName);
            }

            private static Exception read(JsonElement element, Func<string, string> convertPropertyName)
            {
                var message =
                    element.TryGetProperty(convertPropertyName("Message"), out var messageElement)
                        ? messageElement.GetString()
                        : null;
                var exn =
                    element.TryGetProperty(convertPropertyName("InnerExceptions"), out var inner)
                        ? new AggregateException(message, inner.EnumerateArray().Select(e => read(e, convertPropertyName)))
                        : new Exception(message);
                if (element.TryGetProperty(convertPropertyName("Data"), out var data) && data.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in data.EnumerateObject())
                    {
                        exn.Data[property.Name] =
                            property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText();
                    }
                }
                return exn;
            }
        }
    }
}
