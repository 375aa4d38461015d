/*
 * Inspects each HTTP response before it reaches the caller. Unsuccessful statuses and JSON bodies
 * with a top-level "errors" property are logged as warnings. If any listed error is an
 * authentication error and onAuthError returns true for the token captured before sending, an
 * exception is raised. That exception, like any parsing failure, is caught and passed to
 * HandleResponseProcessingError, and its result is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ELVIRIA.Core
{
    public static partial class Http
    {
        /// <summary>
        /// SendAsync intercepts faulty HTTP communication.
        /// An activated call for the next action will retry transient errors.
        /// This custom handler covers the behavior of accepting HTTP status 200 (OK), but representing communications errors as GraphQL 'errors'.
        /// Uses Serilog.log.Warning interception internally.
        /// </summary>
        public partial class ErrorHandlingHttpHandler : DelegatingHandler
        {
            /// <summary>
            /// Receives the token captured in SendAsync; returning true turns an authentication
            /// error into an exception.
            /// </summary>
            private readonly Func<object, bool> onAuthError;
            private static readonly Serilog.ILogger logger = Observability.moduleLogger<ErrorHandlingHttpHandler>.Value;

            /// <summary>
            /// Uses a new HttpClientHandler as the inner handler, so this instance owns the actual
            /// network layer.
            /// </summary>
            public ErrorHandlingHttpHandler(Func<object, bool> onAuthError) : base(new HttpClientHandler())
            {
                this.onAuthError = onAuthError;
            }

            private async Task<HttpResponseMessage> ProcessResponseContent(HttpRequestMessage request, object authToken, HttpResponseMessage response, Stream stream, CancellationToken cancellationToken)
            {
                try
                {
                    using var jsonDocument = await JsonDocument.ParseAsync(stream, default, cancellationToken);
                    // Rewinds the buffered body after parsing; without this, later readers of the
                    // content would start at the end and see nothing.
                    stream.Position = 0;
                    JsonElement errors;
                    if (jsonDocument.RootElement.TryGetProperty("errors", out errors))
                    {
                        var representations = await ToRepresentations(request, response, null);
                        logger.Warning("JSON {@Request} failed with errors in the {@Response}.", representations.Request, representations.Response);
                        // A JSON null "errors" skips the authentication check. Any other non-array
                        // value makes EnumerateArray throw, and the catch below handles it.
                        if (errors.ValueKind != JsonValueKind.Null && errors.EnumerateArray().Any(IsAuthenticationError))
                        {
                            if (this.onAuthError(authToken))
                            {
                                // This throw is caught by the catch in this method, so the caller
                                // gets whatever HandleResponseProcessingError returns.
                                throw new HttpRequestException("There was an authentication error that should be retried.");
                            }
                        }
                    }
                    return response;
                }
                catch (Exception exn)
                {
                    return await HandleResponseProcessingError(response, exn);
                }
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Read before the request is sent and passed to onAuthError if the body reports an
                // authentication error.
                var authToken = await AsyncAccessControl.shared.PerspectiveAsync();
                var response = await this.SendAsyncBase(request, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    // A prefix match, so a type such as "application/json-patch+json" is parsed
                    // too.
                    if (response.Content.Headers.ContentType != null && response.Content.Headers.ContentType.MediaType.StartsWith("application/json"))
                    {
                        // Buffering makes the body rereadable, which the rewind after parsing
                        // depends on.
                        await response.Content.LoadIntoBufferAsync();
                        var stream = await response.Content.ReadAsStreamAsync();
                        return await this.ProcessResponseContent(request, authToken, response, stream, cancellationToken);
                    }
                    else
                    {
                        return response;
                    }
                }
                else
                {
                    // Failed statuses are only logged; the response is returned unchanged, with no
                    // exception.
                    var representations = await ToRepresentations(request, response, null);
                    logger.Warning("HTTP {@Request} failed with unsuccessful status code in {@Response}.", representations.Request, representations.Response);
                    return response;
                }
            }
        }
    }
}
