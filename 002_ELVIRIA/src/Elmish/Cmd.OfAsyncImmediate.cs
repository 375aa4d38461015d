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
    /// Perform side effects with <see cref="FSharpAsync.StartImmediate"/>
    /// <para>See <see cref="FSharpAsync.StartImmediate"/></para>
    /// <para>See Fable.Elmish 
    /// <see href="https://github.com/elmish/elmish/blob/master/src/Cmd.fs#L282">original implementation</see>
    /// </para>
    /// </summary>
    public static partial class OfAsyncImmediate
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
                    // StartImmediate runs the workflow on the calling thread until its first real
                    // asynchronous wait, so dispatch may happen synchronously before this command
                    // returns.
                    FSharpAsync.StartImmediate(fAsync, null);
                    // Null stands for unit; results come back only through dispatch.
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
            => OfAsyncWith.eitherProgressableOperation<Progress, Arg, Result, Msg>(
                start: FSharpFunc<FSharpAsync<Unit>, Unit>.FromConverter(fAsync =>
                {
                    // Progress reported before the first asynchronous wait is dispatched on the
                    // calling thread, inside this command.
                    FSharpAsync.StartImmediate(fAsync, null);
                    // Null stands for unit; results come back only through dispatch.
                    return null;
                }),
                computation: computation,
                arg: arg,
                toMsg: toMsg);
    }
}
