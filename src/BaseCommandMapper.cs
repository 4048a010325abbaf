/*
 * Turns instrument procedures into queues of IInstrumentCommand objects whose deferred actions
 * send command strings through the injected instrument, and reports each procedure's start,
 * progress and completion back to that instrument. Subclasses supply command strings, the
 * error-acknowledge command and response parsing, while the base class builds single-command
 * procedures and chains multi-command ones. Follow-up batches, such as an error-acknowledge
 * command after a failure or the next step of a chain, are put into NextCommands from command
 * event handlers and taken out by callers through HasMoreCommands. A shared timer calls
 * HandleTimeout once per start, and request ids come from a counter guarded by a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Common;
using Timer = System.Timers.Timer;

namespace Brimerel.MIP.Platform.Instrument
{
    /// <summary>
    /// Defines the mapping of instrument command strings to abstracted instrument commands
    /// </summary>
    public abstract class BaseCommandMapper : ICommandMapper
    {
        /// <summary>
        /// Ten seconds expressed in milliseconds, available to subclasses.
        /// </summary>
        protected const int HANDSHAKE_TIMEOUT_MS = 10000;
        /// <summary>
        /// Shared by StartTimer, StopTimer, IsTimerRunning and TimeOut_Elapsed, and released in
        /// Dispose.
        /// </summary>
        private Timer _timeOut;
        /// <summary>
        /// Starts at 0, so the first id handed out is 1; only read or changed under _reqIdLock.
        /// </summary>
        private int _currentRequestId;

        /// <summary>
        /// Constructor for the command mapper, an instrument is injected
        /// </summary>
        /// <param name="instument"></param>
        public BaseCommandMapper(IInstrument instument)
        {
            Instrument = instument;
            // Each element is one batch of commands to run later, kept in FIFO order; a
            // thread-safe queue is used because batches are added from Executed handlers and
            // removed through HasMoreCommands.
            NextCommands = new ConcurrentQueue<Queue<IInstrumentCommand>>();
            // AutoReset would make the timer repeat, but TimeOut_Elapsed stops it on the first
            // tick, so each StartTimer yields at most one HandleTimeout call.
            _timeOut = new Timer { AutoReset = true };
            _timeOut.Elapsed += TimeOut_Elapsed;
        }

        /// <summary>
        /// Handshake commands for the instrument
        /// </summary>
        /// <returns></returns>
        public abstract Queue<IInstrumentCommand> Handshake();

        /// <summary>
        /// Maps an executable step to instrument commands
        /// </summary>
        /// <param name="executableStep"></param>
        /// <returns></returns>
        public abstract Queue<IInstrumentCommand> Map(IExecutableStep executableStep);

        /// <summary>
        /// Maps command information to an instrument command
        /// </summary>
        /// <param name="cmdInfo"></param>
        /// <returns></returns>
        public abstract IInstrumentCommand Map(ICommandInformation cmdInfo);

        /// <summary>
        /// Whether an error occurred during the handshake
        /// </summary>
        public bool ErrorDuringHandshake { get; set; }
        /// <summary>
        /// Every command send, log write and procedure notification in this class goes through this
        /// instance.
        /// </summary>
        protected IInstrument Instrument { get; private set; }
        protected bool HandshakeInProgress { get; set; }
        /// <summary>
        /// Filled by AddEAKToSendNextQueue and ContinueMultipleCommandProcedureExecution and
        /// drained by HasMoreCommands.
        /// </summary>
        protected ConcurrentQueue<Queue<IInstrumentCommand>> NextCommands { get; set; }

        #region Virtuals

        /// <summary>
        /// Guards _currentRequestId so that concurrent GetNextRequestId calls each get a distinct
        /// value.
        /// </summary>
        private object _reqIdLock = new object();

        /// <summary>
        /// Parses the response string coming from the instrument
        /// 
        /// Avoid using this version of the method
        /// </summary>
        /// <param name="respose">Response string</param>
        /// <returns>A collection of instrument responses</returns>
        public abstract IResponse ParseResponse(string respose);

        /// <summary>
        /// Parses the response string coming from the instrument
        /// </summary>
        /// <param name="response">Response string</param>
        /// <returns>A collection of instrument responses</returns>
        public virtual Queue<IResponse> ParseResponses(string response)
        {
            // The default treats the whole string as one response and returns it as a queue of
            // one; subclasses whose strings carry several replies override this instead.
            var singleResponse = ParseResponse(response);
            var collectionOfResponses = new Queue<IResponse>();
            collectionOfResponses.Enqueue(singleResponse);
            return collectionOfResponses;
        }

        /// <summary>
        /// Dispose the command mapper
        /// </summary>
        public virtual void Dispose()
        {
            // Only the timer is released here; the instrument connection is left as it is.
            _timeOut.Dispose();
        }

        /// <summary>
        /// Handshake commands to execute right after the HS version of commands are executed
        /// </summary>
        /// <returns></returns>
        public virtual Queue<IInstrumentCommand> PostHandshakeCommands()
        {
            // No post-handshake commands by default; the empty queue means there is nothing to
            // send.
            return new Queue<IInstrumentCommand>();
        }

        /// <summary>
        /// Is there any commands that need to be executed next?
        /// </summary>
        /// <param name="nextCommands"></param>
        /// <returns>true if there's a next command</returns>
        public virtual bool HasMoreCommands(out Queue<IInstrumentCommand> nextCommands)
        {
            // Removes and returns the oldest queued batch; when nothing is queued it returns false
            // and nextCommands is null.
            return NextCommands.TryDequeue(out nextCommands);
        }

        /// <summary>
        /// Capture any data we need for after the response
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public virtual bool HandleReplyData(IResponse response)
        {
            // By default every reply is accepted without capturing anything.
            return true;
        }

        /// <summary>
        /// Execute an instrument procedure
        /// </summary>
        /// <param name="procedure">instrument procedure</param>
        /// <returns></returns>
        public virtual Queue<IInstrumentCommand> ExecuteInstrumentProcedure(IInstrumentProcedure procedure)
        {
            // Starts as an empty queue, so any procedure value without a case below returns
            // nothing to send and reports nothing to the instrument.
            var result = new Queue<IInstrumentCommand>();
            // Determine the procedure type
            switch (procedure.Procedure)
            {
                case InstrumentAsyncProcedures.BarcodeRead:
                    // Each case passes its procedure to ExecuteSingleCommandProcedure, which
                    // resolves it through GetCmdType and GetCmdString; the base GetCmdString
                    // throws NotImplementedException, so a subclass must override it for these
                    // cases to work.
                    result = ExecuteSingleCommandProcedure(InstrumentAsyncProcedures.BarcodeRead);
                    break;
                case InstrumentAsyncProcedures.HomeXYZ:
                    result = ExecuteSingleCommandProcedure(InstrumentAsyncProcedures.HomeXYZ);
                    break;
                case InstrumentAsyncProcedures.PlatePickup:
                    result = ExecuteSingleCommandProcedure(InstrumentAsyncProcedures.PlatePickup);
                    break;
                case InstrumentAsyncProcedures.QueryEvents:
                    result = ExecuteSingleCommandProcedure(InstrumentAsyncProcedures.QueryEvents);
                    break;
                case InstrumentAsyncProcedures.Abort:
                    result = ExecuteSingleCommandProcedure(InstrumentAsyncProcedures.Abort);
                    break;
                case InstrumentAsyncProcedures.PlateDelivery:
                    result = ExecuteSingleCommandProcedure(InstrumentAsyncProcedures.PlateDelivery);
                    break;
                case InstrumentAsyncProcedures.PlateRemove:
                    result = ExecuteSingleCommandProcedure(InstrumentAsyncProcedures.PlateRemove);
                    break;
                case InstrumentAsyncProcedures.QueryModuleInfo:
                    result = ExecuteSingleCommandProcedure(InstrumentAsyncProcedures.QueryModuleInfo);
                    break;
                case InstrumentAsyncProcedures.PlateMoveToDefault:
                    result = ExecuteSingleCommandProcedure(InstrumentAsyncProcedures.PlateMoveToDefault);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Turn off the fans or other recurring noises
        /// </summary>
        /// <returns></returns>
        public virtual Queue<IInstrumentCommand> Byebye(bool isAppShutdown = false)
        {
            // Sends no shutdown commands by default, whatever isAppShutdown is.
            return new Queue<IInstrumentCommand>();
        }

        /// <summary>
        /// Get/generate the next RequestId
        /// </summary>
        /// <returns></returns>
        public int GetNextRequestId()
        {
            lock (_reqIdLock)
            {
                // Wraps to 1 rather than 0 and never overflows, so ids stay in 1..int.MaxValue;
                // after returning 2,147,483,647 the next call returns 1.
                if (_currentRequestId < int.MaxValue)   //int.MaxValue = 2,147,483,647
                    _currentRequestId++;
                else
                    _currentRequestId = 1;

                return _currentRequestId;
            }
        }

        /// <summary>
        /// Get a function that when run will connect to the module.
        /// </summary>
        public virtual Func<bool> GetConnect()
        {
            // Nothing connects until the returned function is invoked; it returns true when
            // already connected or when either attempt succeeds.
            return () =>
            {
                bool result = true;
                if (!Instrument.Connected)
                {
                    // First attempt passes an empty string and false; only if it fails does the
                    // code wait 200 ms and retry with the second argument true, and that retry
                    // decides the result.
                    result = Instrument.Connect(string.Empty, false);
                    if (!result)
                    {
                        Thread.Sleep(200); 
                        result = Instrument.Connect("", true);
                    }
                }
                return result;
            };
        }

        /// <summary>
        /// Get an action that when run will disconnect from the module.
        /// </summary>
        public virtual Action GetDisconnect()
        {
            // Deferred like GetConnect; when run, it does nothing if the instrument is already
            // disconnected.
            return () =>
            {
                if (Instrument.Connected)
                {
                    Instrument.Disconnect();
                }
            };
        }

        /// <summary>
        /// Get instrument errors
        /// </summary>
        /// <returns></returns>
        public virtual Queue<IInstrumentCommand> GetEak()
        {
            // One error-acknowledge command in a queue of one; this throws unless a subclass
            // overrides ParseCmdErrorAcknowledge.
            var eakCommand = CreateEAKCommand();
            var result = new Queue<IInstrumentCommand>();
            result.Enqueue(eakCommand);
            return result;
        }

        /// <summary>
        /// No commands by default; an empty queue means nothing is sent.
        /// </summary>
        public virtual Queue<IInstrumentCommand> GetPlateMoveToDefault()
        {
            return new Queue<IInstrumentCommand>();
        }

        #endregion Virtuals

        #region Abstract/Not Implemented

        /// <summary>
        /// Subclasses map a CommandType to the string sent to the instrument;
        /// ExecuteSingleCommandProcedure fails with this exception unless it is overridden.
        /// </summary>
        protected virtual string GetCmdString(CommandType cmdType)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <summary>
        /// Default mapping from a procedure to its command type, for example PlatePickup to
        /// MagPickup and Abort to Cancel; any procedure without a case throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected virtual CommandType GetCmdType(InstrumentAsyncProcedures procedure)
        {
            switch (procedure)
            {
                case InstrumentAsyncProcedures.PlatePickup:
                    return CommandType.MagPickup;
                case InstrumentAsyncProcedures.HomeXYZ:
                    return CommandType.Init;
                case InstrumentAsyncProcedures.BarcodeRead:
                    return CommandType.BarcodeRead;
                case InstrumentAsyncProcedures.PlateDelivery:
                    return CommandType.MagRelease;
                case InstrumentAsyncProcedures.PlateRemove:
                    return CommandType.PlateRestack;
                case InstrumentAsyncProcedures.QueryModuleInfo:
                    return CommandType.GetModuleInfo;
                case InstrumentAsyncProcedures.Abort:
                    return CommandType.Cancel;
                case InstrumentAsyncProcedures.QueryEvents:
                    return CommandType.GetEvents;

                default:
                    throw new ArgumentOutOfRangeException("Unknown procedure");
            }
        }

        #endregion

        /// <summary>
        /// Builds a BaseResponse from the flags, with isExecuted stored as IsCompleted and
        /// RequestId set to -1 because no request is tied to it yet.
        /// </summary>
        protected IResponse CreateResponse(string response, CommandType commandType, bool isInformationOnly, bool hasData, bool isExecuting, bool isExecuted, bool isError, bool isWarning, int statusCode)
        {
            var result = new BaseResponse
            {
                ResponseString = response,
                CommandType = commandType,
                IsOnlyInfo = isInformationOnly,
                HasData = hasData,
                IsCompleted = isExecuted,
                IsError = isError,
                IsWarning = isWarning,
                IsExecuting = isExecuting,
                CompletionStatusCode = statusCode,
                RequestId = -1
            };

            // Must come after every flag is set, since PreProcessResponse branches on IsOnlyInfo,
            // IsCompleted, IsWarning, IsError and CommandType to attach RunLogData.
            PreProcessResponse(result);

            return result;
        }

        #region Timer functions

        protected void StartTimer(TimeSpan timeSpan)
        {
            // Interval takes milliseconds, so TimeSpan.FromSeconds(10) gives 10000.
            _timeOut.Interval = timeSpan.TotalMilliseconds;
            _timeOut.Start();
        }

        protected void StopTimer()
        {
            // Stopping only when enabled makes this harmless to call while the timer is idle.
            if (_timeOut.Enabled)
            {
                _timeOut.Stop();
            }
        }

        // Returns true if the timer is running.
        protected bool IsTimerRunning()
        {
            // Enabled is false after StopTimer and after the first elapse, because TimeOut_Elapsed
            // stops the timer.
            return _timeOut.Enabled;
        }

        protected void TimeOut_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopped before HandleTimeout so AutoReset cannot raise a second tick while the
            // handler runs; System.Timers.Timer raises Elapsed on a thread-pool thread unless a
            // SynchronizingObject is set.
            _timeOut.Stop();
            HandleTimeout();
        }

        /// <summary>
        /// Timer has elapsed function.
        /// </summary>
        protected virtual void HandleTimeout()
        {
        }
        #endregion

        /// <summary>
        /// Hook for subclasses with defaults of success, error code 0 and no message; the base does
        /// nothing.
        /// </summary>
        protected virtual void HandshakeDone(bool success = true, int errorCode = 0, string errorMessage = null)
        {
        }

        /// <summary>
        /// Does any response processing that we may want.
        /// </summary>
        /// <param name="response"></param>
        protected virtual void PreProcessResponse(IResponse response)
        {
            // Responses fall into three groups, checked in this order: information only,
            // completed, and neither; only the cases below get RunLogData, and every other
            // response is left untouched.
            if (response.IsOnlyInfo)
            {
                if (response.CommandType == CommandType.GetEvents)
                {
                    // An Info log of type Other is attached only to GetEvents info responses when
                    // the instrument asks for temperature logging.
                    if (Instrument.IsTemperatureLoggingRequired)
                    {
                        RunLogData log = new RunLogData()
                        {
                            Severity = Severity.Info,
                            Type = MessageType.Other,
                            Time = DateTime.UtcNow,
                            StepId = Guid.Empty,
                        };
                        response.RunLogData = log;
                    }
                }
            }
            else if (response.IsCompleted)
            {
                // Plain successful completions get no RunLogData; only Cancel, warnings and errors
                // are logged.
                if (response.CommandType == CommandType.Cancel ||
                    response.IsWarning ||
                    response.IsError)
                {
                    Instrument.WriteToLog("<<", string.Format("BaseCommandMapper.PreProcessResponse commandType \"{0}\"", response.CommandType), Instrument.SerialNumber);

                    // Severity starts as Error for errors and Warning otherwise, and the Cancel
                    // branch below forces Error; every path into this block sets Type as well,
                    // because entering needs Cancel, a warning or an error.
                    RunLogData log = new RunLogData()
                    {
                        Severity = response.IsError ? Severity.Error : Severity.Warning,
                        Time = DateTime.UtcNow,
                        StepId = Guid.Empty
                    };

                    if(response.IsWarning || response.IsError)
                    {
                        // The status code becomes the message as decimal text, so 42 gives "42"; a
                        // Cancel that is neither warning nor error gets no message.
                        log.Message = response.CompletionStatusCode.ToString();
                    }

                    // Cancel is checked first, so a cancelled command that also reports an error
                    // is logged as AbortedByUser and not as Alert.
                    if (response.CommandType == CommandType.Cancel)
                    {
                        log.Type = MessageType.AbortedByUser;
                        log.Severity = Severity.Error;
                        Instrument.WriteToLog("<<", string.Format("BaseCommandMapper.PreProcessResponse commandType \"{0}\" runLogData.Type = MessageType.AbortedByUser", response.CommandType), Instrument.SerialNumber);
                    }
                    else if (response.CommandType == CommandType.Interrupt)
                    {
                        // Only reached for an Interrupt that carries a warning or an error,
                        // because of the outer condition.
                        log.Type = MessageType.StepPaused;
                    }
                    else if (response.IsWarning || response.IsError)
                    {
                        Instrument.WriteToLog("<<", string.Format("BaseCommandMapper.PreProcessResponse commandType \"{0}\" ALERT", response.CommandType), Instrument.SerialNumber);
                        log.Type = MessageType.Alert;
                    }

                    response.RunLogData = log;
                }
            }
            else
            {
                // For a response that is neither information only nor completed, only Interrupt
                // gets a StepPaused log, with Warning severity unless IsError is set.
                if (response.CommandType == CommandType.Interrupt)
                {
                    RunLogData log = new RunLogData()
                    {
                        Severity = response.IsError ? Severity.Error : Severity.Warning,
                        Time = DateTime.UtcNow,
                        StepId = Guid.Empty,
                        Type = MessageType.StepPaused
                    };
                    response.RunLogData = log;
                }
            }
        }

        protected virtual InstrumentCommand CreateEAKCommand()
        {
            CommandType cmdTypeEAK;
            string cmdStringEAK;
            // The subclass supplies both the command type and the string; the base version throws
            // NotImplementedException.
            ParseCmdErrorAcknowledge(out cmdTypeEAK, out cmdStringEAK);

            var cmd = new CommandInformation()
            {
                CommandType = cmdTypeEAK
            };

            // The string is captured now but sent only when the command's action runs; 20000 is
            // the same value used in ExecuteSingleCommandProcedure.
            InstrumentCommand cmdEAK = new InstrumentCommand(cmd, () =>
            {
                this.Instrument.SendCommand(cmdStringEAK);
            }, 20000);

            return cmdEAK;
        }

        /// <summary>
        /// Create Instrument Command for eak.
        /// Not implemented in base class.
        /// </summary>
        /// <param name="cmdTypeEAK"></param>
        /// <param name="cmdStringEAK"></param>
        protected virtual void ParseCmdErrorAcknowledge(out CommandType cmdTypeEAK, out string cmdStringEAK)
        {
            throw new NotImplementedException("Not implemented in the base class");
        }

        /// <summary>
        /// Send the eak command to device.
        /// </summary>
        protected virtual void AddEAKToSendNextQueue()
        {
            // Queued as its own batch of one so it goes out after the current command, once a
            // caller polls HasMoreCommands.
            var cmdEAK = CreateEAKCommand();
            var q = new Queue<IInstrumentCommand>();
            q.Enqueue(cmdEAK);
            this.NextCommands.Enqueue(q);
        }

        /// <summary>
        /// Returns only the first command and chains the rest through Executed handlers, consuming
        /// procedureCommands as it goes. With commands A, B and C: A is returned, A's success
        /// records its status code and queues B, B's success queues C, and C's Executed reports
        /// Done. An error at any step queues an error-acknowledge command, reports Done with the
        /// error and leaves the rest unsent.
        /// </summary>
        protected Queue<IInstrumentCommand> StartMultipleCommandProcedureExecution(Queue<IInstrumentCommand> procedureCommands, InstrumentAsyncProcedures procedure)
        {
            var result = new Queue<IInstrumentCommand>();

            // Start is reported before anything is dequeued, so even an empty input produces a
            // start followed by Done.
            this.Instrument.InstrumentAsyncProcedureStart(procedure);

            if (procedureCommands.Count > 0)
            {
                // Add the first command to our response
                var cmd = procedureCommands.Dequeue();
                cmd.Executing += (s, e) =>
                {
                    // Progress is reported with false and 0 each time a command in the chain
                    // starts executing.
                    this.Instrument.InstrumentAsyncProcedureeProgress(procedure, false, 0);
                };

                // Checked after the Dequeue, so a count of 0 means this command is the last one.
                if (procedureCommands.Count == 0)
                {
                    cmd.Executed += (s, e) =>
                    {
                        var args = e as InstrumentCmdEventArgs;

                        if (args.IsError)
                        {
                            // The error-acknowledge command is queued before Done is reported, so
                            // it is already waiting when the instrument learns of the failure.
                            AddEAKToSendNextQueue();
                        }

                        this.Instrument.InstrumentAsyncProcedureDone(procedure, args.IsError, args.CompletionStatusCode, this.Instrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true));
                    };
                }
                else
                {
                    cmd.Executed += (s, e) =>
                    {
                        var args = e as InstrumentCmdEventArgs;

                        if (args.IsError)
                        {
                            AddEAKToSendNextQueue();
                            this.Instrument.InstrumentAsyncProcedureDone(procedure, args.IsError, args.CompletionStatusCode, this.Instrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true));
                        }
                        else
                        {
                            // Status codes are recorded only for successful commands that are not
                            // last; the last command's code goes into the Done call instead.
                            this.Instrument.AddInstrumentStatusCode(args.CompletionStatusCode);
                            ContinueMultipleCommandProcedureExecution(procedureCommands, procedure);
                        }
                    };
                }

                result.Enqueue(cmd);
            }
            else
            {
                // We do not have any commands, so the procedure is completed
                this.Instrument.InstrumentAsyncProcedureDone(procedure, false, 0, string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Same wiring as StartMultipleCommandProcedureExecution, but the next command is put into
        /// NextCommands instead of returned, because this runs from an Executed handler; it does
        /// nothing once the queue is empty.
        /// </summary>
        protected void ContinueMultipleCommandProcedureExecution(Queue<IInstrumentCommand> procedureCommands, InstrumentAsyncProcedures procedure)
        {
            if (procedureCommands.Count > 0)
            {
                var result = new Queue<IInstrumentCommand>();

                // Add the first command to our response
                var cmd = procedureCommands.Dequeue();
                cmd.Executing += (s, e) =>
                {
                    this.Instrument.InstrumentAsyncProcedureeProgress(procedure, false, 0);
                };

                if (procedureCommands.Count == 0)
                {
                    cmd.Executed += (s, e) =>
                    {
                        var args = e as InstrumentCmdEventArgs;

                        if (args.IsError)
                        {
                            AddEAKToSendNextQueue();
                        }

                        this.Instrument.InstrumentAsyncProcedureDone(procedure, args.IsError, args.CompletionStatusCode, this.Instrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true));
                    };
                }
                else
                {
                    cmd.Executed += (s, e) =>
                    {
                        var args = e as InstrumentCmdEventArgs;

                        if (args.IsError)
                        {
                            AddEAKToSendNextQueue();
                            this.Instrument.InstrumentAsyncProcedureDone(procedure, args.IsError, args.CompletionStatusCode, this.Instrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true));
                        }
                        else
                        {
                            this.Instrument.AddInstrumentStatusCode(args.CompletionStatusCode);
                            ContinueMultipleCommandProcedureExecution(procedureCommands, procedure);
                        }
                    };
                }

                result.Enqueue(cmd);
                // The caller only sees this command by polling HasMoreCommands.
                NextCommands.Enqueue(result);
            }
        }

        protected virtual Queue<IInstrumentCommand> ExecuteSingleCommandProcedure(InstrumentAsyncProcedures procedure)
        {
            var q = new Queue<IInstrumentCommand>();
            // The type and string are resolved before start is reported, so if GetCmdType or
            // GetCmdString throws, no start is reported to the instrument.
            var cmdType = GetCmdType(procedure);

            var cmdStr = GetCmdString(cmdType);

            this.Instrument.InstrumentAsyncProcedureStart(procedure);

            var cmd = new CommandInformation()
            {
                CommandType = cmdType
            };

            var iCommand = new InstrumentCommand(cmd, () =>
            {
                // Sent only when the command runs, not when the queue is built.
                this.Instrument.SendCommand(cmdStr);
            }, 20000);

            // On completion an error queues the error-acknowledge command, and Done is reported in
            // every case with the status code and error message.
            iCommand.Executed += (s, e) =>
            {
                var args = e as InstrumentCmdEventArgs;

                if (args.IsError)
                {
                    AddEAKToSendNextQueue();
                }

                this.Instrument.InstrumentAsyncProcedureDone(procedure, args.IsError, args.CompletionStatusCode, this.Instrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true));
            };

            q.Enqueue(iCommand);

            return q;
        }
    }
}
