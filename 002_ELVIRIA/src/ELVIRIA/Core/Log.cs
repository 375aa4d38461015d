namespace ELVIRIA.Core;

using Destructurama;
using Elmish;
using FSharpPlus;
using FSharp.Data.GraphQL.Client;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using NuGet.Versioning;
using Polly;
using Polly.Contrib.WaitAndRetry;
using Sentry;
using Sentry.Extensibility;
using Sentry.Protocol;
using Sentry.Serilog;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Sinks.Seq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RequestRepresentation = HttpRequestRepresentation<string, System.Net.Http.Headers.HttpHeaders, System.Net.Http.HttpMethod, System.Uri, System.Version>;
using ResponseRepresentation = HttpResponseRepresentation<string, System.Net.Http.Headers.HttpHeaders, string, System.Net.HttpStatusCode, System.Version>;
using Representations = HttpRepresentations<HttpRequestRepresentation<string, System.Net.Http.Headers.HttpHeaders, System.Net.Http.HttpMethod, System.Uri, System.Version>, HttpResponseRepresentation<string, System.Net.Http.Headers.HttpHeaders, string, System.Net.HttpStatusCode, System.Version>>;



/// <summary>
/// Module for handling communication with Seq.
/// </summary>
[RequireQualifiedAccess]
public static partial class Log
{
  private static readonly Enricher enricherInstance = new Enricher();

  /// <summary>
  /// The app installation context holder to be injected as a log enricher.
  /// </summary>
  internal static Enricher enricher => enricherInstance;

  /// <summary>
  /// Represents a log-source context.
  /// </summary>
  [Serializable]
  internal partial class Enricher : ISentryEventProcessor, ILogEventEnricher
  {
    /// <summary>
    /// Callback for additive configuration of Sentry.
    /// </summary>
    internal FSharpFunc<SentryEvent, Unit> ConfigureSentryGenerally { get; set; } = FuncConvert.FromFunc<SentryEvent, Unit>(_ => default);

    /// <summary>
    /// Callback for additive configuration of Sentry with identity.
    /// </summary>
    internal FSharpFunc<SentryEvent, Unit> ConfigureSentryIdentity { get; set; } = FuncConvert.FromFunc<SentryEvent, Unit>(_ => default);

    /// <summary>
    /// Callback for additive configuration of Sentry with browser context.
    /// </summary>
    internal FSharpFunc<SentryEvent, Unit> ConfigureSentryBrowser { get; set; } = FuncConvert.FromFunc<SentryEvent, Unit>(_ => default);

    /// <summary>
    /// A key/value store of properties to always send to Sentry and Seq.
    /// </summary>
    internal FSharpMap<string, string> properties = MapModule.Empty<string, string>();

    /// <summary>
    /// Cached log event properties.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<LogEventProperty> cachedProperties = SeqModule.Empty<LogEventProperty>();

    /// <summary>
    /// Whether or not the cached properties need to be updated with new ones.
    /// </summary>
    internal bool needsToCache = default;

    public void Enrich(LogEvent @event, ILogEventPropertyFactory propertyFactory)
    {
      // Properties are rebuilt only after setIdentity or setSerial marks them stale, so most
      // events reuse the cached list and skip recreating it.
      if (needsToCache)
      {
        // The property factory is only available inside Enrich, so the cached properties are built
        // lazily here and not when the identity is set. The flag is cleared before the map is
        // read, so an identity set meanwhile marks the cache stale again.
        needsToCache = false;
        cachedProperties = FSharpPlus.Map.values(MapModule.Map(FuncConvert.FromFunc<string, string, LogEventProperty>((name, value) => propertyFactory.CreateProperty(name, value)), properties));
      }

      // AddOrUpdateProperty means these values replace any same-named property already on the
      // event.
      SeqModule.Iterate(FuncConvert.FromAction<LogEventProperty>(@event.AddOrUpdateProperty), cachedProperties);
    }
  }



  /// <summary>
  /// Runs a function and finishes the span with its outcome.
  /// </summary>
  public static TResult finishAfter<TArg, TResult>(ISpan span, FSharpFunc<TArg, TResult> f, TArg arg)
  {
    // The span always finishes exactly once, as Ok on success or with the exception, and the
    // exception is rethrown with its stack kept.
    try
    {
      var result = f.Invoke(arg);
      span.Finish(SpanStatus.Ok);
      return result;
    }
    catch (Exception exception)
    {
      span.Finish(exception);
      throw;
    }
  }



  /// <summary>
  /// Attempts to set the identity of the current user for logging.
  /// </summary>
  public static void setIdentity(SharedTypes.ApiId id, string name, FSharpOption<string> email, SharedTypes.ApiId organizationId, string organizationTitle)
  {
    var organizationProperties = ListModule.OfSeq(new Tuple<string, string>[]
    {
      Tuple.Create("Organization.Id", organizationId.item),
      Tuple.Create("Organization.Title", organizationTitle)
    });
    var organizationMap = MapModule.OfSeq(organizationProperties);

    // Username, email and organization travel in the Sentry User. The same values also go into the
    // Seq properties below.
    enricher.ConfigureSentryIdentity = FuncConvert.FromFunc<SentryEvent, Unit>(@event =>
    {
      var user = new User
      {
        Id = id.item,
        Username = name,
        Email = OptionModule.ToObj(email),
        Other = organizationMap
      };
      @event.User = user;
      return default;
    });

    // Update properties to include identity.
    var tempProperties = FSharpPlus.Map.union(organizationMap, MapModule.OfList(ListModule.Choose(FuncConvert.FromFunc<Tuple<string, FSharpOption<string>>, FSharpOption<Tuple<string, string>>>(tupledArg =>
    {
      var propertyName = tupledArg.Item1;
      var optionalValue = tupledArg.Item2;
      // A None value, such as a missing email, is dropped, so no User.Email property is written.
      return OptionModule.Map(FuncConvert.FromFunc<string, Tuple<string, string>>(value => Tuple.Create($"User.{propertyName}", value)), optionalValue);
    }), ListModule.OfSeq(new Tuple<string, FSharpOption<string>>[]
    {
      Tuple.Create("Id", FSharpOption<string>.Some(id.item)),
      Tuple.Create("Name", FSharpOption<string>.Some(name)),
      Tuple.Create("Email", email)
    }))));
    // The first map's entries should win on a key clash, so new identity values replace older ones
    // while keys such as Device.Serial are kept.
    var properties = FSharpPlus.Map.union(tempProperties, enricher.properties);
    enricher.properties = properties;
    // The next logged event rebuilds cachedProperties from the updated map.
    enricher.needsToCache = true;
  }



  /// <summary>
  /// Attempts to configure browser context.
  /// </summary>
  public static void setBrowser(string name, string version)
  {
    enricher.ConfigureSentryBrowser = FuncConvert.FromFunc<SentryEvent, Unit>(@event =>
    {
      // The browser context is changed in place on the event's Contexts, so nothing needs to be
      // assigned back.
      Browser browser = @event.Contexts.Browser;
      browser.Name = name;
      browser.Version = version;
      return default;
    });
  }



  /// <summary>
  /// Attempts to set the serial number of the device for logging.
  /// </summary>
  public static void setSerial(string serial)
  {
    // This replaces the identity callback that setIdentity installed. The new callback keeps name,
    // email and organization only if the event already carries a User. If @event.User is null
    // here, reading its members throws.
    enricher.ConfigureSentryIdentity = FuncConvert.FromFunc<SentryEvent, Unit>(@event =>
    {
      var user = new User
      {
        Id = serial,
        Username = @event.User.Username,
        Email = @event.User.Email,
        Other = @event.User.Other
      };
      @event.User = user;
      return default;
    });

    // Update properties to include identity.
    var tempProperties = MapModule.Empty<string, string>().Add("Device.Serial", serial);
    var properties = FSharpPlus.Map.union(tempProperties, enricher.properties);
    enricher.properties = properties;
    enricher.needsToCache = true;
  }



  /// <summary>
  /// Builds loggable representations of a request and its response.
  /// </summary>
  internal static async Task<Representations> representAsync(HttpRequestMessage request, HttpResponseMessage response, CancellationToken cancellationToken)
  {
    // The request and the response are represented one after the other, both under the same
    // cancellation token.
    var requestRepresentation = await FSharpAsync.StartAsTask(Extensions.representRequest(request), null, FSharpOption<CancellationToken>.Some(cancellationToken));
    var responseRepresentation = await FSharpAsync.StartAsTask(Extensions.representResponse(response), null, FSharpOption<CancellationToken>.Some(cancellationToken));
    return new Representations(requestRepresentation, responseRepresentation);
  }



  /// <summary>
  /// A delegating HTTP handler that logs unsuccessful HTTP responses.
  /// </summary>
  [Serializable]
  internal class LoggingHttpHandler : DelegatingHandler
  {
    internal ILogger logger;

    internal FSharpAsync<HttpResponseMessage> SendAsyncBase(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken) => FSharpAsync.AwaitTask(base.SendAsync(request, cancellationToken));

    protected override async System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
    {
      // The base send runs under the caller's token, so a cancellation ends this handler before
      // any logging happens.
      var response = await FSharpAsync.StartAsTask(SendAsyncBase(request, cancellationToken), null, FSharpOption<CancellationToken>.Some(cancellationToken));

      // Failed status codes are logged without reading the content type. JSON bodies are only
      // inspected on success responses, where an error can hide behind a 2xx status.
      if (!response.IsSuccessStatusCode)
      {
        var representations = await representAsync(request, response, cancellationToken);
        logger.Warning("Received unsuccessful HTTP status code {StatusCode} with response {@Response} for request {@Request}.", response.StatusCode, representations.Response, representations.Request);
      }
      else if (response.Content.Headers.ContentType is { } contentType && contentType.MediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase))
      {
        // Buffering keeps the body readable after this check, so the caller can still read it and
        // the warning can include it, since the stream is rewound below.
        await response.Content.LoadIntoBufferAsync();
        var stream = await response.Content.ReadAsStreamAsync();
        try
        {
          try
          {
            using var jsonDocument = await JsonDocument.ParseAsync(stream, default, cancellationToken);
            // Rewinding right after a parse keeps the buffered stream at its start for the
            // representation built next, which reads the same content.
            stream.Position = 0L;
            if (jsonDocument.RootElement.TryGetProperty("errors", out _))
            {
              var representations = await representAsync(request, response, cancellationToken);
              logger.Warning("Received HTTP JSON failure response {@Response} for request {@Request}.", representations.Response, representations.Request);
            }
          }
          catch (JsonException)
          {
          }
        }
        finally
        {
          // The stream goes back to its start even when parsing throws, so the caller never gets a
          // body that has already been read to the end.
          stream.Position = 0L;
        }
      }

      return response;
    }
  }



  [Serializable]
  [NoComparison]
  [NoEquality]
  public sealed class Configuration
  {
    public Configuration(
      FSharpFunc<SentryOptions, IDisposable> sentryInitializer,
      string sentryDsn,
      string seqApiKey,
      string applicationName,
      NuGetVersion informationalApplicationVersion,
      bool isUsingStagingEnvironment,
      string sessionId,
      DirectoryInfo resilienceCacheDirectory)
    {
      SentryInitializer = sentryInitializer;
      SentryDsn = sentryDsn;
      SeqApiKey = seqApiKey;
      ApplicationName = applicationName;
      InformationalApplicationVersion = informationalApplicationVersion;
      IsUsingStagingEnvironment = isUsingStagingEnvironment;
      SessionId = sessionId;
      ResilienceCacheDirectory = resilienceCacheDirectory;
    }

    public FSharpFunc<SentryOptions, IDisposable> SentryInitializer { get; }

    public string SentryDsn { get; }

    public string SeqApiKey { get; }

    public string ApplicationName { get; }

    public NuGetVersion InformationalApplicationVersion { get; }

    public bool IsUsingStagingEnvironment { get; }

    public string SessionId { get; }

    public DirectoryInfo ResilienceCacheDirectory { get; }

    public override string ToString() => ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<Configuration, string>, Unit, string, string, Configuration>("%+A")).Invoke(this);
  }



  /// <summary>
  /// Builds the general Sentry configuration callback for an app session.
  /// </summary>
  internal static FSharpFunc<SentryEvent, Unit> configureSentryGenerally(Configuration configuration, FSharpFunc<SentryEvent, Unit> configureSentry, DateTimeOffset startTime) =>
    FuncConvert.FromFunc<SentryEvent, Unit>(@event =>
    {
      // Configure non-default runtime context.
      var app = @event.Contexts.App;
      app.Name = configuration.ApplicationName;
      // The start time is passed in from the session, so every event in a session reports the same
      // app start.
      app.StartTime = new Nullable<DateTimeOffset>(startTime);
      // Set custom tags.
      @event.SetTag("Tenant", "FenriNor");
      @event.SetTag("Session.Id", configuration.SessionId);
      // Call the configured initializer.
      return configureSentry.Invoke(@event);
    });

  // Scalar representations used when destructuring logged values.
  internal static object destructureFileInfo(FileInfo value) => value.FullName;

  internal static object destructureDirectoryInfo(DirectoryInfo value) => value.FullName;

  internal static object destructureZipArchiveEntry(ZipArchiveEntry value) => value.FullName;

  internal static object destructureUri(Uri value) => value.ToString();

  internal static object destructureType(Type value) => value.FullName;

  internal static object destructureApiId(SharedTypes.ApiId value) => value.item;

  internal static object destructureNuGetVersion(NuGetVersion value) => value.OriginalVersion;

  internal static object destructureVersionName(SharedTypes.VersionName value) => value.item;

  internal static object destructureVersionCode(SharedTypes.VersionCode value) => value.item;

  internal static object destructurePackageName(SharedTypes.PackageName value) => value.item;

  /// <summary>
  /// The value is written with six decimals in the invariant culture, so 12.5 becomes "12.500000%"
  /// whatever the machine locale.
  /// </summary>
  internal static object destructurePercentage(SharedTypes.Percentage value) => value.item.ToString("F6", CultureInfo.InvariantCulture) + "%";

  /// <summary>
  /// Enriches the configuration with session context and writes it to Seq.
  /// </summary>
  internal static void writeToSeq(Configuration configuration, FSharpFunc<LoggerConfiguration, LoggerConfiguration> configureSeq, string environment, LoggingLevelSwitch seqSwitch, LoggerConfiguration config)
  {
    // The enricher is added first, so its user and device properties sit next to the fixed app,
    // session, environment and tenant properties on every event.
    var sinkConfiguration = config.Enrich.With(enricher)
      .Enrich.WithProperty("App.Version", configuration.InformationalApplicationVersion.OriginalVersion)
      .Enrich.WithProperty("Session.Id", configuration.SessionId)
      .Enrich.WithProperty("Environment", environment)
      .Enrich.WithProperty("Tenant", "FenriNor")
      .WriteTo;
    // Events from Verbose level up are queued, with 1000 as the batch limit, 262144 as the byte
    // limit per event and 100000 as the queue limit. The level switch can lower the effective
    // level at runtime.
    configureSeq.Invoke(sinkConfiguration.Seq(
      "https://seq.elviria.example",
      LogEventLevel.Verbose,
      1000,
      null,
      configuration.SeqApiKey,
      null,
      null,
      262144L,
      seqSwitch,
      new HttpClientHandler(),
      null,
      100000));
  }

  /// <summary>
  /// Configures the Sentry sink without initializing the SDK.
  /// </summary>
  internal static void configureSentrySink(SentrySerilogOptions options)
  {
    // Debug and above become Sentry breadcrumbs, and only Error and above are sent as Sentry
    // events.
    options.MinimumBreadcrumbLevel = LogEventLevel.Debug;
    options.MinimumEventLevel = LogEventLevel.Error;
    // The SDK is started separately through Configuration.SentryInitializer, so the sink must not
    // initialize it a second time.
    options.InitializeSdk = false;
  }

  /// <summary>
  /// Flushes the logger and releases Sentry when disposed.
  /// </summary>
  [Serializable]
  internal sealed class LoggingShutdown : IDisposable
  {
    internal IDisposable sentry;

    internal LoggingShutdown(IDisposable sentry)
    {
      this.sentry = sentry;
    }

    public void Dispose()
    {
      // Serilog is flushed before Sentry is disposed, so events that the Sentry sink receives
      // during the flush still go out.
      Serilog.Log.CloseAndFlush();
      // A null Sentry handle is allowed and simply skipped.
      sentry?.Dispose();
    }
  }
}
