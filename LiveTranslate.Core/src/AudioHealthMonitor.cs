/*
 * Turns a stream of timestamped audio observations into health snapshots. Timestamps are in ticks
 * of the master clock, and each observation is checked first, then its cumulative counters become
 * per-observation increases kept in sliding windows limited by Window and MaximumObservations.
 * Classify turns the current observation and those windows into raw issues for input, echo, output
 * and transport. Observe then delays each change with hysteresis, logs transitions into a bounded
 * event queue and builds a snapshot, or returns the last published one when nothing visible
 * changed. Observe needs strictly increasing timestamps, and ResetTransient starts a new
 * evaluation window without resetting counter baselines.
 */
namespace LiveTranslate.Core;

/// <summary>
/// All state lives in instance fields that Observe and ResetTransient change without any locking,
/// so calls must not overlap.
/// </summary>
public sealed class AudioHealthMonitor
{
    private readonly IAudioMasterClock clock;
    private readonly AudioHealthConfiguration configuration;
    private readonly OutputLatencyWindows outputLatency;
    /// <summary>
    /// One entry per accepted Chrome snapshot, with flags for whether the producer drop, missing
    /// frame and reordered frame counters rose. ObserveChrome trims it to Window and
    /// MaximumObservations, and any set flag keeps its warning active.
    /// </summary>
    private readonly Queue<(long Timestamp,bool ProducerDrops,bool MissingFrames,bool ReorderedFrames)> chromeLosses = new();
    /// <summary>
    /// Baseline for the missing and reordered frame counters. It is replaced by every accepted
    /// snapshot, fresh or not.
    /// </summary>
    private ChromeAudioSourceHealthSnapshot? previousChrome;
    /// <summary>
    /// Baseline for the producer drop counter, taken only from fresh client reports, so a stale
    /// count never becomes the reference.
    /// </summary>
    private long? previousFreshChromeProducerDrops;
    /// <summary>
    /// Latched from the first accepted snapshot after a source change. Later snapshots with a
    /// different stream or generation are rejected until the source changes again.
    /// </summary>
    private Guid? observedChromeStream;
    private AudioGeneration? observedChromeGeneration;
    /// <summary>
    /// Last cumulative totals, used to turn each counter into an increase. The reference epoch is
    /// kept so that a change of epoch restarts the AEC warm-up.
    /// </summary>
    private long previousDrops, previousGaps, previousTransportDrops, referenceEpoch;
    /// <summary>
    /// Set while input is disconnected or stopped, and turned into one extra gap when capture
    /// resumes.
    /// </summary>
    private bool captureGapPending;
    /// <summary>
    /// Per-observation points, newest last, limited to Window and MaximumObservations. The
    /// window-based warnings and the signal aggregate read them.
    /// </summary>
    private readonly Queue<Point> history = new();
    /// <summary>
    /// Hysteresis state per cause and endpoint. The endpoint is null for issues that are not tied
    /// to an output.
    /// </summary>
    private readonly Dictionary<(AudioHealthCause,string?),Condition> conditions = new();
    /// <summary>
    /// Last cumulative underrun count per endpoint and renderer. It is the baseline for the
    /// underrun increase and survives ResetTransient.
    /// </summary>
    private readonly Dictionary<(string,Guid),long> previousUnderruns = new();
    /// <summary>
    /// Time of the last underrun increase that happened while audio was expected. The underrun
    /// warning lasts one Window after it.
    /// </summary>
    private readonly Dictionary<(string,Guid),long> lastExpectedUnderrun = new();
    /// <summary>
    /// Last drift band per endpoint and renderer: 0 below warning, 1 at warning, 2 at critical. A
    /// clock offset event is logged only when the band changes.
    /// </summary>
    private readonly Dictionary<(string,Guid),int> clockOffsetBands = new();
    /// <summary>
    /// -1 means not yet set. firstTimestamp starts Warmup, previousTimestamp enforces increasing
    /// time, and referenceStartedAt starts AecWarmup.
    /// </summary>
    private long firstTimestamp = -1, previousTimestamp = -1, referenceStartedAt = -1;
    /// <summary>
    /// Diagnostic events, capped at 64. Event drops the oldest first.
    /// </summary>
    private readonly Queue<AudioDiagnosticEvent> events = new();
    /// <summary>
    /// Issues active at the previous publication, used to find appearances, changes of severity and
    /// recoveries.
    /// </summary>
    private readonly Dictionary<(AudioHealthCause,string?),AudioHealthIssue> lastIssues = new();
    /// <summary>
    /// Per endpoint, the last non-empty renderer id and how many renderer changes were counted as
    /// reconnects.
    /// </summary>
    private readonly Dictionary<string,(Guid Renderer,long Reconnects)> renderers = new();
    /// <summary>
    /// Recent queue lengths in milliseconds per endpoint and renderer. They feed the queue
    /// percentiles and trend.
    /// </summary>
    private readonly Dictionary<(string,Guid),Queue<(long Timestamp,double QueueMilliseconds)>> queueHistory = new();
    /// <summary>
    /// Time of the last silence-fill event. One field is shared by all outputs, so at most one such
    /// event is logged per second.
    /// </summary>
    private long lastSilenceEvent = -1;
    /// <summary>
    /// Last snapshot built. Observe returns it again while nothing compared has changed.
    /// </summary>
    private AudioHealthSnapshot? published;
    private AudioInputSourceDescriptor? observedSource;
    /// <summary>
    /// Seconds divides by the clock frequency, so a zero or negative frequency is rejected here.
    /// The configuration must validate before any state is built.
    /// </summary>
    public AudioHealthMonitor(IAudioMasterClock clock,AudioHealthConfiguration configuration)
    {
        configuration.Validate();
        if(clock.Frequency<=0)throw new ArgumentOutOfRangeException(nameof(clock));
        this.clock=clock;
        this.configuration=configuration;
        outputLatency=new(clock,configuration.Window,configuration.MaximumObservations);
    }
    /// <summary>
    /// Freshness of the client health report is decided by the snapshot against
    /// ChromeReportMaximumAge, measured on the master clock.
    /// </summary>
    private bool ChromeFresh(AudioHealthObservation value)=>value.ChromeSource is {} source&&source.IsClientHealthFresh(value.Timestamp,clock.Frequency,configuration.ChromeReportMaximumAge);
    /// <summary>
    /// The snapshot overload reads the flag stored at publication, so the reuse check in Observe
    /// compares what was published with what would be published now.
    /// </summary>
    private static bool ChromeFresh(AudioHealthSnapshot? value)=>value?.ChromeClientReportFresh==true;
    /// <summary>
    /// The last receive time must not be later than the observation, and its age must stay strictly
    /// below the maximum age. Example: frequency 1000, maximum 2 s, observation at 10000: a receive
    /// at 8500 is 1.5 s old and fresh, a receive at 8000 is 2.0 s old and stale.
    /// </summary>
    private bool ChromeReceiveFresh(AudioHealthObservation value)=>value.ChromeSource?.LastAudioReceiveTimestamp is {} timestamp&&timestamp<=value.Timestamp&&Seconds(value.Timestamp-timestamp)<configuration.ChromeReportMaximumAge.TotalSeconds;
    /// <summary>
    /// A Chrome source is complete only with a live track, a running audio context, both client
    /// frame counters present, a Ready or Active state and no remote close.
    /// </summary>
    private static bool ChromeComplete(ChromeAudioSourceHealthSnapshot? value)=>value is not null&&value.TrackLive==true&&value.AudioContextState=="running"&&value.ClientFramesCaptured is not null&&value.ClientFramesSent is not null&&value.State is AudioInputSourceState.Ready or AudioInputSourceState.Active&&!value.RemoteCaptureClosed;
    /// <summary>
    /// Non-Chrome sources are always known. A Chrome tab is known only when the client report and
    /// the receive path are fresh and the snapshot is complete. Otherwise the input category
    /// reports no data.
    /// </summary>
    private bool ChromeInputKnown(AudioHealthObservation value)=>value.Source?.Selection.Type!=AudioInputSourceType.ChromeTab||(ChromeFresh(value)&&ChromeReceiveFresh(value)&&ChromeComplete(value.ChromeSource));
    private static bool ChromeInputKnown(AudioHealthSnapshot? value)=>value?.Source?.Selection.Type!=AudioInputSourceType.ChromeTab||(ChromeFresh(value)&&value?.ChromeServerReceiveFresh==true&&ChromeComplete(value?.ChromeSource));
    /// <summary>
    /// Drives the Critical ChromeCaptureNotRunning issue, which Observe confirms with no hold time.
    /// </summary>
    private bool ChromeCaptureFailed(AudioHealthObservation value)
    {
        var chrome=value.ChromeSource;
        // && binds tighter than ||. A remote close, Faulted or Disconnected counts without fresh
        // client data, while a dead track or a non-running audio context counts only when the
        // client report is fresh.
        return chrome is not null&&(chrome.RemoteCaptureClosed||chrome.State is AudioInputSourceState.Faulted or AudioInputSourceState.Disconnected||ChromeFresh(value)&&(chrome.TrackLive==false||chrome.AudioContextState is "suspended" or "interrupted" or "closed"));
    }
    /// <summary>
    /// Returns null when the source is not a Chrome tab, the snapshot is missing or invalid, its
    /// capture identity differs from the source, or its stream or generation differs from the
    /// latched ones. Only accepted snapshots update the loss window and the baselines.
    /// </summary>
    private ChromeAudioSourceHealthSnapshot? ObserveChrome(AudioHealthObservation value)
    {
        var chrome=value.ChromeSource;
        if(value.Source?.Selection.Type!=AudioInputSourceType.ChromeTab||chrome is null||!chrome.IsValid||chrome.CaptureIdentity!=value.Source.CaptureIdentity||(observedChromeStream is {} knownStream&&knownStream!=chrome.StreamId)||(observedChromeGeneration is {} knownGeneration&&knownGeneration!=chrome.Generation))return null;
        observedChromeStream??=chrome.StreamId;observedChromeGeneration??=chrome.Generation;
        var previous=previousChrome;var fresh=ChromeFresh(value);
        // A producer drop needs both a fresh current report and an earlier fresh count. Example:
        // last fresh count 10, now 12, which flags it. The first report after a reset never flags.
        // Missing and reordered frames are compared with the previous accepted snapshot instead.
        chromeLosses.Enqueue((value.Timestamp,fresh&&previousFreshChromeProducerDrops is {} droppedFrames&&chrome.ClientDroppedFrames>droppedFrames,previous is not null&&chrome.MissingFrames>previous.MissingFrames,previous is not null&&chrome.ReorderedFrames>previous.ReorderedFrames));
        while(chromeLosses.Count>configuration.MaximumObservations||(chromeLosses.TryPeek(out var point)&&Seconds(value.Timestamp-point.Timestamp)>configuration.Window.TotalSeconds))chromeLosses.Dequeue();
        // Baselines are updated after the flags are computed, so the next snapshot is compared
        // with this one.
        previousChrome=chrome;if(fresh)previousFreshChromeProducerDrops=chrome.ClientDroppedFrames;
        return chrome;
    }
    /// <summary>
    /// Adds Chrome issues to the shared list as Input issues with no endpoint. Loss warnings come
    /// from the window, not from this snapshot alone.
    /// </summary>
    private void ClassifyChrome(AudioHealthObservation value,List<AudioHealthIssue> issues)
    {
        void Add(AudioHealthCause cause,AudioHealthState state,string message)=>issues.Add(new(cause,AudioHealthCategory.Input,state,message,null,false));
        if(value.Source?.Selection.Type!=AudioInputSourceType.ChromeTab||value.ChromeSource is not {} chrome)return;
        if(ChromeCaptureFailed(value))Add(AudioHealthCause.ChromeCaptureNotRunning,AudioHealthState.Critical,"Capture của tab Chrome đã dừng hoặc không còn hoạt động.");
        if(chromeLosses.Any(point=>point.ProducerDrops))Add(AudioHealthCause.ChromeProducerDroppedFrames,AudioHealthState.Warning,"Ghi nhận bộ đếm frame bị bỏ của tiện ích Chrome tăng.");
        if(chromeLosses.Any(point=>point.MissingFrames))Add(AudioHealthCause.ChromeBridgeMissingFrames,AudioHealthState.Warning,"Bridge Chrome ghi nhận sequence bị thiếu.");
        if(chromeLosses.Any(point=>point.ReorderedFrames))Add(AudioHealthCause.ChromeBridgeReorderedFrames,AudioHealthState.Warning,"Bridge Chrome ghi nhận frame đến trễ hoặc sai thứ tự.");
        // Bridge backpressure is judged only on a fresh client report, so a stale buffered byte
        // count raises nothing.
        if(ChromeFresh(value)&&chrome.ClientBufferedBytes>=configuration.ChromeBufferedBytesWarning)Add(AudioHealthCause.ChromeBridgeBackpressure,AudioHealthState.Warning,"Bộ đệm gửi của tiện ích Chrome đang cao.");
        // Jitter is judged only while the receive path is fresh.
        if(ChromeReceiveFresh(value))
        {
            if(chrome.ReceiveJitterMs is {} receiveJitter&&receiveJitter>=configuration.ChromeReceiveJitterWarningMs)
                Add(AudioHealthCause.ChromeBridgeJitter,AudioHealthState.Warning,"Nhịp nhận frame từ Chrome đang dao động.");
        }
    }
    /// <summary>
    /// A null AecEnabled counts as enabled. Echo checks apply only when there is no source or the
    /// source uses the microphone profile. Otherwise the echo category is NotApplicable.
    /// </summary>
    private static bool EchoApplicable(AudioHealthObservation value)=>value.AecEnabled!=false&&(value.Source is null||value.Source.Selection.Profile==AudioSourceProcessingProfile.Microphone);
    /// <summary>
    /// Chooses between microphone wording and generic source wording for the messages.
    /// </summary>
    private static bool MicrophoneWording(AudioHealthObservation value)=>value.Source is null||value.Source.Selection.Type==AudioInputSourceType.Microphone;
    /// <summary>
    /// SourceConnected wins when it is present. MicrophoneConnected is the fallback.
    /// </summary>
    private static bool InputConnected(AudioHealthObservation value)=>value.SourceConnected??value.MicrophoneConnected;
    /// <summary>
    /// Raised only for a system loopback source whose reported capabilities say its own output is
    /// not excluded. Null capabilities raise nothing.
    /// </summary>
    private static bool ExclusionMissing(AudioHealthObservation value)=>value.Source?.Selection?.Type==AudioInputSourceType.SystemLoopback&&value.Source.Capabilities is not null&&!value.Source.Capabilities.SelfOutputExcluded;
    /// <summary>
    /// Builds the raw issues for one observation, before hysteresis. It also updates underrun
    /// baselines, expected underrun times and drift bands, and it logs events, so Observe must call
    /// it exactly once per observation.
    /// </summary>
    private List<AudioHealthIssue> Classify(AudioHealthObservation value,AudioSignalMetrics? input)
    {
        var result=new List<AudioHealthIssue>();
        void Add(AudioHealthCause cause,AudioHealthCategory category,AudioHealthState state,string message,string? endpoint=null,bool estimate=false)=>result.Add(new(cause,category,state,message,endpoint,estimate));
        var microphone=MicrophoneWording(value);
        ClassifyChrome(value,result);
        if(!InputConnected(value))Add(microphone?AudioHealthCause.MicrophoneDisconnected:AudioHealthCause.SourceDisconnected,AudioHealthCategory.Input,AudioHealthState.Critical,microphone?"Microphone đã ngắt kết nối.":"Nguồn âm thanh đã ngắt kết nối.");
        if(ExclusionMissing(value))Add(AudioHealthCause.SystemSelfOutputNotExcluded,AudioHealthCategory.Input,AudioHealthState.Critical,"Chưa bảo đảm loại trừ âm thanh ZenleLor khỏi nguồn hệ thống; phải dừng nguồn này.");
        if(value.CaptureStopped)Add(AudioHealthCause.CaptureStopped,AudioHealthCategory.Input,AudioHealthState.Critical,microphone?"Luồng thu microphone đã dừng ngoài yêu cầu.":"Luồng thu nguồn âm thanh đã dừng ngoài yêu cầu.");
        if(value.PipelineFailed)Add(AudioHealthCause.AudioPipelineFailed,AudioHealthCategory.Input,AudioHealthState.Critical,"Luồng xử lý âm thanh gặp lỗi.");
        if(!value.CaptureFormatValid)Add(AudioHealthCause.InvalidCaptureFormat,AudioHealthCategory.Input,AudioHealthState.Critical,microphone?"Định dạng âm thanh microphone không được hỗ trợ.":"Định dạng nguồn âm thanh không được hỗ trợ.");
        // A muted input skips every signal check. The signal here is the aggregate over the
        // window, not this observation alone.
        if(!value.InputMuted&&input is {} signal)
        {
            if(signal.InvalidSamples>0)Add(AudioHealthCause.InvalidCapturePcm,AudioHealthCategory.Input,AudioHealthState.Critical,microphone?"Tín hiệu microphone chứa mẫu âm thanh không hợp lệ.":"Nguồn âm thanh chứa mẫu không hợp lệ.");
            if(signal.ClippingRatio>=configuration.ClippingWarningRatio)Add(AudioHealthCause.InputClipping,AudioHealthCategory.Input,AudioHealthState.Warning,microphone?"Microphone đang bị quá tải; hãy giảm mức thu.":"Nguồn âm thanh đang bị quá tải; hãy giảm mức tín hiệu nguồn.");
            if(value.SpeechExpected&&signal.RmsDbfs<configuration.LowInputDbfs)Add(AudioHealthCause.InputTooLow,AudioHealthCategory.Input,AudioHealthState.Warning,microphone?"Âm thanh đầu vào quá nhỏ; hãy kiểm tra mức thu và khoảng cách microphone.":"Âm thanh đầu vào quá nhỏ; hãy kiểm tra mức tín hiệu nguồn.");
            if(EchoApplicable(value)&&value.NoiseFloorTrusted)
            {
                if(value.NoiseFloorRmsEstimate is {} noiseRms&&noiseRms>0)
                {
                    // Converts the linear RMS to dBFS. Example: 0.1 gives -20 dBFS, and 0.01 gives
                    // -40. The noiseRms>0 guard keeps Log10 away from zero.
                    var noiseDbfs=20d*Math.Log10(noiseRms);
                    if(noiseDbfs>=configuration.NoiseWarningDbfs)Add(AudioHealthCause.InputNoise,AudioHealthCategory.Input,AudioHealthState.Warning,"Nhiễu nền ước tính đang cao.",estimate:true);
                }
            }
        }
        // Sums the increases kept in the window, so one dropped frame keeps this warning up until
        // its point leaves the Window.
        if(history.Sum(point=>point.Drops)>0)Add(AudioHealthCause.CaptureDroppedFrames,AudioHealthCategory.Input,AudioHealthState.Warning,microphone?"Có frame microphone bị mất.":"Có frame nguồn âm thanh bị mất.");
        if(history.Sum(point=>point.Gaps)>0)Add(AudioHealthCause.CaptureDiscontinuity,AudioHealthCategory.Input,AudioHealthState.Warning,microphone?"Luồng microphone bị gián đoạn.":"Luồng nguồn âm thanh bị gián đoạn.");
        if(EchoApplicable(value)&&value.AecAvailable==false)Add(AudioHealthCause.AecUnavailable,AudioHealthCategory.Echo,AudioHealthState.Warning,"Khử tiếng vọng hiện không khả dụng.");
        // A missing reference is judged only after AecWarmup has passed since the reference became
        // expected. A coverage of null counts as missing.
        if(EchoApplicable(value)&&value.RenderReferenceExpected&&ReferenceWarm(value)&&(value.ReferenceCoverageRatio is null||value.ReferenceCoverageRatio<configuration.MinimumReferenceCoverage))Add(AudioHealthCause.MissingRenderReference,AudioHealthCategory.Echo,AudioHealthState.Warning,"Thiếu tín hiệu tham chiếu khi loa đang phát.");
        // Needs validated AEC health and a reliable estimate. At or above EchoCriticalCorrelation
        // the issue is Critical, otherwise Warning.
        if(EchoApplicable(value)&&value.AecHealthValidated&&value.ResidualEchoEstimateReliable&&value.ResidualEchoCorrelation is { } correlation&&correlation>=configuration.EchoWarningCorrelation)
            Add(AudioHealthCause.ResidualEcho,AudioHealthCategory.Echo,correlation>=configuration.EchoCriticalCorrelation?AudioHealthState.Critical:AudioHealthState.Warning,"Có dấu hiệu tiếng vọng còn lại trong microphone.",estimate:true);
        if(EchoApplicable(value)&&value.AecAvailable==true&&value.ReportedSystemAecActive==true)Add(AudioHealthCause.SystemAecOverlap,AudioHealthCategory.Echo,AudioHealthState.Warning,"Windows báo AEC đang bật cùng AEC cục bộ; hãy kiểm tra chế độ thu và chất lượng âm thanh.");
        foreach(var output in value.Outputs??Array.Empty<AudioOutputHealthObservation>())
        {
            // An output whose provider reports that it is recovering is not flagged as
            // disconnected.
            if(!output.Connected&&!output.ProviderRecovering)Add(AudioHealthCause.OutputDisconnected,AudioHealthCategory.Output,AudioHealthState.Critical,"Thiết bị phát đã ngắt kết nối.",output.EndpointId);
            if(output.QueuedDuration>=configuration.OutputQueueWarning)Add(AudioHealthCause.OutputQueue,AudioHealthCategory.Output,output.QueuedDuration>=configuration.OutputQueueCritical?AudioHealthState.Critical:AudioHealthState.Warning,"Hàng đợi phát âm thanh đang tăng cao.",output.EndpointId);
            // The trend comes from ObserveQueues and is absent until enough queue samples exist.
            if(output.QueueWindow?.Trend=="growing")Add(AudioHealthCause.OutputQueueGrowing,AudioHealthCategory.Output,AudioHealthState.Warning,"Hàng đợi phát tăng liên tục.",output.EndpointId);
            if(output.TimingWindow is {} latency&&latency.VariationMs>=configuration.OutputLatencyVariationWarningMs)
                Add(AudioHealthCause.OutputLatencyUnstable,AudioHealthCategory.Output,AudioHealthState.Warning,"Độ trễ hệ thống của thiết bị phát không ổn định.",output.EndpointId,estimate:true);
            var key=(output.EndpointId,output.RendererId);
            // The first sighting of an endpoint and renderer pair gives an increase of 0 and only
            // records the baseline. A lower count clamps to 0 and becomes the new baseline.
            // Example: 5 then 8 gives 3.
            var increase=previousUnderruns.TryGetValue(key,out var previousCount)?Math.Max(0,output.Underruns-previousCount):0;previousUnderruns[key]=output.Underruns;
            if(increase>0&&(lastSilenceEvent<0||Seconds(value.Timestamp-lastSilenceEvent)>=1))
            {
                // Logged for any underrun increase, whether or not audio was expected. The details
                // carry the increase and the AudioExpected flag.
                Event(value.Timestamp,AudioDiagnosticCategory.Output,AudioHealthState.Unknown,"output.silence_fill","Thiết bị phát có chèn khoảng lặng; chưa xác định mất lời dịch.",output.EndpointId,$"Lượt tăng: {increase}; AudioExpected: {output.AudioExpected}");
                lastSilenceEvent=value.Timestamp;
            }
            if(output.AudioExpected&&increase>0)lastExpectedUnderrun[key]=value.Timestamp;
            // Warns only for underruns that happened while audio was expected, and keeps warning
            // for one Window after the last one.
            if(lastExpectedUnderrun.TryGetValue(key,out var expectedAt)&&Seconds(value.Timestamp-expectedAt)<configuration.Window.TotalSeconds)Add(AudioHealthCause.OutputUnderrun,AudioHealthCategory.Output,AudioHealthState.Warning,"Thiết bị phát thiếu dữ liệu trong lúc đang có audio dịch.",output.EndpointId);
            // Drift is used only from a connected, warmed-up clock whose timing sample is not in
            // the future and is less than one Window old. Otherwise the band is cleared so that
            // the next valid reading can log again.
            if(output.Connected
                &&!output.ClockWarmingUp
                &&output.PlaybackTimingTimestamp is {} clockTime
                &&clockTime>=0
                &&clockTime<=value.Timestamp
                &&Seconds(value.Timestamp-clockTime)<configuration.Window.TotalSeconds
                &&output.DriftPpm is {} drift)
            {
                // Example: warning 50 ppm, critical 200 ppm. A drift of -120 gives band 1, and a
                // drift of 250 gives band 2.
                var band=Math.Abs(drift)>=configuration.DriftCriticalPpm?2:Math.Abs(drift)>=configuration.DriftWarningPpm?1:0;
                clockOffsetBands.TryGetValue(key,out var previousBand);
                // An event is logged when entering a non-zero band or moving between bands. Going
                // back to band 0 is silent.
                if(band>0&&band!=previousBand)Event(value.Timestamp,AudioDiagnosticCategory.Timing,AudioHealthState.Unknown,"output.clock_offset","Ghi nhận độ lệch đồng hồ phát; chưa xác định ảnh hưởng đến âm thanh.",output.EndpointId,$"Clock drift: {drift:0.0} ppm; estimated mean rate offset, not measured playback instability or echo quality.");
                clockOffsetBands[key]=band;
            }
            else clockOffsetBands.Remove(key);
        }
        // Each contextual failure is one Critical issue keyed by its endpoint. Validate rejects
        // undefined stages, so the default arms cover Output.
        foreach(var failure in value.ContextualFailures??Array.Empty<ContextualAudioStageFailure>())
        {
            var cause=failure.Stage switch
            {
                ContextualAudioFailureStage.Translation=>AudioHealthCause.ContextualTranslationFailed,
                ContextualAudioFailureStage.Speech=>AudioHealthCause.ContextualSpeechFailed,
                _=>AudioHealthCause.ContextualOutputFailed
            };
            var category=failure.Stage==ContextualAudioFailureStage.Output?AudioHealthCategory.Output:AudioHealthCategory.Transport;
            var message=failure.Stage switch
            {
                ContextualAudioFailureStage.Translation=>"Một bản dịch văn bản chưa hoàn tất; các bản dịch khác vẫn tiếp tục.",
                ContextualAudioFailureStage.Speech=>"Một bản dịch chưa tạo được âm thanh; bản dịch chữ và các đầu ra khác vẫn tiếp tục.",
                _=>"Một đầu ra không nhận được âm thanh dịch; các đầu ra khác vẫn tiếp tục."
            };
            Add(cause,category,AudioHealthState.Critical,message,failure.EndpointId);
        }
        if(value.Transport is {} transport)
        {
            if(transport.PacketFormatValid==false)Add(AudioHealthCause.InvalidGeminiPacket,AudioHealthCategory.Transport,AudioHealthState.Warning,"Định dạng hoặc độ dài packet gửi đến Gemini khác cấu hình yêu cầu.");
            // A disconnection is reported only when the connection state is actually known.
            if(transport.ConnectionKnown&&!transport.Connected)Add(AudioHealthCause.GeminiDisconnected,AudioHealthCategory.Transport,AudioHealthState.Critical,"Kết nối dịch đến Gemini đã gián đoạn.");
            if(transport.RecentPlaybackBackpressure)Add(AudioHealthCause.ProviderReceiveBurst,AudioHealthCategory.Transport,AudioHealthState.Warning,"Âm thanh từ máy chủ đang về dồn. Ứng dụng đang ổn định phát.");
            if(transport.ReceiveProgressStalled||transport.ReceiveAudioSlow)Add(AudioHealthCause.ProviderResponseDelayed,AudioHealthCategory.Transport,AudioHealthState.Warning,transport.ReceiveAudioSlow?"Âm thanh dịch từ máy chủ đang nhận chậm kéo dài.":"Đã nhận âm thanh nhưng phản hồi từ máy chủ đang chậm.");
            if(transport.SendQueueDuration>=configuration.SendQueueWarning)Add(AudioHealthCause.GeminiSendQueue,AudioHealthCategory.Transport,transport.SendQueueDuration>=configuration.SendQueueCritical?AudioHealthState.Critical:AudioHealthState.Warning,"Hàng đợi gửi audio đến Gemini đang tăng cao.");
            if(transport.PacketJitterMs is {} packetJitter&&packetJitter>=configuration.PacketJitterWarningMs)Add(AudioHealthCause.GeminiPacketJitter,AudioHealthCategory.Transport,AudioHealthState.Warning,"Thời gian gửi packet audio không ổn định.");
            if(transport.SendInFlightAgeMs is {} sendAge&&sendAge>=configuration.SendStallWarning.TotalMilliseconds)Add(AudioHealthCause.GeminiSendStalled,AudioHealthCategory.Transport,sendAge>=configuration.SendStallCritical.TotalMilliseconds?AudioHealthState.Critical:AudioHealthState.Warning,"Gửi packet audio đến Gemini đang chờ quá lâu.");
        }
        // Transport drops come from the window, like capture drops, so one lost packet holds the
        // warning for one Window.
        if(history.Sum(point=>point.TransportDrops)>0)Add(AudioHealthCause.GeminiDroppedPackets,AudioHealthCategory.Transport,AudioHealthState.Warning,"Có packet audio không được gửi đến Gemini.");
        return result;
    }
    /// <summary>
    /// Combines the windowed signals, weighted by duration. RMS is the square root of the mean
    /// energy, peak is the maximum, clipping is the weighted mean and invalid samples are summed.
    /// Example: RMS 0.1 and 0.3 for 0.5 s each give sqrt(0.05), about 0.224. Returns null when no
    /// point carries a signal.
    /// </summary>
    private AudioSignalMetrics? AggregateSignal()
    {
        double energy=0,clipping=0,seconds=0,peak=0;long invalid=0;
        foreach(var point in history)if(point.Signal is {} signal)
        {
            var duration=point.Duration.TotalSeconds;energy+=signal.Rms*signal.Rms*duration;clipping+=signal.ClippingRatio*duration;seconds+=duration;peak=Math.Max(peak,signal.Peak);invalid+=signal.InvalidSamples;
        }
        return seconds>0?new AudioSignalMetrics(Math.Sqrt(energy/seconds),peak,clipping/seconds,invalid):null;
    }
    private double Seconds(long ticks)=>(double)ticks/clock.Frequency;
    /// <summary>
    /// True once AecWarmup has passed since the reference became expected in the current epoch. It
    /// is false while no reference is running.
    /// </summary>
    private bool ReferenceWarm(AudioHealthObservation value)=>referenceStartedAt>=0&&Seconds(value.Timestamp-referenceStartedAt)>=configuration.AecWarmup.TotalSeconds;
    private void Event(long timestamp,AudioDiagnosticCategory category,AudioHealthState severity,string code,string message,string? device=null,string? details=null)
    {
        // Each event carries the master clock tick and the UTC wall time at which it was logged.
        events.Enqueue(new AudioDiagnosticEvent(timestamp,DateTimeOffset.UtcNow,category,severity,code,message,device,details));
        while(events.Count>64)events.Dequeue();
    }
    private void RecordIssueTransitions(long timestamp,AudioHealthIssue[] active)
    {
        var current=active.ToDictionary(issue=>(issue.Cause,issue.EndpointId));
        // An event is logged when an issue appears or changes severity. The second loop logs a
        // recovery event when an issue drops out.
        foreach(var pair in current)if(!lastIssues.TryGetValue(pair.Key,out var previous)||previous.State!=pair.Value.State)
            Event(timestamp,EventCategory(pair.Value.Category),pair.Value.State,pair.Value.Cause.ToString(),pair.Value.Message,pair.Value.EndpointId);
        foreach(var pair in lastIssues)if(!current.ContainsKey(pair.Key))
            Event(timestamp,EventCategory(pair.Value.Category),AudioHealthState.Good,pair.Value.Cause+".recovered","Cảnh báo đã hết trong cửa sổ theo dõi.",pair.Value.EndpointId);
        // Replaces the remembered set, so the next call compares against the issues published now.
        lastIssues.Clear();foreach(var pair in current)lastIssues.Add(pair.Key,pair.Value);
    }
    /// <summary>
    /// Maps health categories to event categories. Any other category falls to Transport.
    /// </summary>
    private static AudioDiagnosticCategory EventCategory(AudioHealthCategory value)=>value switch
    {
        AudioHealthCategory.Input=>AudioDiagnosticCategory.Capture,
        AudioHealthCategory.Echo=>AudioDiagnosticCategory.AEC,
        AudioHealthCategory.Output=>AudioDiagnosticCategory.Output,
        _=>AudioDiagnosticCategory.Transport
    };
    /// <summary>
    /// Drops queue series and renderer entries for outputs that are gone. It counts renderer
    /// changes as reconnects and, for each connected output, updates its queue series and works out
    /// percentiles and a trend.
    /// </summary>
    private AudioOutputHealthObservation[] ObserveQueues(AudioOutputHealthObservation[] outputs,long timestamp)
    {
        var live=outputs.Select(output=>(output.EndpointId,output.RendererId)).ToHashSet();
        foreach(var key in queueHistory.Keys.Where(key=>!live.Contains(key)).ToArray())queueHistory.Remove(key);
        // Renderer entries are keyed by endpoint only, so they survive a renderer change and can
        // detect it.
        foreach(var key in renderers.Keys.Where(key=>!outputs.Any(output=>output.EndpointId==key)).ToArray())renderers.Remove(key);
        return outputs.Select(output=>
        {
            var reconnects=renderers.TryGetValue(output.EndpointId,out var previous)?previous.Reconnects:0;
            // A reconnect counts only when the old and new renderer ids are both non-empty and
            // differ. An empty id never overwrites the known renderer.
            if(previous.Renderer!=Guid.Empty&&output.RendererId!=Guid.Empty&&output.RendererId!=previous.Renderer)
            {
                reconnects++;
                Event(timestamp,AudioDiagnosticCategory.Device,AudioHealthState.Unknown,"output.reconnected","Thiết bị phát đang được đo lại sau khi kết nối lại.",output.EndpointId);
            }
            renderers[output.EndpointId]=(output.RendererId==Guid.Empty?previous.Renderer:output.RendererId,reconnects);
            var key=(output.EndpointId,output.RendererId);
            // A disconnected output loses its queue series, so its trend restarts from empty after
            // a reconnect.
            if(!output.Connected){queueHistory.Remove(key);return output with{Reconnects=reconnects};}
            // This local named history shadows the field and holds the queue series of this
            // endpoint and renderer.
            if(!queueHistory.TryGetValue(key,out var history))queueHistory[key]=history=new();
            // After the enqueue, the series is trimmed to MaximumObservations and to entries
            // younger than Window. Here an entry exactly one Window old is dropped.
            history.Enqueue((timestamp,output.QueuedDuration.TotalMilliseconds));
            while(history.Count>configuration.MaximumObservations||(history.Count>0&&Seconds(timestamp-history.Peek().Timestamp)>=configuration.Window.TotalSeconds))history.Dequeue();
            AudioQueueWindowMetrics? trend=null;
            // A trend needs at least five samples, with the oldest at least OutputTimingWarmup
            // old.
            if(history.Count>=5&&Seconds(timestamp-history.Peek().Timestamp)>=configuration.OutputTimingWarmup.TotalSeconds)
            {
                // Nearest-rank percentiles use index ceil(n*p)-1. Example: with 10 samples the
                // median is index 4 and the 95th percentile is index 9.
                var ordered=history.Select(point=>point.QueueMilliseconds).Order().ToArray();
                var array=history.ToArray();var change=array[^1].QueueMilliseconds-array[0].QueueMilliseconds;
                // Counts as increasing when at least 80% of the consecutive steps rise. Example: 6
                // samples have 5 steps, and 4 rises are needed.
                var increasing=array.Zip(array.Skip(1)).Count(pair=>pair.Second.QueueMilliseconds>pair.First.QueueMilliseconds)>=(array.Length-1)*0.8;
                // Growing needs both a total rise of at least QueueGrowthWarningMs and a mostly
                // increasing series. Shrinking needs only a total fall of that size. Example:
                // threshold 100, 40 to 180 with 4 of 5 rises gives growing.
                trend=new(ordered[(int)Math.Ceiling(ordered.Length*0.50)-1],ordered[(int)Math.Ceiling(ordered.Length*0.95)-1],change>=configuration.QueueGrowthWarningMs&&increasing?"growing":change<=-configuration.QueueGrowthWarningMs?"shrinking":"stable",history.Count);
            }
            return output with{Reconnects=reconnects,QueueWindow=trend};
        }).ToArray();
    }
    /// <summary>
    /// Records one observation and returns the current snapshot. While the state, issues, warm-up,
    /// source freshness and events are unchanged and PublicationInterval has not passed since the
    /// last publication, the published instance is returned again, so callers can compare by
    /// reference. Otherwise a new snapshot is built and published.
    /// </summary>
    public AudioHealthSnapshot Observe(AudioHealthObservation value)
    {
        // Validation throws before any state changes, so a rejected observation leaves the monitor
        // untouched.
        Validate(value);
        var now=value.Timestamp;
        // Set once per evaluation window. Warmup is measured from here.
        if(firstTimestamp<0)firstTimestamp=now;
        // Kept across ResetTransient, so timestamps must keep increasing after a reset too.
        previousTimestamp=now;
        // A different selection or capture identity is a new source, so the Chrome stream and
        // generation fixed by the old source's first snapshot no longer apply.
        if(observedSource is {} known&&(value.Source is null||known.Selection!=value.Source.Selection||known.CaptureIdentity!=value.Source.CaptureIdentity))
        {observedChromeStream=null;observedChromeGeneration=null;chromeLosses.Clear();previousChrome=null;previousFreshChromeProducerDrops=null;}
        observedSource=value.Source;
        // Snapshots from another stream or generation are dropped here, so every later check sees
        // only the accepted one.
        value=value with{ChromeSource=ObserveChrome(value)};
        // The counters are cumulative; only the increase is stored, and a counter that goes back
        // down gives 0 and becomes the new baseline.
        var drops=Math.Max(0,value.CaptureDroppedFrames-previousDrops);previousDrops=value.CaptureDroppedFrames;
        var gaps=Math.Max(0,value.CaptureDiscontinuities-previousGaps);previousGaps=value.CaptureDiscontinuities;
        // Without a transport report the increase is 0 and the transport baseline is left as it
        // was.
        var transportDrops=0L;if(value.Transport is {} transport){transportDrops=Math.Max(0,transport.DroppedPackets-previousTransportDrops);previousTransportDrops=transport.DroppedPackets;}
        // While the input is disconnected or stopped the stream has a hole. It is counted as one
        // gap when capture runs again, so the discontinuity warning outlasts the recovery by one
        // Window.
        if(!InputConnected(value)||value.CaptureStopped)captureGapPending=true;
        else if(captureGapPending){gaps++;captureGapPending=false;}
        // The AecWarmup clock starts when the reference becomes expected and restarts with a new
        // reference epoch; a reference that is not expected is cold.
        if(!value.RenderReferenceExpected||value.ReferenceEpoch!=referenceEpoch)referenceStartedAt=-1;
        if(value.RenderReferenceExpected&&referenceStartedAt<0)referenceStartedAt=now;
        // Stored after the comparison above, so the next observation sees this epoch.
        referenceEpoch=value.ReferenceEpoch;
        // Points hold increases, not totals, so summing a window counts each event once.
        history.Enqueue(new(now,value.Duration,value.InputSignal,drops,gaps,transportDrops,value.ExpectedReferenceSamples,value.CoveredReferenceSamples,value.ReferenceEpoch));
        while(history.Count>configuration.MaximumObservations||(history.TryPeek(out var oldest)&&Seconds(now-oldest.Timestamp)>configuration.Window.TotalSeconds))history.Dequeue();
        // A reported coverage ratio wins. Otherwise coverage is summed over the retained points of
        // the current epoch, and stays null when no reference samples were expected.
        long expected=0,covered=0;foreach(var point in history)if(point.ReferenceEpoch==value.ReferenceEpoch){expected+=point.ExpectedReference;covered+=point.CoveredReference;}
        // Example: two points in one epoch expecting 4800 each and covering 4800 and 2400 give
        // 7200/9600 = 0.75. Points from older epochs are ignored.
        var coverage=value.ReferenceCoverageRatio??(expected>0?(double)covered/expected:null);
        // Outputs pass through outputLatency.Observe first and then through ObserveQueues, which
        // adds reconnect counts and queue trends for Classify to read.
        var outputs=ObserveQueues(outputLatency.Observe(value.Outputs?.ToArray()??[],now),now);
        value=value with{Outputs=outputs,ReferenceCoverageRatio=coverage};
        var input=AggregateSignal();
        // One issue per cause and endpoint, keeping the most severe, so RecordIssueTransitions
        // never sees a duplicate key.
        var observed=Classify(value,input).GroupBy(issue=>(issue.Cause,issue.EndpointId)).ToDictionary(group=>group.Key,group=>group.MaxBy(issue=>Rank(issue.State))!);
        // A new key starts with an empty condition, so its first issue becomes a candidate and is
        // not yet active.
        foreach(var key in observed.Keys)if(!conditions.ContainsKey(key))conditions[key]=new();
        // Iterates over a copy because entries are removed inside the loop.
        foreach(var (key,condition) in conditions.ToArray())
        {
            // Hysteresis: a change of state is first a candidate and takes effect only after it has
            // held for the matching time. A new or worsening Critical waits CriticalHold (a stopped
            // Chrome capture, already confirmed by its report, none), a new Warning waits
            // WarningHold, and clearing or easing an active issue waits RecoveryHold.
            var desired=observed.GetValueOrDefault(key);
            // When the state is unchanged, the active issue is refreshed to the latest one, which
            // may carry a new message, and any pending candidate is dropped.
            if(desired?.State==condition.Active?.State){condition.Active=desired;condition.Candidate=null;condition.HasCandidate=false;}
            else
            {
                // The hold timer restarts only when the candidate's state changes. Example: a
                // Warning candidate followed by a Critical one restarts the timer.
                if(!condition.HasCandidate||condition.Candidate?.State!=desired?.State){condition.HasCandidate=true;condition.CandidateSince=now;}
                condition.Candidate=desired;
                // Example: WarningHold 3 s and one observation per second. A Warning first seen at
                // t=10 becomes active at t=13, while one gone before then never shows.
                var hold=desired is null||Rank(desired.State)<Rank(condition.Active?.State??AudioHealthState.Good)?configuration.RecoveryHold:desired.State==AudioHealthState.Critical?desired.Cause==AudioHealthCause.ChromeCaptureNotRunning?TimeSpan.Zero:configuration.CriticalHold:configuration.WarningHold;
                // The comparison is >=, so a zero hold takes effect on the same observation.
                if(Seconds(now-condition.CandidateSince)>=hold.TotalSeconds){condition.Active=desired;condition.Candidate=null;condition.HasCandidate=false;}
            }
            // Keys with nothing active and nothing pending are removed, so they start fresh next
            // time.
            if(condition.Active is null&&!condition.HasCandidate)conditions.Remove(key);
        }
        // A fixed order by severity, category, cause and ordinal endpoint keeps SequenceEqual in
        // the reuse check stable between calls.
        var active=conditions.Values.Where(condition=>condition.Active is not null).Select(condition=>condition.Active!).OrderByDescending(issue=>Rank(issue.State)).ThenBy(issue=>issue.Category).ThenBy(issue=>issue.Cause).ThenBy(issue=>issue.EndpointId,StringComparer.Ordinal).ToArray();
        RecordIssueTransitions(now,active);
        // During Warmup every state reads Unknown, except Critical, which is never hidden.
        var warmingUp=Seconds(now-firstTimestamp)<configuration.Warmup.TotalSeconds;
        // The worst state by Rank. With no issues the result is Good when data exists and Unknown
        // when it does not.
        AudioHealthState StateOf(IEnumerable<AudioHealthIssue> issues,bool hasData=true)
        {
            var worst=issues.Select(issue=>issue.State).DefaultIfEmpty(hasData?AudioHealthState.Good:AudioHealthState.Unknown).MaxBy(Rank);
            return warmingUp&&worst!=AudioHealthState.Critical?AudioHealthState.Unknown:worst;
        }
        AudioHealthCategorySnapshot Category(AudioHealthCategory category,bool hasData)
        {
            var issues=active.Where(issue=>issue.Category==category).ToArray();
            // A category counts as having data when it has data or any issue.
            return new(StateOf(issues,hasData),hasData||issues.Length>0,issues);
        }
        var chromeKnown=ChromeInputKnown(value);
        // Input has data only when a windowed signal exists and any Chrome tab input is known.
        var inputCategory=Category(AudioHealthCategory.Input,input is not null&&chromeKnown);
        // When echo checks do not apply, the category is NotApplicable. Otherwise it has data when
        // AEC availability, an expected reference or a correlation is reported.
        var echoCategory=EchoApplicable(value)?Category(AudioHealthCategory.Echo,value.AecAvailable is not null||value.RenderReferenceExpected||value.ResidualEchoCorrelation is not null):new(AudioHealthState.NotApplicable,false,[]);
        // AEC that reports itself on while its acoustic health is not validated is unqualified:
        // without an issue, the echo and the whole health read Unknown, never Good.
        var unqualifiedEcho=EchoApplicable(value)&&value.AecAvailable==true&&!value.AecHealthValidated;
        if(unqualifiedEcho&&echoCategory.State==AudioHealthState.Good)echoCategory=echoCategory with{State=AudioHealthState.Unknown};
        var outputCategory=Category(AudioHealthCategory.Output,outputs.Length>0);
        var transportCategory=Category(AudioHealthCategory.Transport,value.Transport is not null);
        // The overall state spans all active issues. It is Good when there are none, or Unknown
        // during warm-up.
        var state=StateOf(active);
        if(unqualifiedEcho&&state==AudioHealthState.Good)state=AudioHealthState.Unknown;
        // Mandatory: any Critical input issue, or a required output that is disconnected.
        var mandatory=active.Any(issue=>issue.State==AudioHealthState.Critical&&(issue.Category==AudioHealthCategory.Input||issue.Cause==AudioHealthCause.OutputDisconnected&&outputs.Any(output=>output.EndpointId==issue.EndpointId&&output.Required)));
        // Each output's state comes only from the Output issues for its own endpoint.
        outputs=outputs.Select(output=>output with{HealthState=StateOf(active.Where(issue=>issue.Category==AudioHealthCategory.Output&&issue.EndpointId==output.EndpointId))}).ToArray();
        // Compares only state and HasData. The issue lists are compared through active.
        static bool Same(AudioHealthCategorySnapshot left,AudioHealthCategorySnapshot right)=>left.State==right.State&&left.HasData==right.HasData;
        // Any new event, including one logged during this call, replaces the last event and so
        // forces a new snapshot, because the last events are compared by reference.
        if(published is {} last&&Seconds(now-last.Timestamp)<configuration.PublicationInterval.TotalSeconds&&last.State==state&&last.WarmingUp==warmingUp&&last.HasMandatoryDeviceFailure==mandatory
            &&last.Issues.SequenceEqual(active)&&Same(last.Input,inputCategory)&&Same(last.Echo,echoCategory)&&Same(last.Output,outputCategory)&&Same(last.Transport,transportCategory)
            &&last.Outputs.Select(output=>(output.EndpointId,output.Connected,output.HealthState)).SequenceEqual(outputs.Select(output=>(output.EndpointId,output.Connected,output.HealthState)))
            &&last.Source==value.Source&&ChromeInputKnown(last)==chromeKnown&&ChromeFresh(last)==ChromeFresh(value)&&last.ChromeServerReceiveFresh==ChromeReceiveFresh(value)&&last.ChromeSource?.RemoteCaptureClosed==value.ChromeSource?.RemoteCaptureClosed
            &&ReferenceEquals(last.RecentEvents?.LastOrDefault(),events.LastOrDefault()))return last;
        var echo=new AudioEchoHealthMetrics(value.AecAvailable,value.RenderReferenceExpected,coverage,value.ResidualEchoCorrelation,value.ResidualEchoEstimateReliable);
        // With no transport report, a placeholder marked ConnectionKnown false is published.
        return published=new(now,state,warmingUp,mandatory,input,inputCategory,echoCategory,outputCategory,transportCategory,active,outputs,value.Transport??new(false,TimeSpan.Zero,0,ConnectionKnown:false),echo,events.ToArray(),value.Source,value.ChromeSource,ChromeFresh(value),ChromeReceiveFresh(value));
    }
    /// <summary>
    /// Good, Unknown and NotApplicable all rank 0. Only Warning and Critical raise a state.
    /// </summary>
    private static int Rank(AudioHealthState state)=>state switch{AudioHealthState.Critical=>2,AudioHealthState.Warning=>1,_=>0};
    /// <summary>
    /// Clears the windows, hysteresis, queue series, drift bands and Chrome loss state, and
    /// restarts Warmup. It keeps the counter baselines, underrun counts, renderer tracking, latched
    /// Chrome stream, observed source and event log, so nothing is counted twice. The reset event
    /// uses the last timestamp, or 0 before any observation.
    /// </summary>
    public void ResetTransient()
    {
        history.Clear();conditions.Clear();lastIssues.Clear();queueHistory.Clear();clockOffsetBands.Clear();outputLatency.Reset();chromeLosses.Clear();previousChrome=null;previousFreshChromeProducerDrops=null;
        firstTimestamp=referenceStartedAt=-1;published=null;Event(Math.Max(0,previousTimestamp),AudioDiagnosticCategory.Timing,AudioHealthState.Unknown,"health.recheck","Bắt đầu cửa sổ đánh giá mới; giữ nguyên audio engine và bộ đếm phiên.");
    }
    private void Validate(AudioHealthObservation value)
    {
        value.Source?.Validate();
        // Expected reference samples must lie in 0 to 384000, and covered samples cannot exceed
        // expected ones.
        if(value.ExpectedReferenceSamples is < 0 or>384000||value.CoveredReferenceSamples<0||value.CoveredReferenceSamples>value.ExpectedReferenceSamples||value.ReferenceEpoch<0)throw new ArgumentException("Invalid reference coverage counts.",nameof(value));
        // The timestamp must be strictly greater than the last one, and the duration must lie in
        // (0, 1 s]. Ratios must be finite and in range, and there can be no more outputs or
        // contextual failures than MaximumOutputs.
        if(value.Timestamp<0||value.Timestamp<=previousTimestamp||value.Duration<=TimeSpan.Zero||value.Duration>TimeSpan.FromSeconds(1)||value.CaptureDroppedFrames<0||value.CaptureDiscontinuities<0||value.InputSignal is {} signal&&(!double.IsFinite(signal.Rms)||!double.IsFinite(signal.Peak)||!double.IsFinite(signal.ClippingRatio)||signal.Rms<0||signal.Peak<0||signal.ClippingRatio is < 0 or>1||signal.InvalidSamples<0)||value.ReferenceCoverageRatio is {} coverage&&(!double.IsFinite(coverage)||coverage is < 0 or>1)||value.ResidualEchoCorrelation is {} correlation&&(!double.IsFinite(correlation)||correlation is < -1 or>1)||value.NoiseFloorRmsEstimate is {} noiseRms&&(!double.IsFinite(noiseRms)||noiseRms<0)||value.Outputs?.Count>configuration.MaximumOutputs||value.ContextualFailures?.Count>configuration.MaximumOutputs||value.ContextualFailures?.Any(failure=>string.IsNullOrWhiteSpace(failure.EndpointId)||string.IsNullOrWhiteSpace(failure.TargetLanguage)||!Enum.IsDefined(failure.Stage))==true)throw new ArgumentException("Invalid health observation.",nameof(value));
        // A queue wait must have its last wait time and its timestamp either both present or both
        // absent.
        foreach(var output in value.Outputs??Array.Empty<AudioOutputHealthObservation>())
            if(string.IsNullOrWhiteSpace(output.EndpointId)||output.QueuedDuration<TimeSpan.Zero||output.Underruns<0||output.DriftPpm is {} driftPpm&&!double.IsFinite(driftPpm)||output.PlaybackLatencyMs is {} latencyMilliseconds&&(!double.IsFinite(latencyMilliseconds)||latencyMilliseconds<0)||output.PlaybackTimingTimestamp is {} clockTimestamp&&clockTimestamp<0||output.QueueWait is {} wait&&(wait.MeasuredChunks<0||wait.InvalidMeasurements<0||wait.Timestamp is {} waitTimestamp&&waitTimestamp<0||wait.LastQueueWaitMs is {} waitMilliseconds&&(!double.IsFinite(waitMilliseconds)||waitMilliseconds<0)||wait.LastQueueWaitMs is null!=(wait.Timestamp is null))||output.InsertedSilence is {} silence&&(silence.SampleRate<=0||silence.StartupFrames<0||silence.StreamingFrames<0||silence.EmptyReads<0||silence.PartialReads<0))throw new ArgumentException("Invalid output observation.",nameof(value));
        // Endpoint ids are compared ordinally. Duplicates are rejected because the renderer and
        // hysteresis state is keyed by endpoint.
        if(value.Outputs is not null&&value.Outputs.Select(output=>output.EndpointId).Distinct(StringComparer.Ordinal).Count()!=value.Outputs.Count)throw new ArgumentException("Duplicate output observations.",nameof(value));
        if(value.Transport is {} transport&&(transport.SendQueueDuration<TimeSpan.Zero||transport.DroppedPackets<0||transport.PacketJitterMs is {} packetJitter&&(!double.IsFinite(packetJitter)||packetJitter<0)||transport.SendInFlightAgeMs is {} sendAge&&(!double.IsFinite(sendAge)||sendAge<0)))throw new ArgumentException("Invalid transport observation.",nameof(value));
    }
    /// <summary>
    /// Active is the published issue for a key, and Candidate is a pending change that has been
    /// held since CandidateSince. HasCandidate is separate because the pending change may be a
    /// clearance, where Candidate is null.
    /// </summary>
    private sealed class Condition
    {
        public AudioHealthIssue? Active;
        public AudioHealthIssue? Candidate;
        public long CandidateSince;
        public bool HasCandidate;
    }
    /// <summary>
    /// One window entry. Drops, gaps and transport drops are increases since the previous
    /// observation, and the reference counts belong to ReferenceEpoch.
    /// </summary>
    private sealed record Point(long Timestamp,TimeSpan Duration,AudioSignalMetrics? Signal,long Drops,long Gaps,long TransportDrops,long ExpectedReference,long CoveredReference,long ReferenceEpoch);
}
