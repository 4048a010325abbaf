namespace Brimerel.MIP.Platform.Instrument
{
  using System;
  using System.Collections.Generic;
  using System.IO.Ports;
  using System.Text;
  using System.Threading.Tasks;
  using Domain;

  /// <summary>
  /// Serial communication port methods.
  /// </summary>
  public partial class SerialCommunication
  {
    /// <summary>
    /// Register serial port event handlers.
    /// </summary>
    /// <param name="port">Serial port.</param>
    private void RegisterEventHandlers(SerialPort port)
    {
      // Removing first keeps a repeated call from attaching the handlers twice, which would run
      // each event twice. Removing a handler that is not attached does nothing.
      UnregisterEventHandlers(port);
      if (port != null)
      {
        port.DataReceived += SerialIn;
        port.ErrorReceived += ErrorIn;
      }
    }

    /// <summary>
    /// Unregister serial port event handlers.
    /// </summary>
    /// <param name="port">Serial port.</param>
    private void UnregisterEventHandlers(SerialPort port)
    {
      if (port != null)
      {
        port.DataReceived -= SerialIn;
        port.ErrorReceived -= ErrorIn;
      }
    }

    /// <summary>
    /// Handle incoming data.
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="e">Event args.</param>
    private void SerialIn(object sender, SerialDataReceivedEventArgs e)
    {
      // Mark last activity timestamp
      _lastResponseReceived = DateTime.UtcNow;
      // Only character data is framed. Other data events are ignored, though they still refresh
      // the activity timestamp.
      if (e.EventType == SerialData.Chars)
      {
        // This is the same lock that Abort and Disconnect take, so the queue, _inMessage and the
        // port are not changed or closed while a read and parse is in progress.
        lock (_receiveLock)
        {
          int numberOfMessages = 0;

          // Read all available bytes
          byte[] buffer = new byte[_serialPort.BytesToRead];
          _serialPort.Read(buffer, 0, buffer.Length);

          // Filter all bytes between first STX and ETX
          for (int index = 0; index < buffer.Length; index++)
          {
            // An STX always starts a frame, even in the middle of one. Bytes outside STX..ETX are
            // dropped. _inMessage survives between events, so a frame split across two reads is
            // still collected.
            if (buffer[index] == STX)
            {
              _inMessage = true;
              _receivedData.Enqueue(buffer[index]);
            }
            else if (_inMessage)
            {
              _receivedData.Enqueue(buffer[index]);

              if (buffer[index] == ETX)
              {
                // Only complete frames are counted. The bytes of an unfinished frame stay queued
                // until a later event brings its ETX.
                numberOfMessages++;
                _inMessage = false;
              }
            }
          }

          // Parse messages
          if (numberOfMessages > 0)
          {
            // Handlers run on the serial event thread with _receiveLock held, so a slow handler
            // delays further reads.
            ParseMessages(numberOfMessages);
          }
        }
      }
    }

    /// <summary>
    /// Handle serial port error.
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="e">Event args.</param>
    private void ErrorIn(object sender, SerialErrorReceivedEventArgs e)
    {
      // Both tasks are stopped before the error is raised, so no heartbeat write or timeout error
      // follows. The port itself is left open.
      StopWatcher();

      StopHeartbeatTask();

      CommunicationMessageEventArgs error = new CommunicationMessageEventArgs
                                            {
                                              Message = e.EventType.ToString(),
                                              Type = CommunicationMessageType.ConnectionError
                                            };

      OnError(error);
    }

    /// <summary>
    /// On command event.
    /// </summary>
    /// <param name="command">Command sent.</param>
    private void OnCommand(string command)
    {
      // Raised on its own task because SendCommand calls this while holding _sendLock. A
      // subscriber therefore never blocks sending.
      this.HandleEventAsync(this, new CommunicationMessageEventArgs { Message = command, Type = CommunicationMessageType.Command }, NewCommand);
    }

    /// <summary>
    /// On response event.
    /// </summary>
    /// <param name="response">Response received.</param>
    private void OnResponse(string response)
    {
      this.HandleEvent(this, new CommunicationMessageEventArgs { Message = response, Type = CommunicationMessageType.Response }, NewResponse);
    }

    /// <summary>
    /// On error event.
    /// </summary>
    /// <param name="e">Event args.</param>
    private void OnError(CommunicationMessageEventArgs e)
    {
      FireCommunicationErrorEvent(e);
    }

    /// <summary>
    /// Fire communication error event.
    /// </summary>
    /// <param name="sError">Error message.</param>
    private void FireCommunicationErrorEvent(string sError)
    {
      CommunicationMessageEventArgs e = new CommunicationMessageEventArgs
                                        {
                                          Message = sError,
                                          Type = CommunicationMessageType.CommunicationError,
                                        };

      FireCommunicationErrorEvent(e);
    }

    /// <summary>
    /// Fire communication error event.
    /// </summary>
    /// <param name="e">Event args.</param>
    private void FireCommunicationErrorEvent(CommunicationMessageEventArgs e)
    {
      this.HandleEvent(this, e, CommunicationError);
    }

    /// <summary>
    /// Parse message raw data.
    /// </summary>
    /// <param name="numberOfMessages">Number of messages</param>
    private void ParseMessages(int numberOfMessages)
    {
      int messageNumber = 0;

      // Message buffer
      Queue<byte> buffer = null;

      while (_receivedData.Count > 0 && messageNumber < numberOfMessages)
      {
        // Check for message boundaries
        byte b = _receivedData.Dequeue();

        // A second STX with no ETX before it throws away the partial frame.
        if (b == STX)
        {
          buffer = new Queue<byte>();
        }
        else if (b == ETX)
        {
          // Queue to array
          if (buffer != null && buffer.Count > 0)
          {
            byte[] packet = buffer.ToArray();
            buffer = null;

            byte[] bytes = Encoding.Convert(Encoding.UTF8, Encoding.Default, packet);
            string data = Encoding.Default.GetString(bytes);
            // Responses that are empty or whitespace only are not raised.
            if (!string.IsNullOrWhiteSpace(data))
            {
              OnResponse(data);
            }
          }

          messageNumber++;
          // Stopping here leaves the queued STX and bytes of an unfinished frame for the next
          // call.
          if (messageNumber == numberOfMessages)
          {
            return;
          }
        }
        else if (buffer != null)
        {
          buffer.Enqueue(b);
        }
      }
    }

    /// <summary>
    /// Raise an event synchronously.
    /// </summary>
    /// <typeparam name="T">Event args type.</typeparam>
    /// <param name="sender">Sender.</param>
    /// <param name="e">Event args.</param>
    /// <param name="eventHandler">Event handler.</param>
    private void HandleEvent<T>(object sender, T e, EventHandler<T> eventHandler)
    {
      // The handler is null when nobody subscribed.
      if (eventHandler != null)
      {
        eventHandler(sender, e);
      }
    }

    /// <summary>
    /// Raise an event on a separate task.
    /// </summary>
    /// <typeparam name="T">Event args type.</typeparam>
    /// <param name="sender">Sender.</param>
    /// <param name="e">Event args.</param>
    /// <param name="eventHandler">Event handler.</param>
    private void HandleEventAsync<T>(object sender, T e, EventHandler<T> eventHandler)
    {
      if (eventHandler != null)
      {
        // Exceptions thrown by subscribers stay on that task and never reach the sender.
        Task.Factory.StartNew(() => eventHandler(sender, e));
      }
    }
  }
}
