// Stand-in for the add-in's licence/trial service. It grants no licence and no trial: there is no licence key
// and no trial time left, so ApplicationVm.IsLicensed stays false.
using System.IO;
using AldeVio.Util;

namespace AldeVio
{
    public class Licensing
    {
        public string TrialName => Common.GetApplicationProduct();

        public string TrialLeft => "0";

        public string LicenseKey => "";

        public string BuildDate => File.GetLastWriteTime(Common.GetAddinPath()).ToShortDateString();

        public string LicReqContact => "";

        public string BuyUrl => "";

        public string Quantity => "0";

        public string TrialMU => "days";

        public string TrialExtendContact => "";

        /// <summary>
        /// There is no registration here; the request is only written to the log.
        /// </summary>
        public void DisplayRegistration()
        {
            Common.WriteToLog("Licensing.DisplayRegistration: registration is not available");
        }
    }
}
