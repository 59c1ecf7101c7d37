/*
 * Creates a field API client set up from application settings for address, port and timeout
 * factor, plus a fixed module name.
 */
namespace Design.SurveyService
{
    internal class FieldAPIFactory
    {
        public static Interop.SyvonixFieldApi.SyvonixFieldApi GetSyvonixFieldApiLib()
        {
            // Each call builds a new instance; nothing is cached or shared between callers.
            Interop.SyvonixFieldApi.SyvonixFieldApi syvonixAPI = new Interop.SyvonixFieldApi.SyvonixFieldApi();
            syvonixAPI.FieldIPAddress = Properties.Settings.Default.FieldIPAddress;
            syvonixAPI.FieldPort = Properties.Settings.Default.FieldPort;
            syvonixAPI.TimeOutFactor = Properties.Settings.Default.TimeOutFactor;
            syvonixAPI.FieldModule = "SyvonixFace";
            return syvonixAPI;
        }
    }
}
