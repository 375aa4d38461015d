/*
 * Stores the logger and file helper for the rest of DependenciesService; the constructor only
 * assigns them and checks neither for null.
 */
using Microsoft.FSharp.Core;
using Serilog.Events;

namespace ELVIRIA.Setup
{
    public static partial class Dependencies
    {
        public partial class DependenciesService
        {
            public DependenciesService(FSharpFunc<LogEventLevel, FSharpFunc<string, Unit>> logger, FileHelper.IFileHelper fileHelper)
            {
                this.logger = logger;
                this.fileHelper = fileHelper;
            }
        }
    }
}
