namespace GarviTor.Licensing.Utilities
{
    /// <summary>
    /// The products licensed through CodeMeter (Wibu) hardware keys.
    /// </summary>
    public class WibuLicensing
    {
        public enum Product
        {
            ProgramFunction_Locate_Main
        }
    }
}
