namespace Brimerel.MIP.Platform.Instrument
{
  using System;
  using System.IO.Ports;
  using System.Text;
  using System.Xml;

  /// <summary>
  /// Serial communication port parameters.
  /// </summary>
  public partial class SerialCommunication
  {
    /// <summary>
    /// Get frame parameters.
    /// </summary>
    /// <param name="frame">Frame parameter.</param>
    /// <param name="dataBits">Data bits parameter.</param>
    /// <param name="parity">Parity parameter.</param>
    /// <param name="stopBits">Stop bits parameter.</param>
    private static void GetFrameParameters(string frame, out int dataBits, out Parity parity, out StopBits stopBits)
    {
      // Format is DPS where D is data bits, P is parity, S is stop bits.
      dataBits = GetDataBits(frame[0]);
      parity = GetParity(frame[1]);
      stopBits = GetStopBits(frame[2]);
    }

    /// <summary>
    /// Get data bits based on character.
    /// </summary>
    /// <param name="dataBits">Data bits character.</param>
    /// <returns>Resulting data bits.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Condition.</exception>
    private static int GetDataBits(char dataBits)
    {
      switch (dataBits)
      {
        case '5': return 5;
        case '6': return 6;
        case '7': return 7;
        case '8': return 8;
        default: throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Get parity based on character.
    /// </summary>
    /// <param name="parity">Parity character.</param>
    /// <returns>Resulting parity.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Condition.</exception>
    private static Parity GetParity(char parity)
    {
      switch (parity)
      {
        case 'n':
        case 'N': return Parity.None;
        case 'o':
        case 'O': return Parity.Odd;
        case 'e':
        case 'E': return Parity.Even;
        case 'm':
        case 'M': return Parity.Mark;
        case 's':
        case 'S': return Parity.Space;
        default: throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Get stop bits based on character>
    /// </summary>
    /// <param name="stopBits">Stop bits character.</param>
    /// <returns>Resulting stop bits.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Condition.</exception>
    private static StopBits GetStopBits(char stopBits)
    {
      switch (stopBits)
      {
        case '0': return StopBits.None;
        case '1': return StopBits.One;
        case '2': return StopBits.Two;
        // '5' stands for 1.5 stop bits, as in the frame "7E5".
        case '5': return StopBits.OnePointFive;
        default: throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Format port name.
    /// </summary>
    /// <param name="portNumber">Port number.</param>
    /// <returns>Resulting port name.</returns>
    private static string FormatPortName(int portNumber)
    {
      // Port number 3 gives "COM3". No range check is made.
      return string.Format("COM{0}", portNumber);
    }

    /// <summary>
    /// Parse parity string.
    /// </summary>
    /// <param name="value">Input value.</param>
    /// <returns>Resulting parity.</returns>
    /// <exception cref="ArgumentException">Condition.</exception>
    private static Parity ParseParity(string value)
    {
      // Unlike the frame letter, this match is exact and case-sensitive, so "none" throws.
      switch (value)
      {
        case "None": return Parity.None;
        case "Odd": return Parity.Odd;
        case "Even": return Parity.Even;
        case "Mark": return Parity.Mark;
        case "Space": return Parity.Space;
        default: break;
      }

      // The frame helpers throw ArgumentOutOfRangeException, which derives from ArgumentException,
      // so one catch handles both parse paths.
      throw new ArgumentException();
    }

    /// <summary>
    /// Parse stop bits string.
    /// </summary>
    /// <param name="value">Input value.</param>
    /// <returns>Resulting stop bits.</returns>
    /// <exception cref="ArgumentException">Condition.</exception>
    private static StopBits ParseStopBits(string value)
    {
      switch (value)
      {
        case "0": return StopBits.None;
        case "1": return StopBits.One;
        case "2": return StopBits.Two;
        case "5": return StopBits.OnePointFive;
        default: break;
      }

      throw new ArgumentException();
    }

    /// <summary>
    /// Parse flow control string.
    /// </summary>
    /// <param name="value">Input value.</param>
    /// <returns>Resulting flow control.</returns>
    /// <exception cref="ArgumentException">Condition.</exception>
    private static Handshake ParseFlowControl(string value)
    {
      // Matching ignores case, so "rtscts" and "Hardware" both select RTS/CTS. A null value throws
      // NullReferenceException before any match.
      switch (value.ToUpperInvariant())
      {
        case "NONE": return Handshake.None;
        case "XONXOFF":
        case "SOFTWARE": return Handshake.XOnXOff;
        case "RTSCTS":
        case "HARDWARE": return Handshake.RequestToSend;
        case "BOTH": return Handshake.RequestToSendXOnXOff;
        default: break;
      }

      throw new ArgumentException();
    }

    /// <summary>
    /// Create a serial port.
    /// </summary>
    private SerialPort CreateSerialPort()
    {
      return new SerialPort
      {
        PortName = GetPortName(),
        BaudRate = _portSpeed,
        DataBits = _dataBits,
        Parity = _parity,
        StopBits = _stopBits,
        Handshake = _flowControl,
        Encoding = Encoding.UTF8,
        ReadTimeout = 10000,
        WriteTimeout = 10000
      };
    }

    /// <summary>
    /// Get port name, either configured name or name formatted from port number.
    /// </summary>
    /// <returns>Port name.</returns>
    private string GetPortName()
    {
      // A name of only whitespace counts as unset and falls back to the port number.
      if (string.IsNullOrWhiteSpace(_portName))
      {
        return FormatPortName(_portNumber);
      }

      return _portName;
    }

    /// <summary>
    /// Initialize serial port parameters to default..
    /// </summary>
    private void InitializeDefaultPortParameters()
    {
      // Parsing only overwrites the keys it finds, so these defaults stay for any key left out.
      // _portName and _serialNumber are not reset here.
      _portNumber = 1;
      _portSpeed = 9600;
      _dataBits = 8;
      _parity = Parity.None;
      _stopBits = StopBits.One;
      _flowControl = Handshake.None;
      _connectionTimeoutSeconds = DefaultConnectionTimeoutSeconds;
    }

    /// <summary>
    /// Parse connection configuration.
    /// </summary>
    /// <param name="parameters">Input parameters.</param>
    private void ParseConfiguration(XmlElement parameters)
    {
      foreach (XmlNode node in parameters.ChildNodes)
      {
        // Text, comment and whitespace nodes are skipped. A repeated element overwrites the
        // earlier value.
        if (node.NodeType == XmlNodeType.Element)
        {
          ParseParameter(node.Name, node.InnerText);
        }
      }
    }

    /// <summary>
    /// Parse a single parameter.
    /// </summary>
    /// <param name="name">Parameter name.</param>
    /// <param name="value">Parameter value.</param>
    private void ParseParameter(string name, string value)
    {
      // Element names are case-sensitive except PortName, and unknown names are ignored. Elements
      // carry DataBits, Parity and StopBits separately, while attributes use the combined Frame.
      switch (name)
      {
        case "PortName":
        case "portName":
          _portName = value;
          break;
        case "PortNumber":
          // XmlConvert.ToInt32 throws FormatException for non-numeric text and OverflowException
          // beyond the Int32 range.
          _portNumber = XmlConvert.ToInt32(value);
          break;
        case "Speed":
          _portSpeed = XmlConvert.ToInt32(value);
          break;
        case "DataBits":
          _dataBits = XmlConvert.ToInt32(value);
          break;
        case "Parity":
          _parity = ParseParity(value);
          break;
        case "StopBits":
          _stopBits = ParseStopBits(value);
          break;
        case "FlowControl":
          _flowControl = ParseFlowControl(value);
          break;
        case "ConnectionTimeoutSeconds":
          _connectionTimeoutSeconds = XmlConvert.ToInt32(value);
          break;
        case "SerialNumber":
          _serialNumber = value;
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Parse user configuration (attributes).
    /// </summary>
    /// <param name="parameters">Attributes.</param>
    private void ParseUserConfiguration(XmlElement parameters)
    {
      // Only attributes are read here. Child elements go through ParseConfiguration instead.
      foreach (XmlAttribute attribute in parameters.Attributes)
      {
        ParseUserParameter(attribute.Name, attribute.Value);
      }
    }

    /// <summary>
    /// Parse a single user parameter.
    /// </summary>
    /// <param name="name">Parameter name.</param>
    /// <param name="value">Parameter value.</param>
    private void ParseUserParameter(string name, string value)
    {
      switch (name)
      {
        case "PortName":
        case "portName":
          _portName = value;
          break;
        case "PortNumber":
        case "portNumber":
          _portNumber = XmlConvert.ToInt32(value);
          break;
        case "Speed":
        case "speed":
          _portSpeed = XmlConvert.ToInt32(value);
          break;
        case "Frame":
          // Out arguments write straight into the fields, so a bad parity or stop bits character
          // throws after _dataBits has already changed.
          GetFrameParameters(value, out _dataBits, out _parity, out _stopBits);
          break;
        case "Flow":
          _flowControl = ParseFlowControl(value);
          break;
        case "ConnectionTimeoutSeconds":
          _connectionTimeoutSeconds = XmlConvert.ToInt32(value);
          break;
        case "SerialNumber":
          _serialNumber = value;
          break;
        default:
          break;
      }
    }
  }
}
