namespace Brimerel.MIP.Platform.Instrument
{
    /// <summary>
    /// The instrument model as the database holds it (calibrations and such), which BaseInstrument.GetInstrument returns.
    /// </summary>
    /// <remarks>Declared in this namespace because inside it the bare name Instrument finds the namespace first.</remarks>
    public class Instrument
    {
    }
}
