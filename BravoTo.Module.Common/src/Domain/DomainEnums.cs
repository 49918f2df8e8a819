namespace BravoTo.Module.Domain.Enums
{
    /// <summary>Licence level a hybrid device registers with (decoded from its SIP digest user name).</summary>
    public enum BravoToLicense
    {
        Standard = 0,
        Professional = 1
    }

    /// <summary>Largest video resolution a WebRTC guest is asked to send; stored in config.json as a number.</summary>
    public enum WebRtcVideoResolution
    {
        NotSet = 0,
        SD = 1,
        HD = 2,
        FullHD = 3
    }

    /// <summary>Audio codec of a call, reported as a number by the Web API.</summary>
    public enum GarvidexAudioCodec
    {
        Unknown = 0,
        ULaw = 1,
        ALaw = 2,
        G722 = 3,
        G729 = 4,
        Opus = 5,
        Red = 6,
        Pcm16k = 7,
        Pcm48k = 8,
        Teams = 9,

        // Names Core uses for the same values
        None = Unknown,
        NONE = Unknown,
        G711PCMU = ULaw,
        G711PCMA = ALaw,
        OPUS = Opus
    }

    /// <summary>Video codec of a call.</summary>
    public enum GarvidexVideoCodec
    {
        NotSet = 0,
        None = 1,
        H263h = 2,
        H264 = 3,
        VP8 = 4,
        VP9 = 5
    }
}
