namespace CleanShieldTV;

using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

/// <summary>
/// Types of known media device connectors.
/// </summary>
[EntityDataType(Id = "mediaDevice:ConnectorType")]
public enum MediaDeviceConnectorType
{
    /// <summary>
    /// Not defined - for device-specific use.
    /// </summary>
    Custom,

    /// <summary>
    /// Generic analog audio connector (e.g., headphone jack)
    /// </summary>
    AnalogAudio,

    /// <summary>
    /// Generic coaxial audio connector (e.g., RCA coaxial jacks)
    /// </summary>
    CoaxAudio,

    /// <summary>
    /// Generic optical audio connector (e.g., optical toslink jack)
    /// </summary>
    OpticalAudio,

    /// <summary>
    /// Generic composite video connector (e.g., composite RCA jack)
    /// </summary>
    CompositeVideo,

    /// <summary>
    /// VGA connector
    /// </summary>
    Vga,

    /// <summary>
    /// Generic RGBHV connector (e.g., BNC jacks)
    /// </summary>
    Rgbhv,

    /// <summary>
    /// DVI connector.
    /// </summary>
    Dvi,

    /// <summary>
    /// HDMI connector
    /// </summary>
    Hdmi,

    /// <summary>
    /// IPTV-style stream from a single endpoint to an expansion endpoint
    /// </summary>
    Stream,

    /// <summary>
    /// Input for matrix switchers that accept many sources, e.g., a 576 x 576 switcher
    /// </summary>
    Expander,

    /// <summary>
    /// Generic connector
    /// </summary>
    Generic,

    /// <summary>
    /// Serial Digital Interface (SMPTE 259M)
    /// </summary>
    Sdi,

    /// <summary>
    /// DisplayPort connector.
    /// </summary>
    DisplayPort,

    /// <summary>
    /// USB connector.
    /// </summary>
    Usb
}

/// <summary>
/// Types of known media device content.
/// </summary>
[EntityDataType(Id = "mediaDevice:ContentAttribute")]
public enum MediaDeviceContentAttribute
{
    /// <summary>
    /// Content provides video.
    /// </summary>
    Video,

    /// <summary>
    /// Content provides audio.
    /// </summary>
    Audio,

    /// <summary>
    /// Content provides stereo audio.
    /// </summary>
    StereoAudio,

    /// <summary>
    /// Content provides multichannel audio.
    /// </summary>
    MultichannelAudio,

    /// <summary>
    /// Content provides multichannel audio that needs to be downmixed for the local output.
    /// </summary>
    MultichannelAudioDownmix
}
