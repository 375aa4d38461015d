using System;

namespace ELVIRIA.Setup
{
    public static class BrowserLauncher
    {
        public interface IBrowserLauncher
        {
            /// <summary>
            /// Implementations open the given address in the default browser.
            /// </summary>
            void LaunchDefaultBrowser(Uri uri);
        }
    }
}
