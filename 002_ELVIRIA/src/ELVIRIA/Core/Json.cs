/*
 * Builds the JSON serializer settings used across the program and deserializes JSON values with
 * them, by a type known at compile time or one given at run time. The default settings camel-case
 * property names and register converters for enums, exceptions, NuGet versions, files, SHA-512
 * digests and F# unions. The defaults are built once in the Defaults class and reached through
 * defaultSerializerOptions. Exceptions are written as objects whose extra properties depend on the
 * exception. Aggregate exceptions are flattened first; other exceptions add either their Data
 * dictionary or their properties named Data followed by digits.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using NuGet.Versioning;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Core
{
    public static partial class Json
    {
        /// <summary>
        /// Returns a closure bound to one writer and one options instance, so repeated values such
        /// as inner exceptions go through the same converters.
        /// </summary>
        internal static Action<T> write<T>(Utf8JsonWriter writer, JsonSerializerOptions options) =>
            value => JsonSerializer.Serialize<T>(writer, value, options);

        public static JsonSerializerOptions createDefaultSerializerOptions()
        {
            var jsonNamingPolicy = JsonNamingPolicy.CamelCase;

            var options =
                new JsonSerializerOptions
                {
                    PropertyNamingPolicy = jsonNamingPolicy
                };

            // Matches names such as Data0 or Data12, but not a bare Data or DataX.
            var dataPropertyNameRegex = new Regex("^Data\\d+$");

            // System.Text.Json picks the first registered converter that can handle a type, so
            // this list sets which converter wins.
            options.Converters.Add(new JsonStringEnumConverter());
            options.Converters.Add(new ExceptionConverter(dataPropertyNameRegex));
            options.Converters.Add(new NuGetVersionConverter());
            options.Converters.Add(new FileInfoConverter());
            options.Converters.Add(new Sha512Converter());
            // Unions are written with an internal tag whose names pass through the same policy,
            // giving "case" and "fields". Options and single-case unions are written as their bare
            // contents.
            options.Converters.Add(
                new JsonFSharpConverter(
                    JsonUnionEncoding.InternalTag
                        | JsonUnionEncoding.NamedFields
                        | JsonUnionEncoding.UnwrapOption
                        | JsonUnionEncoding.UnwrapSingleCaseUnions,
                    jsonNamingPolicy.ConvertName("Case"),
                    jsonNamingPolicy.ConvertName("Fields"),
                    null,
                    null,
                    true,
                    false,
                    false));

            return options;
        }

        /// <summary>
        /// Each access returns the same shared instance rather than building new options.
        /// </summary>
        internal static JsonSerializerOptions defaultSerializerOptions =>
            Defaults.Json.defaultSerializerOptions;

        public static Value deserializeWith<Value>(
            JsonSerializerOptions serializerOptions,
            JSON json)
        {
            return JsonSerializer.Deserialize<Value>(json.Item, serializerOptions);
        }

        public static Value deserialize<Value>(JSON json)
        {
            // A JSON value equal to one wrapping "{}" skips the serializer and yields default,
            // which is null for reference types and zero for numeric types.
            if (json.Equals(JSON.NewJSON("{}")))
            {
                return default;
            }

            return deserializeWith<Value>(defaultSerializerOptions, json);
        }

        public static object deserializeAtRuntimeWith(
            Type type,
            JsonSerializerOptions serializerOptions,
            JSON json)
        {
            return JsonSerializer.Deserialize(json.Item, type, serializerOptions);
        }

        public static object deserializeAtRuntime(Type type, JSON json)
        {
            return deserializeAtRuntimeWith(type, defaultSerializerOptions, json);
        }

        internal sealed partial class ExceptionConverter : JsonConverter<Exception>
        {
            public Regex dataPropertyNameRegex;

            internal ExceptionConverter(Regex dataPropertyNameRegex)
            {
                this.dataPropertyNameRegex = dataPropertyNameRegex;
            }

            public override void Write(Utf8JsonWriter writer, Exception value, JsonSerializerOptions options)
            {
                // Names are converted with the caller's policy, so with the defaults
                // "InnerExceptions" is written as "innerExceptions".
                Func<string, string> convertPropertyName = options.PropertyNamingPolicy.ConvertName;

                if (value is AggregateException aggregateException)
                {
                    // Flatten lifts the inner exceptions of nested aggregates into one list before
                    // they are counted.
                    var exn = aggregateException.Flatten();
                    switch (exn.InnerExceptions.Count)
                    {
                        case 0:
                            writeExceptionObject(writer, convertPropertyName, exn, () => { });
                            return;
                        case 1:
                            // A single inner exception is written in place of the aggregate,
                            // passing through this converter again.
                            JsonSerializer.Serialize<Exception>(writer, exn.InnerException, options);
                            return;
                        default:
                            writeExceptionObject(writer, convertPropertyName, exn, () =>
                            {
                                var writeInner = write<Exception>(writer, options);
                                writer.WriteStartArray(convertPropertyName("InnerExceptions"));
                                foreach (var inner in exn.InnerExceptions)
                                {
                                    writeInner(inner);
                                }
                                writer.WriteEndArray();
                            });
                            return;
                    }
                }

                // A non-empty Data dictionary takes precedence, and the reflected DataN properties
                // are then not written.
                if (value.Data.Count > 0)
                {
                    writeExceptionObject(writer, convertPropertyName, value, () =>
                    {
                        // The dictionary is serialized as the value of the "data" property.
                        writer.WritePropertyName(convertPropertyName("Data"));
                        JsonSerializer.Serialize(writer, value.Data, options);
                    });
                    return;
                }

                writeExceptionObject(writer, convertPropertyName, value, () =>
                {
                    // Reflection finds the public properties whose names match the regex, on the
                    // exception's runtime type.
                    var dataProperties =
                        Array.FindAll(
                            value.GetType().GetProperties(),
                            property => dataPropertyNameRegex.IsMatch(property.Name));

                    // A lone match is written as "data", so Data1 alone becomes "data". With Data0
                    // and Data1 each keeps its own name, giving "data0" and "data1".
                    Func<PropertyInfo, string> toPropName =
                        dataProperties.Length == 1
                            ? (Func<PropertyInfo, string>)(_ => "Data")
                            : (prop => prop.Name);

                    foreach (var prop in dataProperties)
                    {
                        writer.WritePropertyName(convertPropertyName(toPropName(prop)));
                        // Values are serialized as object, so their runtime type chooses the
                        // converter.
                        write<object>(writer, options)(prop.GetValue(value));
                    }
                });
            }
        }

        internal sealed class NuGetVersionConverter : JsonConverter<NuGetVersion>
        {
            public override NuGetVersion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                return new NuGetVersion(reader.GetString());
            }

            public override void Write(Utf8JsonWriter writer, NuGetVersion value, JsonSerializerOptions options)
            {
                // OriginalVersion is the text the version was parsed from, so "1.0" stays "1.0"
                // rather than being normalized.
                writer.WriteStringValue(value.OriginalVersion);
            }
        }

        internal sealed class FileInfoConverter : JsonConverter<System.IO.FileInfo>
        {
            public override System.IO.FileInfo Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // A relative path is resolved against the current directory when the FileInfo is
                // built.
                return new System.IO.FileInfo(reader.GetString());
            }

            public override void Write(Utf8JsonWriter writer, System.IO.FileInfo value, JsonSerializerOptions options)
            {
                // FullName is the absolute path, so the string read back names the same file.
                writer.WriteStringValue(value.FullName);
            }
        }

        internal sealed class Sha512Converter : JsonConverter<Sha512>
        {
            public override Sha512 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // Hyphens are dropped and letters lowered, so "AB-CD" becomes "abcd".
                return Sha512.NewSha512(
                    reader.GetString()
                        .Replace("-", "")
                        .ToLowerInvariant());
            }

            public override void Write(Utf8JsonWriter writer, Sha512 sha512, JsonSerializerOptions options)
            {
                // The stored string is written as is, so reading it back leaves it unchanged.
                writer.WriteStringValue(sha512.Item);
            }
        }
    }
}
