using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Instrument
{
    /// <summary>
    /// Base instrument class from which instruments can be derived. Several functions must be overridden by the derived classes. In
    /// particular, the GetInstrument function sets up each instrument class based on what it can do. The MinimumSupportedFWVersion
    /// property should be set so we can tell if client is compatible with instrument. Also, all of the dispenser-specific functions
    /// must be implemented in the derived class.
    /// </summary>
    /// <remarks>This class is common across all instruments.</remarks>
    public class BaseInstrument : IInstrument, IDisposable
    {
        #region Fields

        /// <summary>
        /// False by default, so WriteToLog drops every entry until
        /// SetGenerateCommunicationsLog(true) is called.
        /// </summary>
        private bool _generateCommunicationsLog;
        /// <summary>
        /// Read and written only under _configLock. It is a flag that WaitConfigLock polls, not a
        /// held lock.
        /// </summary>
        private bool _isConfigSetting;
        /// <summary>
        /// This list and the status-code list are plain lists. InstrumentAsyncProcedureStart resets
        /// them, and the public properties expose these same instances.
        /// </summary>
        private readonly List<string> _instrumentMessages = new List<string>();
        private readonly List<int> _instrumentCompletionStatusCodes = new List<int>();
        /// <summary>
        /// Keyed by check id, so setting an id that already exists replaces its entry.
        /// </summary>
        private readonly Dictionary<int, StartupCheckItem> _startupChecks = new Dictionary<int, StartupCheckItem>();
        private readonly object _configLock = new object();

        #endregion

        #region Event handlers 

        /// <summary>
        /// Event handler for SentCommand
        /// </summary>
        public event EventHandler<StringCommandEventArgs> SentCommand;

        /// <summary>
        /// Event handler for NewResponse
        /// </summary>
        public event EventHandler<CommunicationMessageEventArgs> NewResponse;

        /// <summary>
        /// Event handler for CommunicationError
        /// </summary>
        public event EventHandler<CommunicationMessageEventArgs> CommunicationError;

        /// <summary>
        /// Event handler for HandshakeDone
        /// </summary>
        public event EventHandler<HandshakeDoneEventArgs> HandshakeDone;

        /// <summary>
        /// Event handler for InstrumentProcedure
        /// </summary>
        public event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedure;

        #endregion

        #region Constructors / Destructors

        /// <summary>
        /// The derived instruments constructor should also call the Create method which is virtual so it will call the appropriate
        /// instrument constructors.
        /// </summary>
        /// <param name="communication">The communication class used to talk to the instrument.</param>
        /// <param name="log">Pointer to the log object so log can be used.</param>
        public BaseInstrument(IInstrumentCommunication communication, ILog log)
        {
            // The communication object is owned by this instance. Dispose unhooks these handlers
            // and disposes it.
            Communication = communication;
            Log = log;
            Communication.NewResponse += Communication_NewResponse;
            Communication.CommunicationError += Communication_CommunicationError;
            // Off by default. Only derived classes can turn it on, through the protected setter.
            IsTemperatureLoggingRequired = false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Clean up class.
        /// Unhook event handlers then dispose of the communication object.
        /// </summary>
        public void Dispose()
        {
            // The handlers are unhooked before disposal so the communication object no longer
            // calls into this instance while it shuts down.
            Communication.NewResponse -= Communication_NewResponse;
            Communication.CommunicationError -= Communication_CommunicationError;
            Communication.Dispose();
        }

        /// <summary>
        /// Connect to instrument using serial number. If serial number is not passed, uses current serial number otherwise an exception happens.
        /// </summary>
        /// <param name="serialNumber">serial number used to connect</param>
        /// <param name="sendErrorEvent">send to communication the state of connection.</param>
        /// <returns>true if success, false if failure.</returns>
        public virtual bool Connect(string serialNumber = "", bool sendErrorEvent = true)
        {
            // get serialNumber to connect.
            if(!string.IsNullOrEmpty(serialNumber))
            {
                // An empty or null serial number keeps the current SerialNumber. A non-empty one
                // replaces it even if the connection then fails.
                SerialNumber = serialNumber;
            }
            // USB
            Communication.Connect(Type.ProductId, SerialNumber, sendErrorEvent);
            // The result comes from IsConnected after Connect returns.
            return Communication.IsConnected;
        }

        /// <summary>
        /// Sends the instrument disconnect command and disconnects at the USB level.
        /// </summary>
        public virtual void Disconnect()
        {
            // Cleared before the link goes down. Only a later SetHandshakeDone(true) sets it
            // again.
            TakingCommands = false;
            Communication.Disconnect();
        }

        /// <summary>
        /// Send a command to the instrument using the communication interface.
        /// </summary>
        /// <param name="command">The command.</param>
        public virtual void SendCommand(string command)
        {
            // The order is send, then log, then event. If SendCommand throws, nothing is logged
            // and no event is raised.
            Communication.SendCommand(command);
            WriteToLog("->", command);
            FireSentCommandEvent(command);
        }

        /// <summary>
        /// Set the handshake as done, this is an explicit call from the handshake mechanism to make sure we can accept commands after
        /// a handshake.
        /// </summary>
        /// <param name="success">was the handshake successfull</param>
        /// <param name="hasError">did the handshake returned an error</param>
        /// <param name="errorCode">error code returned by handshake</param>
        /// <param name="errorMessage">error message returned by handshake</param>
        /// <remarks>
        /// The handshake mechanism is an asynchronous method triggered by the Communication.Connected event. This protects the UI
        /// from a frozen thread during 5+ second handshake sequence. This call allows the instrument to know they can now accept
        /// commands from the client without taking commands from the USB manager.
        /// </remarks>
        public virtual void SetHandshakeDone(bool success = true, bool hasError = false, int errorCode = 0, string errorMessage = null)
        {
            // A failed handshake leaves TakingCommands false. It is set before the event so
            // handlers already see the final state.
            TakingCommands = success;
            FireHandshakeDoneEvent(success, hasError, errorCode, errorMessage);
        }

        /// <summary>
        /// Alert the instrument we should abort what its doing.
        /// </summary>
        /// <returns>true for success, false for failure</returns>
        public virtual bool Abort()
        {
            // The log entry is written before the abort is attempted, so it appears even if Abort
            // fails.
            WriteToLog("->", "Aborting");
            return Communication.Abort();
        }

        /// <summary>
        /// Turn on and off the comms log writing.
        /// </summary>
        /// <param name="onOff">Should we log information.</param>
        public void SetGenerateCommunicationsLog(bool onOff)
        {
            _generateCommunicationsLog = onOff;
        }

        /// <summary>
        /// Get the instrument class using this function.
        /// </summary>
        /// <returns>The instrument object.</returns>
        /// <exception cref="NotImplementedException"></exception>
        public virtual Instrument GetInstrument()
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <summary>
        /// Get all dispensers for an instrument.
        /// </summary>
        /// <returns>List of dispensers</returns>
        /// <remarks>The instrument has up to four dispensers. Each dispenser section in the instrument class should be filled in.</remarks>
        public virtual IEnumerable<IDispenserParameters> GetDispenserParameters()
        {
            return new List<IDispenserParameters>();
        }

        /// <summary>
        /// Get a list of the dispensers that are primed.
        /// </summary>
        /// <returns>List of dispensers that are primed.</returns>
        public virtual IEnumerable<uint> GetPrimedDispensers()
        {
            return new List<uint>();
        }

        /// <summary>
        /// Check to see if a given dispenser is installed on the instrument.
        /// </summary>
        /// <param name="dispenser">The dispenser being checked.</param>
        /// <returns>true or false</returns>
        public virtual bool IsDispenserInstalled(uint dispenser)
        {
            return false;
        }

        /// <summary>
        /// If the client determines the instrument needs to be updated after a handshake has happened, this method can be executed
        /// after the handshake but prior to the connected event.
        /// </summary>
        /// <param name="instrumentFromDb">The instrument pulled from the database.</param>
        /// <returns>true or false</returns>
        public virtual bool PostHandshakeModelUpdate(Instrument instrumentFromDb)
        {
            return false;
        }

        /// <summary>
        /// Add a message to the current collection of messages (used for procedures).
        /// </summary>
        /// <param name="msg">The message to add.</param>
        public void AddInstrumentMessage(string msg)
        {
            // Messages are kept in order. Duplicates and nulls are kept as given.
            _instrumentMessages.Add(msg);
        }

        /// <summary>
        /// Clear the current collection of messages (used for procedures).
        /// </summary>
        public void ClearInstrumentMessages()
        {
            _instrumentMessages.Clear();
        }

        /// <summary>
        /// Add a status code to the current collection of messages (used for procedures).
        /// </summary>
        /// <param name="code">The completion status code to add.</param>
        public void AddInstrumentStatusCode(int code)
        {
            _instrumentCompletionStatusCodes.Add(code);
        }

        /// <summary>
        /// Clear the current collection of status codes (used for procedures).
        /// </summary>
        public void ClearInstrumentStatusCodes()
        {
            _instrumentCompletionStatusCodes.Clear();
        }

        /// <summary>
        /// Used to fire events or process code for an async procedure
        /// </summary>
        /// <param name="procedure">The watcher procedure being started for client awareness.</param>
        public void InstrumentAsyncProcedureStart(InstrumentAsyncProcedures procedure)
        {
            // Both lists are cleared before Started fires, so one procedure's codes never mix with
            // the previous procedure's.
            ClearInstrumentMessages();
            ClearInstrumentStatusCodes();
            FireInstrumentProcedureEvent(procedure, InstrumentProcedureStatus.Started);
        }

        /// <summary>
        /// Used to fire events or process code for an async procedure
        /// </summary>
        /// <param name="procedure">The watcher procedure being stopped for client awareness.</param>
        /// <param name="isError">Did the procedure return an error.</param>
        /// <param name="completionStatusCode">Completion Status code.</param>
        public virtual void InstrumentAsyncProcedureeProgress(InstrumentAsyncProcedures procedure, bool isError, int completionStatusCode)
        {
            // Progress reports do not touch the message or status-code lists.
            FireInstrumentProcedureEvent(procedure, InstrumentProcedureStatus.InProgress, isError, completionStatusCode);
        }

        /// <summary>
        /// Used to fire events or process code for an async procedure
        /// </summary>
        /// <param name="procedure">The watcher procedure being stopped for client awareness.</param>
        /// <param name="isError">Did the procedure return an error.</param>
        /// <param name="completionStatusCode">Completion Status code.</param>
        /// <param name="errorMessage">the error message</param>
        /// <param name="reportDatas">Collection of report data</param>
        public virtual void InstrumentAsyncProcedureDone(InstrumentAsyncProcedures procedure, bool isError, int completionStatusCode, string errorMessage, IList<ReportData> reportDatas = null)
        {
            // The final code is added even on success, so the list holds at least one entry when
            // Done fires. Two middle codes 0 and 0 followed by a final 7 give [0, 0, 7].
            AddInstrumentStatusCode(completionStatusCode);

            var status = InstrumentProcedureStatus.Completed;
            if(isError)
            {
                status = InstrumentProcedureStatus.Error;
                // The message is recorded only on error.
                AddInstrumentMessage(errorMessage);
            }

            FireInstrumentProcedureEvent(procedure, status, isError, InstrumentCompletionStatusCodes, InstrumentMessages, reportDatas);
        }

        /// <summary>
        /// Add or update the given check.
        /// </summary>
        /// <param name="id">The check number</param>
        /// <param name="status">The check status.</param>
        public void SetStartupCheck(int id, CheckStatus status)
        {
            // This adds a new check or overwrites the existing entry with the same id.
            _startupChecks[id] = new StartupCheckItem(id, status);
        }

        /// <summary>
        /// Clear the current collection of startup checks.
        /// </summary>
        public void ClearStartupChecks()
        {
            _startupChecks.Clear();
        }

        /// <summary>
        /// Formats the error message.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <returns>The formatted error message.</returns>
        public virtual string GetErrorMessage(int errorCode, bool isError, bool isWarning, bool prefix = true)
        {
            // An error takes precedence over a warning. (12, true, true) gives "ERROR: 12" and
            // (12, false, false) gives "Status Code: 12". With prefix false the result is always
            // "Status Code: ...".
            if (prefix)
            {
                if (isError)
                {
                    return string.Format("ERROR: {0}", errorCode);
                }
                if (isWarning)
                {
                    return string.Format("Warning: {0}", errorCode);
                }
            }
            return string.Format("Status Code: {0}", errorCode);
            
        }

        /// <summary>
        /// Writes to log.
        /// </summary>
        /// <param name="direction">Sent (->) or received (<-).</param>
        /// <param name="message">The message.</param>
        public void WriteToLog(string direction, string message, string serialNumber = "")
        {
            if (_generateCommunicationsLog)
            {
                Log.Write(LogLevel.Debug, GetInLogFormat(direction, message, serialNumber));
            }
        }

        /// <summary>
        /// set the start/end lock on the config setting to avoid clash
        /// </summary>
        /// <param name="locked">true to block, false to release</param>
        public void SetConfigLock(bool locked)
        {
            // Setting this to true does not block anything by itself. Only code that calls
            // WaitConfigLock observes it.
            lock (_configLock)
            {
                _isConfigSetting = locked;
            }
        }

        #endregion

        #region Protected Helper

        /// <summary>
        /// Wait for the lock to be released, timeout if the lock is not released
        /// </summary>
        /// <param name="timeOutMs">timeout to sleep</param>
        /// <param name="sleepMs">thread sleep</param>
        protected bool WaitConfigLock(int timeOutMs = 1000, int sleepMs = 10)
        {
            // This polls instead of waiting on a signal. _configLock is held only while reading
            // the flag, never while sleeping.
            var isUnlock = false;
            var count = 0;

            do
            {
                lock (_configLock)
                {
                    isUnlock = !_isConfigSetting;
                }
                if (!isUnlock)
                {
                    // count adds up the requested sleep times rather than measured time. With the
                    // defaults of 1000 and 10 it gives up after 101 sleeps, about 1010 ms, and
                    // returns false.
                    if (count > timeOutMs)
                    {
                        break;
                    }

                    Thread.Sleep(sleepMs);
                    // Math.Max keeps count rising when sleepMs is 0, so the timeout is still
                    // reached.
                    count += Math.Max(sleepMs, 1);
                }
            } while (!isUnlock);
            return isUnlock;
        }

        /// <summary>
        /// Fire an event letting the client know the instrument has been handshaked.
        /// </summary>
        /// <param name="success">Did the handshake succeed.</param>
        /// <param name="hasError">Did the handshake produce an error.</param>
        /// <param name="errorCode">Error code returned by handshake sequence.</param>
        /// <param name="errorMessage">Error message returned by handshake sequence.</param>
        /// <param name="startupchecksOk">indicate if startup chekc ok</param>
        protected void FireHandshakeDoneEvent(bool success = true, bool hasError = false, int errorCode = 0, string errorMessage = null, bool startupchecksOk = true, InstrumentCompatibility compatibility = InstrumentCompatibility.Unknown, IList<StartupCheckItem> checkItems = null)
        {
            // The delegate is copied to a local so an unsubscribe between the null check and the
            // call cannot null it. Handlers run synchronously on the caller's thread.
            var handler = HandshakeDone;
            if(handler != null)
            {
                var args = new HandshakeDoneEventArgs
                {
                    Success = success,
                    HasError = hasError,
                    ErrorCode = errorCode,
                    ErrorMessage = errorMessage,
                    StartupChecksOk = startupchecksOk,
                    Compatibility = compatibility,
                    CheckItems = checkItems
                };
                handler(this, args);
            }
        }

        /// <summary>
        /// Fire an event letting the client know information about a long process procedure
        /// </summary>
        /// <param name="procedure">The procedure being started/completed.</param>
        /// <param name="status">Started, inprogress, error, success</param>
        /// <param name="isError">Is the procedure in error.</param>
        /// <param name="completionStatusCode">The completion status code for the procedure.</param>
        /// <param name="messages">The collection of messages.</param>
        protected void FireInstrumentProcedureEvent(InstrumentAsyncProcedures procedure, InstrumentProcedureStatus status, bool isError = false, int completionStatusCode = 0, IEnumerable<string> messages = null)
        {
            var handler = InstrumentProcedure;
            if(handler != null)
            {
                // This overload carries a single completion code, and the other overload carries
                // the accumulated list. Both are raised synchronously.
                var args = new InstrumentProcedureEventArgs(SerialNumber, procedure, status, isError, completionStatusCode, messages);
                handler(this, args);
            }
        }

        /// <summary>
        /// Fire an event letting the client know information about a long process procedure
        /// </summary>
        /// <param name="procedure">The procedure being started/completed.</param>
        /// <param name="status">Started, inprogress, error, success</param>
        /// <param name="isError">Is the procedure in error.</param>
        /// <param name="completionStatusCodes">The completion status code for the procedure.</param>
        /// <param name="messages">The collection of messages.</param>
        /// <param name="reportDatas">Collection of report data</param>
        protected void FireInstrumentProcedureEvent(InstrumentAsyncProcedures procedure, InstrumentProcedureStatus status, bool isError, IEnumerable<int> completionStatusCodes = null, IEnumerable<string> messages = null, IList<ReportData> reportDatas = null)
        {
            var handler = InstrumentProcedure;
            if(handler != null)
            {
                var args = new InstrumentProcedureEventArgs(SerialNumber, procedure, status, isError, completionStatusCodes, messages, reportDatas);
                handler(this, args);
            }
        }

        /// <summary>
        /// Fire an event letting the client know a response has been received from the instrument.
        /// </summary>
        /// <param name="response">The response.</param>
        protected void FireNewResponseEvent(CommunicationMessageEventArgs response)
        {
            var handler = NewResponse;
            if(handler != null)
            {
                handler(this, response);
            }
        }

        /// <summary>
        /// Fire an event letting the client know a communication error has occurred.
        /// </summary>
        /// <param name="response">The response.</param>
        protected void FireCommunicationErrorEvent(CommunicationMessageEventArgs response)
        {
            var handler = CommunicationError;
            if(handler != null)
            {
                handler(this, response);
            }
        }

        /// <summary>
        /// Fire an event letting the client know a command has been sent (thread #s).
        /// </summary>
        /// <param name="command">The command that was sent.</param>
        protected void FireSentCommandEvent(string command)
        {
            FireSentCommandEvent(new StringCommandEventArgs{Command = command});
        }

        /// <summary>
        /// Fire an event letting the client know a command has been sent (thread #s).
        /// </summary>
        /// <param name="ea">The event args.</param>
        protected void FireSentCommandEvent(StringCommandEventArgs ea)
        {
            // SentCommand is raised on a separate task, so SendCommand does not wait for its
            // handlers. Their order relative to other events is not fixed.
            HandleEventAsync(this, ea, SentCommand);
        }

        /// <summary>
        /// Handles the response. Typically for poll instruments, convert poll to No echo. For no echo instruments, just return.
        /// In both cases w need to break the handshake sequence and raise back separate response in case we deal with aggregate hardware response.
        /// </summary>
        /// <param name="response">The response.</param>
        protected virtual List<string> HandleResponse(string response)
        {
            // The base passes the response through as a single item. An override may split an
            // aggregate reply, and each item then raises its own NewResponse.
            WriteToLog("<-", response);
            return new List<string> { response };
        }

        /// <summary>
        /// Format the string to log.
        /// </summary>
        /// <param name="direction">in or out.</param>
        /// <param name="message">The command or response.</param>
        /// <param name="serialNumber">Instrument serial number.</param>
        /// <returns>The formatted string.</returns>
        /// <remarks>I set the serial number optional in case the handshake is written out. We don't have the serial # in that case.</remarks>
        protected string GetInLogFormat(string direction, string message, string serialNumber = "")
        {
            // Trailing CR and LF are removed so each entry stays on one line. The thread id is
            // padded to eight digits, so thread 12 prints as [#00000012].
            var filteredMessage = message.TrimEnd('\r', '\n');
            return string.Format(
                "{0}; {1}; [#{2:D8}]; {3}; {4}",
                string.IsNullOrEmpty(serialNumber) ? SerialNumber : serialNumber,
                DateTime.Now.ToString("O"),
                Thread.CurrentThread.ManagedThreadId,
                direction,
                filteredMessage
            );
        }

        #endregion

        #region EventInvocation

        /// <summary>
        /// Handle an event async.
        /// </summary>
        /// <typeparam name="T">The event args object.</typeparam>
        /// <param name="sender">Client</param>
        /// <param name="ea">Event args</param>
        /// <param name="handler">The event to raise.</param>
        private void HandleEventAsync<T>(object sender, T ea, EventHandler<T> handler)
        { 
            if(handler != null)
            {
                // Fire and forget. Exceptions thrown by handlers are not seen by the caller.
                Task.Factory.StartNew(() => { handler(sender, ea); });
            }
        }

        /// <summary>
        /// Handle an event.
        /// </summary>
        /// <typeparam name="T">The event args object.</typeparam>
        /// <param name="ea">Event args</param>
        /// <param name="eventHandler">The event to raise.</param>
        private void HandleEvent<T>(T ea, EventHandler<T> eventHandler)
        {
            if(eventHandler != null)
            {
                eventHandler(this, ea);
            }
        }

        /// <summary>
        /// Handle an event on behalf of the given sender.
        /// </summary>
        /// <typeparam name="T">The event args object.</typeparam>
        /// <param name="sender">Client</param>
        /// <param name="ea">Event args</param>
        /// <param name="eventHandler">The event to raise.</param>
        private void HandleEvent<T>(object sender, T ea, EventHandler<T> eventHandler)
        {
            if(eventHandler != null)
            {
                eventHandler(sender, ea);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Handles a response from the Communications object.
        /// </summary>
        /// <param name="sender">Communications.</param>
        /// <param name="e">Event arguments.</param>
        /// <remarks>
        /// This no longer handles a response and passes it back up. It assumes there is no need for any response
        /// processig in THIS layer and just passes the response on up. That is because things like the handshake sequence requires
        /// the polling layer to be 'broken' up into something that supports independent sendcommand/response pairs that don't hold
        /// up all comms while waiting for things to occur.
        /// </remarks>
        private void Communication_NewResponse(object sender, CommunicationMessageEventArgs e)
        {
            // Raised synchronously on the thread that delivered the communication event, once per
            // item in the order returned.
            var responses = HandleResponse(e.Message);
            foreach(var resp in responses)
            {
                var handler = NewResponse;
                if(handler != null)
                {
                    handler(this, new CommunicationMessageEventArgs{Message = resp, Type = CommunicationMessageType.Response});
                }
            }
        }

        /// <summary>
        /// Handles a response from the Instrument Communication.
        /// </summary>
        /// <param name="sender">Instrument Communication.</param>
        /// <param name="e">Event arguments.</param>
        private void Communication_CommunicationError(object sender, CommunicationMessageEventArgs e)
        {
            var handler = CommunicationError;
            // Handshake must be interrupted when communication error (like USD device disconnect.. to avoid stalling instrumeny connect process).
            TakingCommands = false;
            // This is always written to the application log at Error level. The communications log
            // line below appears only when that log is enabled.
            Log.Write(LogLevel.Error, e.Message);
            WriteToLog("->", "Communication.CommunicationError: " + e.Message);
            
            // The same args object is modified, so subscribers receive it with a
            // CommunicationError response attached.
            e.Response = new BaseResponse
                             {
                                 ResponseString = e.Message,
                                 CommandType = CommandType.CommunicationError,
                                 IsError = true,
                                 IsWarning = false
                             };
            
            if(handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The serial number of the instrument.
        /// </summary>
        public virtual string SerialNumber { get; set; }

        /// <summary>
        /// The name of the instrument. Probably doesn't need to be here, but can be.
        /// </summary>
        /// <remarks>This isn't very important -- provided so we don't have to look it up.</remarks>
        public string Name { get; set; }

        /// <summary>
        /// The instrument compatbility with the client.
        /// </summary>
        public virtual InstrumentCompatibility Compatibility
        {
            // The base instance always reports Unknown.
            get { return InstrumentCompatibility.Unknown; }
        }

        /// <summary>
        /// Should be overridden as needed by a derived instrument class.
        /// </summary>
        /// <remarks>Generally not called by the client, but available if needed.</remarks>
        /// <exception cref="NotImplementedException"></exception>
        public virtual Version MinimumSupportedFWVersion
        {
            get { throw new NotImplementedException("Not implemented in base class"); }
        }

        /// <summary>
        /// right now its dev mode; we use a dll emulator
        /// where fw is not really connected. We need connected
        /// and not connected.
        /// </summary>
        public virtual bool Connected
        {
            get { return Communication.IsConnected; }
        }

        /// <summary>
        /// This is an actual version based on the current major/minor versions. This is more for internal instrument use to
        /// determine what the instrument is capable of doing. Generally all we have to worry about is major version.
        /// </summary>
        public Version CurrentFWVersion { get { return new Version((int)MajorVersion, (int)MinorVersion, (int)Build);  }}

        /// <summary>
        /// The firmware major version on the instrument.
        /// </summary>
        public uint MajorVersion { get; set; }

        /// <summary>
        /// The firmware minor version on the instrument.
        /// </summary>
        public uint MinorVersion { get; set; }

        /// <summary>
        /// The firmware build on the instrument.
        /// </summary>
        public uint Build { get; set; }

        /// <summary>
        /// The instrument type (product name aka USIS Name).
        /// </summary>
        public InstrumentType Type { get; set; }

        /// <summary>
        /// Does the instrument have temperature logging in order to hold off shutting it off.
        /// </summary>
        public bool IsTemperatureLoggingRequired { get; protected set; }

        /// <summary>
        /// Have to set incubator temperature in case the client does a temp log.
        /// </summary>
        public double IncubatorTemperature { get; set; }

        /// <summary>
        /// Some products have laster beams that can be used reguardless of lid, some don't... determines watcher functionality.
        /// </summary>
        public BeamType Beam { get; set; }

        /// <summary>
        /// The instrument is in an operational state (not handshaking) and can take commands from the client.
        /// </summary>
        public bool TakingCommands { get; set; }

        /// <summary>
        /// Communication manager for the instrument to the instrument hardware.
        /// </summary>
        public IInstrumentCommunication Communication { get; private set; }

        /// <summary>
        /// Collection of instrument messages.
        /// </summary>
        public IEnumerable<string> InstrumentMessages
        {
            // Returns the live list rather than a snapshot, so readers see later additions and the
            // clears done by InstrumentAsyncProcedureStart.
            get { return _instrumentMessages; }
        }

        /// <summary>
        /// Collection of instrument status codes.
        /// </summary>
        public IEnumerable<int> InstrumentCompletionStatusCodes
        {
            get { return _instrumentCompletionStatusCodes; }
        }

        /// <summary>
        /// Plate tray code, 0 when no tray, 1-4 otherwise... only works on systems that do not support on the fly tray changing
        /// </summary>
        public virtual uint PlateTrayCode { 
            get { throw new NotImplementedException("Not implemented in base class"); } 
        }

        /// <summary>
        /// Indicate if the spectral sensitivness correction has been turned on or off.
        /// </summary>
        public virtual bool IsSpectralSensitivityCorrectionOn { 
            get {throw new NotImplementedException("Not implemented in base class");}
        }

        /// <summary>
        /// a plate has been placed in the in_port of the instrument
        /// </summary>
        /// <remarks>Oasis product only.</remarks>
        public virtual bool IsPlateIn { 
            get {throw new NotImplementedException("Not implemented in base class");}
        }

        /// <summary>
        /// indicate the waste well module has a waste inserted
        /// </summary>
        /// <remarks>
        /// Aquasmart product only.
        /// </remarks>
        public virtual bool IsWasteWellsInserted { 
            get {throw new NotImplementedException("Not implemented in base class");}
        }

        /// <summary>
        /// Indicate if the instrument has any special shutdown logic (useful when power in cut off by circuit breaker for example).
        /// </summary>
        public bool HasSpecialShutdown { get; set; }

        #endregion

        #region Protected Properties

        /// <summary>
        /// Used to write to the application event log.
        /// </summary>
        protected ILog Log { get; private set; }

        /// <summary>
        /// The instrument from the database. This contains properties such as calibrations (which are generally not letting the firmware
        /// know about, instead we make sure the database has the latest information).
        /// </summary>
        protected Instrument InstrumentFromDb { get; set; }

        /// <summary>
        /// Return the startup checks dictionary.
        /// </summary>
        protected Dictionary<int, StartupCheckItem> StartupChecks
        {
            // Returns the backing dictionary itself, so derived classes modify the same checks
            // that SetStartupCheck updates.
            get { return _startupChecks; }
        }

        #endregion
    }
}
