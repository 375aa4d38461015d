using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static ELVIRIA.Core.SharedTypes;

namespace Elmish;

/// <summary>
/// Public API for <see cref="Cmd"/>-handling of <see cref="FSharpAsync"/> code.
/// </summary>
public static partial class Cmd
{
    /// <summary>
    /// Perform side effects with <see cref="FSharpAsync.Start"/>
    /// <para>See <see cref="FSharpAsync.Start"/></para>
    /// <para>See Fable.Elmish 
    /// <see href="https://github.com/elmish/elmish/blob/master/src/Cmd.fs#L207">original implementation</see>
    /// </para>
    /// </summary>
    public static partial class OfAsync
    {
        /// <summary>
        /// Create a command that handles messages of type <see cref="Operation{TProgress,TResult,TError}"/> .
        /// </summary>
        /// <param name="computation">Asynchronous parameterized computation to start</param>
        /// <param name="arg">Argument to be supplied to 'computation'</param>
        /// <param name="toMsg">Function to lift result of type <see cref="Operation{TProgress,TResult,TError}"/> to Msg</param>
        /// <typeparam name="Arg">Arguments type</typeparam>
        /// <typeparam name="Result">Type of computation's successful result</typeparam>
        /// <typeparam name="Msg">Messages type</typeparam>
        /// <returns>List of subscriptions to run</returns>
        public static FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> eitherOperation<Arg, Result, Msg>(
            FSharpFunc<Arg, FSharpAsync<Result>> computation, Arg arg,
            FSharpFunc<Operation<Microsoft.FSharp.Core.Unit, Result, Exception>, Msg> toMsg) 
            => OfAsyncWith.eitherOperation<Arg, Result, Msg>(
                start: FSharpFunc<FSharpAsync<Unit>, Unit>.FromConverter(fAsync =>
                {
                    // Start queues the workflow on the thread pool, so dispatch is called from a
                    // background thread and the command returns before any message is sent.
                    FSharpAsync.Start(fAsync, null);
                    // Null is the unit result; the command itself yields nothing.
                    return null;
                }),
                computation: computation,
                arg: arg,
                toMsg: toMsg);

        /// <summary>
        /// Create a command that handles messages of type <see cref="Operation{TProgress,TResult,TError}"/>,
        /// allows reporting progress <typeparamref name="Progress"/>.
        /// </summary>
        /// <param name="computation">Asynchronous parameterized computation to start</param>
        /// <param name="arg">Argument to be supplied to 'computation'</param>
        /// <param name="toMsg">Function to lift result of type <see cref="Operation{TProgress,TResult,TError}"/> to Msg</param>
        /// <typeparam name="Progress">Progress type</typeparam>
        /// <typeparam name="Arg">Arguments type</typeparam>
        /// <typeparam name="Result">Type of computation's successful result</typeparam>
        /// <typeparam name="Msg">Messages type</typeparam>
        /// <returns>List of subscriptions to run</returns>
        public static FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> eitherProgressableOperation<Progress, Arg, Result, Msg>(
            FSharpFunc<FSharpFunc<Progress, Unit>, FSharpFunc<Arg, FSharpAsync<Result>>> computation,
            Arg arg,
            FSharpFunc<Operation<Progress, Result, Exception>, Msg> toMsg) 
            => OfAsyncWith.eitherProgressableOperation(
                start: FSharpFunc<FSharpAsync<Unit>, Unit>.FromConverter(fAsync =>
                {
                    // Same thread pool start as eitherOperation, so progress messages also arrive
                    // from background threads, possibly out of order with UI events.
                    FSharpAsync.Start(fAsync, null);
                    // Null stands for unit; results come back only through dispatch.
                    return null;
                }),
                computation: computation,
                arg: arg,
                toMsg: toMsg);
    }
}
