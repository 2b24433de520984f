namespace CleanShieldTV;

using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

/// <summary>
/// Power state of a device.
/// </summary>
[EntityDataType(Id = "devicePower:State")]
public enum DevicePowerState
{
    /// <summary>
    /// Off.
    /// </summary>
    Off,

    /// <summary>
    /// Powering on.
    /// </summary>
    PoweringOn,

    /// <summary>
    /// On.
    /// </summary>
    On,

    /// <summary>
    /// Powering off.
    /// </summary>
    PoweringOff
}
