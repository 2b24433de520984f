/*
 * Drives the driver the way the host does: ShieldEntryPoint creates a controller,
 * ApplyConfiguration points it at the ShieldDevice on the loopback address, and RunCommand calls
 * follow. Results are judged by the shell services the device records and by the property changes
 * gathered in changes. Each test gets its own device and change list, and Dispose stops the device
 * before the base cleanup runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AdbClient;
using Crestron.DeviceDrivers.SDK;
using Stubs;
using Xunit;

namespace CleanShieldTV.Tests
{
    /// <summary>Each job of the driver as the host reaches it: through ShieldEntryPoint and the
    /// controller it returns, against the Shield stand-in.</summary>
    public class ShieldEntityTests : TestRoot
    {
        /// <summary>
        /// The device accepts the pairing prompt, so connections in these tests succeed.
        /// </summary>
        private readonly ShieldDevice shield = new ShieldDevice(0, PromptAnswer.Accept);
        private readonly List<string> changes = new List<string>();

        private DriverController Create()
        {
            DriverController controller = new ShieldEntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs());
            // Each change is stored as "id=value", the form the tests search for.
            controller.PropertyChanged += (id, value) => changes.Add(id + "=" + value);
            return controller;
        }

        private DriverController Paired()
        {
            DriverController controller = Create();
            // A null result means the configuration was accepted.
            Assert.Null(controller.ApplyConfiguration(new Dictionary<string, string> { { "IpAddress", "127.0.0.1" }, { "Port", shield.Port.ToString() } }));
            return controller;
        }

        public override void Dispose()
        {
            shield.Dispose();
            base.Dispose();
        }

        [Fact]
        public void ConfigurationWithoutAnAddressIsRefused()
        {
            DriverController controller = Create();

            // A missing IpAddress and a blank one are both refused, and a later power command
            // opens no connection to the device.
            Assert.NotNull(controller.ApplyConfiguration(new Dictionary<string, string> { { "Port", shield.Port.ToString() } }));
            Assert.NotNull(controller.ApplyConfiguration(new Dictionary<string, string> { { "IpAddress", " " } }));
            controller.RunCommand("devicePower:PowerOn");
            Assert.Equal(0, shield.Connections);
        }

        [Fact]
        public void PairingSavesTheKeyAndTheNextConnectionShowsNoPrompt()
        {
            Assert.Equal("Connected", Paired().GetProperty("crestron:ConnectionState"));
            // The first connection pairs and saves exactly one adbkey file somewhere under Root.
            Assert.Single(Directory.GetFiles(Root, "*adbkey", SearchOption.AllDirectories));

            Paired();

            // The second controller reuses the saved key, so only one prompt is shown across both
            // connections.
            Assert.Equal(1, shield.Prompts);
            Assert.Equal(2, shield.Services.Length);
        }

        [Fact]
        public void PowerOnSendsTheWakeUpKeyEvent()
        {
            DriverController controller = Paired();
            // Recording the count first lets the asserts look only at services sent by the
            // command.
            int before = shield.Services.Length;

            controller.RunCommand("devicePower:PowerOn");

            Assert.Contains("input keyevent KEYCODE_WAKEUP", shield.Services[before]);
            Assert.Contains("devicePower:PowerState=PoweringOn", changes);
        }

        [Fact]
        public void RemoteKeySendsAPressOrALongPressAndNothingOnRelease()
        {
            DriverController controller = Paired();
            int before = shield.Services.Length;

            // High sends a long press, Low sends nothing, an unknown key name sends nothing, and
            // Pulse sends a plain press, so exactly two services follow.
            controller.RunCommand("mediaDevice:Key", "up", "High");
            controller.RunCommand("mediaDevice:Key", "up", "Low");
            controller.RunCommand("mediaDevice:Key", "sideways", "Pulse");
            controller.RunCommand("mediaDevice:Key", "Back", "Pulse");

            string[] sent = shield.Services.Skip(before).ToArray();
            Assert.Equal(2, sent.Length);
            Assert.Contains("input keyevent --longpress KEYCODE_DPAD_UP", sent[0]);
            Assert.Contains("input keyevent KEYCODE_BACK", sent[1]);
        }

        [Fact]
        public void RefreshOfSourcesListsTheLaunchers()
        {
            DriverController controller = Paired();

            controller.RunCommand("mediaDevice:RefreshSources");

            // The refresh runs the launcher listing last and publishes the result as the Sources
            // property and as a change.
            Assert.Contains(AppCatalog.ListLaunchersCommand, shield.Services.Last());
            Assert.NotNull(controller.GetProperty("mediaDevice:Sources"));
            Assert.Contains(changes, change => change.StartsWith("mediaDevice:Sources="));
        }

        [Fact]
        public void SelectOfASourceThatCannotBeLaunchedSendsNothing()
        {
            DriverController controller = Paired();
            int before = shield.Services.Length;

            // A package name holding ";reboot" is refused before anything is sent, so the service
            // count stays the same.
            controller.RunCommand("mediaDevice:SelectSource", "com.example;reboot");

            Assert.Equal(before, shield.Services.Length);
        }
    }
}
