/*
 * Declares immutable records for one audio health report: an overall state, input window and
 * device-failure flag, plus per-category snapshots for input, echo, output and transport.
 */
using System.Collections.Concurrent;

namespace LiveTranslate.Core;

/// <summary>
/// Being a positional record, equality compares State, HasData and the Issues list reference, not
/// the list's contents.
/// </summary>
public sealed record AudioHealthCategorySnapshot(
    AudioHealthState State,
    bool HasData,
    IReadOnlyList<AudioHealthIssue> Issues);

/// <summary>
/// The last six parameters default to null or false, so a snapshot can be built without echo
/// metrics, recent events, source or Chrome details.
/// </summary>
public sealed record AudioHealthSnapshot(
    long Timestamp,
    AudioHealthState State,
    bool WarmingUp,
    bool HasMandatoryDeviceFailure,
    AudioSignalMetrics? InputWindow,
    AudioHealthCategorySnapshot Input,
    AudioHealthCategorySnapshot Echo,
    AudioHealthCategorySnapshot Output,
    AudioHealthCategorySnapshot Transport,
    IReadOnlyList<AudioHealthIssue> Issues,
    IReadOnlyList<AudioOutputHealthObservation> Outputs,
    AudioTransportHealthObservation TransportMetrics,
    AudioEchoHealthMetrics? EchoMetrics = null,
    IReadOnlyList<AudioDiagnosticEvent>? RecentEvents = null,
    AudioInputSourceDescriptor? Source = null,
    ChromeAudioSourceHealthSnapshot? ChromeSource = null,
    bool ChromeClientReportFresh = false,
    bool ChromeServerReceiveFresh = false);
