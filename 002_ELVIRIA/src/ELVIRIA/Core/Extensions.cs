/*
 * Helper functions that let C# work with F# core types: a disposable wrapper for scoped cleanup,
 * exception filtering, rethrow with the original stack kept, an async stream copy with a progress
 * callback, HTTP message snapshots for tracing with credentials masked, and enum membership
 * checks. Both ReadAsStringAsync overloads pass headers through hideAuthorizationHeaderValues,
 * which edits the message's own header collection. The async results are cold F# workflows built
 * with Delay, so nothing runs until they are started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;

namespace ELVIRIA.Core;

public static partial class Extensions   // augmentations
{
    /// <summary>
    /// Returns a handle whose Dispose runs f, so callers can tie cleanup to a using block.
    /// </summary>
    public static IDisposable defer(FSharpFunc<Unit, Unit> f) => new DeferredDisposable(f);

    /// <summary>
    /// Yields the outer exception, not an inner one, when condition matches it or, for an
    /// AggregateException, any of its inner exceptions; otherwise None. The aggregate itself is
    /// never passed to condition.
    /// </summary>
    public static FSharpOption<Exception> rethrowOuterIf(FSharpFunc<Exception, bool> condition, Exception exn) =>
        (exn is AggregateException aggr
            ? SeqModule.Exists<Exception>(condition, aggr.InnerExceptions)
            : condition.Invoke(exn))
        ? FSharpOption<Exception>.Some(exn)
        : null;

    public static bool IsOperationCanceledException(Exception exn) =>
        exn is OperationCanceledException;

    /// <summary>
    /// Rethrows exn with its original stack trace. The generic return lets it stand in an
    /// expression of any type, and the return below is never reached.
    /// </summary>
    public static T exnReraiseAs<T>(Exception exn) {
        ExceptionDispatchInfo.Capture(exn).Throw();
        return default;
    }

    public static FSharpAsync<Unit> CopyToAsync(Stream @this, Stream destination, FSharpFunc<int, Unit> reportBytesRead, [OptionalArgument] FSharpOption<int> bufferSize) {
        // The default buffer is 81920 bytes. It is allocated once when the workflow is built and
        // reused for every read.
        var buffer = new byte[Operators.DefaultArg<int>(bufferSize, 81920)];
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(unitVar => {
            // The flag is created inside Delay, so each run of the workflow gets its own loop
            // flag.
            bool moreBytesToRead = true;
            return ExtraTopLevelOperators.DefaultAsyncBuilder.While(FSharpFunc<Unit, bool>.FromConverter(guardVar => moreBytesToRead),
                ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(loopVar => {
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(CommonExtensions.AsyncRead(@this, buffer, FSharpOption<int>.Some(0), FSharpOption<int>.Some(buffer.Length)), FSharpFunc<int, FSharpAsync<Unit>>.FromConverter(bytesRead => {
                        // A zero-byte read marks the end of the stream and ends the loop.
                        if (bytesRead == 0) {
                            moreBytesToRead = false;
                            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                        }
                        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(CommonExtensions.AsyncWrite(destination, buffer, FSharpOption<int>.Some(0), FSharpOption<int>.Some(bytesRead)), FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(_ => {
                            // Progress is reported only after a chunk is written, with that
                            // chunk's size. For example, a 100000-byte stream reports 81920 and
                            // then 18080.
                            reportBytesRead.Invoke(bytesRead);
                            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                        }));
                    }));
                })));
        }));
    }

    /// <summary>
    /// Edits headers in place and returns the same object. Each Authorization value becomes "***",
    /// so the number of values stays the same; without that header nothing changes.
    /// </summary>
    internal static HttpHeaders hideAuthorizationHeaderValues(HttpHeaders headers) {
        FSharpFunc<IEnumerable<string>, Unit> maskAuthorizationValues() => FSharpFunc<IEnumerable<string>, Unit>.FromConverter(authValues => {
            var collapsedAuth = SeqModule.Map(FSharpFunc<string, string>.FromConverter(_ => "***"), authValues);
            headers.Remove("Authorization");
            headers.Add("Authorization", collapsedAuth);
            return null;
        });
        var headersContainsAuth = headers.TryGetValues("Authorization", out var authVal);
        OptionModule.Iterate<IEnumerable<string>>(maskAuthorizationValues(), headersContainsAuth ? FSharpOption<IEnumerable<string>>.Some(authVal) : null);
        return headers;
    }

    public static FSharpAsync<(string Content, HttpHeaders Headers, HttpMethod Method, Uri? RequestUri, Version Version)> ReadAsStringAsync(HttpRequestMessage @this) {
        var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        return builder.Delay(FSharpFunc<Unit, FSharpAsync<(string Content, HttpHeaders Headers, HttpMethod Method, Uri? RequestUri, Version Version)>>.FromConverter(unitVar => {
            // A request without a body yields a null content string.
            var readContent = @this.Content == null
                ? builder.Return<string>(null)
                : FSharpAsync.AwaitTask(@this.Content.ReadAsStringAsync());
            return builder.Bind(readContent, FSharpFunc<string, FSharpAsync<(string Content, HttpHeaders Headers, HttpMethod Method, Uri? RequestUri, Version Version)>>.FromConverter(content => {
                string obfuscated;
                try {
                    obfuscated = Regex.Replace(content, @"(username=.*&password=.*(&|$))", "***Obfuscated***", RegexOptions.IgnoreCase);  //NB: this is just to ensure we don't accidentally send logins with HTTP trace enabled.
                }
                catch (Exception) {
                    obfuscated = content;
                }

                return builder.Return((obfuscated, hideAuthorizationHeaderValues(@this.Headers), @this.Method, @this.RequestUri, @this.Version));
            }));
        }));
    }

    public static FSharpAsync<(string Content, HttpHeaders Headers, string ReasonPhrase, HttpStatusCode StatusCode, Version Version)> ReadAsStringAsync(HttpResponseMessage @this) {
        var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        return builder.Delay(FSharpFunc<Unit, FSharpAsync<(string Content, HttpHeaders Headers, string ReasonPhrase, HttpStatusCode StatusCode, Version Version)>>.FromConverter(unitVar => {
            var readContent = @this.Content == null
                ? builder.Return<string>(null)
                : FSharpAsync.AwaitTask(@this.Content.ReadAsStringAsync());
            // Unlike the request overload, this one returns the body unmasked; only the
            // Authorization headers are hidden.
            return builder.Bind(readContent, FSharpFunc<string, FSharpAsync<(string Content, HttpHeaders Headers, string ReasonPhrase, HttpStatusCode StatusCode, Version Version)>>.FromConverter(content =>
                builder.Return((content, hideAuthorizationHeaderValues(@this.Headers), @this.ReasonPhrase!, @this.StatusCode, @this.Version))));
        }));
    }

    /// <summary>
    /// Runs the wrapped function each time Dispose is called; nothing prevents a second run.
    /// </summary>
    internal sealed class DeferredDisposable : IDisposable
    {
        private readonly FSharpFunc<Unit, Unit> f;

        internal DeferredDisposable(FSharpFunc<Unit, Unit> f) {
            this.f = f;
        }

        void IDisposable.Dispose() {
            f.Invoke(null);
        }
    }

    public static partial class Enum
    {
        /// <summary>
        /// For [Flags] enums, clears every declared member's bits from the value and accepts it if
        /// nothing is left. With members 1, 2 and 4, value 5 ends at 0 and passes, while value 8
        /// stays 8 and fails. Other enums must equal a declared member. Values are read through an
        /// int cast.
        /// </summary>
        public static bool isDefined<a,b>(a value) {
            var type = typeof(a);
            return type.IsDefined(typeof(FlagsAttribute), false)
                ?    System.Enum
                    .GetValues(type)
                    .Cast<a>()
                    .Aggregate(
                        (ulong) (int) (object) value,
                        (n, v) => n & ~(ulong) (int) (object) v) == 0
                :    System.Enum.IsDefined(type, value)        //source: https://docs.microsoft.com/en-us/dotnet/api/system.enum.isdefined
                    ;
        }

        /// <summary>
        /// Always throws: UnhandledException for a declared member that the caller did not handle,
        /// and a plain Exception for a value outside the enum. The return type c only lets the call
        /// fit any expression.
        /// </summary>
        public static c unexpected<a,b,c>(a value) {
            var type = typeof(a);
            if (isDefined<a,b>(value))
                throw new UnhandledException($"Unhandled enum member: {type}: {value}");
            else {
                throw new Exception($"Undefined enum member: {type}: {value}");
            }
        }
    }
}
