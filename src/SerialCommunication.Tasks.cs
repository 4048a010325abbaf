/*
 * Runs the two background loops of an open serial connection and checks that the port exists. The
 * watcher polls IsConnectionBroken, which reads the receive timestamp set by SerialIn, and on a
 * timeout raises a popup connection error and then stops itself. The heartbeat sends an empty STX
 * ETX frame whenever nothing was sent for HeartbeatTimeoutSeconds, and it shares _sendLock and
 * _lastMessageSent with SendCommand. Each Start method replaces its cancellation source and task,
 * and the matching Stop method cancels, waits, clears them and resets its timestamp to
 * DateTime.MinValue.
 */
namespace Brimerel.MIP.Platform.Instrument
{
  using System;
  using System.IO.Ports;
  using System.Threading;
  using System.Threading.Tasks;
  using Domain;
  using Resources;

  /// <summary>
  /// Serial communication task methods.
  /// </summary>
  public partial class SerialCommunication
  {
    /// <summary>
    /// Watch for instrument response.
    /// </summary>
    private void StartWatcher()
    {
      _responseWatcherCancellationSource = new System.Threading.CancellationTokenSource();

      // The token is passed as the task state rather than as a cancellation argument, so the loop
      // reads it back from t and ends only by polling IsCancellationRequested.
      _responseWatcherTask = Task.Factory.StartNew(
        async (t) =>
        {
          CancellationToken token = (CancellationToken)t;
          while (!token.IsCancellationRequested)
          {
            if (IsConnectionBroken)
            {
              CommunicationMessageEventArgs e = new CommunicationMessageEventArgs
                                                {
                                                  Message = string.Format(Platform_Instrument.USBCommunication_UsbNotResponding, _serialNumber, 1167),
                                                  Code = 1167,
                                                  Type = CommunicationMessageType.ConnectionError,
                                                  SerialNumber = _serialNumber,
                                                  IsPopup = true
                                                };
              FireCommunicationErrorEvent(e);
              // StopWatcher cancels the loop and resets _lastResponseReceived to
              // DateTime.MinValue, so IsConnectionBroken reads false until SerialIn records new
              // data.
              StopWatcher();
            }
            else
            {
              await Task.Delay(250);
            }
          }
        },
        _responseWatcherCancellationSource.Token,
        TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Start heartbeat task.
    /// </summary>
    private void StartHeartbeatTask()
    {
      _heartbeatCancellationSource = new CancellationTokenSource();

      _heartbeatTask = Task.Factory.StartNew(
        async (t) =>
        {
          CancellationToken token = (CancellationToken)t;
          while (!token.IsCancellationRequested)
          {
            // Holding _sendLock keeps the heartbeat bytes from landing between the STX, payload
            // and ETX writes of SendCommand.
            lock (_sendLock)
            {
              // No heartbeat goes out until SendCommand has sent at least once. For example, after
              // a send at 0 s, the first poll at or past 3 s writes a frame, and resetting the
              // timestamp spaces the next frame another 3 s out.
              if (_serialPort != null && _serialPort.IsOpen && _lastMessageSent > DateTime.MinValue)
              {
                if ((DateTime.UtcNow - _lastMessageSent).TotalSeconds >= HeartbeatTimeoutSeconds)
                {
                  _serialPort.Write(new[] { (byte)STX }, 0, 1);
                  _serialPort.Write(new[] { (byte)ETX }, 0, 1);
                  _lastMessageSent = DateTime.UtcNow;
                }
              }
            }

            await Task.Delay(250);
          }
        },
        _heartbeatCancellationSource.Token,
        TaskCreationOptions.LongRunning).Unwrap();
    }

    /// <summary>
    /// Stop heartbeat task.
    /// </summary>
    private void StopHeartbeatTask()
    {
      if (_heartbeatCancellationSource != null)
      {
        _heartbeatCancellationSource.Cancel();
        if (_heartbeatTask != null)
        {
          // Waits for the whole loop; a failed heartbeat write does not fail the caller
          Task.WaitAny(_heartbeatTask);
          _heartbeatTask = null;
        }

        _heartbeatCancellationSource = null;
      }

      // Resetting to DateTime.MinValue keeps a restarted heartbeat loop idle until a new command
      // is sent.
      _lastMessageSent = DateTime.MinValue;
    }

    /// <summary>
    /// Stop watcher.
    /// </summary>
    private void StopWatcher()
    {
      if (_responseWatcherCancellationSource != null)
      {
        _responseWatcherCancellationSource.Cancel();
        if (_responseWatcherTask != null)
        {
          _responseWatcherTask.Wait();
          _responseWatcherTask = null;
        }

        _responseWatcherCancellationSource = null;
      }

      _lastResponseReceived = DateTime.MinValue;
    }

    /// <summary>
    /// Verify that port exists in registry.
    /// </summary>
    /// <returns>True if it exists, false otherwise.</returns>
    private async Task<bool> IsPortInRegistry()
    {
      int tries = 0;

      // The do-while checks the port names 11 times, for tries 0 to 10, with a 100 ms delay after
      // each miss, so a missing port returns false after about 1.1 s.
      do
      {
        string[] ports = SerialPort.GetPortNames();
        if (ports != null)
        {
          string port = GetPortName();
          foreach(var item in ports)
          {
            if (port.Equals(item, StringComparison.InvariantCultureIgnoreCase))
            {
              return true;
            }
          }
        }

        await Task.Delay(100);
      }
      while (tries++ < 10);

      return false;
    }
  }
}
