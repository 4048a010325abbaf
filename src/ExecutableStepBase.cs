using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Instrument
{
	/// <summary>
	/// Base for one executable step. GetCommands builds the queue of commands to send, HandleReply
	/// consumes the instrument's replies, and the step raises start, end, error and iteration
	/// events along the way.
	/// </summary>
	public abstract class ExecutableStepBase : IExecutableStep
	{
    protected enum Phase
    {
      Begin,
      End
    }

    #region Public events

    public event EventHandler<StepStartedEventArgs> StepStarted;
    public event EventHandler<StepEndedEventArgs> StepEnded;
    public event EventHandler<ExecutionErrorEventArgs> ExecutionError;
    public event EventHandler<DurationWaitEventArgs> DurationWait;
    public event EventHandler<StepIterationChangedEventArgs> StepIterationChanged;

    #endregion

    #region Properties

    #region public

    #region Id

    /// <summary>
    ///   Id of decoupled domain step step
    /// </summary>
    public Guid Id { get; private set; }

    #endregion

    #region DomainStep

    /// <summary>
    ///   Refenrence domain step step
    /// </summary>
    public IProtocolStep DomainStep { get; private set; }

    #endregion

    #region DispenseSteps

    /// <summary>
    ///   Reference to all domain steps of dispensing during user interaction
    /// </summary>
    public IEnumerable<IProtocolStep> DispenseSteps { get; private set; }

    #endregion

    #region IsExecuted

    /// <summary>
    ///   Steps is executed
    /// </summary>
    public bool IsExecuted { get; protected set; }

    #endregion

    #region IsUserAction

    /// <summary>
    ///   Is steps is a use action step, that is something to be done by the user.
    /// </summary>
    public bool IsUserAction { get; protected set; }

    #endregion

    #region RequireAction

    public bool RequireAction { get; set; }

    #endregion

    #endregion

    #region protected

    #region SentCmds

    /// <summary>
    ///   The commands which have been sent and not yet completed
    /// </summary>
    protected Queue<ICommandInformation> SentCmds { get; set; }

    #endregion

    #region Replies

    /// <summary>
    ///   Reply received from the instrument
    /// </summary>
    protected List<IResponse> Replies { get; set; }

    #endregion

    #region ExecutionStart

    /// <summary>
    ///   Time (UTC) when execution started.
    /// </summary>
    protected DateTime ExecutionStart { get; set; }

    #endregion

    #region IsExecutionStarted

    /// <summary>
    ///   Execution has started.
    /// </summary>
    protected bool IsExecutionStarted { get; set; }

    #endregion

    #region Duration

    /// <summary>
    ///   Duration of the step.
    /// </summary>
    /// <exception cref="T:System.Exception">Step duration is negative</exception>
    protected TimeSpan Duration
    {
      // Returns zero when there is no domain step or it has no duration. A negative duration
      // throws instead of being clamped.
      get
      {
        if (DomainStep != null && DomainStep.Duration.HasValue)
        {
          if (DomainStep.Duration.Value >= TimeSpan.Zero)
          {
            return DomainStep.Duration.Value;
          }

          throw new Exception("Step duration can not be < 0");
        }

        return TimeSpan.Zero;
      }
    }

    #endregion

    #region DurationCs

    protected uint DurationCs
    {
      // Duration is never negative here, because the getter throws first.
      get { return (uint)CommonHelpers.ToCentiSeconds(Duration.TotalMilliseconds); }
    }

    #endregion

    #region IsKineticLoopHandledInInstrument

    /// <summary>
    ///   Whether the kinetic loop is handled by the instrument itself.
    /// </summary>
    protected virtual bool IsKineticLoopHandledInInstrument
    {
      get { return false; }
    }

    #endregion

    #region IsWellLoopHandledInInstrument

    /// <summary>
    ///   Whether the well loop is handled by the instrument itself.
    /// </summary>
    protected virtual bool IsWellLoopHandledInInstrument
    {
      get { return false; }
    }

    #endregion

    #region IsInstrumentLoops

    protected bool IsInstrumentLoops
    {
      // When this is true, GetLoopIds walks DomainStep's parents, so DomainStep must be set.
      get { return IsKineticLoopHandledInInstrument || IsWellLoopHandledInInstrument; }
    }

    #endregion

    #endregion

    #endregion

    #region constructors

    public ExecutableStepBase()
    {
      //----------------------------------------
      // generate id;
      Id = Guid.NewGuid();

      //----------------------------------------
      // execution start is unknowen
      ExecutionStart = default(DateTime);

      //----------------------------------------
      // default is no list of dispensing steps
      DispenseSteps = null;
    }

    /// <summary>
    /// Rules: every dispense step must have type Dispense. A single dispense step takes over as
    /// DomainStep and Id when there is no measurement step or it has the same Id. Otherwise the
    /// measurement step wins. dispenseSteps is enumerated several times, so it should be a stable
    /// collection.
    /// </summary>
    public ExecutableStepBase(IProtocolStep domainStep, IEnumerable<IProtocolStep> dispenseSteps = null)
      : this()
    {
      //----------------------------------------
      // Every step in the dispense list must be of type 'dispense'.
      if (dispenseSteps != null)
      {
        if (dispenseSteps.Any(s => s.Type != StepType.Dispense))
        {
          throw new ArgumentException("Every step in dispense step list must be dispense, at least one is something else.");
        }
      }

      //----------------------------------------
      // if measurement is display and dosing (read before dispensing)
      if (dispenseSteps != null && dispenseSteps.Count() == 1)
      {
        if (domainStep == null || (domainStep != null && domainStep.Id == dispenseSteps.First().Id))
        {
          Id = dispenseSteps.First().Id;
          DispenseSteps = dispenseSteps;
          DomainStep = DispenseSteps.First();

          return;
        }
      }

      //----------------------------------------
      // measurement steps, with opticals only
      if (domainStep != null)
      {
        DomainStep = domainStep;
        Id = DomainStep.Id;

        // A dispense-type measurement step becomes its own only dispense step, and any passed list
        // is ignored.
        if (DomainStep.Type == StepType.Dispense)
        {
          DispenseSteps = new List<IProtocolStep> { DomainStep };

          return;
        }

        if (dispenseSteps != null)
        {
          DispenseSteps = dispenseSteps;

          return;
        }
      }
      else
      {
        // Only 0 or 2+ dispense steps reach here, since a single one returned above. An empty list
        // without a step is accepted, leaving DomainStep null and the generated Id in place.
        if (dispenseSteps != null && dispenseSteps.Any())
        {
          throw new ArgumentException("List of dispense steps without measurement: No good.");
        }
      }
    }

    #endregion

    public virtual ICommandInformation CreateErrorAcknowledgeCmd()
    {
      throw new NotImplementedException("Not implemented in base class");
    }

	  /// <summary>
	  /// Derived steps override these as needed. The base throws.
	  /// </summary>
	  public virtual ICommandInformation CreateGetTemperatureCmd()
	  {
			throw new NotImplementedException("Not implemented in base class");
		}

	  public virtual bool HandleUserAction(IUserActionPackage userActionPackage)
    {
      throw new NotImplementedException("Not implemented in base class");
    }

    public virtual IUserActionPackage GetUserAction()
    {
      throw new NotImplementedException("Not implemented in base class");
    }

    /// <summary>
    /// Base has no optional steps: it returns an empty queue, never null.
    /// </summary>
    public virtual bool HasOptionalSteps(out Queue<IExecutableStep> steps)
    {
      steps = new Queue<IExecutableStep>();

      return false;
    }

    #region Public methods

    /// <summary>
    /// When InitializeExecution fails, nothing is appended and the previous per-run state is kept.
    /// Otherwise Replies and SentCmds are reset before HandleReply can be called. The new commands
    /// are appended to the caller's list, not replacing it.
    /// </summary>
    public bool GetCommands(List<ICommandInformation> commands)
    {
      bool createdOk = InitializeExecution();

      if (createdOk)
      {
        IsExecutionStarted = false;

        Replies = new List<IResponse>();
        IEnumerable<ICommandInformation> commandsToBeSent = CreateCommands();
        SentCmds = new Queue<ICommandInformation>(commandsToBeSent);

	      commands.AddRange(SentCmds);

        IsExecuted = false;
      }

      return createdOk;
    }

    /// <summary>
    ///   Solely erroneous replies should be seen as bad replies... If a reply is something unexpected or erroneous - the run isn't
    ///   working at all
    ///   What to do: Throw an exception, which needs/will/should be caught higher up
    /// </summary>
    /// <param name="response"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual bool HandleReply(IResponse response, CancellationToken token)
    {
      // Precondition: GetCommands has run, so Replies is set, and at least one sent command is
      // outstanding, because Peek on an empty queue throws.
      bool success = !response.IsError;

      Replies.Add(response);

      //-- Start event must be fired when first reply received.
      if ((!IsExecutionStarted) && response.IsExecuting)
      {
        HandleStepStart();
      }

      if (response.HasData)
      {
        HandleReplyData(response);
      }

      ICommandInformation currentCmd = SentCmds.Peek();

      // Only replies for the head command are matched. Each completed one dequeues a command. A
      // completion for a later command stays in Replies and counts once that command reaches the
      // head.
      var processedReplies = Replies.FindAll(x => x.CommandId == currentCmd.Id);

      foreach (var item in processedReplies)
      {
        if (item.IsCompleted)
        {
          SentCmds.Dequeue();
        }
      }

      if (SentCmds.Count == 0)
      {
        // This can block the calling thread for the rest of the step duration.
        HandleStepEnd(token);
      }

	    // Runs after the end handling, so an error reply that completed the last command still
	    // ends the step first. HandleError's result replaces success.
	    if (response.IsError)
      {
        success = HandleError(response);
        FireErrorEvent(response);
      }

      return success;
    }

    #endregion


    #region Protected methods

    #region HandleStepStart



    /// <summary>
    ///   Called, when a reply has been received, indicateing the execution has started and not just been delayed.
    /// </summary>
    /// <returns></returns>
    protected virtual void HandleStepStart()
    {
      //-- store flag for handle reply method
      IsExecutionStarted = true;

      //-- store start time (UTC) for duration handling. 
      DateTime currentTimestamp = DateTime.UtcNow;
      // Stored even without listeners, because HandleStepEnd measures the remaining duration from
      // it.
      ExecutionStart = currentTimestamp;

      //-- Fire event if, we have any listener
      EventHandler<StepStartedEventArgs> stepStarted = StepStarted;

      if (stepStarted != null)
      {
        Guid kineticLoopId;
        Guid wellLoopId;

        GetLoopIds(out kineticLoopId, out wellLoopId);

        //-- well loop handled by the instrument.
        if (wellLoopId != default(Guid))
        {
          stepStarted.Invoke(
            this,
            new StepStartedEventArgs
            {
              StartTime = currentTimestamp - TimeSpan.FromMilliseconds(2),
              DomainStepId = wellLoopId
            });
        }

        //-- kinetic loop handled by the instrument.
        if (kineticLoopId != default(Guid))
        {
          stepStarted.Invoke(
            this,
            new StepStartedEventArgs
            {
              StartTime = currentTimestamp - TimeSpan.FromMilliseconds(1),
              DomainStepId = kineticLoopId
            });
        }

        //-- measuremnt
        Guid domainStepId = default(Guid);

        // With no domain step, listeners get Guid.Empty.
        if (DomainStep != null)
        {
          domainStepId = DomainStep.Id;
        }

        stepStarted.Invoke(
          this,
          new StepStartedEventArgs
          {
            StartTime = currentTimestamp,
            DomainStepId = domainStepId
          });
      }
    }

    #endregion

    #region HandleStepEnd

    /// <summary>
    ///   Called when no further action by an instrument is required.
    ///   Here is the execution suspended for the step duration, if a duration has been defined and has not expired since
    ///   StepStart.
    /// </summary>
	  /// <param name="token"></param>
    protected virtual void HandleStepEnd(CancellationToken token)
    {
      // Reads DomainStep.Duration directly, so the negative check in Duration does not apply. A
      // negative value only yields no wait.
      Guid domainStepId = default(Guid);

      if (DomainStep != null)
      {
        domainStepId = DomainStep.Id;
      }

      if (DomainStep != null)
      {
        //-- wait for duration (if any)
        if (DomainStep.Duration != null)
        {
          // If start was never fired, ExecutionStart is still default, the elapsed time is huge,
          // and no wait happens. Example: duration 10 s with 3.2 s elapsed waits 6.8 s.
          TimeSpan now = DateTime.UtcNow - ExecutionStart;
          TimeSpan remainingDuration = DomainStep.Duration.Value - now;

          if (remainingDuration > TimeSpan.Zero)
          {
            EventHandler<DurationWaitEventArgs> durationWait = DurationWait;
            if (durationWait != null)
            {
              durationWait(
                this,
                new DurationWaitEventArgs
                {
                  Wait = remainingDuration,
                  DomainStepId = domainStepId
                });
            }

            try
            {
              // Truncated to whole milliseconds. Cancelling the token surfaces as an
              // AggregateException from Wait, which is swallowed so the end events still fire.
              var task = Wait((int)remainingDuration.TotalMilliseconds, token);
              task.Wait();
            }
            catch (AggregateException )
            {
              // wait cancelled
            }
          }
        }
      }

      //-- fire StepEnded to notify listeners.
      EventHandler<StepEndedEventArgs> stepEnded = StepEnded;
      if (stepEnded != null)
      {
        // One timestamp is shared by all end events. They mirror the start order: measurement at
        // T, kinetic at T+1 ms, well at T+2 ms.
        DateTime currentTimeStamp = DateTime.UtcNow;

        stepEnded(
          this, new StepEndedEventArgs
                {
                  EndTime = currentTimeStamp,
                  DomainStepId = domainStepId
                });

        Guid kineticLoopId;
        Guid wellLoopId;

        GetLoopIds(out kineticLoopId, out wellLoopId);

        //-- kinetic loop handled by the instrument.
        if (kineticLoopId != default(Guid))
        {
          stepEnded(
            this,
            new StepEndedEventArgs
            {
              EndTime = currentTimeStamp + TimeSpan.FromMilliseconds(1),
              DomainStepId = kineticLoopId
            });
        }

        //-- well loop handled by the instrument.
        if (wellLoopId != default(Guid))
        {
          stepEnded(
            this,
            new StepEndedEventArgs
            {
              EndTime = currentTimeStamp + TimeSpan.FromMilliseconds(2),
              DomainStepId = wellLoopId
            });
        }
      }

      //-- Flag for HandleReply method to inform that step is executed.
      IsExecuted = true;
    }

    #endregion

    /// <summary>
    /// DomainStep must be non-null when a listener is attached.
    /// </summary>
    protected void HandleStepIterationChanged(int currentIteration)
    {
      EventHandler<StepIterationChangedEventArgs> stepIterationChanged = StepIterationChanged;
      if (stepIterationChanged != null)
      {
        stepIterationChanged(
          this,
          new StepIterationChangedEventArgs
          {
            Iteration = currentIteration,
            DomainStepId = DomainStep.Id
          });
      }
    }

    protected void HandleStepIterationChanged(StepIterationChangedEventArgs ea)
    {
      //-- Fire event if, we have any listener
      EventHandler<StepIterationChangedEventArgs> stepIterationChanged = StepIterationChanged;

      if (stepIterationChanged != null)
      {
        stepIterationChanged(
          this, ea);
      }
    }

    #region CreateCommands

    /// <summary>
    /// Must be overridden, since GetCommands calls it on every run.
    /// </summary>
    protected virtual IEnumerable<ICommandInformation> CreateCommands()
    {
      throw new NotImplementedException("Not implemented in base class");
    }

    #endregion

    #region InitializeExecution

    protected virtual bool InitializeExecution()
    {
      return true;
    }

    #endregion

    #region HandleReplyData

    /// <summary>
    /// Derived steps that receive data replies must override this, or HandleReply throws.
    /// </summary>
    protected virtual bool HandleReplyData( IResponse response)
    {
      throw new NotImplementedException("Not implemented in base class");
    }

    #endregion

    #region HandleError

    /// <summary>
    /// In the base, every error reply makes HandleReply return false.
    /// </summary>
    protected virtual bool HandleError(IResponse response)
    {
      return false;
    }

    #endregion

    #region FireErrorEvent

    protected void FireErrorEvent(IResponse response)
    {
      EventHandler<ExecutionErrorEventArgs> executionError = ExecutionError;
      if (executionError != null)
      {
        Guid domainStepId = Guid.Empty;

        if (DomainStep != null)
        {
          domainStepId = DomainStep.Id;
        }

        executionError(
          this,
          new ExecutionErrorEventArgs
          {
            Response = response,
            DomainStepId = domainStepId,
            Time = DateTime.UtcNow
          });
      }
    }

    #endregion

    /// <summary>
    /// Guid.Empty means the loop is not handled by the instrument. With both loops handled, the
    /// parent is taken as the kinetic loop and the grandparent as the well loop.
    /// </summary>
    protected void GetLoopIds(out Guid kineticLoopId, out Guid wellLoopId)
    {
      kineticLoopId = default(Guid);
      wellLoopId = default(Guid);

      if (IsInstrumentLoops)
      {
        if (IsWellLoopHandledInInstrument && IsKineticLoopHandledInInstrument)
        {
          if (DomainStep.ParentStep != null)
          {
            kineticLoopId = DomainStep.ParentStep.Id;

            if (DomainStep.ParentStep.ParentStep != null)
            {
              wellLoopId = DomainStep.ParentStep.ParentStep.Id;
            }
          }
        }
        else if (IsWellLoopHandledInInstrument)
        {
          if (DomainStep.ParentStep != null)
          {
            wellLoopId = DomainStep.ParentStep.Id;
          }
        }
        else if (IsKineticLoopHandledInInstrument)
        {
          if (DomainStep.ParentStep != null)
          {
            kineticLoopId = DomainStep.ParentStep.Id;
          }
        }
      }
    }

    #region Wait

    /// <summary>
    /// Throws TaskCanceledException when the token is cancelled. A negative delay other than -1 is
    /// rejected by Task.Delay.
    /// </summary>
    protected async Task<int> Wait(int delay, CancellationToken token)
    {
			await Task.Delay(delay, token);
      
      return 0;
    }

    #endregion

    #endregion
  }
}
