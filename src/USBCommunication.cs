namespace Brimerel.MIP.Platform.Instrument
{
    using System;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument.Resources;

    /// <summary>
    ///     This class implements the Communications interface to connect to a device using USB.
    /// </summary>
    /// <seealso cref="Brimerel.MIP.Platform.Domain.IInstrumentCommunication" />
    public class USBCommunication : IInstrumentCommunication
    {
        /// <summary>
        /// USB events
        /// </summary>
        private const short SKANITUSB_RECEIVE = 1;

        private const short SKANITUSB_TRANSMIT = 2;

        /// <summary>
        /// WaitError attaches its event for this kind and WaitResponse for SKANITUSB_RECEIVE.
        /// </summary>
        private const short SKANITUSB_ERROR = 4;

        /// <summary>
        /// Any other result of WaitForSingleObject, such as the 10 ms timeout, is ignored and the
        /// loop polls again.
        /// </summary>
        private const int WAIT_OBJECT_0 = 0;

        /// <summary>
        /// Reads request one byte less than this, so the scan for the terminating zero stays inside
        /// the array and a line holds at most 1025 characters.
        /// </summary>
        private const int READ_BUFFER_SIZE = 1024 + 2; // 1026

        /// <summary>
        /// ReadResponse returns after this many non-empty lines even if the device has more; the
        /// rest waits for a later call.
        /// </summary>
        private const int MAX_RESPONSE_AMOUNT = 50;

        private IUSBManaged _usbDll;

        /// <summary>
        ///     The USB device handle
        /// </summary>
        private IntPtr _usbDevice = IntPtr.Zero;

        /// <summary>
        ///     The vendor ids of the supported instruments
        /// </summary>
        private short _vendorId = 2742;

        /// <summary>
        ///     The product id
        /// </summary>
        private short _productId;

        /// <summary>
        ///     The serial number of the instrument to connect
        /// </summary>
        private string _serialNumber;

        /// <summary>
        ///     The USB read buffer
        /// </summary>
        private byte[]  _usbReadBuffer = new byte[READ_BUFFER_SIZE];

        /// <summary>
        ///     A flag which is true when waiting for events
        /// </summary>
        private bool _waitReceive;

        /// <summary>
        /// Cleared by Disconnect to end the polling loop in WaitError, as _waitReceive does for
        /// WaitResponse.
        /// </summary>
        private bool _waitError;

        /// <summary>
        ///     A flag whic is set to true when disconnecting
        /// </summary>
        private bool _disconnecting = false;

        /// <summary>
        /// A second Abort while one is running returns true without calling USBAbort again.
        /// </summary>
        private bool _aborting = false;

        /// <summary>
        /// Created unstarted by InitializeBackgroundListeners and started by Connect; Disconnect
        /// polls its status.
        /// </summary>
        private Task _waitResponseTask;

        private Task _waitErrorTask;

        /// <summary>
        /// Replaced on every successful Connect; cancelling it ends the outer loops of both
        /// listeners.
        /// </summary>
        private CancellationTokenSource _cancelationTokenSource;

        public USBCommunication()
        {
            _usbDll = ManagedUSBFactory.GetUSBDll();
        }

        ~USBCommunication()
        {
            // Passes false, so Dispose(bool) does nothing here and the device is never closed from
            // the finalizer thread.
            this.Dispose(false);
        }

        /// <summary>
        /// Occurs when communication command written.
        /// </summary>
        public event EventHandler<Brimerel.MIP.Platform.Domain.CommunicationMessageEventArgs> NewCommand;

        /// <summary>
        /// Occurs when response arrives.
        /// </summary>
        public event EventHandler<Brimerel.MIP.Platform.Domain.CommunicationMessageEventArgs> NewResponse;

        /// <summary>
        /// Occurs when error on communication.
        /// </summary>
        public event EventHandler<Brimerel.MIP.Platform.Domain.CommunicationMessageEventArgs> CommunicationError;

        /// <summary>
        ///     Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is connected; otherwise, <c>false</c>.
        /// </value>
        public bool IsConnected => _usbDevice != IntPtr.Zero;

        /// <summary>
        ///     Dispose objects
        /// </summary>
        public void Dispose()
        {
            // Closes the device only when it is open.
            this.Dispose(true);
        }

        /// <summary>
        /// Connects to instrument by product Id and serial number.
        /// </summary>
        /// <param name="productId">Instrument product id.</param>
        /// <param name="serialNumber">Instrument serial number.</param>
        /// <param name="sendErrorEvent">Inform caller about errors.</param>
        /// <returns>
        ///   <c>true</c> if success; otherwise, <c>false</c>.
        /// </returns>
        public bool Connect(short productId, string serialNumber, bool sendErrorEvent = true)
        {
            // Refused while Disconnect is tearing down, so a new handle is never opened under a
            // closing one.
            if (_disconnecting)
            {
                return false;
            }

            // An open connection returns true without comparing product id or serial number;
            // switching instruments needs Disconnect first.
            if (_usbDevice != IntPtr.Zero)
            {
                return true;
            }

            _productId = productId;
            _serialNumber = serialNumber;

            // IntPtr.Zero means the open failed; IsConnected depends on this field alone.
            _usbDevice = _usbDll.USBOpen(_vendorId, _productId, _serialNumber);

            if (_usbDevice != IntPtr.Zero)
            {
                // Start monitoring results
                InitializeBackgroundListeners();
                // Listeners start only after the handle is set, because each attaches its event to
                // _usbDevice when it begins.
                _waitResponseTask.Start();
                _waitErrorTask.Start();
            }
            else
            {
                if (sendErrorEvent)
                {
                    string message = string.Format(Platform_Instrument.USBCommunication_ConnectFailed, this._serialNumber);
                    // Raised on the caller's thread before Connect returns false.
                    this.CommunicationError?.Invoke(
                        this,
                        new CommunicationMessageEventArgs
                        {
                            Message = message,
                            SerialNumber = this._serialNumber,
                            Type = CommunicationMessageType.Error
                        });
                }
                return false;
            }

            return true;
        }

        /// <summary>
        ///     Sends the command to the instrument.
        /// </summary>
        /// <param name="command">The command.</param>
        public bool SendCommand(string command)
        {
            if (_usbDevice == IntPtr.Zero)
            {
                return false;
            }

            // Only a result of 1 counts as written; anything else returns false and raises no
            // NewCommand.
            uint writeSuccess = _usbDll.USBWrite(_usbDevice, command);
            if (writeSuccess == 1)
            {
                // send message send to background
                Task.Factory.StartNew(
                 () =>
                 {
                     // Raised on a pool thread, so subscribers may see it after the NewResponse
                     // for the same command.
                     this.NewCommand?.Invoke(
                           this,
                           new CommunicationMessageEventArgs { Message = command, Type = CommunicationMessageType.Command });
                 });

                return true;
            }

            return false;
        }

        /// <summary>
        ///     Disconnects this instance.
        /// </summary>
        public void Disconnect()
        {
            // Set first so Connect refuses while the listeners and handle are being shut down.
            this._disconnecting = true;
            // Clearing both flags ends the inner polling loops within one 10 ms wait.
            this._waitReceive = false;
            this._waitError = false;

            // Cancelling stops the outer loops from entering WaitResponse and WaitError again.
            _cancelationTokenSource?.Cancel();

            // wait for both listeners, but not for the one that calls this (an error seen by the error listener disconnects)
            while ((_waitErrorTask?.Status == TaskStatus.Running && _waitErrorTask.Id != Task.CurrentId)
                || (_waitResponseTask?.Status == TaskStatus.Running && _waitResponseTask.Id != Task.CurrentId))
            {
                // Polls every 100 ms with no time limit, so a listener held up in an event handler
                // keeps Disconnect waiting.
                Thread.Sleep(100);
            }

            if (_usbDevice != IntPtr.Zero)
            {
                // Closed only after the listeners have stopped, so neither waits on a closed
                // handle.
                this._usbDll.USBClose(this._usbDevice);
                this._usbDevice = IntPtr.Zero;
                // Disconnect takes at least 500 ms whenever a device was open.
                Thread.Sleep(500);
            }

            // Cleared last so a later Connect is accepted.
            _disconnecting = false;
        }

        /// <summary>
        ///     Aborts this instance.
        /// </summary>
        public bool Abort()
        {
            // Re-entrant call: reports success without aborting again.
            if (this._aborting)
            {
                return true;
            }

            this._aborting = true;
            if (this._usbDevice != IntPtr.Zero)
            {
                this._usbDll.USBAbort(this._usbDevice);
                this._aborting = false;
                return true;
            }

            // No device open: nothing to abort.
            this._aborting = false;
            return false;
        }

        /// <summary>
        ///     Sets the connection parameters.
        /// </summary>
        public void SetConnectionParameters(XmlElement parameters)
        {
        }

        /// <summary>
        ///     Sets the connection parameters.
        /// </summary>
        /// <param name="communicationProtocol">Sets the connection parameters.</param>
        public void SetConnectionParameters(string communicationProtocol)
        {
        }

        /// <summary>
        ///     Gets the connection parameters.
        /// </summary>
        /// <returns>The parameters</returns>
        public string GetConnectionParameters()
        {
            // Always empty; both SetConnectionParameters overloads ignore their input.
            return string.Empty;
        }

        /// <summary>
        ///     Waits the response.
        /// </summary>
        /// <exception cref="System.Exception">Thrown when wait handle is invalid or wait operation fails</exception>
        private void WaitResponse()
        {
            try
            {
                // A new event per call, attached to the receive signal and closed when the loop
                // ends normally.
                var waitHandle = this._usbDll.CreateEvent(IntPtr.Zero, false, false, null);
                this._usbDll.USBAttachEvent(this._usbDevice, SKANITUSB_RECEIVE, waitHandle);
                while (this._waitReceive)
                {
                    // The short timeout lets the loop notice _waitReceive being cleared.
                    if (this._usbDll.WaitForSingleObject(waitHandle, 10) == WAIT_OBJECT_0)
                    {
                        // One signal may drain up to MAX_RESPONSE_AMOUNT lines.
                        string response = this.ReadResponse();
                        // Raised on the listener thread; a slow handler delays reading the next
                        // response.
                        this.NewResponse?.Invoke(this, new CommunicationMessageEventArgs { Message = response, Type = CommunicationMessageType.Response });
                    }
                }

                this._usbDll.CloseHandle(waitHandle);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void WaitError()
        {
            try
            {
                var waitHandle = this._usbDll.CreateEvent(IntPtr.Zero, false, false, null);
                this._usbDll.USBAttachEvent(this._usbDevice, SKANITUSB_ERROR, waitHandle);
                while (this._waitError)
                {
                    if (this._usbDll.WaitForSingleObject(waitHandle, 10) == WAIT_OBJECT_0)
                    {
                        // Codes 1167 and 5 disconnect first and report UsbNotResponding; every
                        // other code is reported as CommunicationError and listening continues.
                        uint usbLastError = this._usbDll.USBGetError(this._usbDevice);
                        if (usbLastError == 1167 || usbLastError == 5)
                        {
                            // not connected or unknown device
                            this.Disconnect();

                            // Raised after Disconnect has finished, so handlers see IsConnected
                            // false and may call Connect again.
                            this.CommunicationError?.Invoke(
                                this,
                                new CommunicationMessageEventArgs
                                {
                                    Message = string.Format(
                                        Platform_Instrument.USBCommunication_UsbNotResponding,
                                        this._serialNumber,
                                        (int)usbLastError),
                                    Code = (int)usbLastError,
                                    Type = CommunicationMessageType.UsbNotResponding,
                                    SerialNumber = this._serialNumber
                                });
                        }
                        else
                        {
                            this.CommunicationError?.Invoke(
                                this,
                                new CommunicationMessageEventArgs
                                {
                                    Message = string.Format(
                                        Platform_Instrument.USBCommunication_CommunicationError,
                                        this._serialNumber,
                                        (int)usbLastError),
                                    Code = (int)usbLastError,
                                    Type = CommunicationMessageType.CommunicationError,
                                    SerialNumber = this._serialNumber
                                });
                        }
                    }
                }

                this._usbDll.CloseHandle(waitHandle);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        ///     Reads the response.
        /// </summary>
        /// <returns>The response or empty string</returns>
        private string ReadResponse()
        {
            if (_usbDevice == IntPtr.Zero)
            {
                return string.Empty;
            }

            // Cleared so a read that fills nothing is seen as an empty line, which ends the
            // response.
            _usbReadBuffer[0] = 0;
            var response = new StringBuilder(READ_BUFFER_SIZE + 10);
            response.Append(string.Empty);
            int linesRead = 0;

            // Each read returning 1 yields at most one line; any other result ends the response.
            while (this._usbDll.USBRead(this._usbDevice, _usbReadBuffer, READ_BUFFER_SIZE - 1) == 1)
            {
                // Check if read is only ACK
                if (_usbReadBuffer[0] != 0)
                {
                    // Only non-empty reads count towards MAX_RESPONSE_AMOUNT.
                    linesRead++;
                    int len = 0;

                    // How much to parse?
                    for (len = 0; _usbReadBuffer[len] != 0 && len < READ_BUFFER_SIZE - 1; len++)
                    {
                    }

                    // Each line is decoded as ASCII and ends in CRLF, e.g. lines "OK" and "DONE"
                    // give "OK\r\nDONE\r\n".
                    response.Append(Encoding.ASCII.GetString(_usbReadBuffer, 0, len) + "\r\n");
                    // Reset so the next read is judged on its own bytes.
                    _usbReadBuffer[0] = 0;

                    if (linesRead == MAX_RESPONSE_AMOUNT)
                    {
                        return response.ToString();
                    }
                }
                else
                {
                    // Stop reading
                    return response.ToString();
                }
            }

            // Empty when the first read fails.
            return response.ToString();
        }

        /// <summary>
        /// Initializes the background listeners using <see cref="Task.Factory"/> 
        /// </summary>
        private void InitializeBackgroundListeners()
        {
            _cancelationTokenSource = new CancellationTokenSource();

            // Set before the tasks start, otherwise the inner loops would exit at once.
            _waitReceive = true;
            _waitError = true;
            // The outer loop re-enters WaitResponse, attaching a fresh event each time, until
            // cancelled; LongRunning keeps this blocking loop off the pool threads.
            _waitResponseTask = new Task((t) => { while (!((CancellationToken)t).IsCancellationRequested) { WaitResponse(); } },
                   _cancelationTokenSource.Token, TaskCreationOptions.LongRunning);
            _waitErrorTask = new Task((t) => {  while (!((CancellationToken)t).IsCancellationRequested) { WaitError(); } },
                  _cancelationTokenSource.Token, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        ///     <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        private void Dispose(bool disposing)
        {
            // Only an explicit Dispose on an open connection disconnects.
            if (disposing && _usbDevice != IntPtr.Zero)
            {
                this.Disconnect();
            }
        }
    }
}
