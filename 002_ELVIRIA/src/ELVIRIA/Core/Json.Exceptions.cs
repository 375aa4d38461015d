using System;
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
            /// <summary>Exceptions are only written: nothing reads one back.</summary>
            public override Exception Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
                throw new NotSupportedException("Reading an exception from JSON is not supported.");
        }
    }
}
