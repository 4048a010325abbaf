namespace Brimerel.MIP.Platform.Instrument
{
  using System;
  using System.Collections.Generic;
  using System.IO.Ports;
  using System.Text;
  using System.Threading.Tasks;
  using System.Xml;
  using Domain;

  /// <summary>
  /// Serial communication.
  /// </summary>
  public partial class SerialCommunication : IInstrumentCommunication
  {
    /// <summary>
    /// Start-Of-Text.
    /// </summary>
    private const int STX = 0x02;

    /// <summary>
    /// End-Of-Text.
    /// </summary>
    private const int ETX = 0x03;

    /// <summary>
    /// Default connection timeout seconds.
    /// </summary>
    private const int DefaultConnectionTimeoutSeconds = 20;

    /// <summary>
    /// Heartbeat timeout seconds.
    /// </summary>
    private const int HeartbeatTimeoutSeconds = 3;

    /// <summary>
    /// Connection timeout seconds (read/write).
    /// </summary>
    private int _connectionTimeoutSeconds;

    /// <summary>
    /// Lock for receiving data.
    /// </summary>
    private readonly object _receiveLock = new object();

    /// <summary>
    /// Lock for sending data.
    /// </summary>
    private readonly object _sendLock = new object();

    /// <summary>
    /// Indicate if processing chars as message chars.
    /// </summary>
    private bool _inMessage = false;

    /// <summary>
    /// Incoming data queue.
    /// </summary>
    private readonly Queue<byte> _receivedData = new Queue<byte>();

    /// <summary>
    /// Response watcher task.
    /// </summary>
    private Task _responseWatcherTask = null;

    /// <summary>
    /// Cancellation source for watcher task.
    /// </summary>
    private System.Threading.CancellationTokenSource _responseWatcherCancellationSource = null;

    /// <summary>
    /// Heartbeat task.
    /// </summary>
    private Task _heartbeatTask = null;

    /// <summary>
    /// Cancellation source for heartbeat task.
    /// </summary>
    private System.Threading.CancellationTokenSource _heartbeatCancellationSource = null;

    /// <summary>
    /// Last received response timestamp.
    /// </summary>
    private DateTime _lastResponseReceived = DateTime.MinValue;

    /// <summary>
    /// Last sent command timestamp.
    /// </summary>
    private DateTime _lastMessageSent = DateTime.MinValue;

    /// <summary>
    /// Serial port.
    /// </summary>
    private SerialPort _serialPort = null;

    #region "Port parameters"

    /// <summary>
    /// Port name.
    /// </summary>
    private string _portName = string.Empty;

    /// <summary>
    /// Port number.
    /// </summary>
    private int _portNumber;

    /// <summary>
    /// Port speed.
    /// </summary>
    private int _portSpeed;

    /// <summary>
    /// Port data bits.
    /// </summary>
    private int _dataBits;

    /// <summary>
    /// Port parity.
    /// </summary>
    private Parity _parity;

    /// <summary>
    /// Port stop bits.
    /// </summary>
    private StopBits _stopBits;

    /// <summary>
    /// Port flow control.
    /// </summary>
    private Handshake _flowControl;

    /// <summary>
    /// Serial number.
    /// </summary>
    private string _serialNumber = string.Empty;
    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="SerialCommunication"/> class.
    /// </summary>
    public SerialCommunication()
    {
      InitializeDefaultPortParameters();
    }

    #region "Events"

    /// <summary>
    /// New command event.
    /// </summary>
    public event EventHandler<CommunicationMessageEventArgs> NewCommand;

    /// <summary>
    /// New response event.
    /// </summary>
    public event EventHandler<CommunicationMessageEventArgs> NewResponse;

    /// <summary>
    /// Communication error event.
    /// </summary>
    public event EventHandler<CommunicationMessageEventArgs> CommunicationError;

    #endregion

    #region "Properties"

    /// <summary>
    /// Gets a value indicating whether the connection is established.
    /// </summary>
    public bool IsConnected
    {
      get
      {
        if (!IsPortConnected)
        {
          return false;
        }

        // An open port still counts as disconnected once responses have stopped for the timeout
        // period.
        return !IsConnectionBroken;
      }
    }

    /// <summary>
    /// Gets a value indicating whether the port is connected.
    /// </summary>
    private bool IsPortConnected
    {
      get
      {
        return _serialPort != null && _serialPort.IsOpen;
      }
    }

    /// <summary>
    /// Gets a value indicating whether the connection is possibly broken.
    /// </summary>
    private bool IsConnectionBroken
    {
      get
      {
        // MinValue means nothing has been received yet. That state is never treated as broken.
        if (_lastResponseReceived > DateTime.MinValue)
        {
          // Example: with a timeout of 20 and the last byte at 12:00:00, the connection counts as
          // broken from 12:00:20.
          if ((DateTime.UtcNow - _lastResponseReceived).TotalSeconds >= _connectionTimeoutSeconds)
          {
            return true;
          }
        }

        return false;
      }
    }

    #endregion

    /// <summary>
    /// Dispose of any resources.
    /// </summary>
    public void Dispose()
    {
      // Tasks are stopped first so the heartbeat never writes to a closed or disposed port.
      StopHeartbeatTask();
      StopWatcher();

      if (_serialPort != null)
      {
        try
        {
          // Handlers are detached before Close so no DataReceived runs against a closing port.
          UnregisterEventHandlers(_serialPort);

          if (_serialPort.IsOpen)
          {
            _serialPort.Close();
          }
        }
        catch (Exception e)
        {
          FireCommunicationErrorEvent(e.Message);
        }

        // A separate try lets Dispose run even when Close threw.
        try
        {
          _serialPort.Dispose();
        }
        catch (Exception e)
        {
          FireCommunicationErrorEvent(e.Message);
        }
        finally
        {
          // The field is cleared even if Dispose throws, so IsPortConnected reads false
          // afterwards.
          _serialPort = null;
        }
      }
    }

    /// <summary>
    /// Connect to an instrument.
    /// </summary>
    /// <param name="productId">ID of product to connect to.</param>
    /// <param name="serialNumber">Product serial number.</param>
    /// <param name="sendErrorEvent">Send error event in case of failure to connect.</param>
    /// <returns>True, if connected, false otherwise.</returns>
    public bool Connect(short productId, string serialNumber, bool sendErrorEvent = true)
    {
      // An already open port returns true without reapplying parameters or restarting the tasks.
      if (IsPortConnected)
      {
        return true;
      }

      try
      {
        // First check if port exists
        if (!Task.Run(async () => { return await IsPortInRegistry(); }).Result)
        {
          if (sendErrorEvent)
          {
            CommunicationMessageEventArgs logMessage = new CommunicationMessageEventArgs
                                                       {
                                                         Message = string.Format("Check: Port {0} does not exist", GetPortName()),
                                                         Type = CommunicationMessageType.Warning,
                                                         SerialNumber = _serialNumber
                                                       };

            FireCommunicationErrorEvent(logMessage);
          }

          return false;
        }

        _serialPort = CreateSerialPort();
        _serialPort.Open();
        // Stale input is discarded and then drained up to 10 times before the handlers are
        // attached. Old bytes therefore never reach the frame parser.
        _serialPort.DiscardInBuffer();
        int counter = 0;
        while (_serialPort.BytesToRead > 0 && counter++ < 10)
        {
          byte[] buffer = new byte[_serialPort.BytesToRead];
          _serialPort.Read(buffer, 0, buffer.Length);
        }
        RegisterEventHandlers(_serialPort);
      }
      catch (Exception e)
      {
        // On failure the field is left null, so IsPortConnected is false and a later Connect
        // starts over.
        _serialPort?.Dispose();
        _serialPort = null;

        if (sendErrorEvent)
        {
          CommunicationMessageEventArgs logMessage = new CommunicationMessageEventArgs
                                                     {
                                                       Message = e.Message,
                                                       Type = CommunicationMessageType.Warning,
                                                       SerialNumber = _serialNumber
                                                     };

          FireCommunicationErrorEvent(logMessage);
        }

        return false;
      }

      // The watcher and heartbeat start only after a successful open.
      StartWatcher();
      StartHeartbeatTask();

      return true;
    }

    /// <summary>
    /// Disconnect from an instrument.
    /// </summary>
    public void Disconnect()
    {
      try
      {
        if (_serialPort != null)
        {
          // Stop heartbeat task
          StopHeartbeatTask();

          // The lock keeps a running SerialIn from reading while the port is closed and disposed.
          lock (_receiveLock)
          {
            if (_serialPort.IsOpen)
            {
              _serialPort.DiscardOutBuffer();
              _serialPort.Close();
            }

            UnregisterEventHandlers(_serialPort);
            _serialPort.Dispose();
            _serialPort = null;

            StopWatcher();
          }
        }
      }
      catch (Exception e)
      {
        FireCommunicationErrorEvent(e.Message);
      }
    }

    /// <summary>
    /// Abort: drop the pending input and output.
    /// </summary>
    /// <returns>True, if connected, false otherwise.</returns>
    public bool Abort()
    {
      lock (_receiveLock)
      {
        if (!IsPortConnected)
        {
          return false;
        }

        _serialPort.DiscardInBuffer();
        _serialPort.DiscardOutBuffer();
        // Partial frames are dropped. Bytes before the next STX are ignored.
        _receivedData.Clear();
        _inMessage = false;
        return true;
      }
    }

    /// <summary>
    /// Send a command.
    /// </summary>
    /// <param name="command">Command to send.</param>
    /// <returns>True, if command sent, false otherwise.</returns>
    public bool SendCommand(string command)
    {
      bool commandSent = false;

      try
      {
        lock (_sendLock)
        {
          if (_serialPort != null && _serialPort.IsOpen)
          {
            // Record event timestamp - for heartbeat
            _lastMessageSent = DateTime.UtcNow;

            // Add framing
            _serialPort.Write(new[] { (byte)STX }, 0, 1);

            // Encode to UTF8
            byte[] bytes = Encoding.Default.GetBytes(command);
            // The text is sent as UTF-8. ParseMessages converts it back the same way.
            byte[] utf8Bytes = Encoding.Convert(Encoding.Default, Encoding.UTF8, bytes);
            _serialPort.Write(utf8Bytes, 0, utf8Bytes.Length);

            // Add framing
            _serialPort.Write(new[] { (byte)ETX }, 0, 1);
            commandSent = true;

            // Send event
            OnCommand(command);
          }
        }
      }
      catch
      {
        // Any failure is reported only through the false result; no error event is raised.
        commandSent = false;
      }

      return commandSent;
    }

    /// <summary>
    /// Set connection parameters.
    /// </summary>
    /// <param name="parameters">Configuration or UserSettings element.</param>
    public void SetConnectionParameters(XmlElement parameters)
    {
      // Any element not named "Configuration" is handled as user settings.
      if (parameters.Name == "Configuration")
      {
        ParseConfiguration(parameters);
      }
      else
      {
        ParseUserConfiguration(parameters);
      }
    }

    /// <summary>
    /// Set connection parameters.
    /// </summary>
    /// <param name="communicationProtocol">Communication protocol.</param>
    public void SetConnectionParameters(string communicationProtocol)
    {
      if (!string.IsNullOrWhiteSpace(communicationProtocol))
      {
        XmlDocument document = new XmlDocument();
        // Without a resolver, external DTDs and entities in the text are not fetched.
        document.XmlResolver = null;
        document.LoadXml(communicationProtocol);
        XmlElement element = document.DocumentElement;

        // Only a Communication root with type "Serial" is applied. Anything else is ignored.
        if (element != null && element.Name == "Communication" && element.Attributes["type"] != null && element.Attributes["type"].Value == "Serial")
        {
          // Read port configuration
          XmlNodeList nodes = document.SelectNodes("//Configuration");
          if (nodes == null)
          {
            return;
          }

          // Every Configuration element anywhere in the document is applied, in document order.
          foreach (XmlNode node in nodes)
          {
            ParseConfiguration((XmlElement)node);
          }
        }
      }
    }

    /// <summary>
    /// Get connection parameters.
    /// </summary>
    /// <returns>Connection parameters.</returns>
    public string GetConnectionParameters()
    {
      XmlDocument document = new XmlDocument();

      XmlElement rootElement = document.CreateElement("Communication");
      rootElement.SetAttribute("type", "Serial");

      XmlElement configElement = document.CreateElement("Configuration");
      rootElement.AppendChild(configElement);

      XmlElement portNameElement = document.CreateElement("PortName");
      // An explicit port name takes precedence over the port number.
      string portName = string.IsNullOrWhiteSpace(_portName) ? FormatPortName(_portNumber) : _portName;
      portNameElement.InnerText = portName;
      configElement.AppendChild(portNameElement);

      XmlElement timeoutElement = document.CreateElement("ConnectionTimeoutSeconds");
      timeoutElement.InnerText = _connectionTimeoutSeconds.ToString();
      configElement.AppendChild(timeoutElement);

      // The output has the Communication/Configuration shape that SetConnectionParameters(string)
      // reads back.
      return rootElement.OuterXml;
    }
  }
}
