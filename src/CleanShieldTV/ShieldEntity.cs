/*
 * Turns the processor's entity commands into shell commands run on the Shield over the debug
 * bridge, and turns the answers back into entity properties. ApplyConfiguration must succeed
 * first: until it stores a host, Run logs an error and returns null, so every command does
 * nothing. Each command checks the licence and then goes through Run. Run records every outcome in
 * ConnectionState and returns null on any bridge failure, and callers take that null to mean
 * nothing happened. PowerState and ConnectionState change only through the Set helpers, and
 * Sources only in RefreshSources, each raising a change notification under its property id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdbClient;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;

namespace CleanShieldTV
{
    /// <summary>
    /// The driver's one entity: the Shield's configuration, pairing, power, remote keys and apps,
    /// each reached through one debug-bridge connection and behind the licence check.
    /// </summary>
    internal sealed class ShieldEntity : DriverEntity
    {
        /// <summary>
        /// Keys looked up in the values ApplyConfiguration receives; a missing port key means
        /// AdbConnection.DefaultPort.
        /// </summary>
        internal const string IpAddressSetting = "IpAddress";
        internal const string PortSetting = "Port";
        /// <summary>
        /// File in LicenseService.DataFolderPath holding the key the connection signs with.
        /// AdbConnection reads it through the first delegate and, when none is stored yet, saves a
        /// new one through the second.
        /// </summary>
        private const string KeyFileName = "adbkey";

        // Android key event names for the remote's keys, by the names the key command takes.
        private static readonly Dictionary<string, string> KeyCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "up", "KEYCODE_DPAD_UP" }, { "down", "KEYCODE_DPAD_DOWN" }, { "left", "KEYCODE_DPAD_LEFT" }, { "right", "KEYCODE_DPAD_RIGHT" },
            { "select", "KEYCODE_DPAD_CENTER" }, { "back", "KEYCODE_BACK" }, { "home", "KEYCODE_HOME" }, { "menu", "KEYCODE_MENU" },
            { "playpause", "KEYCODE_MEDIA_PLAY_PAUSE" }, { "stop", "KEYCODE_MEDIA_STOP" }, { "next", "KEYCODE_MEDIA_NEXT" },
            { "previous", "KEYCODE_MEDIA_PREVIOUS" }, { "rewind", "KEYCODE_MEDIA_REWIND" }, { "fastforward", "KEYCODE_MEDIA_FAST_FORWARD" },
            { "volumeup", "KEYCODE_VOLUME_UP" }, { "volumedown", "KEYCODE_VOLUME_DOWN" }, { "mute", "KEYCODE_VOLUME_MUTE" },
        };

        /// <summary>
        /// One connection serves every command; host and port are passed on each call, so a new
        /// configuration takes effect on the next command without rebuilding it.
        /// </summary>
        private readonly AdbConnection connection;
        /// <summary>
        /// Null until ApplyConfiguration succeeds; Run treats null as not configured.
        /// </summary>
        private string host;
        private int port;

        internal ShieldEntity(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base("CleanShieldTV")
        {
            // Set before the migration so its messages go to the processor's notice log.
            FileMigration.MigrationLogger = ErrorLog.Notice;
            // A key kept by an earlier version is copied forward, so the Shield still knows this processor.
            string keyPath = FileMigration.MigrateLegacyFile(LicenseService.DataFolderPath, KeyFileName);
            // The key file is read and written only when the connection asks for it through these
            // delegates, not here.
            connection = new AdbConnection(() => FileMigration.ReadText(keyPath), key => FileMigration.WriteText(keyPath, key), "CleanShieldTV");
            ConfigurationController = new ConfigurationController(ApplyConfiguration);
            LicenseService.ValidateLicense();
        }

        internal ConfigurationController ConfigurationController { get; }

        /// <summary>
        /// Holds the enum's default until ReadPowerState or a power command sets it.
        /// </summary>
        [EntityProperty(Id = "devicePower:PowerState")]
        public DevicePowerState PowerState { get; private set; }

        /// <summary>"Connected", or the AdbFailure of the last attempt.</summary>
        [EntityProperty(Id = "crestron:ConnectionState")]
        public string ConnectionState { get; private set; } = "NotConfigured";

        /// <summary>Each app's id (its package name) and label, as the last refresh found them.</summary>
        [EntityProperty(Id = "mediaDevice:Sources")]
        public KeyValuePair<string, string>[] Sources { get; private set; } = new KeyValuePair<string, string>[0];

        /// <summary>Takes the Shield's address, port and licence key, then pairs: the Shield shows its
        /// prompt for a processor it does not know yet.</summary>
        private string ApplyConfiguration(IDictionary<string, string> values)
        {
            // A missing or blank address is rejected before anything changes, so the previous host
            // and port stay in use.
            if (!values.TryGetValue(IpAddressSetting, out string address) || string.IsNullOrWhiteSpace(address))
                return "The Shield's IP address is required.";
            // A missing or blank port keeps the default; "5555" gives 5555; text such as "abc"
            // fails TryParse and rejects the whole configuration.
            int newPort = AdbConnection.DefaultPort;
            if (values.TryGetValue(PortSetting, out string portText) && !string.IsNullOrWhiteSpace(portText) && !int.TryParse(portText, out newPort))
                return "The port must be a number.";
            // Activated only when the key is present, and before the check below, so a newly
            // entered key already counts for this pairing.
            if (values.TryGetValue(LicenseService.LicenseKeySetting, out string licenseKey))
                LicenseService.ActivateLicense(licenseKey);
            // Surrounding spaces are dropped before the address is used as the host.
            host = address.Trim();
            port = newPort;
            // The only call that lets the TV show its approval prompt. Its result is ignored, so
            // the configuration is accepted even when the Shield cannot be reached; that failure
            // shows in ConnectionState and the log instead.
            if (LicenseService.IsLicenseValid("Pair"))
                ReadPowerState(true);
            return null;
        }

        [EntityCommand(Id = "devicePower:PowerOn")]
        public void PowerOn()
        {
            if (LicenseService.IsLicenseValid(nameof(PowerOn)))
                SendPower("KEYCODE_WAKEUP", DevicePowerState.PoweringOn);
        }

        [EntityCommand(Id = "devicePower:PowerOff")]
        public void PowerOff()
        {
            if (LicenseService.IsLicenseValid(nameof(PowerOff)))
                SendPower("KEYCODE_SLEEP", DevicePowerState.PoweringOff);
        }

        /// <summary>Pulse sends the key once, High as a long press; Low, the release, sends nothing more.</summary>
        [EntityCommand(Id = "mediaDevice:Key")]
        public void SendKey(string key, CommandFunction function)
        {
            if (!LicenseService.IsLicenseValid(nameof(SendKey)))
                return;
            // A null key becomes the empty string, which is not in the table, so it is logged as
            // unknown instead of making the dictionary lookup throw.
            if (!KeyCodes.TryGetValue(key ?? string.Empty, out string keyCode))
            {
                ErrorLog.Error("Shield: unknown key '" + key + "'; the keys are " + string.Join(", ", KeyCodes.Keys) + ".");
                return;
            }
            // Example: "up" with Pulse sends "input keyevent KEYCODE_DPAD_UP"; with High it sends
            // "input keyevent --longpress KEYCODE_DPAD_UP". The output is not needed, and a
            // failure has already been logged by Run.
            if (function != CommandFunction.Low)
                Run("input keyevent " + (function == CommandFunction.High ? "--longpress " : string.Empty) + keyCode, false);
        }

        [EntityCommand(Id = "mediaDevice:RefreshSources")]
        public void RefreshSources()
        {
            if (!LicenseService.IsLicenseValid(nameof(RefreshSources)))
                return;
            string output = Run(AppCatalog.ListLaunchersCommand, false);
            // On failure the last list found stays as it was and no notification is raised.
            if (output == null)
                return;
            // Ids are package names pulled from the launcher listing; BuildAppEntries drops blanks
            // and duplicates and sorts by label before the pairs are made.
            Sources = AppCatalog.BuildAppEntries(AppCatalog.ExtractPackageNames(output))
                .Select(entry => new KeyValuePair<string, string>(entry.PackageName, entry.Label)).ToArray();
            // Raised after every successful refresh, even when the list did not change.
            NotifyPropertyChanged("mediaDevice:Sources", Sources);
        }

        [EntityCommand(Id = "mediaDevice:SelectSource")]
        public void SelectSource(string id)
        {
            if (!LicenseService.IsLicenseValid(nameof(SelectSource)))
                return;
            // The entry is built again from its id, so a known app gets its launch activity.
            AppEntry entry = AppCatalog.BuildAppEntries(new[] { id ?? string.Empty }).FirstOrDefault();
            // A null or blank id yields no entry, and BuildLaunchCommand can still return null;
            // both cases end in the log below. The id need not be in Sources: an unlisted package
            // name still gets an entry and is launched.
            string command = entry == null ? null : AppCatalog.BuildLaunchCommand(entry.PackageName, entry.LaunchActivity);
            if (command == null)
            {
                ErrorLog.Error("Shield: source '" + id + "' can't be launched; nothing was sent.");
                return;
            }
            Run(command, false);
        }

        /// <summary>
        /// Shows the transition at once, sends the wake or sleep key, then reads the real state
        /// back. Example: Off becomes PoweringOn, the key is sent, and the dump reports Awake, so
        /// On. If the key fails, no read is tried; if either fails, the state returns to Off.
        /// </summary>
        private void SendPower(string keyCode, DevicePowerState transition)
        {
            DevicePowerState previous = PowerState;
            SetPowerState(transition);
            if (Run("input keyevent " + keyCode, false) == null || !ReadPowerState(false))
                SetPowerState(previous);
        }

        /// <summary>Sets On or Off from the Shield's own answer; false when there was none.</summary>
        private bool ReadPowerState(bool allowApprovalPrompt)
        {
            // Only ApplyConfiguration passes true, so only pairing can raise the TV's prompt.
            string output = Run("dumpsys power", allowApprovalPrompt);
            if (output == null)
                return false;
            // Any other wakefulness in the dump, or a dump without that line, counts as Off.
            SetPowerState(output.Contains("mWakefulness=Awake") ? DevicePowerState.On : DevicePowerState.Off);
            return true;
        }

        /// <summary>The command's output, or null when it failed: the failure is shown in
        /// ConnectionState and logged with what the user must do.</summary>
        private string Run(string command, bool allowApprovalPrompt)
        {
            // Reached before any successful configuration; nothing is sent and ConnectionState is
            // left as it is.
            if (host == null)
            {
                ErrorLog.Error("Shield: no IP address is configured.");
                return null;
            }
            try
            {
                // approvalRequested is true only when this call showed the prompt and it was
                // allowed, because a refused or unanswered prompt throws instead.
                string output = connection.RunCommand(host, port, command, allowApprovalPrompt, out bool approvalRequested);
                if (approvalRequested)
                    ErrorLog.Notice("Shield: this processor was allowed on the TV.");
                // Any successful command counts as Connected, so it clears the failure a previous
                // command left in ConnectionState.
                SetConnectionState("Connected");
                return output;
            }
            catch (AdbException ex)
            {
                // ConnectionState takes the failure's name, such as "Unreachable". Only
                // AdbException is caught here; other exceptions, such as the FormatException from
                // a stored key that is not base64, reach the caller.
                AdbFailure failure = ex.GetFailure();
                SetConnectionState(failure.ToString());
                ErrorLog.Error("Shield " + failure + ": " + ex.Message + ". " + Advice(failure));
                return null;
            }
        }

        private static string Advice(AdbFailure failure)
        {
            // NeedsApproval comes from an unknown key on a call that may not show the prompt, so
            // only applying the configuration again can clear it. NotApproved comes from a prompt
            // that was declined or left unanswered until the connection's timeout.
            switch (failure)
            {
                case AdbFailure.Unreachable:
                    return "Check the IP address and port, and that network debugging is on in the Shield's developer options.";
                case AdbFailure.NeedsApproval:
                    return "Apply the configuration again and choose Allow on the TV's prompt.";
                case AdbFailure.NotApproved:
                    return "The TV's prompt was not allowed: apply the configuration again and choose Allow.";
                default:
                    return "The Shield answered in an unexpected way: restart it and apply the configuration again.";
            }
        }

        private void SetPowerState(DevicePowerState value)
        {
            // Equal values are skipped, so SendPower restoring a state that never changed raises
            // no notification.
            if (PowerState == value)
                return;
            PowerState = value;
            NotifyPropertyChanged("devicePower:PowerState", value);
        }

        private void SetConnectionState(string value)
        {
            // Equal values are skipped, so repeated successes raise only one Connected
            // notification.
            if (ConnectionState == value)
                return;
            ConnectionState = value;
            NotifyPropertyChanged("crestron:ConnectionState", value);
        }
    }
}
