/*
 * Declares enums for speech synthesis failures, speaking styles, quality levels and stream frame
 * kinds, with frame kind byte values starting at one.
 */
namespace LiveTranslate.Core;

public enum TtsFailureKind { Auth, RateLimit, Provider, Format, Timeout, Network, Rejected, Unavailable }
public enum TtsSpeechStyle { Natural, Professional, Formal, Technical, Presentation }
public enum DomainTranslationQuality { Default, HighAccuracy }
public enum GoogleTtsQuality { Realtime, HighFidelity }
public enum TtsStreamFrameKind : byte { Start = 1, Audio = 2, Complete = 3, Error = 4, Statistics = 5 }
