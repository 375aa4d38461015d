using System;
using System.Collections.Generic;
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
    public static partial class OfAsyncWith
    {
        /// <summary>
        /// Builds the workflow lazily through Delay, so computation is not invoked until start runs
        /// the returned async. Progress callbacks become InProgress messages, and the final outcome
        /// becomes exactly one Succeeded or Failed message.
        /// </summary>
        internal static FSharpAsync<Unit> OfAsyncParam<Progress, Arg, Result, Msg>(
            FSharpFunc<FSharpFunc<Progress, Unit>, FSharpFunc<Arg, FSharpAsync<Result>>> computation, Arg arg,
            FSharpFunc<Operation<Progress, Result, Exception>, Msg> toMsg, FSharpFunc<Msg, Unit> dispatch) =>
            ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(_ =>
                ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
                    FSharpAsync.Catch(computation
                        .Invoke(FSharpFunc<Progress, Unit>.FromConverter(progress =>
                            dispatch.Invoke(toMsg.Invoke(Operation<Progress, Result, Exception>.NewInProgress(progress)))))
                        .Invoke(arg)),
                    FSharpFunc<FSharpChoice<Result, Exception>, FSharpAsync<Unit>>.FromConverter(choice =>
                    {
                        // Catch turns an exception from the computation into Choice2Of2, so a
                        // faulting computation ends as Failed and does not escape the workflow.
                        var operation = choice is FSharpChoice<Result, Exception>.Choice2Of2 error
                            ? Operation<Progress, Result, Exception>.NewFailed(error.Item)
                            : Operation<Progress, Result, Exception>.NewSucceeded(
                                ((FSharpChoice<Result, Exception>.Choice1Of2) choice).Item);
                        // An exception thrown by toMsg or dispatch here is outside Catch and
                        // propagates through the async workflow itself.
                        dispatch.Invoke(toMsg.Invoke(operation));
                        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                    }))));

        /// <summary>
        /// Create a command that handles messages of type <see cref="Operation{TProgress,TResult,TError}"/>
        /// for a computation that reports no progress.
        /// </summary>
        public static FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> eitherOperation<Arg, Result, Msg>(
            FSharpFunc<FSharpAsync<Unit>, Unit> start,
            FSharpFunc<Arg, FSharpAsync<Result>> computation, Arg arg,
            FSharpFunc<Operation<Unit, Result, Exception>, Msg> toMsg) =>
            eitherProgressableOperation(
                start,
                FSharpFunc<FSharpFunc<Unit, Unit>, FSharpFunc<Arg, FSharpAsync<Result>>>.FromConverter(_ => computation),
                arg,
                toMsg);

        /// <summary>
        /// Create a command that handles messages of type <see cref="Operation{TProgress,TResult,TError}"/>,
        /// allows reporting progress.
        /// </summary>
        /// <param name="computation">Asynchronous parameterized computation to start</param>
        /// <param name="arg">Argument to be supplied to 'computation'</param>
        /// <param name="toMsg">Function to lift result of type <see cref="Operation{TProgress,TResult,TError}"/> to Msg</param>
        /// <typeparam name="Progress">Progress type</typeparam>
        /// <typeparam name="Arg">Arguments type</typeparam>
        /// <typeparam name="Result">Type of computation's successful result</typeparam>
        /// <typeparam name="Msg">Messages type</typeparam>
        /// <returns>List of subscriptions to run</returns>
        public static FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> eitherProgressableOperation
            <Progress, Arg, Result, Msg>(
                FSharpFunc<FSharpAsync<Unit>, Unit> start,
                FSharpFunc<FSharpFunc<Progress, Unit>, FSharpFunc<Arg, FSharpAsync<Result>>> computation, Arg arg,
                FSharpFunc<Operation<Progress, Result, Exception>, Msg> toMsg)
        {
            // One command per call; each time it runs, a fresh workflow is built with that run's
            // dispatch.
            return ListModule.Singleton(
                FSharpFunc<FSharpFunc<Msg, Unit>, Unit>.FromConverter(dispatch =>
                {
                    var op = OfAsyncParam(computation, arg, toMsg, dispatch);
                    try
                    {
                        // Covers exceptions thrown synchronously by start, including code that
                        // runs before the first asynchronous wait when StartImmediate is used.
                        start.Invoke(op);
                    }
                    catch (Exception e)
                    {
                        // Reports the failure as a Failed message so the UI gets one final message
                        // even when starting fails.
                        dispatch.Invoke(toMsg.Invoke(Operation<Progress, Result, Exception>.NewFailed(e)));
                    }
                    return null;
                }));
        }
    }
}
