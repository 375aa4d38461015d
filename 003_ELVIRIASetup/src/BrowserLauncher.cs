/*
 * Declares a single-method interface for opening a given URI in the default browser, within a
 * module-marked static class.
 */
using System;
using Microsoft.FSharp.Core;

namespace ELVIRIA.Setup
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class BrowserLauncher
    {
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public interface IBrowserLauncher
        {
            void LaunchDefaultBrowser(Uri url);
        }
    }
}
