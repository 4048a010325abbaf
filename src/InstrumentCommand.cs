/*
 * Wraps one instrument command together with the delegate that sends it, a reply timeout and
 * lifecycle events. Execute raises Executing, starts the timer, runs the send action and then
 * raises CommandSent. ReplyReceived stops the timer, runs FirstReplyAction once and then
 * ReplyAction for every reply. HandleEnd releases any thread waiting on Blocker and then raises
 * Executed. If no reply arrives in time, TimeOutElapsed is raised from the timer's thread.
 */
using System;
using System.Threading;
using System.Timers;
using Brimerel.MIP.Platform.Domain;
using Timer = System.Timers.Timer;

namespace Brimerel.MIP.Platform.Instrument
{
  public class InstrumentCommand : IInstrumentCommand, IAction
  {
		private bool _isBlocking;
		private Action _action;
		private Timer _timeOut;
		private bool _firstReply = true;

		public event EventHandler Executing;
		public event EventHandler CommandSent;
		public event EventHandler Executed;
		public event EventHandler TimeOutElapsed;

	  /// <summary>
	  /// The timeout is in milliseconds, so the default of 20000 gives 20 s. Setting IsBlocking
	  /// here creates the first Blocker.
	  /// </summary>
	  public InstrumentCommand(ICommandInformation command, Action action, double timeout = 20000)
		{
			Id = Guid.NewGuid();
			
			Command = command;
			_action = action;
			_timeOut = new Timer(timeout);
			_timeOut.Elapsed += TimeOut_Elapsed;
			IsBlocking = true;
		}

    #region Public properties

  	public Guid Id { get; private set; }

		public AutoResetEvent Blocker { get; private set; }

		public ICommandInformation Command { get; private set; }

		public CommandType CommandType 
		{
			get
			{
				return Command.CommandType;
			}
		}

		public Guid CommandId
		{
			get
			{
				return Command.Id;
			}
		}

		public bool IsLastCommand { get; set; }

		public Action FirstReplyAction { get; set; }

	  public Action<IResponse> ReplyAction { get; set; }
		
		public bool IsBlocking
		{
			get
			{
				return _isBlocking;
			}
			set
			{
				_isBlocking = value;
				// Each assignment replaces Blocker with a new unsignalled event, or with null. A
				// thread already waiting on the old event is not released by HandleEnd.
				Blocker = value ? new AutoResetEvent(false): null;
			}
		}

		#endregion

    #region Methods

    public void Execute()
		{
			if(Executing != null)
			{
				Executing(this, null);
			}

			// Start time-out
			_timeOut.Start();

			// Execute command
			_action();

			if(CommandSent != null)
			{
				CommandSent(this, null);
			}
		}

	  public void ReplyReceived(IResponse response = null)
		{
			// Once the first reply has stopped the timer, later replies do not restart it, so the
			// timeout only covers the wait for the first reply.
			if(_timeOut.Enabled)
			{
				_timeOut.Stop();
			}

      if (_firstReply)
      {
        // This flag is never reset, so FirstReplyAction runs at most once per instance even if
        // Execute is called again.
        _firstReply = false;
        if (FirstReplyAction != null)
        {
          FirstReplyAction();
        }
      }

			if(ReplyAction != null)
			{
				ReplyAction(response);
			}
		}

		public void HandleEnd(bool isError, bool isWarning, int completionCode)
		{
			if(IsBlocking)
			{
				Blocker.Set();
			}

			if (Executed != null)
			{
				Executed(this, new InstrumentCmdEventArgs(isError,isWarning, completionCode));
			}
		}

		private void TimeOut_Elapsed(object sender, ElapsedEventArgs e)
		{
			// System.Timers.Timer repeats by default, so it is stopped here and the event fires
			// once per Start.
			_timeOut.Stop();
			if(TimeOutElapsed != null)
			{
				TimeOutElapsed(this,null);
			}
		}
		#endregion
	}
}
