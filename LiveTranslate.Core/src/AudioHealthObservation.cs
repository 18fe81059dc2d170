/*
 * Holds one snapshot of audio pipeline health covering a span of time. It gathers capture signal,
 * microphone and mute state, noise floor, echo cancellation, reference coverage, dropped frames,
 * outputs, transport, input source and stage failures into one immutable value.
 */
using System;
using System.Collections.Generic;

namespace LiveTranslate.Core;

/// <summary>
/// Only Timestamp and Duration are required. Every other parameter defaults to a connected
/// microphone, valid format, zero counts, or null. Nullable bools such as AecAvailable keep "not
/// reported" (null) distinct from "reported off" (false).
/// </summary>
public sealed record AudioHealthObservation(
    long Timestamp,
    TimeSpan Duration,
    AudioSignalMetrics? InputSignal = null,
    bool MicrophoneConnected = true,
    bool InputMuted = false,
    bool SpeechExpected = false,
    double? NoiseFloorRmsEstimate = null,
    bool NoiseFloorTrusted = false,
    bool? AecAvailable = null,
    bool RenderReferenceExpected = false,
    double? ReferenceCoverageRatio = null,
    double? ResidualEchoCorrelation = null,
    bool ResidualEchoEstimateReliable = false,
    long CaptureDroppedFrames = 0,
    long CaptureDiscontinuities = 0,
    IReadOnlyList<AudioOutputHealthObservation>? Outputs = null,
    AudioTransportHealthObservation? Transport = null,
    bool CaptureStopped = false,
    bool PipelineFailed = false,
    bool CaptureFormatValid = true,
    long ExpectedReferenceSamples = 0,
    long CoveredReferenceSamples = 0,
    long ReferenceEpoch = 0,
    bool? ReportedSystemAecActive = null,
    bool? ReferenceAlignmentStable = null,
    bool? AecStable = null,
    bool AecHealthValidated = false,
    AudioInputSourceDescriptor? Source = null,
    bool? SourceConnected = null,
    IReadOnlyList<ContextualAudioStageFailure>? ContextualFailures = null,
    ChromeAudioSourceHealthSnapshot? ChromeSource = null,
    bool? AecEnabled = null);
