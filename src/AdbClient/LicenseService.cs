/*
 * Holds one license validator for the whole process and passes activation, validation and feature
 * checks to it. GetClient builds the validator under a lock on first use and supplies the host
 * functions it calls: a device id from the LAN adapter's MAC address, JSON posts through
 * HttpHelper, logging through ErrorLog and file access through FileMigration. ActivateLicense,
 * ValidateLicense and IsLicenseValid each go through GetClient, so any of them can be the first
 * call.
 */
using Crestron.SimplSharp;
using System.Text;
using Resources;

namespace AdbClient
{
    internal static class LicenseService
    {
        // Field name we persist the license key under in driver state.
        internal const string LicenseKeySetting = "LicenseKey";
        internal const string DataFolderPath = "\\user\\Data\\ThirdParty\\ValdeBex\\CleanShieldTV";

        // Polar.sh production API base URL.
        private const string PolarApiUrl = "https://api.polar.sh";

        // Polar.sh organization ID.
        private const string OrganizationId = "YOUR_POLAR_ORGANIZATION_ID";

        // ID of the licence benefit.
        private const string BenefitId = "YOUR_POLAR_BENEFIT_ID";

        // Product ID passed to the license validator.
        private static readonly string ProductId = StringTable.CachedString410().Length == 0 ? string.Empty : StringTable.CachedString415();

        // Driver name.
        private const string DriverName = "CleanShieldTV";

        // Lazily created license validator.
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Stays null until the first GetClient call and is written only while SyncRoot is held.
        /// </summary>
        private static LicenseValidator validator;

        internal static LicenseValidator GetClient()
        {
            // Every call takes the lock, so concurrent first calls still create only one
            // validator.
            lock (SyncRoot)
            {
                if (validator == null)
                {
                    LicenseValidator.HostEnvironment environment = new LicenseValidator.HostEnvironment();
                    environment.ProductName = StringTable.CachedString407();
                    environment.InstanceName = StringTable.CachedString408();
                    environment.ApiBaseUrl = StringTable.CachedString409();
                    environment.LicenseKey2 = ProductId;
                    environment.BenefitId2 = StringTable.CachedString410();
                    environment.CurrentDate = LicenseValidator.GetBuildDate(typeof(LicenseService).Assembly);
                    environment.StorageRoot = StringTable.CachedString411();
                    // Passed as a delegate, so the MAC address is read when the validator asks for
                    // it, not while it is being built.
                    environment.GetDeviceId = GetMacAddress;
                    environment.HttpPost = PostJson;
                    // Info messages go to the notice log and warnings to the error log, both with
                    // the same prefix.
                    environment.LogInfo = message => ErrorLog.Notice(StringTable.CachedString168() + message);
                    environment.LogWarning = message => ErrorLog.Error(StringTable.CachedString168() + message);
                    environment.ReadFile = FileMigration.ReadText;
                    environment.WriteFile = FileMigration.WriteText;
                    environment.DeleteFile = FileMigration.DeleteFileIfExists;
                    // Stored only after every environment field is set, so no caller can receive a
                    // half-configured validator.
                    validator = new LicenseValidator(environment);
                }
                return validator;
            }
        }

        internal static void ActivateLicense(string licenseKey)
        {
            GetClient().SetLicenseKey(licenseKey);
        }

        internal static void ValidateLicense()
        {
            // The worker is resumed before the status is read, so the logged message reflects the
            // state after resuming; both calls reach the same cached instance.
            GetClient().ResumeWorker();
            ErrorLog.Notice(StringTable.CachedString412() + GetClient().GetStatusMessage());
        }

        internal static bool IsLicenseValid(string feature)
        {
            // Returns whatever RequireActivation reports for the named feature.
            return GetClient().RequireActivation(feature);
        }

        private static string GetMacAddress()
        {
            // Looks up the LAN adapter's id and then reads that adapter's MAC address.
            short adapterId = CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter);
            return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, adapterId);
        }

        private static LicenseValidator.HttpResult PostJson(string url, string body)
        {
            int statusCode;
            string responseBody;
            string error;
            // The body is sent as UTF-8 bytes, and the status code, response body and error text
            // come back through out parameters.
            HttpHelper.Send(StringTable.CachedString6(), url, StringTable.CachedString413(), StringTable.CachedString414(), StringTable.CachedString414(), Encoding.UTF8.GetBytes(body), 15, false, out statusCode, out responseBody, out error);
            // The three out values are copied into the result without change.
            LicenseValidator.HttpResult result = default(LicenseValidator.HttpResult);
            result.StatusCode = statusCode;
            result.Body = responseBody;
            result.ErrorMessage = error;
            return result;
        }
    }
}
