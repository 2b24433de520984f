// Stands in for the processor's driver SDK (Crestron.DeviceDrivers.*): how the host loads a driver,
// hands it configuration values, runs its commands by id, reads its properties by id and hears
// their changes. Commands and properties are found on the entity through their attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    /// <summary>Names a type that properties and commands exchange with the host.</summary>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Class)]
    public sealed class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }

    /// <summary>Marks a property that the host reads by its id.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
    }

    /// <summary>Marks a method that the host runs by its id.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>Base of a driver's entity: its id and the notice of a property's new value.</summary>
    public abstract class DriverEntity
    {
        protected DriverEntity(string controllerId)
        {
            ControllerId = controllerId;
        }

        public string ControllerId { get; }

        internal event Action<string, object> PropertyChanged;

        protected void NotifyPropertyChanged(string propertyId, object value) => PropertyChanged?.Invoke(propertyId, value);
    }

    /// <summary>Takes the configuration values that the host applies; the entity's handler
    /// answers null when it accepts them, or the error the host gets back.</summary>
    public sealed class ConfigurationController
    {
        private readonly Func<IDictionary<string, string>, string> apply;

        public ConfigurationController(Func<IDictionary<string, string>, string> apply)
        {
            this.apply = apply;
        }

        internal string Apply(IDictionary<string, string> values) => apply(values);
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, DriverEntity entity, ConfigurationController configurationController)
        {
            Entity = entity;
            ConfigurationController = configurationController;
        }

        internal DriverEntity Entity { get; }

        internal ConfigurationController ConfigurationController { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host hands to the driver when it creates the controller.</summary>
    public sealed class DriverControllerCreationArgs
    {
    }

    /// <summary>Resources of the driver's assembly, named by the driver.</summary>
    public sealed class DriverImplementationResources
    {
        private DriverImplementationResources()
        {
        }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type type, string name) =>
            new DriverImplementationResources();
    }

    /// <summary>The class the host loads from a driver's assembly.</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>The host's side of a driver.</summary>
    public abstract class DriverController
    {
        /// <summary>A property's id and its new value.</summary>
        public event Action<string, object> PropertyChanged;

        /// <summary>Null when the values are taken, else the driver's error.</summary>
        public abstract string ApplyConfiguration(IDictionary<string, string> values);

        public abstract void RunCommand(string commandId, params string[] arguments);

        public abstract object GetProperty(string propertyId);

        protected void OnPropertyChanged(string propertyId, object value) => PropertyChanged?.Invoke(propertyId, value);
    }

    /// <summary>Runs the entity's commands and reads its properties by the ids of their attributes.</summary>
    public sealed class DispatchingDeviceController : DriverController
    {
        private readonly ConfigurableDriverEntity driverEntity;

        public DispatchingDeviceController(ConfigurableDriverEntity driverEntity, DriverControllerCreationArgs args)
        {
            this.driverEntity = driverEntity;
            driverEntity.Entity.PropertyChanged += OnPropertyChanged;
        }

        public override string ApplyConfiguration(IDictionary<string, string> values) =>
            driverEntity.ConfigurationController.Apply(values);

        public override void RunCommand(string commandId, params string[] arguments)
        {
            MethodInfo method = Find(driverEntity.Entity.GetType().GetMethods(), (EntityCommandAttribute attribute) => attribute.Id, commandId);
            ParameterInfo[] parameters = method.GetParameters();
            if (arguments.Length != parameters.Length)
                throw new ArgumentException(commandId + " takes " + parameters.Length + " argument(s)");
            object[] values = parameters.Select((parameter, index) => Convert(arguments[index], parameter.ParameterType)).ToArray();
            try
            {
                method.Invoke(driverEntity.Entity, values);
            }
            catch (TargetInvocationException ex)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        public override object GetProperty(string propertyId) =>
            Find(driverEntity.Entity.GetType().GetProperties(), (EntityPropertyAttribute attribute) => attribute.Id, propertyId)
                .GetValue(driverEntity.Entity);

        private static T Find<T, TAttribute>(T[] members, Func<TAttribute, string> id, string wanted)
            where T : MemberInfo
            where TAttribute : Attribute
        {
            T member = members.FirstOrDefault(item => item.GetCustomAttribute<TAttribute>() is TAttribute attribute && id(attribute) == wanted);
            return member ?? throw new ArgumentException("Unknown id: " + wanted);
        }

        private static object Convert(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : System.Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
    }
}
