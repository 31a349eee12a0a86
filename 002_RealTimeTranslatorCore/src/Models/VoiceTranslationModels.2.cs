namespace RealTimeTranslator.Core.Models;

public enum VoiceSendMode
{
    Original,
    Translated,
    /// <summary>
    /// Muted sends neither the original nor the translated voice.
    /// </summary>
    Muted
}

public enum VoiceTranslationState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Faulted
}

public enum OpenAIApiErrorKind
{
    Unknown,
    QuotaExceeded,
    InvalidApiKey,
    RateLimit,
    Forbidden,
    BadRequest
}
