/*
 * Builds a command that runs a function synchronously when the command is executed. The function
 * reports each progress value, then its result or any thrown exception, through dispatch as
 * Operation messages wrapped by toMsg.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static ELVIRIA.Core.SharedTypes;

namespace Elmish;

public static partial class Cmd
{
    /// <summary>
    /// Commands of functions
    /// </summary>
    public static partial class OfFunc
    {

        public static FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> eitherProgressableOperation<Progress, Arg, Result, Msg>(
            FSharpFunc<FSharpFunc<Progress, Unit>, FSharpFunc<Arg, Result>> f,
            Arg arg,
            FSharpFunc<Operation<Progress, Result, Exception>, Msg> toMsg)
        {
            return ListModule.Singleton(
                FSharpFunc<FSharpFunc<Msg, Unit>, Unit>.FromConverter(dispatch =>
                {
                    try
                    {
                        // The progress callback given to f dispatches InProgress at once, on the
                        // calling thread, so progress reported while f runs arrives before the
                        // Succeeded message.
                        var r = f
                            .Invoke(
                                FSharpFunc<Progress, Unit>.FromConverter(
                                    v => dispatch.Invoke(toMsg.Invoke(Operation<Progress, Result, Exception>.NewInProgress(v)))))
                            .Invoke(arg);
                        
                        dispatch.Invoke(toMsg.Invoke(Operation<Progress, Result, Exception>.NewSucceeded(r)));
                    }
                    catch (Exception e)
                    {
                        // Any exception from f, toMsg or a dispatch inside the try lands here, so
                        // a Failed message can follow progress messages or even a Succeeded
                        // message already sent.
                        dispatch.Invoke(toMsg.Invoke(Operation<Progress, Result, Exception>.NewFailed(e)));
                    }
                    return null;
                }));
        }
    }
}
