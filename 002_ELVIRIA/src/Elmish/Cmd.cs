/*
 * Declares the Cmd container whose nested partial classes hold command builders. Its helper wraps
 * a subscription function f into a one-element command list, so that an exception thrown by f
 * reaches the same dispatch as an Error result.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static ELVIRIA.Core.SharedTypes;

namespace Elmish;

/// <summary>
/// Commands (Cmd) describe the event sources that an Elmish program listens to.
/// </summary>
// ReSharper disable InconsistentNaming
public static partial class Cmd
{
    public static FSharpList<FSharpFunc<FSharpFunc<FSharpResult<a, Exception>, Unit>, Unit>> ofSubResult<a>(
        FSharpFunc<FSharpFunc<FSharpResult<a, Exception>, Unit>, Unit> f)
    {
        return ListModule.Singleton(FSharpFunc<FSharpFunc<FSharpResult<a, Exception>, Unit>, Unit>.FromConverter(
            dispatch =>
            {
                try
                {
                    f.Invoke(dispatch);
                }
                catch (Exception error)
                {
                    // Only exceptions thrown while f runs synchronously reach this catch, and f
                    // may already have dispatched values before it throws.
                    dispatch.Invoke(FSharpResult<a, Exception>.NewError(error));
                }
                // Returning null stands for the F# unit result.
                return null;
            }));
    }

    public static partial class OfTask
    {}

    public static partial class OfAsyncImmediate
    {}

    public static partial class OfAsync
    {}

    public static partial class OfAsyncWith
    {}

    public static partial class OfFunc
    {}
}
// ReSharper restore InconsistentNaming
