namespace Design.SurveyService
{
    internal class FieldAPIFactory
    {
        /// <summary>
        /// Builds a fresh Field API object per call, pointed at the configured server address, port
        /// and timeout factor.
        /// </summary>
        public static Interop.AskiaFieldApi.AskiaFieldApi GetAskiaFieldApiLib()
        {
            Interop.AskiaFieldApi.AskiaFieldApi askiaAPI = new Interop.AskiaFieldApi.AskiaFieldApi();
            askiaAPI.FieldIPAddress = Properties.Settings.Default.FieldIPAddress;
            askiaAPI.FieldPort = Properties.Settings.Default.FieldPort;
            askiaAPI.TimeOutFactor = Properties.Settings.Default.TimeOutFactor;
            // The interviewing interface module is fixed here, not read from settings.
            askiaAPI.FieldModule = "AskiaFace";
            return askiaAPI;
        }
    }
}
