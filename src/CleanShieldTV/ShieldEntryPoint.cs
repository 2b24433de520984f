using System;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using Resources;

namespace CleanShieldTV
{
    // Driver entry point — Crestron calls CreateDriverControllerInstance(...)
    // when the device is added to a project.
    public sealed class ShieldEntryPoint : DriverAssemblyEntryPoint
    {
        // Bump for any change that affects loaded driver behavior.
        internal const string Version = "1.0000.0019";

        /// <summary>
        /// This builds a single driver entity with its configuration controller attached, then
        /// wraps it in a dispatching controller. The entity's own ControllerId is reused as the
        /// configurable entity's id, so the two stay linked.
        /// </summary>
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            ErrorLog.Notice(StringTable.CachedString405());

            var resources =
                DriverImplementationResources.FromCreationArgs(args, typeof(ShieldEntryPoint), StringTable.CachedString406());

            // Building the entity needs the resources that were loaded from this assembly's type
            // just above, so that load has to happen first.
            var entity = new ShieldEntity(args, resources);
            var driverEntity = new ConfigurableDriverEntity(
                entity.ControllerId, entity, entity.ConfigurationController);

            return new DispatchingDeviceController(driverEntity, args);
        }
    }
}
