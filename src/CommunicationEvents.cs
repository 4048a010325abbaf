/*
 * Defines the contract for an instrument communication port: open, close, connect, send, upload
 * and abort calls that report success as a bool, plus two string events that deliver incoming
 * responses and error messages.
 */
using System.Xml;

namespace Brimerel.MIP.Platform.Instrument
{
    public delegate void CommunicationDataReceivedEventHandler(string response);
    public delegate void ErrorReceivedEventHandler(string message);

    public interface IPortEvents
    {
        event CommunicationDataReceivedEventHandler DataReceived;
        event ErrorReceivedEventHandler ErrorReceived;
    }

    /// <summary>
    /// Extends IDisposable, so whoever holds a port must dispose it after use.
    /// </summary>
    public interface ICommunicationPort : System.IDisposable, IPortEvents
    {
        bool IsOpen { get; }
        bool IsBroken { get; }

        void SetConnectionParameters(XmlElement parameters);
        bool Open();
        bool Close();
        bool Connect();
        bool Disconnect();
        bool ToPort(string sMessage);
        bool UploadProtocol(string name, string path);
        bool Abort();
    }
}
