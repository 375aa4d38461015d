/*
 * Adapts Elmish programs in two ways and adds a dispatcher that handles messages one at a time.
 * mkProgramWithEffects lets an application return plain effect values from init and update, and
 * splits messages into events and actions. Each effect goes through a perform function, the event
 * commands it yields are lifted into Msg commands and aggregated, and the result is passed to
 * Elmish's mkProgram. withLogging wraps an existing program's init and update with Serilog verbose
 * logging and installs an error handler that logs at Error level. mailboxDispatch turns a dispatch
 * function into one that posts to a MailboxProcessor, whose receive loop calls the original
 * dispatch for each message in turn; the nested classes are the function objects these entry
 * points build and chain.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;

namespace Elmish
{
  [CompilationMapping(SourceConstructFlags.Module), RequireQualifiedAccess]
  public static partial class Program
  {
    /// <summary>
    /// Routes a Msg to one of two curried update functions by case. An Event payload goes to
    /// updateEvent, and any other Msg is cast to Action with its payload going to updateAction. The
    /// model is passed unchanged as the second argument in both cases. InvokeFast applies both
    /// curried arguments in one call when the function object supports that.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1 })]
    public static Result combineUpdate<Action, Model, Result, Event>(FSharpFunc<Action, FSharpFunc<Model, Result>> updateAction, FSharpFunc<Event, FSharpFunc<Model, Result>> updateEvent, Program.Msg<Event, Action> msg, Model model)
    {
      Program.Msg<Event, Action>.Action action;
      // Only the Event case is tested, so every other Msg takes the Action branch.
      if (!(msg is Program.Msg<Event, Action>.Event))
      {
        action = (Program.Msg<Event, Action>.Action)msg;
        return FSharpFunc<Action, Model>.InvokeFast<Result>(updateAction, action.item, model);
      }
      Program.Msg<Event, Action>.Event @event = (Program.Msg<Event, Action>.Event)msg;
      return FSharpFunc<Event, Model>.InvokeFast<Result>(updateEvent, @event.item, model);
    }

    /// <summary>
    /// Adapts a view that receives an Action dispatcher into the Msg-dispatching view shape that
    /// mkProgram expects. The adaptation itself is held by a ViewWithActions instance wrapping the
    /// given view.
    /// </summary>
    internal static FSharpFunc<Model, FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, View>> mapView<Model, Action, View, Event>(FSharpFunc<Model, FSharpFunc<FSharpFunc<Action, Unit>, View>> view)
    {
      return new Program.ViewWithActions<Model, Action, View, Event>(view);
    }

    /// <summary>
    /// Builds an Elmish program whose init and update return effects instead of commands. It also
    /// needs perform, which interprets one effect into commands that dispatch events, and a view
    /// that only dispatches actions. aggregateCmds optionally replaces the default way the
    /// per-effect command lists are merged.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static Elmish.Program<Arg, Model, Program.Msg<Event, Action>, View> mkProgramWithEffects<Arg, Model, Event, Action, Effect, View>(FSharpFunc<Arg, Tuple<Model, FSharpList<Effect>>> init, FSharpFunc<Program.Msg<Event, Action>, FSharpFunc<Model, Tuple<Model, FSharpList<Effect>>>> update, FSharpFunc<Effect, FSharpList<FSharpFunc<FSharpFunc<Event, Unit>, Unit>>> perform, FSharpFunc<Model, FSharpFunc<FSharpFunc<Action, Unit>, View>> view, FSharpOption<FSharpFunc<FSharpList<FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>> aggregateCmds)
    {
      // When aggregateCmds is None, the shared DefaultAggregateCmds instance collapses the
      // per-effect command lists into a single list.
      FSharpFunc<FSharpList<FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> aggregate = Operators.DefaultArg(aggregateCmds, Program.DefaultAggregateCmds<Event, Action>.Instance);

      FSharpFunc<FSharpList<Effect>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> toCmds;
      FSharpFunc<FSharpList<Effect>, FSharpList<FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>> mapEffects;
      FSharpFunc<Effect, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> performEffect;
      FSharpFunc<FSharpList<FSharpFunc<FSharpFunc<Event, Unit>, Unit>>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> mapCmds;

      // Events raised by effect commands re-enter update as the Event case, so perform's commands
      // are lifted through this converter.
      FSharpFunc<Event, Program.Msg<Event, Action>> toMsg = Program.EventToMsg<Event, Action>.Instance;
      // The stages are built from the inside out because each one captures the previous stage.
      // mapCmds lifts event commands, performEffect runs one effect and then lifts, mapEffects
      // does that for every effect, and toCmds aggregates. Example: effects [a; b], with perform a
      // = [c1] and perform b = [c2; c3], become [[c1']; [c2'; c3']] before aggregation, where each
      // primed command dispatches Msg values.
      mapCmds = new Program.MapEventCmds<Event, Action>(toMsg);
      performEffect = new Program.PerformEffect<Event, Action, Effect>(perform, mapCmds);
      mapEffects = new Program.MapEffects<Event, Action, Effect>(performEffect);
      toCmds = new Program.AggregateEffects<Event, Action, Effect>(aggregate, mapEffects);
      // init and update share the same toCmds, so start-up effects and effects from later messages
      // become commands in the same way.
      FSharpFunc<Arg, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>> initProgram = new Program.InitWithEffects<Arg, Model, Event, Action, Effect>(init, toCmds);
      FSharpFunc<Program.Msg<Event, Action>, FSharpFunc<Model, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>>> updateProgram = new Program.UpdateWithEffects<Model, Event, Action, Effect>(update, toCmds);
      // init and update now yield Elmish command lists as mkProgram requires, and the view is
      // adapted separately through mapView.
      return ProgramModule.mkProgram<Arg, Model, Program.Msg<Event, Action>, View>(initProgram, updateProgram, mapView<Model, Action, View, Event>(view));
    }

    /// <summary>
    /// Returns a wrapper whose first argument is the original init. That is the shape
    /// ProgramModule.map expects for mapping init.
    /// </summary>
    internal static FSharpFunc<FSharpFunc<Arg, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>>, FSharpFunc<Arg, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>>> logInit<Arg, Model, Msg>(Serilog.ILogger logger)
    {
      return new Program.LogInit<Arg, Model, Msg>(logger);
    }

    /// <summary>
    /// Cmd stays generic because the wrapper returns the command value untouched. withLogging fixes
    /// it to the Elmish command list type.
    /// </summary>
    internal static FSharpFunc<FSharpFunc<Msg, FSharpFunc<Model, Tuple<Model, Cmd>>>, FSharpFunc<Msg, FSharpFunc<Model, Tuple<Model, Cmd>>>> logUpdate<Msg, Model, Cmd>(Serilog.ILogger logger)
    {
      return new Program.LogUpdate<Msg, Model, Cmd>(logger);
    }

    /// <summary>
    /// Wraps init and update with logging, and passes view, setState, subscribe and termination
    /// through identity mappers so they stay as they were. It then installs LogError as the
    /// program's error handler, applied on top of the mapped program.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1 })]
    public static Elmish.Program<Arg, Model, Msg, View> withLogging<Arg, Model, Msg, View>(Serilog.ILogger logger, Elmish.Program<Arg, Model, Msg, View> program)
    {
      return ProgramModule.withErrorHandler<Arg, Model, Msg, View>(new Program.LogError(logger), ProgramModule.map<Arg, Model, Msg, Arg, Model, Msg, View, View>(logInit<Arg, Model, Msg>(logger), logUpdate<Msg, Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>(logger), Program.IdentityView<Model, Msg, View>.Instance, Program.IdentitySetState<Model, Msg>.Instance, Program.IdentitySubscribe<Model, Msg>.Instance, Program.IdentityTermination<Model, Msg>.Instance, program));
    }

    /// <summary>
    /// Builds the mailbox loop. Delay defers the work, so each time the returned async runs,
    /// DelayedReceive waits for the next message and dispatches it. It then calls receiveLoop again
    /// to wait for the following message. The loop never yields a Result on its own; Result is only
    /// a type parameter, and an exception thrown by dispatch propagates out of the loop.
    /// </summary>
    internal static FSharpAsync<Result> receiveLoop<Message, Result>(FSharpFunc<Message, Unit> dispatch, FSharpMailboxProcessor<Message> mailbox, Unit unitVar0)
    {
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Result>(new Program.DelayedReceive<Message, Result>(dispatch, mailbox));
    }

    /// <summary>
    /// Returns a shared function object. A MailboxProcessor is started only when that object is
    /// applied to a dispatch function, so each application gets its own inbox and loop.
    /// </summary>
    internal static FSharpFunc<FSharpFunc<Message, Unit>, FSharpFunc<Message, Unit>> mailboxDispatch<Message>()
    {
      return Program.MailboxDispatcher<Message>.Instance;
    }

    /// <summary>
    /// Two-case union: Event carries a T0 and Action carries a T1, each held by the nested subclass
    /// of the same name. The constructors are internal, so outside code creates values only through
    /// NewEvent and NewAction. Equality, hashing and ordering are structural: the case is compared
    /// first, then the payload with F#'s generic operations.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract class Msg<T0, T1> : IEquatable<Program.Msg<T0, T1>>, IStructuralEquatable, IComparable<Program.Msg<T0, T1>>, IComparable, IStructuralComparable
    {
      [DebuggerNonUserCode]
      internal Msg()
      {
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static Program.Msg<T0, T1> NewEvent(T0 item)
      {
        return new Program.Msg<T0, T1>.Event(item);
      }

      [DebuggerNonUserCode, DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsEvent
      {
        [DebuggerNonUserCode]
        get
        {
          return this is Program.Msg<T0, T1>.Event;
        }
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static Program.Msg<T0, T1> NewAction(T1 item)
      {
        return new Program.Msg<T0, T1>.Action(item);
      }

      [DebuggerNonUserCode, DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsAction
      {
        [DebuggerNonUserCode]
        get
        {
          return this is Program.Msg<T0, T1>.Action;
        }
      }

      /// <summary>
      /// Event is tag 0 and Action is tag 1. Ordering and hashing below use this numbering.
      /// </summary>
      [DebuggerNonUserCode, DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          return !(this is Program.Msg<T0, T1>.Action) ? 0 : 1;
        }
      }

      /// <summary>
      /// Feeds the DebuggerDisplay attributes with F#'s structured %A formatting of the value.
      /// </summary>
      [SpecialName, DebuggerNonUserCode]
      internal object __DebugDisplay()
      {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<Program.Msg<T0, T1>, string>>(new PrintfFormat<FSharpFunc<Program.Msg<T0, T1>, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
      }

      /// <summary>
      /// Uses F#'s %A structured printing, so the output shows the case name and its payload.
      /// </summary>
      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<Program.Msg<T0, T1>, string>>(new PrintfFormat<FSharpFunc<Program.Msg<T0, T1>, string>, Unit, string, string, Program.Msg<T0, T1>>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Orders null before any value, then Event before Action by subtracting tags. An Event
      /// compared with an Action gives 0 - 1 = -1, and the reverse gives 1. Two values of the same
      /// case compare their payloads with F#'s generic comparer, so Event 3 against Event 5 gives a
      /// negative result.
      /// </summary>
      public int CompareTo(Program.Msg<T0, T1> obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int thisTag = !(this is Program.Msg<T0, T1>.Action) ? 0 : 1;
            int objTag = !(obj is Program.Msg<T0, T1>.Action) ? 0 : 1;
            if (thisTag == objTag)
            {
              if (this is Program.Msg<T0, T1>.Event)
              {
                Program.Msg<T0, T1>.Event @event = (Program.Msg<T0, T1>.Event)this;
                Program.Msg<T0, T1>.Event event2 = (Program.Msg<T0, T1>.Event)obj;
                return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<T0>(LanguagePrimitives.GenericComparer, @event.item, event2.item);
              }
              Program.Msg<T0, T1>.Action action1 = (Program.Msg<T0, T1>.Action)this;
              Program.Msg<T0, T1>.Action action2 = (Program.Msg<T0, T1>.Action)obj;
              return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<T1>(LanguagePrimitives.GenericComparer, action1.item, action2.item);
            }
            return thisTag - objTag;
          }
          return 1;
        }
        return obj != null ? -1 : 0;
      }

      /// <summary>
      /// The cast throws InvalidCastException when obj is not a Msg with the same type arguments,
      /// while a null obj reaches the typed overload.
      /// </summary>
      public int CompareTo(object obj)
      {
        return this.CompareTo((Program.Msg<T0, T1>)obj);
      }

      /// <summary>
      /// Same ordering as the typed CompareTo, except that payloads are compared with the supplied
      /// comparer rather than the generic one.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        Program.Msg<T0, T1> msg = (Program.Msg<T0, T1>)obj;
        if (this != null)
        {
          if (msg != null)
          {
            int thisTag = !(this is Program.Msg<T0, T1>.Action) ? 0 : 1;
            int msgTag = !(msg is Program.Msg<T0, T1>.Action) ? 0 : 1;
            if (thisTag == msgTag)
            {
              if (this is Program.Msg<T0, T1>.Event)
              {
                Program.Msg<T0, T1>.Event @event = (Program.Msg<T0, T1>.Event)this;
                Program.Msg<T0, T1>.Event event2 = (Program.Msg<T0, T1>.Event)msg;
                return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<T0>(comp, @event.item, event2.item);
              }
              Program.Msg<T0, T1>.Action action1 = (Program.Msg<T0, T1>.Action)this;
              Program.Msg<T0, T1>.Action action2 = (Program.Msg<T0, T1>.Action)msg;
              return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<T1>(comp, action1.item, action2.item);
            }
            return thisTag - msgTag;
          }
          return 1;
        }
        return msg != null ? -1 : 0;
      }

      /// <summary>
      /// The hash is the constant plus the payload hash plus (tag &lt;&lt; 6) + (tag &gt;&gt; 2).
      /// For Event that last term is 0. For Action it is 64 + 0 = 64, so an Event and an Action
      /// whose payloads hash alike still get different hashes.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          int tag;
          if (this is Program.Msg<T0, T1>.Event)
          {
            Program.Msg<T0, T1>.Event @event = (Program.Msg<T0, T1>.Event)this;
            tag = 0;
            return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<T0>(comp, @event.item) + ((tag << 6) + (tag >> 2)));
          }
          Program.Msg<T0, T1>.Action action = (Program.Msg<T0, T1>.Action)this;
          tag = 1;
          return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<T1>(comp, action.item) + ((tag << 6) + (tag >> 2)));
        }
        return 0;
      }

      /// <summary>
      /// Uses F#'s generic equality comparer, so this hash agrees with the Equals overloads that
      /// use the same comparer.
      /// </summary>
      public sealed override int GetHashCode()
      {
        return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// Gives false when obj is not a Msg with the same type arguments or belongs to the other
      /// case. Otherwise the two payloads are compared with the given comparer.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          Program.Msg<T0, T1> msg = obj as Program.Msg<T0, T1>;
          if (msg != null)
          {
            int thisTag = !(this is Program.Msg<T0, T1>.Action) ? 0 : 1;
            int msgTag = !(msg is Program.Msg<T0, T1>.Action) ? 0 : 1;
            if (thisTag == msgTag)
            {
              if (this is Program.Msg<T0, T1>.Event)
              {
                Program.Msg<T0, T1>.Event @event = (Program.Msg<T0, T1>.Event)this;
                Program.Msg<T0, T1>.Event event2 = (Program.Msg<T0, T1>.Event)msg;
                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<T0>(comp, @event.item, event2.item);
              }
              Program.Msg<T0, T1>.Action action1 = (Program.Msg<T0, T1>.Action)this;
              Program.Msg<T0, T1>.Action action2 = (Program.Msg<T0, T1>.Action)msg;
              return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<T1>(comp, action1.item, action2.item);
            }
            return false;
          }
          return false;
        }
        return obj == null;
      }

      /// <summary>
      /// Payloads are compared with ER semantics, under which a NaN payload equals itself. Under
      /// the comparer-based overload, the comparer decides instead.
      /// </summary>
      public bool Equals(Program.Msg<T0, T1> obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int thisTag = !(this is Program.Msg<T0, T1>.Action) ? 0 : 1;
            int objTag = !(obj is Program.Msg<T0, T1>.Action) ? 0 : 1;
            if (thisTag == objTag)
            {
              if (this is Program.Msg<T0, T1>.Event)
              {
                Program.Msg<T0, T1>.Event @event = (Program.Msg<T0, T1>.Event)this;
                Program.Msg<T0, T1>.Event event2 = (Program.Msg<T0, T1>.Event)obj;
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<T0>(@event.item, event2.item);
              }
              Program.Msg<T0, T1>.Action action1 = (Program.Msg<T0, T1>.Action)this;
              Program.Msg<T0, T1>.Action action2 = (Program.Msg<T0, T1>.Action)obj;
              return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<T1>(action1.item, action2.item);
            }
            return false;
          }
          return false;
        }
        return obj == null;
      }

      /// <summary>
      /// A null obj, or an object of another type, yields false before the typed Equals is reached.
      /// </summary>
      public sealed override bool Equals(object obj)
      {
        Program.Msg<T0, T1> msg = obj as Program.Msg<T0, T1>;
        if (msg != null)
          return this.Equals(msg);
        return false;
      }

      /// <summary>
      /// Case 0: holds a readonly T0 payload, which is exposed through Item.
      /// </summary>
      [Serializable, SpecialName, DebuggerTypeProxy(typeof(Program.Msg<,>.EventDebugView)), DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class Event : Program.Msg<T0, T1>
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly T0 item;

        [DebuggerNonUserCode]
        internal Event(T0 item)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0), DebuggerNonUserCode]
        public T0 Item
        {
          [DebuggerNonUserCode]
          get
          {
            return this.item;
          }
        }
      }

      /// <summary>
      /// Case 1: holds a readonly T1 payload, which is exposed through Item.
      /// </summary>
      [Serializable, SpecialName, DebuggerTypeProxy(typeof(Program.Msg<,>.ActionDebugView)), DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class Action : Program.Msg<T0, T1>
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly T1 item;

        [DebuggerNonUserCode]
        internal Action(T1 item)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0), DebuggerNonUserCode]
        public T1 Item
        {
          [DebuggerNonUserCode]
          get
          {
            return this.item;
          }
        }
      }

      /// <summary>
      /// Shown by the debugger in place of an Event, so that only its Item appears.
      /// </summary>
      [SpecialName]
      internal class EventDebugView
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal Program.Msg<T0, T1>.Event _obj;

        [DebuggerNonUserCode]
        public EventDebugView(Program.Msg<T0, T1>.Event obj)
        {
          this._obj = obj;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0), DebuggerNonUserCode]
        public T0 Item
        {
          [DebuggerNonUserCode]
          get
          {
            return this._obj.item;
          }
        }
      }

      /// <summary>
      /// Shown by the debugger in place of an Action, so that only its Item appears.
      /// </summary>
      [SpecialName]
      internal class ActionDebugView
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal Program.Msg<T0, T1>.Action _obj;

        [DebuggerNonUserCode]
        public ActionDebugView(Program.Msg<T0, T1>.Action obj)
        {
          this._obj = obj;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0), DebuggerNonUserCode]
        public T1 Item
        {
          [DebuggerNonUserCode]
          get
          {
            return this._obj.item;
          }
        }
      }
    }

    [Serializable]
    internal sealed partial class DefaultAggregateCmds<Event, Action> : FSharpFunc<FSharpList<FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>
    {
      /// <summary>
      /// Shared instance reused by every mkProgramWithEffects call with the same type arguments
      /// that leaves aggregateCmds as None.
      /// </summary>
      internal static readonly Program.DefaultAggregateCmds<Event, Action> Instance = new Program.DefaultAggregateCmds<Event, Action>();

      [DebuggerNonUserCode]
      internal DefaultAggregateCmds()
      {
      }
    }

    [Serializable]
    internal sealed class EventToMsg<Event, Action> : FSharpFunc<Event, Program.Msg<Event, Action>>
    {
      /// <summary>
      /// Shared instance; the converter has no fields, so one object serves every call with these
      /// type arguments.
      /// </summary>
      internal static readonly Program.EventToMsg<Event, Action> Instance = new Program.EventToMsg<Event, Action>();

      [DebuggerNonUserCode]
      internal EventToMsg()
      {
      }

      /// <summary>
      /// Wraps a raw event as the Event case, so it reaches update through the same path as
      /// actions.
      /// </summary>
      public override Program.Msg<Event, Action> Invoke(Event arg0)
      {
        return Program.Msg<Event, Action>.NewEvent(arg0);
      }
    }

    [Serializable]
    internal sealed partial class MapEventCmds<Event, Action> : FSharpFunc<FSharpList<FSharpFunc<FSharpFunc<Event, Unit>, Unit>>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>
    {
      /// <summary>
      /// Converter used to lift the events that effect commands dispatch. It is set once at
      /// construction.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Event, Program.Msg<Event, Action>> toMsg;

      [DebuggerNonUserCode]
      internal MapEventCmds(FSharpFunc<Event, Program.Msg<Event, Action>> toMsg)
      {
        this.toMsg = toMsg;
      }
    }

    [Serializable]
    internal sealed class PerformEffect<Event, Action, Effect> : FSharpFunc<Effect, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>
    {
      /// <summary>
      /// The application's effect interpreter. One effect may yield zero, one or several commands
      /// that dispatch events.
      /// </summary>
      public FSharpFunc<Effect, FSharpList<FSharpFunc<FSharpFunc<Event, Unit>, Unit>>> perform;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<FSharpList<FSharpFunc<FSharpFunc<Event, Unit>, Unit>>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> mapCmds;

      [DebuggerNonUserCode]
      internal PerformEffect(FSharpFunc<Effect, FSharpList<FSharpFunc<FSharpFunc<Event, Unit>, Unit>>> perform, FSharpFunc<FSharpList<FSharpFunc<FSharpFunc<Event, Unit>, Unit>>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> mapCmds)
      {
        this.perform = perform;
        this.mapCmds = mapCmds;
      }

      /// <summary>
      /// Runs perform on the effect, then hands its event-command list to mapCmds, so the commands
      /// returned dispatch Msg values. The effect is never inspected here.
      /// </summary>
      public override FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>> Invoke(Effect x)
      {
        return this.mapCmds.Invoke(this.perform.Invoke(x));
      }
    }

    [Serializable]
    internal sealed class MapEffects<Event, Action, Effect> : FSharpFunc<FSharpList<Effect>, FSharpList<FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Effect, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> mapping;

      [DebuggerNonUserCode]
      internal MapEffects(FSharpFunc<Effect, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> mapping)
      {
        this.mapping = mapping;
      }

      /// <summary>
      /// Keeps one inner list per effect, in the same order as the effects. An empty effect list
      /// gives an empty outer list.
      /// </summary>
      public override FSharpList<FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> Invoke(FSharpList<Effect> list)
      {
        return ListModule.Map<Effect, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>(this.mapping, list);
      }
    }

    [Serializable]
    internal sealed class AggregateEffects<Event, Action, Effect> : FSharpFunc<FSharpList<Effect>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>
    {
      public FSharpFunc<FSharpList<FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> aggregateCmds;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<FSharpList<Effect>, FSharpList<FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>> mapEffects;

      [DebuggerNonUserCode]
      internal AggregateEffects(FSharpFunc<FSharpList<FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> aggregateCmds, FSharpFunc<FSharpList<Effect>, FSharpList<FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>> mapEffects)
      {
        this.aggregateCmds = aggregateCmds;
        this.mapEffects = mapEffects;
      }

      /// <summary>
      /// Maps first and aggregates second, so aggregateCmds always receives the nested form. For
      /// three effects where the second produced nothing, that is [[c1]; []; [c2]].
      /// </summary>
      public override FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>> Invoke(FSharpList<Effect> x)
      {
        return this.aggregateCmds.Invoke(this.mapEffects.Invoke(x));
      }
    }

    [Serializable]
    internal sealed class InitWithEffects<Arg, Model, Event, Action, Effect> : FSharpFunc<Arg, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>>
    {
      /// <summary>
      /// The application's init, which returns effects instead of commands.
      /// </summary>
      public FSharpFunc<Arg, Tuple<Model, FSharpList<Effect>>> init;

      /// <summary>
      /// Effect-to-command converter shared with UpdateWithEffects.
      /// </summary>
      public FSharpFunc<FSharpList<Effect>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> cmd;

      [DebuggerNonUserCode]
      internal InitWithEffects(FSharpFunc<Arg, Tuple<Model, FSharpList<Effect>>> init, FSharpFunc<FSharpList<Effect>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> cmd)
      {
        this.init = init;
        this.cmd = cmd;
      }

      /// <summary>
      /// Only the effect list is converted; the model is returned exactly as init produced it.
      /// </summary>
      public override Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> Invoke(Arg arg)
      {
        Tuple<Model, FSharpList<Effect>> tuple = this.init.Invoke(arg);
        Model model = tuple.Item1;
        FSharpList<Effect> list = tuple.Item2;
        return new Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>(model, this.cmd.Invoke(list));
      }
    }

    /// <summary>
    /// Two-argument function object, so Elmish can apply msg and model in a single call.
    /// </summary>
    [Serializable]
    internal sealed class UpdateWithEffects<Model, Event, Action, Effect> : OptimizedClosures.FSharpFunc<Program.Msg<Event, Action>, Model, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>>
    {
      public FSharpFunc<Program.Msg<Event, Action>, FSharpFunc<Model, Tuple<Model, FSharpList<Effect>>>> update;
      public FSharpFunc<FSharpList<Effect>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> cmd;

      [DebuggerNonUserCode]
      internal UpdateWithEffects(FSharpFunc<Program.Msg<Event, Action>, FSharpFunc<Model, Tuple<Model, FSharpList<Effect>>>> update, FSharpFunc<FSharpList<Effect>, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> cmd)
      {
        this.update = update;
        this.cmd = cmd;
      }

      public override Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>> Invoke(Program.Msg<Event, Action> msg, Model model)
      {
        // The model from update is passed on as it is, and its effects become commands through the
        // shared converter.
        Tuple<Model, FSharpList<Effect>> tuple = FSharpFunc<Program.Msg<Event, Action>, Model>.InvokeFast<Tuple<Model, FSharpList<Effect>>>(this.update, msg, model);
        Model model1 = tuple.Item1;
        FSharpList<Effect> list = tuple.Item2;
        return new Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Program.Msg<Event, Action>, Unit>, Unit>>>(model1, this.cmd.Invoke(list));
      }
    }

    /// <summary>
    /// Turns a Msg dispatcher into an Action dispatcher by wrapping each value with NewAction
    /// before dispatching it.
    /// </summary>
    [Serializable]
    internal sealed class DispatchAction<Action, Event> : FSharpFunc<Action, Unit>
    {
      public FSharpFunc<Program.Msg<Event, Action>, Unit> dispatch;

      [DebuggerNonUserCode]
      internal DispatchAction(FSharpFunc<Program.Msg<Event, Action>, Unit> dispatch)
      {
        this.dispatch = dispatch;
      }

      public override Unit Invoke(Action x)
      {
        return this.dispatch.Invoke(Program.Msg<Event, Action>.NewAction(x));
      }
    }

    [Serializable]
    internal sealed partial class ViewWithActions<Model, Action, View, Event> : OptimizedClosures.FSharpFunc<Model, FSharpFunc<Program.Msg<Event, Action>, Unit>, View>
    {
      /// <summary>
      /// The application's view. It receives only an Action dispatcher, so through that argument it
      /// cannot dispatch events.
      /// </summary>
      public FSharpFunc<Model, FSharpFunc<FSharpFunc<Action, Unit>, View>> view;

      [DebuggerNonUserCode]
      internal ViewWithActions(FSharpFunc<Model, FSharpFunc<FSharpFunc<Action, Unit>, View>> view)
      {
        this.view = view;
      }
    }

    /// <summary>
    /// Wrapper for init: it calls the wrapped init first and then logs the model it returned at
    /// Verbose level. The command list is passed on unchanged.
    /// </summary>
    [Serializable]
    internal sealed class LogInit<Arg, Model, Msg> : OptimizedClosures.FSharpFunc<FSharpFunc<Arg, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>>, Arg, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>>
    {
      public Serilog.ILogger logger;

      [DebuggerNonUserCode]
      internal LogInit(Serilog.ILogger logger)
      {
        this.logger = logger;
      }

      public override Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> Invoke(FSharpFunc<Arg, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>> init, Arg arg)
      {
        Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> tuple = init.Invoke(arg);
        Model model = tuple.Item1;
        FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> list = tuple.Item2;
        // Serilog message template; {Model} names the structured property that receives the model.
        this.logger.Verbose<Model>("Initial model:\n{Model}", model);
        return new Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>(model, list);
      }
    }

    [Serializable]
    internal sealed class LogUpdate<Msg, Model, Cmd> : OptimizedClosures.FSharpFunc<FSharpFunc<Msg, FSharpFunc<Model, Tuple<Model, Cmd>>>, Msg, Model, Tuple<Model, Cmd>>
    {
      public Serilog.ILogger logger;

      [DebuggerNonUserCode]
      internal LogUpdate(Serilog.ILogger logger)
      {
        this.logger = logger;
      }

      /// <summary>
      /// Logs the incoming message before running update, so the message is recorded even if update
      /// throws.
      /// </summary>
      public override Tuple<Model, Cmd> Invoke(FSharpFunc<Msg, FSharpFunc<Model, Tuple<Model, Cmd>>> update, Msg msg, Model model)
      {
        this.logger.Verbose<Msg>("New message:\n{Message}", msg);
        Tuple<Model, Cmd> tuple = FSharpFunc<Msg, Model>.InvokeFast<Tuple<Model, Cmd>>(update, msg, model);
        Model model1 = tuple.Item1;
        Cmd cmd = tuple.Item2;
        // Compares the new and old model with F# structural equality. Equal models produce only a
        // short note, while a changed model is logged in full.
        if (LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<Model>(model1, model))
          this.logger.Verbose("Model didn't change.");
        else
          this.logger.Verbose<Model>("Updated model:\n{NewModel}", model1);
        return new Tuple<Model, Cmd>(model1, cmd);
      }
    }

    [Serializable]
    internal sealed class LogError : FSharpFunc<Tuple<string, Exception>, Unit>
    {
      public Serilog.ILogger logger;

      [DebuggerNonUserCode]
      internal LogError(Serilog.ILogger logger)
      {
        this.logger = logger;
      }

      public override Unit Invoke(Tuple<string, Exception> tupledArg)
      {
        // Item1 is the error text and Item2 is the exception. The exception is attached to the log
        // event as Serilog's exception argument, and the text fills the template property.
        this.logger.Error<string>(tupledArg.Item2, "Encountered error: {ErrorText}", tupledArg.Item1);
        // F# represents the unit value as null.
        return (Unit) null;
      }
    }

    /// <summary>
    /// Returns its argument, so ProgramModule.map leaves the program's view as it was.
    /// </summary>
    [Serializable]
    internal sealed class IdentityView<Model, Msg, View> : FSharpFunc<FSharpFunc<Model, FSharpFunc<FSharpFunc<Msg, Unit>, View>>, FSharpFunc<Model, FSharpFunc<FSharpFunc<Msg, Unit>, View>>>
    {
      internal static readonly Program.IdentityView<Model, Msg, View> Instance = new Program.IdentityView<Model, Msg, View>();

      [DebuggerNonUserCode]
      internal IdentityView()
      {
      }

      public override FSharpFunc<Model, FSharpFunc<FSharpFunc<Msg, Unit>, View>> Invoke(FSharpFunc<Model, FSharpFunc<FSharpFunc<Msg, Unit>, View>> x)
      {
        return x;
      }
    }

    /// <summary>
    /// Returns its argument, so setState is left as it was.
    /// </summary>
    [Serializable]
    internal sealed class IdentitySetState<Model, Msg> : FSharpFunc<FSharpFunc<Model, FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>, FSharpFunc<Model, FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>
    {
      internal static readonly Program.IdentitySetState<Model, Msg> Instance = new Program.IdentitySetState<Model, Msg>();

      [DebuggerNonUserCode]
      internal IdentitySetState()
      {
      }

      public override FSharpFunc<Model, FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> Invoke(FSharpFunc<Model, FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> x)
      {
        return x;
      }
    }

    /// <summary>
    /// Returns its argument, so subscribe is left as it was.
    /// </summary>
    [Serializable]
    internal sealed class IdentitySubscribe<Model, Msg> : FSharpFunc<FSharpFunc<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>, FSharpFunc<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>>
    {
      internal static readonly Program.IdentitySubscribe<Model, Msg> Instance = new Program.IdentitySubscribe<Model, Msg>();

      [DebuggerNonUserCode]
      internal IdentitySubscribe()
      {
      }

      public override FSharpFunc<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> Invoke(FSharpFunc<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> x)
      {
        return x;
      }
    }

    /// <summary>
    /// Returns its argument, so the termination predicate and its handler are left as they were.
    /// </summary>
    [Serializable]
    internal sealed class IdentityTermination<Model, Msg> : FSharpFunc<Tuple<FSharpFunc<Msg, bool>, FSharpFunc<Model, Unit>>, Tuple<FSharpFunc<Msg, bool>, FSharpFunc<Model, Unit>>>
    {
      internal static readonly Program.IdentityTermination<Model, Msg> Instance = new Program.IdentityTermination<Model, Msg>();

      [DebuggerNonUserCode]
      internal IdentityTermination()
      {
      }

      public override Tuple<FSharpFunc<Msg, bool>, FSharpFunc<Model, Unit>> Invoke(Tuple<FSharpFunc<Msg, bool>, FSharpFunc<Model, Unit>> x)
      {
        return x;
      }
    }

    /// <summary>
    /// Continuation run for each received message; it holds the dispatch function and mailbox
    /// needed to start the next iteration.
    /// </summary>
    [Serializable]
    internal sealed class DispatchAndContinue<Message, Result> : FSharpFunc<Message, FSharpAsync<Result>>
    {
      public FSharpFunc<Message, Unit> dispatch;
      public FSharpMailboxProcessor<Message> mailbox;

      [DebuggerNonUserCode]
      internal DispatchAndContinue(FSharpFunc<Message, Unit> dispatch, FSharpMailboxProcessor<Message> mailbox)
      {
        this.dispatch = dispatch;
        this.mailbox = mailbox;
      }

      public override FSharpAsync<Result> Invoke(Message msg)
      {
        // dispatch runs before the loop restarts, so the next message is not taken from the inbox
        // until this one has been dispatched.
        this.dispatch.Invoke(msg);
        // Returns a fresh async for the next iteration instead of looping in place; the async
        // machinery runs it after this step completes.
        return Program.receiveLoop<Message, Result>(this.dispatch, this.mailbox, (Unit) null);
      }
    }

    /// <summary>
    /// Binds the receive computation to the continuation. When a message arrives, binder receives
    /// it, and the async it returns continues in the same activation.
    /// </summary>
    [Serializable]
    internal sealed class BindReceive<Message, Result> : FSharpFunc<AsyncActivation<Result>, AsyncReturn>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<Message> computation;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Message, FSharpAsync<Result>> binder;

      [DebuggerNonUserCode]
      internal BindReceive(FSharpAsync<Message> computation, FSharpFunc<Message, FSharpAsync<Result>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }

      public override AsyncReturn Invoke(AsyncActivation<Result> ctxt)
      {
        return AsyncPrimitives.Bind<Result, Message>(ctxt, this.computation, this.binder);
      }
    }

    [Serializable]
    internal sealed class DelayedReceive<Message, Result> : FSharpFunc<Unit, FSharpAsync<Result>>
    {
      public FSharpFunc<Message, Unit> dispatch;
      public FSharpMailboxProcessor<Message> mailbox;

      [DebuggerNonUserCode]
      internal DelayedReceive(FSharpFunc<Message, Unit> dispatch, FSharpMailboxProcessor<Message> mailbox)
      {
        this.dispatch = dispatch;
        this.mailbox = mailbox;
      }

      public override FSharpAsync<Result> Invoke(Unit unitVar)
      {
        // A None timeout makes Receive wait for the next posted message without any time limit.
        FSharpAsync<Message> computation = this.mailbox.Receive((FSharpOption<int>) null);
        FSharpFunc<Message, FSharpAsync<Result>> binder = new Program.DispatchAndContinue<Message, Result>(this.dispatch, this.mailbox);
        return AsyncPrimitives.MakeAsync<Result>(new Program.BindReceive<Message, Result>(computation, binder));
      }
    }

    /// <summary>
    /// Body passed to MailboxProcessor.Start. The processor hands itself in as the mailbox that the
    /// loop reads from.
    /// </summary>
    [Serializable]
    internal sealed class MailboxBody<Message> : FSharpFunc<FSharpMailboxProcessor<Message>, FSharpAsync<Unit>>
    {
      public FSharpFunc<Message, Unit> dispatch;

      [DebuggerNonUserCode]
      internal MailboxBody(FSharpFunc<Message, Unit> dispatch)
      {
        this.dispatch = dispatch;
      }

      public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<Message> mailbox)
      {
        // Result is Unit here because Start requires a body of type Async<unit>.
        return Program.receiveLoop<Message, Unit>(this.dispatch, mailbox, (Unit) null);
      }
    }

    /// <summary>
    /// Dispatcher handed back to callers. Post enqueues the message and returns at once, so callers
    /// never wait for dispatch to run.
    /// </summary>
    [Serializable]
    internal sealed class PostToInbox<Message> : FSharpFunc<Message, Unit>
    {
      public FSharpMailboxProcessor<Message> inbox;

      [DebuggerNonUserCode]
      internal PostToInbox(FSharpMailboxProcessor<Message> inbox)
      {
        this.inbox = inbox;
      }

      public override Unit Invoke(Message arg00)
      {
        this.inbox.Post(arg00);
        return (Unit) null;
      }
    }

    [Serializable]
    internal sealed class MailboxDispatcher<Message> : FSharpFunc<FSharpFunc<Message, Unit>, FSharpFunc<Message, Unit>>
    {
      internal static readonly Program.MailboxDispatcher<Message> Instance = new Program.MailboxDispatcher<Message>();

      [DebuggerNonUserCode]
      internal MailboxDispatcher()
      {
      }

      public override FSharpFunc<Message, Unit> Invoke(FSharpFunc<Message, Unit> dispatch)
      {
        // Each call starts a new processor with no cancellation token, so nothing here stops its
        // loop.
        FSharpMailboxProcessor<Message> inbox = FSharpMailboxProcessor<Message>.Start(new Program.MailboxBody<Message>(dispatch), (FSharpOption<CancellationToken>) null);
        // Only the posting function is returned, so the processor can be reached only through it.
        return new Program.PostToInbox<Message>(inbox);
      }
    }
  }
}
