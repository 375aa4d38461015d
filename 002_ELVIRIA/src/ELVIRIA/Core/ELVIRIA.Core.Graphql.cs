/*
 * Wraps GraphQL request functions in F# async computations and collects paged results into one
 * list. The execute and runOperation methods defer the request, then map the response through a
 * caller-supplied extractResult; their WithWitnesses forms first read data and errors through
 * passed-in accessors and throw when errors is non-empty. The paging methods share one pipeline.
 * An infinite index stream becomes 1-based page numbers, and each page is fetched in turn and
 * turned into an (items, hasMorePages) pair. The stream stops after the first pair whose flag is
 * false, and the pairs are folded into one list in page order. No mutable state is shared between
 * calls; the stateless helper closures are cached in static Instance fields.
 */
using System;
using FSharp.Control;
using FSharp.Data.GraphQL;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace ELVIRIA.Core {
    public static partial class GraphQL {
        /// <summary>
        /// Defers the request: DefaultAsyncBuilder.Delay calls ExecuteDelay only when the returned
        /// async is started, and again on every start. So run is invoked once per run of the
        /// result, never when execute itself is called, and a retried async issues a fresh request.
        /// </summary>
        public static FSharpAsync<b> execute<Response, a, b> (FSharpFunc<Unit, FSharpAsync<Response>> run, FSharpFunc<a, b> extractResult) =>
            ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<b>(new ExecuteDelay<Response, a, b>(run, extractResult));

        /// <summary>
        /// Same deferral as execute. Here the binder reads the response through get_Data and
        /// get_Errors, throws GraphQLOperationException when the errors array is non-empty, and
        /// otherwise completes with extractResult applied to the data.
        /// </summary>
        public static FSharpAsync<b> executeWithWitnesses<Response, a, b> (FSharpFunc<Response, a> get_Data, FSharpFunc<Response, OperationError[]> get_Errors, FSharpFunc<Unit, FSharpAsync<Response>> run, FSharpFunc<a, b> extractResult) =>
            ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<b>(new ExecuteWitnessDelay<Response, a, b>(get_Data, get_Errors, run, extractResult));

        /// <summary>
        /// The run closure is created eagerly here but holds only operation and context; it is
        /// first invoked from RunOperationDelay when the returned async starts.
        /// </summary>
        public static FSharpAsync<c> runOperation<Operation, a, b, c> (Operation operation, FSharpFunc<b, c> extractResult, GraphQLProviderRuntimeContext context) {
            FSharpFunc<Unit, FSharpAsync<a>> run = new RunOperationRun<Operation, a, b>(operation, context);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<c>(new RunOperationDelay<a, b, c>(extractResult, run));
        }

        /// <summary>
        /// asyncRun is applied to operation and context each time the returned async starts. Its
        /// response then passes the same empty-errors check as executeWithWitnesses before
        /// extractResult maps the data into the final value.
        /// </summary>
        public static FSharpAsync<c> runOperationWithWitnesses<Operation, a, b, c> (FSharpFunc<Operation, FSharpFunc<GraphQLProviderRuntimeContext, FSharpAsync<a>>> asyncRun, FSharpFunc<a, b> get_Data, FSharpFunc<a, OperationError[]> get_Errors, Operation operation, FSharpFunc<b, c> extractResult, GraphQLProviderRuntimeContext context) {
            FSharpFunc<Unit, FSharpAsync<a>> run = new RunOperationWitnessRun<Operation, a, b>(asyncRun, get_Data, get_Errors, operation, context);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<c>(new RunOperationWitnessDelay<a, b, c>(get_Data, get_Errors, extractResult, run));
        }

        /// <summary>
        /// The pipeline below reads from the inside out: index stream, page value, fetched
        /// response, (items, hasMorePages) pair, cut-off, fold. AsyncSeq pulls one element at a
        /// time, so pages are requested one after another, never concurrently, and the next request
        /// waits for the previous page to be converted.
        /// </summary>
        public static FSharpAsync<FSharpList<b>> getPaginatedData<Response, a, Paginator, b, PaginatorInfo> (FSharpFunc<SharedTypes.Page, FSharpAsync<Response>> getPage, FSharpFunc<a, FSharpOption<Paginator>> extractPaginator) {
            FSharpFunc<Response, Tuple<FSharpList<b>, bool>> toPageResult = new PaginatedPageResult<Response, a, Paginator, b, PaginatorInfo>(extractPaginator);
            // Composes the narrowing cast with the +1 step, so AsyncSeq index 0 becomes page 1,
            // index 1 becomes page 2, and so on.
            FSharpFunc<long, int> pageNumber = new PaginatedPageNumber(PaginatedToInt32.Instance, PaginatedIncrement.Instance);
            // takeWhileInclusive keeps the first pair whose flag is false and then stops pulling.
            // With flags true, true, false, pages 1 to 3 are fetched and all three are kept; page
            // 4 is never requested.
            var pageResults = AsyncSeq.takeWhileInclusive<Tuple<FSharpList<b>, bool>>(PaginatedHasMorePages<b>.Instance,
                AsyncSeq.map<Response, Tuple<FSharpList<b>, bool>>(toPageResult,
                    AsyncSeq.mapAsync<SharedTypes.Page, Response>(getPage,
                        AsyncSeq.initInfinite<SharedTypes.Page>(new PaginatedCreatePage(pageNumber)))));
            // Starts from an empty list and appends each page's items after those already
            // collected, so the result keeps server order page by page; the hasMorePages flag
            // plays no part in the fold.
            return AsyncSeq.fold<FSharpList<b>, Tuple<FSharpList<b>, bool>>(PaginatedAppend<b>.Instance, ListModule.Empty<b>(), pageResults);
        }

        /// <summary>
        /// get_Data yields the response's optional data, get_Data1 the item array held by a
        /// paginator, and get_PaginatorInfo plus get_HasMorePages the continue flag. All of them
        /// are applied per response inside PaginatedWitnessPageResult.
        /// </summary>
        public static FSharpAsync<FSharpList<b>> getPaginatedDataWithWitnesses<Response, a, Paginator, b, PaginatorInfo> (FSharpFunc<Response, FSharpOption<a>> get_Data, FSharpFunc<Paginator, b[]> get_Data1, FSharpFunc<Response, OperationError[]> get_Errors, FSharpFunc<PaginatorInfo, bool> get_HasMorePages, FSharpFunc<Paginator, PaginatorInfo> get_PaginatorInfo, FSharpFunc<SharedTypes.Page, FSharpAsync<Response>> getPage, FSharpFunc<a, FSharpOption<Paginator>> extractPaginator) {
            // Converts each response into its items and continue flag, throwing when the response
            // has errors or no data; see PaginatedWitnessPageResult.Invoke for the exact order of
            // checks.
            FSharpFunc<Response, Tuple<FSharpList<b>, bool>> toPageResult = new PaginatedWitnessPageResult<Response, a, Paginator, b, PaginatorInfo>(get_Data, get_Data1, get_Errors, get_HasMorePages, get_PaginatorInfo, extractPaginator);
            FSharpFunc<long, int> pageNumber = new PaginatedWitnessPageNumber(PaginatedWitnessToInt32.Instance, PaginatedWitnessIncrement.Instance);
            // Pages are pulled only while the previous pair said more pages exist; the page that
            // reports false is still kept, so its items reach the fold.
            var pageResults = AsyncSeq.takeWhileInclusive<Tuple<FSharpList<b>, bool>>(PaginatedWitnessHasMorePages<b>.Instance,
                AsyncSeq.map<Response, Tuple<FSharpList<b>, bool>>(toPageResult,
                    AsyncSeq.mapAsync<SharedTypes.Page, Response>(getPage,
                        AsyncSeq.initInfinite<SharedTypes.Page>(new PaginatedWitnessCreatePage(pageNumber)))));
            // Result order follows page order; a response whose paginator is absent adds nothing
            // and ends the loop.
            return AsyncSeq.fold<FSharpList<b>, Tuple<FSharpList<b>, bool>>(PaginatedWitnessAppend<b>.Instance, ListModule.Empty<b>(), pageResults);
        }

        /// <summary>
        /// getPage is built from the operation, runtime context and pageSize, so every page request
        /// reuses the same operation and page size and only the page value changes.
        /// </summary>
        public static FSharpAsync<FSharpList<d>> getPaginatedDataFromOperation<Operation, a, b, c, d, e> (Operation operation, FSharpFunc<b, FSharpOption<c>> extractPaginator, GraphQLProviderRuntimeContext context, SharedTypes.PageSize pageSize) {
            FSharpFunc<SharedTypes.Page, FSharpAsync<a>> getPage = new OperationGetPage<Operation, a, b>(operation, context, pageSize);
            FSharpFunc<a, Tuple<FSharpList<d>, bool>> toPageResult = new OperationPageResult<a, b, c, d, e>(extractPaginator);
            // Index-to-page mapping is the same as in getPaginatedData: index 0 gives page 1.
            FSharpFunc<long, int> pageNumber = new OperationPageNumber(OperationToInt32.Instance, OperationIncrement.Instance);
            // Stops after the first response whose pair carries false, keeping that response's
            // items.
            var pageResults = AsyncSeq.takeWhileInclusive<Tuple<FSharpList<d>, bool>>(OperationHasMorePages<d>.Instance,
                AsyncSeq.map<a, Tuple<FSharpList<d>, bool>>(toPageResult,
                    AsyncSeq.mapAsync<SharedTypes.Page, a>(getPage,
                        AsyncSeq.initInfinite<SharedTypes.Page>(new OperationCreatePage(pageNumber)))));
            // Items from all fetched pages are concatenated in the order the pages were fetched.
            return AsyncSeq.fold<FSharpList<d>, Tuple<FSharpList<d>, bool>>(OperationAppend<d>.Instance, ListModule.Empty<d>(), pageResults);
        }

        /// <summary>
        /// asyncRun is curried over four arguments: operation, context, an int page size and an
        /// optional int page; OperationWitnessGetPage supplies them in that order for every page.
        /// </summary>
        public static FSharpAsync<FSharpList<d>> getPaginatedDataFromOperationWithWitnesses<Operation, a, b, c, d, e> (FSharpFunc<Operation, FSharpFunc<GraphQLProviderRuntimeContext, FSharpFunc<int, FSharpFunc<FSharpOption<int>, FSharpAsync<a>>>>> asyncRun, FSharpFunc<a, FSharpOption<b>> get_Data, FSharpFunc<c, d[]> get_Data2, FSharpFunc<a, OperationError[]> get_Errors, FSharpFunc<e, bool> get_HasMorePages, FSharpFunc<c, e> get_PaginatorInfo, Operation operation, FSharpFunc<b, FSharpOption<c>> extractPaginator, GraphQLProviderRuntimeContext context, SharedTypes.PageSize pageSize) {
            // Each call of getPage passes pageSize.Value as the size and Some(page.Value) as the
            // page, so the page argument is never None on this path.
            FSharpFunc<SharedTypes.Page, FSharpAsync<a>> getPage = new OperationWitnessGetPage<Operation, a, b>(asyncRun, get_Data, get_Errors, operation, context, pageSize);
            // get_Data2 reads the item array from a paginator. Responses with errors or without
            // data throw before any items are taken.
            FSharpFunc<a, Tuple<FSharpList<d>, bool>> toPageResult = new OperationWitnessPageResult<a, b, c, d, e>(get_Data, get_Data2,
                get_Errors, get_HasMorePages,
                get_PaginatorInfo, extractPaginator);
            // Index 0 maps to page 1, index 4 to page 5.
            FSharpFunc<long, int> pageNumber = new OperationWitnessPageNumber(OperationWitnessToInt32.Instance, OperationWitnessIncrement.Instance);
            // With flags true then false, two pages are fetched and both are kept; no third
            // request is made.
            var pageResults = AsyncSeq.takeWhileInclusive<Tuple<FSharpList<d>, bool>>(OperationWitnessHasMorePages<d>.Instance,
                AsyncSeq.map<a, Tuple<FSharpList<d>, bool>>(toPageResult,
                    AsyncSeq.mapAsync<SharedTypes.Page, a>(getPage,
                        AsyncSeq.initInfinite<SharedTypes.Page>(new OperationWitnessCreatePage(pageNumber)))));
            // Appends page items in fetch order onto the empty list; an empty page contributes
            // nothing.
            return AsyncSeq.fold<FSharpList<d>, Tuple<FSharpList<d>, bool>>(OperationWitnessAppend<d>.Instance, ListModule.Empty<d>(), pageResults);
        }

        /// <summary>
        /// Completes an async by handing the stored value to the activation's success continuation.
        /// </summary>
        [System.Serializable]
        internal sealed class ExecuteReturn<b> : FSharpFunc<AsyncActivation<b>, AsyncReturn> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public b value;

            [System.Diagnostics.DebuggerNonUserCode]
            internal ExecuteReturn(b value) {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<b> ctxt) =>
                AsyncActivation<b>.Success(ctxt, this.value);
        }

        [System.Serializable]
        internal sealed class ExecuteBinder<Response, a, b> : FSharpFunc<Response, FSharpAsync<b>> {
            public FSharpFunc<a, b> extractResult;

            [System.Diagnostics.DebuggerNonUserCode]
            internal ExecuteBinder(FSharpFunc<a, b> extractResult) {
                this.extractResult = extractResult;
            }

            public override FSharpAsync<b> Invoke(Response response) {
                throw new System.NotSupportedException("Dynamic invocation of get_Data is not supported");
            }
        }

        /// <summary>
        /// Async body that runs computation and then continues with binder on its response, using
        /// the activation passed in as ctxt.
        /// </summary>
        [System.Serializable]
        internal sealed class ExecuteBind<Response, a, b> : FSharpFunc<AsyncActivation<b>, AsyncReturn> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpAsync<Response> computation;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Response, FSharpAsync<b>> binder;

            [System.Diagnostics.DebuggerNonUserCode]
            internal ExecuteBind(FSharpAsync<Response> computation, FSharpFunc<Response, FSharpAsync<b>> binder) {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<b> ctxt) =>
                AsyncPrimitives.Bind<b, Response>(ctxt, this.computation, this.binder);
        }

        /// <summary>
        /// Holds run and extractResult until the deferred async body is built; Delay invokes this
        /// closure once per start of the async returned by execute.
        /// </summary>
        [System.Serializable]
        internal sealed class ExecuteDelay<Response, a, b> : FSharpFunc<Unit, FSharpAsync<b>> {
            public FSharpFunc<Unit, FSharpAsync<Response>> run;
            public FSharpFunc<a, b> extractResult;

            [System.Diagnostics.DebuggerNonUserCode]
            internal ExecuteDelay(FSharpFunc<Unit, FSharpAsync<Response>> run, FSharpFunc<a, b> extractResult) {
                this.run = run;
                this.extractResult = extractResult;
            }

            /// <summary>
            /// Calls run with null, which is how the F# unit argument is passed, then wraps
            /// computation and binder into an async via MakeAsync.
            /// </summary>
            public override FSharpAsync<b> Invoke(Unit unitVar) {
                FSharpAsync<Response> computation = this.run.Invoke(null);
                FSharpFunc<Response, FSharpAsync<b>> binder = new ExecuteBinder<Response, a, b>(this.extractResult);
                return AsyncPrimitives.MakeAsync<b>(new ExecuteBind<Response, a, b>(computation, binder));
            }
        }

        /// <summary>
        /// Carries the already-computed result of extractResult and delivers it to the success
        /// continuation.
        /// </summary>
        [System.Serializable]
        internal sealed class ExecuteWitnessReturn<b> : FSharpFunc<AsyncActivation<b>, AsyncReturn> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public b value;

            [System.Diagnostics.DebuggerNonUserCode]
            internal ExecuteWitnessReturn(b value) {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<b> ctxt) =>
                AsyncActivation<b>.Success(ctxt, this.value);
        }

        /// <summary>
        /// Continuation applied to the raw response in executeWithWitnesses; it is where responses
        /// with errors are turned into exceptions.
        /// </summary>
        [System.Serializable]
        internal sealed class ExecuteWitnessBinder<Response, a, b> : FSharpFunc<Response, FSharpAsync<b>> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Response, a> get_Data;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Response, OperationError[]> get_Errors;

            public FSharpFunc<a, b> extractResult;

            [System.Diagnostics.DebuggerNonUserCode]
            internal ExecuteWitnessBinder(FSharpFunc<Response, a> get_Data, FSharpFunc<Response, OperationError[]> get_Errors, FSharpFunc<a, b> extractResult) {
                this.get_Data = get_Data;
                this.get_Errors = get_Errors;
                this.extractResult = extractResult;
            }

            /// <summary>
            /// get_Data runs before the errors check, so an exception thrown by get_Data surfaces
            /// instead of GraphQLOperationException.
            /// </summary>
            public override FSharpAsync<b> Invoke(Response response) {
                a data = this.get_Data.Invoke(response);
                OperationError[] errors = this.get_Errors.Invoke(response);
                // Any non-empty errors array aborts here, even when data is also present;
                // extractResult is never called for such a response.
                if (!ArrayModule.IsEmpty<OperationError>(errors)) {
                    throw new GraphQLOperationException(errors);
                }
                b result = this.extractResult.Invoke(data);
                // Wraps the mapped value in an async that completes immediately with it.
                return AsyncPrimitives.MakeAsync<b>(new ExecuteWitnessReturn<b>(result));
            }
        }

        /// <summary>
        /// Async body that runs the request computation and passes its response to the checking
        /// binder.
        /// </summary>
        [System.Serializable]
        internal sealed class ExecuteWitnessBind<Response, a, b> : FSharpFunc<AsyncActivation<b>, AsyncReturn> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Response, a> get_Data;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Response, OperationError[]> get_Errors;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpAsync<Response> computation;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Response, FSharpAsync<b>> binder;

            [System.Diagnostics.DebuggerNonUserCode]
            internal ExecuteWitnessBind(FSharpFunc<Response, a> get_Data, FSharpFunc<Response, OperationError[]> get_Errors, FSharpAsync<Response> computation, FSharpFunc<Response, FSharpAsync<b>> binder) {
                this.get_Data = get_Data;
                this.get_Errors = get_Errors;
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<b> ctxt) =>
                AsyncPrimitives.Bind<b, Response>(ctxt, this.computation, this.binder);
        }

        /// <summary>
        /// Deferred builder for executeWithWitnesses: it keeps the accessors, run and extractResult
        /// and assembles the request and checking step only when the async starts.
        /// </summary>
        [System.Serializable]
        internal sealed class ExecuteWitnessDelay<Response, a, b> : FSharpFunc<Unit, FSharpAsync<b>> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Response, a> get_Data;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Response, OperationError[]> get_Errors;

            public FSharpFunc<Unit, FSharpAsync<Response>> run;
            public FSharpFunc<a, b> extractResult;

            [System.Diagnostics.DebuggerNonUserCode]
            internal ExecuteWitnessDelay(FSharpFunc<Response, a> get_Data, FSharpFunc<Response, OperationError[]> get_Errors, FSharpFunc<Unit, FSharpAsync<Response>> run, FSharpFunc<a, b> extractResult) {
                this.get_Data = get_Data;
                this.get_Errors = get_Errors;
                this.run = run;
                this.extractResult = extractResult;
            }

            /// <summary>
            /// run is called here, not in executeWithWitnesses, so the request computation is
            /// created afresh on each start.
            /// </summary>
            public override FSharpAsync<b> Invoke(Unit unitVar) {
                FSharpAsync<Response> computation = this.run.Invoke(null);
                // The binder receives both accessors and extractResult, so the errors check and
                // the mapping happen after the response arrives.
                FSharpFunc<Response, FSharpAsync<b>> binder = new ExecuteWitnessBinder<Response, a, b>(this.get_Data, this.get_Errors, this.extractResult);
                return AsyncPrimitives.MakeAsync<b>(new ExecuteWitnessBind<Response, a, b>(
                    this.get_Data,
                    this.get_Errors,
                    computation,
                    binder));
            }
        }

        [System.Serializable]
        internal sealed class RunOperationRun<Operation, a, b> : FSharpFunc<Unit, FSharpAsync<a>> {
            public Operation operation;
            public GraphQLProviderRuntimeContext context;

            [System.Diagnostics.DebuggerNonUserCode]
            internal RunOperationRun(Operation operation, GraphQLProviderRuntimeContext context) {
                this.operation = operation;
                this.context = context;
            }

            public override FSharpAsync<a> Invoke(Unit unitVar) {
                throw new System.NotSupportedException("Dynamic invocation of AsyncRun is not supported");
            }
        }

        /// <summary>
        /// Delivers the stored value c to the activation's success continuation.
        /// </summary>
        [System.Serializable]
        internal sealed class RunOperationReturn<c> : FSharpFunc<AsyncActivation<c>, AsyncReturn> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public c value;

            [System.Diagnostics.DebuggerNonUserCode]
            internal RunOperationReturn(c value) {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<c> ctxt) =>
                AsyncActivation<c>.Success(ctxt, this.value);
        }

        [System.Serializable]
        internal sealed class RunOperationBinder<a, b, c> : FSharpFunc<a, FSharpAsync<c>> {
            public FSharpFunc<b, c> extractResult;

            [System.Diagnostics.DebuggerNonUserCode]
            internal RunOperationBinder(FSharpFunc<b, c> extractResult) {
                this.extractResult = extractResult;
            }

            public override FSharpAsync<c> Invoke(a response) {
                throw new System.NotSupportedException("Dynamic invocation of get_Data is not supported");
            }
        }

        /// <summary>
        /// Runs computation and then feeds its result to binder, completing through ctxt.
        /// </summary>
        [System.Serializable]
        internal sealed class RunOperationBind<a, b, c> : FSharpFunc<AsyncActivation<c>, AsyncReturn> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpAsync<a> computation;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, FSharpAsync<c>> binder;

            [System.Diagnostics.DebuggerNonUserCode]
            internal RunOperationBind(FSharpAsync<a> computation, FSharpFunc<a, FSharpAsync<c>> binder) {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<c> ctxt) =>
                AsyncPrimitives.Bind<c, a>(ctxt, this.computation, this.binder);
        }

        /// <summary>
        /// Holds extractResult and the run closure until Delay invokes it at async start.
        /// </summary>
        [System.Serializable]
        internal sealed class RunOperationDelay<a, b, c> : FSharpFunc<Unit, FSharpAsync<c>> {
            public FSharpFunc<b, c> extractResult;
            public FSharpFunc<Unit, FSharpAsync<a>> run;

            [System.Diagnostics.DebuggerNonUserCode]
            internal RunOperationDelay(FSharpFunc<b, c> extractResult, FSharpFunc<Unit, FSharpAsync<a>> run) {
                this.extractResult = extractResult;
                this.run = run;
            }

            /// <summary>
            /// run is invoked with the unit value null; the resulting computation is bound to a
            /// RunOperationBinder built from extractResult.
            /// </summary>
            public override FSharpAsync<c> Invoke(Unit unitVar) {
                FSharpAsync<a> computation = this.run.Invoke(null);
                FSharpFunc<a, FSharpAsync<c>> binder = new RunOperationBinder<a, b, c>(this.extractResult);
                return AsyncPrimitives.MakeAsync<c>(new RunOperationBind<a, b, c>(computation, binder));
            }
        }

        /// <summary>
        /// Closure that issues the request for runOperationWithWitnesses by applying asyncRun to
        /// the stored operation and context.
        /// </summary>
        [System.Serializable]
        internal sealed class RunOperationWitnessRun<Operation, a, b> : FSharpFunc<Unit, FSharpAsync<a>> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Operation, FSharpFunc<GraphQLProviderRuntimeContext, FSharpAsync<a>>> asyncRun;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, b> get_Data;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, OperationError[]> get_Errors;

            public Operation operation;
            public GraphQLProviderRuntimeContext context;

            [System.Diagnostics.DebuggerNonUserCode]
            internal RunOperationWitnessRun(FSharpFunc<Operation, FSharpFunc<GraphQLProviderRuntimeContext, FSharpAsync<a>>> asyncRun, FSharpFunc<a, b> get_Data, FSharpFunc<a, OperationError[]> get_Errors, Operation operation, GraphQLProviderRuntimeContext context) {
                this.asyncRun = asyncRun;
                this.get_Data = get_Data;
                this.get_Errors = get_Errors;
                this.operation = operation;
                this.context = context;
            }

            /// <summary>
            /// InvokeFast applies the curried asyncRun to operation and context in one call rather
            /// than invoking it twice.
            /// </summary>
            public override FSharpAsync<a> Invoke(Unit unitVar) =>
                FSharpFunc<Operation, GraphQLProviderRuntimeContext>.InvokeFast<FSharpAsync<a>>(this.asyncRun, this.operation, this.context);
        }

        /// <summary>
        /// Completes the async with the value produced by extractResult.
        /// </summary>
        [System.Serializable]
        internal sealed class RunOperationWitnessReturn<c> : FSharpFunc<AsyncActivation<c>, AsyncReturn> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public c value;

            [System.Diagnostics.DebuggerNonUserCode]
            internal RunOperationWitnessReturn(c value) {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<c> ctxt) =>
                AsyncActivation<c>.Success(ctxt, this.value);
        }

        /// <summary>
        /// Checks a response for operation errors and maps its data for runOperationWithWitnesses.
        /// </summary>
        [System.Serializable]
        internal sealed class RunOperationWitnessBinder<a, b, c> : FSharpFunc<a, FSharpAsync<c>> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, b> get_Data;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, OperationError[]> get_Errors;

            public FSharpFunc<b, c> extractResult;

            [System.Diagnostics.DebuggerNonUserCode]
            internal RunOperationWitnessBinder(FSharpFunc<a, b> get_Data, FSharpFunc<a, OperationError[]> get_Errors, FSharpFunc<b, c> extractResult) {
                this.get_Data = get_Data;
                this.get_Errors = get_Errors;
                this.extractResult = extractResult;
            }

            /// <summary>
            /// Data is read first, then errors, so an exception thrown while reading data takes
            /// precedence over reported errors.
            /// </summary>
            public override FSharpAsync<c> Invoke(a response) {
                b data = this.get_Data.Invoke(response);
                OperationError[] errors = this.get_Errors.Invoke(response);
                // A non-empty errors array throws GraphQLOperationException carrying that array;
                // an empty one lets the data through.
                if (!ArrayModule.IsEmpty<OperationError>(errors)) {
                    throw new GraphQLOperationException(errors);
                }
                c result = this.extractResult.Invoke(data);
                // The mapped value is wrapped in an async that completes at once.
                return AsyncPrimitives.MakeAsync<c>(new RunOperationWitnessReturn<c>(result));
            }
        }

        /// <summary>
        /// Runs the request computation, then continues with the checking binder on its response.
        /// </summary>
        [System.Serializable]
        internal sealed class RunOperationWitnessBind<a, b, c> : FSharpFunc<AsyncActivation<c>, AsyncReturn> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, b> get_Data;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, OperationError[]> get_Errors;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpAsync<a> computation;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, FSharpAsync<c>> binder;

            [System.Diagnostics.DebuggerNonUserCode]
            internal RunOperationWitnessBind(FSharpFunc<a, b> get_Data, FSharpFunc<a, OperationError[]> get_Errors, FSharpAsync<a> computation, FSharpFunc<a, FSharpAsync<c>> binder) {
                this.get_Data = get_Data;
                this.get_Errors = get_Errors;
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<c> ctxt) =>
                AsyncPrimitives.Bind<c, a>(ctxt, this.computation, this.binder);
        }

        /// <summary>
        /// Deferred body for runOperationWithWitnesses: at each start it invokes run and binds the
        /// response to a RunOperationWitnessBinder.
        /// </summary>
        [System.Serializable]
        internal sealed class RunOperationWitnessDelay<a, b, c> : FSharpFunc<Unit, FSharpAsync<c>> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, b> get_Data;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, OperationError[]> get_Errors;

            public FSharpFunc<b, c> extractResult;
            public FSharpFunc<Unit, FSharpAsync<a>> run;

            [System.Diagnostics.DebuggerNonUserCode]
            internal RunOperationWitnessDelay(FSharpFunc<a, b> get_Data, FSharpFunc<a, OperationError[]> get_Errors, FSharpFunc<b, c> extractResult, FSharpFunc<Unit, FSharpAsync<a>> run) {
                this.get_Data = get_Data;
                this.get_Errors = get_Errors;
                this.extractResult = extractResult;
                this.run = run;
            }

            /// <summary>
            /// Because run is invoked here, the request is created again each time the returned
            /// async is started.
            /// </summary>
            public override FSharpAsync<c> Invoke(Unit unitVar) {
                FSharpAsync<a> computation = this.run.Invoke(null);
                FSharpFunc<a, FSharpAsync<c>> binder = new RunOperationWitnessBinder<a, b, c>(this.get_Data, this.get_Errors, this.extractResult);
                return AsyncPrimitives.MakeAsync<c>(new RunOperationWitnessBind<a, b, c>(
                    this.get_Data,
                    this.get_Errors,
                    computation,
                    binder));
            }
        }

        [System.Serializable]
        internal sealed class PaginatedPageResult<Response, a, Paginator, b, PaginatorInfo> : FSharpFunc<Response, Tuple<FSharpList<b>, bool>> {
            public FSharpFunc<a, FSharpOption<Paginator>> extractPaginator;

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedPageResult(FSharpFunc<a, FSharpOption<Paginator>> extractPaginator) {
                this.extractPaginator = extractPaginator;
            }

            public override Tuple<FSharpList<b>, bool> Invoke(Response response) {
                throw new System.NotSupportedException("Dynamic invocation of get_Data is not supported");
            }
        }

        /// <summary>
        /// Predicate for takeWhileInclusive: returns the page's hasMorePages flag, so the first
        /// false ends the stream after that page.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedHasMorePages<b> : FSharpFunc<Tuple<FSharpList<b>, bool>, bool> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedHasMorePages() {
            }

            public override bool Invoke(Tuple<FSharpList<b>, bool> tupledArg) {
                var hasMorePages = tupledArg.Item2;
                return hasMorePages;
            }

            /// <summary>
            /// One shared instance per closed element type b, since the closure holds no state.
            /// </summary>
            internal static readonly GraphQL.PaginatedHasMorePages<b> Instance = new PaginatedHasMorePages<b>();
        }

        /// <summary>
        /// Narrows the long index produced by AsyncSeq.initInfinite to the int used for page
        /// numbers.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedToInt32 : FSharpFunc<long, int> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedToInt32() {
            }

            public override int Invoke(long value) =>
                (int)value;

            internal static readonly GraphQL.PaginatedToInt32 Instance = new PaginatedToInt32();
        }

        /// <summary>
        /// Adds one so page numbering starts at 1 rather than at the 0-based sequence index.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedIncrement : FSharpFunc<int, int> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedIncrement() {
            }

            public override int Invoke(int y) =>
                1 + y;

            internal static readonly GraphQL.PaginatedIncrement Instance = new PaginatedIncrement();
        }

        /// <summary>
        /// Applies func1 then func2; with the cast and increment passed in by getPaginatedData,
        /// index 2 gives 2 and then page 3.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedPageNumber : FSharpFunc<long, int> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<long, int> func1;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<int, int> func2;

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedPageNumber(FSharpFunc<long, int> func1, FSharpFunc<int, int> func2) {
                this.func1 = func1;
                this.func2 = func2;
            }

            public override int Invoke(long x) =>
                this.func2.Invoke(this.func1.Invoke(x));
        }

        /// <summary>
        /// Builds the Page value for each sequence index by passing the derived page number to
        /// SharedTypes.PageModule.create.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedCreatePage : FSharpFunc<long, SharedTypes.Page> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<long, int> func1;

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedCreatePage(FSharpFunc<long, int> func1) {
                this.func1 = func1;
            }

            public override SharedTypes.Page Invoke(long x) =>
                SharedTypes.PageModule.create(this.func1.Invoke(x));
        }

        /// <summary>
        /// Fold step that appends a page's items after the running list; ListModule.Append copies
        /// the running list each time, so the work grows with the number of items already
        /// collected.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedAppend<b> : OptimizedClosures.FSharpFunc<FSharpList<b>, Tuple<FSharpList<b>, bool>, FSharpList<b>> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedAppend() {
            }

            public override FSharpList<b> Invoke(FSharpList<b> aggregate, Tuple<FSharpList<b>, bool> tupledArg) {
                var ps = tupledArg.Item1;
                return ListModule.Append<b>(aggregate, ps);
            }

            internal static readonly GraphQL.PaginatedAppend<b> Instance = new PaginatedAppend<b>();
        }

        /// <summary>
        /// Converts one response into (items, hasMorePages) for getPaginatedDataWithWitnesses,
        /// throwing when the response has errors or no data.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedWitnessPageResult<Response, a, Paginator, b, PaginatorInfo> : FSharpFunc<Response, Tuple<FSharpList<b>, bool>> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Response, FSharpOption<a>> get_Data;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Paginator, b[]> get_Data0;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Response, OperationError[]> get_Errors;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<PaginatorInfo, bool> get_HasMorePages;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Paginator, PaginatorInfo> get_PaginatorInfo;

            public FSharpFunc<a, FSharpOption<Paginator>> extractPaginator;

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedWitnessPageResult(FSharpFunc<Response, FSharpOption<a>> get_Data, FSharpFunc<Paginator, b[]> get_Data0, FSharpFunc<Response, OperationError[]> get_Errors, FSharpFunc<PaginatorInfo, bool> get_HasMorePages, FSharpFunc<Paginator, PaginatorInfo> get_PaginatorInfo, FSharpFunc<a, FSharpOption<Paginator>> extractPaginator) {
                this.get_Data = get_Data;
                this.get_Data0 = get_Data0;
                this.get_Errors = get_Errors;
                this.get_HasMorePages = get_HasMorePages;
                this.get_PaginatorInfo = get_PaginatorInfo;
                this.extractPaginator = extractPaginator;
            }

            /// <summary>
            /// Both data and errors are read before any check, so both accessors run on every
            /// response.
            /// </summary>
            public override Tuple<FSharpList<b>, bool> Invoke(Response response) {
                FSharpOption<a> data = this.get_Data.Invoke(response);
                OperationError[] errors = this.get_Errors.Invoke(response);
                bool noErrors = ArrayModule.IsEmpty<OperationError>(errors);

                // A None data value (null in this representation) with no errors throws
                // GraphQLException saying paginator info is missing; with errors present,
                // GraphQLOperationException carries them instead.
                if (data == null) {
                    if (noErrors) {
                        throw new GraphQLException("The response doesn't contain paginator info.");
                    }

                    throw new GraphQLOperationException(errors);
                }

                // Data is present but errors are not empty: the errors win and the page is
                // rejected rather than partially used.
                if (!noErrors) {
                    throw new GraphQLOperationException(errors);
                }

                // extractPaginator picks the paginator out of the response data and may return
                // None.
                FSharpOption<Paginator> paginator = this.extractPaginator.Invoke(data.Value);

                // Items come from get_Data0 and the continue flag from the paginator info; for
                // example, 10 items with a false flag yield (list of 10, false), which is kept and
                // ends paging.
                if (paginator != null) {
                    Paginator page = paginator.Value;
                    b[] items = this.get_Data0.Invoke(page);
                    PaginatorInfo info = this.get_PaginatorInfo.Invoke(page);
                    bool hasMorePages = this.get_HasMorePages.Invoke(info);
                    return new Tuple<FSharpList<b>, bool>(ListModule.OfArray<b>(items), hasMorePages);
                }

                // No paginator gives an empty list with false, which ends paging without adding
                // items.
                return new Tuple<FSharpList<b>, bool>(ListModule.Empty<b>(), false);
            }
        }

        /// <summary>
        /// Reads the continue flag for getPaginatedDataWithWitnesses; the pair carrying false is
        /// still emitted before the stream stops.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedWitnessHasMorePages<b> : FSharpFunc<Tuple<FSharpList<b>, bool>, bool> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedWitnessHasMorePages() {
            }

            public override bool Invoke(Tuple<FSharpList<b>, bool> tupledArg) {
                var hasMorePages = tupledArg.Item2;
                return hasMorePages;
            }

            /// <summary>
            /// Stateless, so a single cached instance is reused for every call with the same b.
            /// </summary>
            internal static readonly GraphQL.PaginatedWitnessHasMorePages<b> Instance = new PaginatedWitnessHasMorePages<b>();
        }

        /// <summary>
        /// Turns the AsyncSeq long index into an int before the page number is derived.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedWitnessToInt32 : FSharpFunc<long, int> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedWitnessToInt32() {
            }

            public override int Invoke(long value) =>
                (int)value;

            internal static readonly GraphQL.PaginatedWitnessToInt32 Instance = new PaginatedWitnessToInt32();
        }

        /// <summary>
        /// Shifts the 0-based index up by one so the first request asks for page 1.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedWitnessIncrement : FSharpFunc<int, int> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedWitnessIncrement() {
            }

            public override int Invoke(int y) =>
                1 + y;

            internal static readonly GraphQL.PaginatedWitnessIncrement Instance = new PaginatedWitnessIncrement();
        }

        /// <summary>
        /// Applies func1 and then func2 to the index: 0 becomes 0 and then 1.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedWitnessPageNumber : FSharpFunc<long, int> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<long, int> func1;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<int, int> func2;

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedWitnessPageNumber(FSharpFunc<long, int> func1, FSharpFunc<int, int> func2) {
                this.func1 = func1;
                this.func2 = func2;
            }

            public override int Invoke(long x) =>
                this.func2.Invoke(this.func1.Invoke(x));
        }

        /// <summary>
        /// Produces the Page for each index of the infinite stream through
        /// SharedTypes.PageModule.create.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedWitnessCreatePage : FSharpFunc<long, SharedTypes.Page> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<long, int> func1;

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedWitnessCreatePage(FSharpFunc<long, int> func1) {
                this.func1 = func1;
            }

            public override SharedTypes.Page Invoke(long x) =>
                SharedTypes.PageModule.create(this.func1.Invoke(x));
        }

        /// <summary>
        /// Appends each page's items onto the accumulated list, keeping earlier pages first and
        /// ignoring the flag.
        /// </summary>
        [System.Serializable]
        internal sealed class PaginatedWitnessAppend<b> : OptimizedClosures.FSharpFunc<FSharpList<b>, Tuple<FSharpList<b>, bool>, FSharpList<b>> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal PaginatedWitnessAppend() {
            }

            public override FSharpList<b> Invoke(FSharpList<b> aggregate, Tuple<FSharpList<b>, bool> tupledArg) {
                var ps = tupledArg.Item1;
                return ListModule.Append<b>(aggregate, ps);
            }

            internal static readonly GraphQL.PaginatedWitnessAppend<b> Instance = new PaginatedWitnessAppend<b>();
        }

        [System.Serializable]
        internal sealed class OperationGetPage<Operation, a, b> : FSharpFunc<SharedTypes.Page, FSharpAsync<a>> {
            public Operation operation;
            public GraphQLProviderRuntimeContext context;
            public SharedTypes.PageSize pageSize;

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationGetPage(Operation operation, GraphQLProviderRuntimeContext context, SharedTypes.PageSize pageSize) {
                this.operation = operation;
                this.context = context;
                this.pageSize = pageSize;
            }

            public override FSharpAsync<a> Invoke(SharedTypes.Page page) {
                throw new System.NotSupportedException("Dynamic invocation of AsyncRun is not supported");
            }
        }

        [System.Serializable]
        internal sealed class OperationPageResult<a, b, c, d, e> : FSharpFunc<a, Tuple<FSharpList<d>, bool>> {
            public FSharpFunc<b, FSharpOption<c>> extractPaginator;

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationPageResult(FSharpFunc<b, FSharpOption<c>> extractPaginator) {
                this.extractPaginator = extractPaginator;
            }

            public override Tuple<FSharpList<d>, bool> Invoke(a response) {
                throw new System.NotSupportedException("Dynamic invocation of get_Data is not supported");
            }
        }

        /// <summary>
        /// takeWhileInclusive predicate for getPaginatedDataFromOperation; it returns the second
        /// element of the pair.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationHasMorePages<d> : FSharpFunc<Tuple<FSharpList<d>, bool>, bool> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationHasMorePages() {
            }

            public override bool Invoke(Tuple<FSharpList<d>, bool> tupledArg) {
                var hasMorePages = tupledArg.Item2;
                return hasMorePages;
            }

            internal static readonly GraphQL.OperationHasMorePages<d> Instance = new OperationHasMorePages<d>();
        }

        /// <summary>
        /// Converts the long sequence index to int for page numbering.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationToInt32 : FSharpFunc<long, int> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationToInt32() {
            }

            public override int Invoke(long value) =>
                (int)value;

            internal static readonly GraphQL.OperationToInt32 Instance = new OperationToInt32();
        }

        /// <summary>
        /// Adds one to the index so pages are numbered from 1.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationIncrement : FSharpFunc<int, int> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationIncrement() {
            }

            public override int Invoke(int y) =>
                1 + y;

            internal static readonly GraphQL.OperationIncrement Instance = new OperationIncrement();
        }

        /// <summary>
        /// Runs func1 and then func2 on the index; with the helpers passed in by
        /// getPaginatedDataFromOperation, index 0 becomes page 1.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationPageNumber : FSharpFunc<long, int> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<long, int> func1;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<int, int> func2;

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationPageNumber(FSharpFunc<long, int> func1, FSharpFunc<int, int> func2) {
                this.func1 = func1;
                this.func2 = func2;
            }

            public override int Invoke(long x) =>
                this.func2.Invoke(this.func1.Invoke(x));
        }

        /// <summary>
        /// Maps each stream index to a Page built from the derived page number.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationCreatePage : FSharpFunc<long, SharedTypes.Page> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<long, int> func1;

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationCreatePage(FSharpFunc<long, int> func1) {
                this.func1 = func1;
            }

            public override SharedTypes.Page Invoke(long x) =>
                SharedTypes.PageModule.create(this.func1.Invoke(x));
        }

        /// <summary>
        /// Fold step for getPaginatedDataFromOperation: the items of each page go after those
        /// already gathered.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationAppend<d> : OptimizedClosures.FSharpFunc<FSharpList<d>, Tuple<FSharpList<d>, bool>, FSharpList<d>> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationAppend() {
            }

            public override FSharpList<d> Invoke(FSharpList<d> aggregate, Tuple<FSharpList<d>, bool> tupledArg) {
                var ps = tupledArg.Item1;
                return ListModule.Append<d>(aggregate, ps);
            }

            internal static readonly GraphQL.OperationAppend<d> Instance = new OperationAppend<d>();
        }

        /// <summary>
        /// Issues one page request for getPaginatedDataFromOperationWithWitnesses from the stored
        /// operation, context and page size.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationWitnessGetPage<Operation, a, b> : FSharpFunc<SharedTypes.Page, FSharpAsync<a>> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Operation, FSharpFunc<GraphQLProviderRuntimeContext, FSharpFunc<int, FSharpFunc<FSharpOption<int>, FSharpAsync<a>>>>> asyncRun;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, FSharpOption<b>> get_Data;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, OperationError[]> get_Errors;

            public Operation operation;
            public GraphQLProviderRuntimeContext context;
            public SharedTypes.PageSize pageSize;

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationWitnessGetPage(FSharpFunc<Operation, FSharpFunc<GraphQLProviderRuntimeContext, FSharpFunc<int, FSharpFunc<FSharpOption<int>, FSharpAsync<a>>>>> asyncRun, FSharpFunc<a, FSharpOption<b>> get_Data, FSharpFunc<a, OperationError[]> get_Errors, Operation operation, GraphQLProviderRuntimeContext context, SharedTypes.PageSize pageSize) {
                this.asyncRun = asyncRun;
                this.get_Data = get_Data;
                this.get_Errors = get_Errors;
                this.operation = operation;
                this.context = context;
                this.pageSize = pageSize;
            }

            /// <summary>
            /// Page size and page number are fixed per call: the same pageSize.Value every time,
            /// with the page wrapped in Some.
            /// </summary>
            public override FSharpAsync<a> Invoke(SharedTypes.Page page) =>
                FSharpFunc<Operation, GraphQLProviderRuntimeContext>.InvokeFast<int, FSharpOption<int>, FSharpAsync<a>>(this.asyncRun, this.operation, this.context, this.pageSize.Value, FSharpOption<int>.Some(page.Value));
        }

        /// <summary>
        /// Validates one response from the operation and turns it into (items, hasMorePages).
        /// </summary>
        [System.Serializable]
        internal sealed class OperationWitnessPageResult<a, b, c, d, e> : FSharpFunc<a, Tuple<FSharpList<d>, bool>> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, FSharpOption<b>> get_Data;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<c, d[]> get_Data0;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<a, OperationError[]> get_Errors;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<e, bool> get_HasMorePages;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<c, e> get_PaginatorInfo;

            public FSharpFunc<b, FSharpOption<c>> extractPaginator;

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationWitnessPageResult(FSharpFunc<a, FSharpOption<b>> get_Data, FSharpFunc<c, d[]> get_Data0, FSharpFunc<a, OperationError[]> get_Errors, FSharpFunc<e, bool> get_HasMorePages, FSharpFunc<c, e> get_PaginatorInfo, FSharpFunc<b, FSharpOption<c>> extractPaginator) {
                this.get_Data = get_Data;
                this.get_Data0 = get_Data0;
                this.get_Errors = get_Errors;
                this.get_HasMorePages = get_HasMorePages;
                this.get_PaginatorInfo = get_PaginatorInfo;
                this.extractPaginator = extractPaginator;
            }

            /// <summary>
            /// Data and errors are both read up front; the checks below decide which of them, if
            /// any, is thrown.
            /// </summary>
            public override Tuple<FSharpList<d>, bool> Invoke(a response) {
                FSharpOption<b> data = this.get_Data.Invoke(response);
                OperationError[] errors = this.get_Errors.Invoke(response);
                bool noErrors = ArrayModule.IsEmpty<OperationError>(errors);

                // Missing data: with no errors the response lacks paginator info and
                // GraphQLException is thrown; otherwise the reported errors are thrown.
                if (data == null) {
                    if (noErrors) {
                        throw new GraphQLException("The response doesn't contain paginator info.");
                    }

                    throw new GraphQLOperationException(errors);
                }

                // Errors alongside data still reject the page, so no partial items reach the
                // result list.
                if (!noErrors) {
                    throw new GraphQLOperationException(errors);
                }

                // The paginator is optional; None means this response carries no page of items.
                FSharpOption<c> paginator = this.extractPaginator.Invoke(data.Value);

                // For a paginator holding 3 items whose info reports more pages, this yields (list
                // of 3, true) and paging continues with the next page number.
                if (paginator != null) {
                    c page = paginator.Value;
                    d[] items = this.get_Data0.Invoke(page);
                    e info = this.get_PaginatorInfo.Invoke(page);
                    bool hasMorePages = this.get_HasMorePages.Invoke(info);
                    return new Tuple<FSharpList<d>, bool>(ListModule.OfArray<d>(items), hasMorePages);
                }

                // An absent paginator contributes no items and returns false, so no further page
                // is requested.
                return new Tuple<FSharpList<d>, bool>(ListModule.Empty<d>(), false);
            }
        }

        /// <summary>
        /// Continue predicate for getPaginatedDataFromOperationWithWitnesses; it reads Item2 of the
        /// page pair.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationWitnessHasMorePages<d> : FSharpFunc<Tuple<FSharpList<d>, bool>, bool> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationWitnessHasMorePages() {
            }

            public override bool Invoke(Tuple<FSharpList<d>, bool> tupledArg) {
                var hasMorePages = tupledArg.Item2;
                return hasMorePages;
            }

            internal static readonly GraphQL.OperationWitnessHasMorePages<d> Instance = new OperationWitnessHasMorePages<d>();
        }

        /// <summary>
        /// Narrows the index of the infinite stream to int.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationWitnessToInt32 : FSharpFunc<long, int> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationWitnessToInt32() {
            }

            public override int Invoke(long value) =>
                (int)value;

            internal static readonly GraphQL.OperationWitnessToInt32 Instance = new OperationWitnessToInt32();
        }

        /// <summary>
        /// Converts the 0-based index into a 1-based page number.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationWitnessIncrement : FSharpFunc<int, int> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationWitnessIncrement() {
            }

            public override int Invoke(int y) =>
                1 + y;

            internal static readonly GraphQL.OperationWitnessIncrement Instance = new OperationWitnessIncrement();
        }

        /// <summary>
        /// Composes func1 and func2; index 1 gives 1 and then page 2.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationWitnessPageNumber : FSharpFunc<long, int> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<long, int> func1;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<int, int> func2;

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationWitnessPageNumber(FSharpFunc<long, int> func1, FSharpFunc<int, int> func2) {
                this.func1 = func1;
                this.func2 = func2;
            }

            public override int Invoke(long x) =>
                this.func2.Invoke(this.func1.Invoke(x));
        }

        /// <summary>
        /// Creates the Page passed to OperationWitnessGetPage for each stream index.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationWitnessCreatePage : FSharpFunc<long, SharedTypes.Page> {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<long, int> func1;

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationWitnessCreatePage(FSharpFunc<long, int> func1) {
                this.func1 = func1;
            }

            public override SharedTypes.Page Invoke(long x) =>
                SharedTypes.PageModule.create(this.func1.Invoke(x));
        }

        /// <summary>
        /// Accumulates items across pages for getPaginatedDataFromOperationWithWitnesses in fetch
        /// order.
        /// </summary>
        [System.Serializable]
        internal sealed class OperationWitnessAppend<d> : OptimizedClosures.FSharpFunc<FSharpList<d>, Tuple<FSharpList<d>, bool>, FSharpList<d>> {

            [System.Diagnostics.DebuggerNonUserCode]
            internal OperationWitnessAppend() {
            }

            public override FSharpList<d> Invoke(FSharpList<d> aggregate, Tuple<FSharpList<d>, bool> tupledArg) {
                var ps = tupledArg.Item1;
                return ListModule.Append<d>(aggregate, ps);
            }

            internal static readonly GraphQL.OperationWitnessAppend<d> Instance = new OperationWitnessAppend<d>();
        }
    }
}
