namespace CleanShieldTV;

using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

/// <summary>
/// Indicates if an icon is generally light or dark.
/// </summary>
[EntityDataType(Id = "crestron:IconCategory")]
public enum IconCategory
{
    /// <summary>
    /// Light.
    /// </summary>
    Light,

    /// <summary>
    /// Dark.
    /// </summary>
    Dark
}

/// <summary>
/// Indicates the function of this command.
/// </summary>
[EntityDataType(Id = "crestron:CommandFunction")]
public enum CommandFunction
{
    /// <summary>
    /// Coupled high and low. Send a momentary press and release to the endpoint.
    /// </summary>
    Pulse,

    /// <summary>
    /// Press.
    /// </summary>
    High,

    /// <summary>
    /// Release.
    /// </summary>
    Low
}
