/*
 * Defines the instrument as the command mapper sees it: connect, send command strings, write to
 * the log, turn error codes into messages and report how asynchronous procedures move along. It
 * also declares an empty poller interface and the fields of one measured value, which are keyed by
 * result, plate, well, step and iteration.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// An instrument as the command mapper drives it.
    /// </summary>
    public interface IInstrument
    {
        string SerialNumber { get; }

        bool Connected { get; }

        bool IsTemperatureLoggingRequired { get; }

        /// <summary>
        /// An empty serial number is the default, and sendErrorEvent defaults to true, as in
        /// IInstrumentCommunication.Connect.
        /// </summary>
        bool Connect(string serialNumber = "", bool sendErrorEvent = true);

        void Disconnect();

        void SendCommand(string command);

        void WriteToLog(string direction, string message, string serialNumber = "");

        /// <summary>
        /// Builds the message text for a code from the error and warning flags; prefix defaults to
        /// true.
        /// </summary>
        string GetErrorMessage(int errorCode, bool isError, bool isWarning, bool prefix = true);

        void AddInstrumentStatusCode(int code);

        void InstrumentAsyncProcedureStart(InstrumentAsyncProcedures procedure);

        void InstrumentAsyncProcedureeProgress(InstrumentAsyncProcedures procedure, bool isError, int completionStatusCode);

        /// <summary>
        /// reportDatas defaults to null, and the seven-argument InstrumentProcedureEventArgs
        /// constructor keeps it as it is, without replacing it with an empty list.
        /// </summary>
        void InstrumentAsyncProcedureDone(InstrumentAsyncProcedures procedure, bool isError, int completionStatusCode, string errorMessage, IList<ReportData> reportDatas = null);
    }

    /// <summary>
    /// Finds the instruments attached to the computer.
    /// </summary>
    public interface IInstrumentPoller
    {
    }

    /// <summary>
    /// One measured value of a well.
    /// </summary>
    public interface IMeasurementData
    {
        Guid ResultId { get; set; }

        /// <summary>
        /// An unsigned 64-bit index, while PlateIndex, StepIndex and Iteration are int.
        /// </summary>
        ulong ResultIndex { get; set; }

        Guid PlateId { get; set; }

        int PlateIndex { get; set; }

        int WellX { get; set; }

        int WellY { get; set; }

        int WellPointX { get; set; }

        int WellPointY { get; set; }

        Guid StepID { get; set; }

        int StepIndex { get; set; }

        int Iteration { get; set; }

        bool Saturation { get; set; }

        double MeasurementValue { get; set; }

        int RelativeMeasurementTime { get; set; }

        int ExcitationWavelength { get; set; }

        int EmissionWavelength { get; set; }

        bool NoFilterUsed { get; set; }

        int DecayTime { get; set; }

        int Polarisation { get; set; }

        double GFactor { get; set; }
    }
}
