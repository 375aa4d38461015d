// Stand-in for SpiderEye, the web-view window library, which is not served. It shows no web view:
// Application.Run asks the content provider for the start page, as a web view would, prints one
// line naming the page and its length, then keeps the window open until standard input gives the
// line "close" or ends, which raises Closing once, as the window's close button would. The bridge runs no
// page script, so every call to the page fails and says so. Written from what the setup program
// calls, not from the library's code.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SpiderEye
{
    public class CancelableEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public delegate void CancelableEventHandler(object sender, CancelableEventArgs e);

    /// <summary>Serves the files that the web view asks for.</summary>
    public interface IContentProvider
    {
        Task<Stream> GetStreamAsync(Uri uri);
    }

    public class Window : IDisposable
    {
        private readonly ManualResetEventSlim closed = new ManualResetEventSlim();

        public bool EnableDevTools { get; set; }

        public event CancelableEventHandler Closing;

        /// <summary>Closes the window unless a Closing handler cancels.</summary>
        public void Close()
        {
            var args = new CancelableEventArgs();
            Closing?.Invoke(this, args);
            if (!args.Cancel)
                closed.Set();
        }

        internal void WaitUntilClosed() => closed.Wait();

        public void Dispose() => closed.Dispose();
    }

    public static class Application
    {
        /// <summary>The base address that the stand-in's web view loads pages from.</summary>
        private static readonly Uri origin = new Uri("http://spidereye.local/");

        public static IContentProvider ContentProvider { get; set; }

        /// <summary>Runs the action; the stand-in has no UI thread to marshal to.</summary>
        public static void Invoke(Action action) => action();

        /// <summary>Shows the start page and returns once the window has closed.</summary>
        public static void Run(Window window, string startUrl)
        {
            var uri = new Uri(origin, startUrl);
            using (var page = ContentProvider.GetStreamAsync(uri).GetAwaiter().GetResult())
            using (var content = new MemoryStream())
            {
                page.CopyTo(content);
                Console.WriteLine($"Window shows {uri.AbsolutePath.TrimStart('/')} ({content.Length} bytes).");
            }

            var stdin = Console.In;
            var input = new Thread(() =>
            {
                string line;
                do
                {
                    line = stdin.ReadLine();
                } while (line != null && line.Trim() != "close");
                window.Close();
            }) { IsBackground = true };
            input.Start();
            window.WaitUntilClosed();
        }
    }
}

namespace SpiderEye.Bridge
{
    /// <summary>Reads what the page sends over the bridge.</summary>
    public interface IJsonConverter
    {
        T Deserialize<T>(string json);
        object Deserialize(string json, Type type);
    }

    public interface IWebviewBridge
    {
        Task<T> InvokeAsync<T>(string id, object data);
    }

    public class WebviewBridge : IWebviewBridge
    {
        private readonly Window window;
        private readonly IJsonConverter jsonConverter;

        public WebviewBridge(Window window, IJsonConverter jsonConverter)
        {
            this.window = window;
            this.jsonConverter = jsonConverter;
        }

        /// <summary>Fails: the stand-in runs no page script to call.</summary>
        public Task<T> InvokeAsync<T>(string id, object data)
        {
            Console.Error.WriteLine($"Bridge call '{id}' asked of the page.");
            return Task.FromException<T>(new InvalidOperationException(
                $"The page function '{id}' cannot be called: the SpiderEye stand-in runs no page script."));
        }
    }
}
