/*
 * Cleans microphone audio with a DSP processor that gets render output as an echo reference, and
 * repacks the result into fixed-size PCM16 mono packets at the provider rate. Render packets
 * arrive through events into an inbox. Before each capture frame the inbox is drained into a bus,
 * and the bus is read at each capture block's timestamp. Process expects frames in one format,
 * with rising sequence numbers, along with matching baseline packets. Once any failure sets the
 * fallback reason it is never cleared, and from then on baseline packets pass through, trimmed
 * against the sample position already emitted. A counter snapshot is republished after every call.
 */
using LiveTranslate.Core;

using System.Buffers.Binary;
using System.Diagnostics;

namespace LiveTranslate.Audio.Windows;

public sealed class WindowsQuickAudioFrontEnd : IQuickAudioFrontEnd
{
 /// <summary>
 /// The packet buffer holds one output packet of PCM16 bytes. The inbox and bus exist only when
 /// reference processing is active.
 /// </summary>
 readonly PcmFormat providerInput;readonly QuickAudioFrontEndConfiguration configuration;readonly IAudioRenderReferenceSource?renderSource;readonly RenderReferenceInbox?inbox;readonly RenderReferenceBus?bus;readonly byte[]packet;
 /// <summary>
 /// The two evidence trackers are separate instances: one observes the raw capture block and the
 /// other observes the cleaned block.
 /// </summary>
 readonly float[]reference,cleaned;readonly ConservativeAudioGain gain;readonly ConservativeSpeechEvidence speechEvidence,inputEvidence;readonly ProcessingLatencyWindow processingLatency;
 /// <summary>
 /// The raw fields accumulate statistics for the capture block being filled and are reset when a
 /// new block starts.
 /// </summary>
 AudioSignalMetrics?inputSignal,processedSignal;SpeechEvidenceSnapshot?speech,inputSpeech;double appliedGainDb;long invalidCaptureSamples;double rawSum,rawPeak;long rawClipped,rawInvalid,rawCount;readonly Func<int,int,int,IQuickAudioDspProcessor>createProcessor;IQuickAudioDspProcessor?processor;PcmFormat?nativeFormat;
 /// <summary>
 /// Capture is planar, holding CaptureSamplesPerChannel samples per channel. emittedSamples counts
 /// provider-rate samples. inputSequence starts at -1, so any first sequence of zero or more passes
 /// the ordering check.
 /// </summary>
 float[]capture=Array.Empty<float>();byte[]capturePcm=Array.Empty<byte>();Guid sourceId;AudioGeneration sourceGeneration;long inputSequence=-1,nextSourceSample;long sequence,emittedSamples,frameTimestamp,packetTimestamp;long?nextDeviceSample;long processedFrames,discontinuities,discarded,missingReference,invalidReference,referenceEpoch;
 int captureSamples,packetSamples;long packetFirstProcessed,packetLastProcessed;bool packetCaptureQualified,captureBlockQualified;string?fallback;bool disposed,finished,packetDiscontinuity;QuickAudioProcessingSnapshot snapshot=new(false,null,0,0,0,0,0,0,"Unknown",null,null,null,0,false,0,false,null,null,0,0,0,null,null,null,true);
 /// <summary>
 /// This is a volatile read paired with the Volatile.Write publications, so readers get a fully
 /// built snapshot object.
 /// </summary>
 public QuickAudioProcessingSnapshot Snapshot=>Volatile.Read(ref snapshot);
 /// <summary>
 /// Only PCM16 mono at 16 or 24 kHz is accepted. The packet has rate*ms/1000*2 bytes, so 16000 Hz
 /// and 20 ms give 640 bytes, or 320 samples. The cleaned buffer holds rate/100 samples, 160 at 16
 /// kHz, so two blocks fill one such packet. Disabled or unusable reference setups set the fallback
 /// reason and subscribe to no events.
 /// </summary>
 public WindowsQuickAudioFrontEnd(long generation,IReadOnlyList<string>endpointIds,IAudioRenderReferenceSource?renderSource,PcmFormat providerInput,QuickAudioFrontEndConfiguration configuration,Func<int,int,int,IQuickAudioDspProcessor>?createProcessor=null)
{configuration.Validate();providerInput.Validate();if(providerInput is not{SampleRate:16000 or 24000,Channels:1,Encoding:PcmEncoding.Signed16LittleEndian})throw new NotSupportedException("Front-end yêu cầu PCM16 mono 16 hoặc 24 kHz.");this.providerInput=providerInput;this.configuration=configuration;snapshot=snapshot with{AecEnabled=configuration.Enabled};gain=new(configuration.Gain);speechEvidence=new(configuration.SpeechEvidence);inputEvidence=new(configuration.SpeechEvidence);processingLatency=new(AudioMasterClock.Instance,configuration.Health.Window,configuration.Health.Warmup,configuration.Health.MaximumObservations);this.createProcessor=createProcessor??((rate,channels,outputs)=>new WebRtcAudioProcessor(rate,channels,outputs,providerInput.SampleRate,configuration.NoiseSuppressionEnabled,configuration.NoiseSuppressionLevel));packet=new byte[providerInput.SampleRate*configuration.PacketMilliseconds/1000*2];cleaned=new float[providerInput.SampleRate/100];reference=new float[Math.Clamp(endpointIds.Count,1,8)*480];if(!configuration.Enabled){fallback="Disabled";return;}if(renderSource is null||endpointIds.Count is<1 or>8){fallback="RenderReferenceUnavailable";return;}this.renderSource=renderSource;inbox=new(generation,endpointIds,configuration.ReferenceQueueDuration,configuration.ReferenceQueueBlocks,configuration.ReferenceQueueBytes);bus=new(AudioMasterClock.Instance,endpointIds,configuration.ReferenceHistory,256,configuration.ReferenceWarmup);renderSource.RenderStreamOpened+=inbox.Open;renderSource.RenderStreamClosed+=inbox.Close;renderSource.RenderReferenceAvailable+=OnRender;}
 void OnRender(RenderReferencePacket packet)=>inbox!.TryEnqueue(packet);
 /// <summary>
 /// The input signal is measured before any branch, so the snapshot reports it even in fallback.
 /// The prior sequence and emitted values let the catch block undo partial progress.
 /// </summary>
 public IReadOnlyList<AudioFrame>Process(AudioFrame native,IReadOnlyList<AudioFrame>baselinePackets)
{ObjectDisposedException.ThrowIf(disposed,this);if(finished)throw new InvalidOperationException("Microphone front-end đã kết thúc.");var started=Stopwatch.GetTimestamp();var priorSequence=sequence;var priorEmitted=emittedSamples;inputSignal=native.MeasureSignal();invalidCaptureSamples+=inputSignal.Value.InvalidSamples;processedSignal=null;double sumSquare=0;double maximum=0;double clippedCount=0;long invalidSampleCount=0,signalCount=0,expectedReferenceSamples=0,coveredReferenceSamples=0;try
 {
 // Once a fallback reason exists, baseline packets replace processed output for every later call.
 if (fallback != null) return Baseline(baselinePackets);
 // The processor is created on the first processed frame because it needs the native rate and
 // channel count. That frame also fixes the stream identity and the starting position.
 if (processor is null)
 {
 processor = createProcessor(native.Format.SampleRate, native.Format.Channels, bus!.Channels);
 nativeFormat = native.Format;
 capture = new float[processor.CaptureSamplesPerChannel * processor.CaptureChannels];
 sourceId = native.StreamId;
 sourceGeneration = native.Generation;
 nextSourceSample = native.SourceSampleIndex;
 emittedSamples = ScaleSourceSamples(native.SourceSampleIndex, native.Format.SampleRate);
 }
 // The frame is rejected if its format, stream or generation changed, if its sequence did not
 // increase, or if it holds more than one second of samples. The catch block records the exception
 // type name as the fallback reason.
 if (native.Format != nativeFormat || native.StreamId != sourceId || native.Generation != sourceGeneration || native.Sequence <= inputSequence || native.SampleCount > native.Format.SampleRate)
 throw new InvalidOperationException("CaptureFormatOrGenerationChanged");
 var hardwarePosition=native.CaptureObservation?.DeviceSamplePosition;
 // A device position counts as usable only when it is non-negative and adding this frame's count
 // cannot overflow.
 var hardwareContinues=hardwarePosition>=0&&hardwarePosition<=long.MaxValue-native.SampleCount;
 // A gap needs both a usable current position and a remembered expected position. The first frame
 // therefore never reports one.
 var hardwareGap=hardwareContinues&&nextDeviceSample is>=0&&hardwarePosition!=nextDeviceSample;
 nextDeviceSample=hardwareContinues?hardwarePosition+native.SampleCount:null;
 // On a break, partial block and packet audio is dropped. Packet samples are converted to native
 // units, so 100 samples at 16 kHz with 48 kHz native count as 300. Adaptive state is reset, and
 // emittedSamples jumps to the new position.
 if (native.SourceSampleIndex != nextSourceSample || native.CaptureObservation?.Discontinuity == true || hardwareGap)
 {
 discontinuities++;
 discarded += captureSamples;
 captureSamples=0;
 discarded+=packetSamples*native.Format.SampleRate/providerInput.SampleRate;
 packetSamples=0;
 emittedSamples=ScaleSourceSamples(native.SourceSampleIndex,native.Format.SampleRate);
 packetDiscontinuity=true;
 processor.Reset();
 referenceEpoch++;
 gain.Reset();
 speechEvidence.Reset();
 inputEvidence.Reset();
 }
 // Queued render packets are moved to the bus before any block reads a reference. If the drain
 // asks for reconvergence, the processor is reset and the epoch advances.
 var drain = inbox!.DrainInto(bus!);invalidReference += drain.Invalid;
 if (drain.NeedsReconvergence) { processor.Reset(); referenceEpoch++; }
 // The scratch byte buffer only ever grows.
 if (capturePcm.Length < native.ByteCount)capturePcm = GC.AllocateUninitializedArray<byte>(native.ByteCount);
 native.CopyPcmTo(capturePcm);
 var bytes=capturePcm;var outputs = new List<AudioFrame>();var converted = 0;
 while(converted<native.SampleCount)
 {
 // The block timestamp is the frame timestamp plus the ticks for the samples already consumed from
 // this frame.
 if(captureSamples==0){frameTimestamp=native.MonotonicTimestamp+SamplesToTimestamp(converted,native.Format.SampleRate);captureBlockQualified=true;rawSum=rawPeak=0;rawCount=rawInvalid=rawClipped=0;}
 // A block qualifies only if every frame that contributed to it has an error-free, continuous
 // device QPC timestamp.
 var count=Math.Min(native.SampleCount-converted,processor.CaptureSamplesPerChannel-captureSamples);captureBlockQualified&=native.CaptureObservation is{TimestampSource:AudioTimestampSource.DeviceQpc,TimestampError:false,Discontinuity:false};
 for(var offset=0;offset<count;offset++)for(var channel=0;channel<native.Format.Channels;channel++){
 // PCM16 values are divided by 32768. Non-finite values are counted as invalid and left out of the
 // RMS, peak and clipping statistics.
 var position=((converted+offset)*native.Format.Channels+channel)*native.Format.BytesPerSample;var value=native.Format.Encoding==PcmEncoding.Signed16LittleEndian?BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(position))/32768f:BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(position));rawCount++;if(!float.IsFinite(value))rawInvalid++;else{rawSum+=(double)value*value;rawPeak=Math.Max(rawPeak,Math.Abs(value));if(Math.Abs(value)>=.999)rawClipped++;}
 // Samples are de-interleaved into planar order. Non-finite samples become 0 and the rest are
 // clamped to ±1.
 capture[channel*processor.CaptureSamplesPerChannel+captureSamples+offset]=float.IsFinite(value)?Math.Clamp(value,-1f,1f):0;
 }captureSamples+=count;converted+=count;
 if(captureSamples!=processor.CaptureSamplesPerChannel)continue;
 // The reference read uses the block's capture timestamp. Reference samples the bus could not
 // supply are added to missingReference.
 var rawSignal=new AudioSignalMetrics(Math.Sqrt(rawSum/rawCount),rawPeak,(double)rawClipped/rawCount,rawInvalid);inputSpeech=inputEvidence.Observe(rawSignal);missingReference+=bus!.Read(frameTimestamp,reference);var coverage=bus.Coverage;if(coverage is not null){expectedReferenceSamples+=coverage.ExpectedSamples;coveredReferenceSamples+=coverage.CoveredSamples;}processor.ProcessRender(reference);
 // The gain is told that each block is 10 ms. Output RMS is accumulated as squared RMS times
 // length, so the finally block can combine all blocks into one RMS. The first block of a packet
 // sets the packet timestamp.
 processor.ProcessCapture(capture,cleaned,0);var cleanedSignal=AudioSignalMetrics.Measure(cleaned);speech=speechEvidence.Observe(cleanedSignal);var progress=gain.Process(cleaned,TimeSpan.FromMilliseconds(10),speech.BoostPermitted);appliedGainDb=progress.AppliedGainDb;processedSignal=progress.Output;sumSquare+=progress.Output.Rms*progress.Output.Rms*cleaned.Length;maximum=Math.Max(maximum,progress.Output.Peak);clippedCount+=progress.Output.ClippingRatio*cleaned.Length;invalidSampleCount+=progress.Output.InvalidSamples;signalCount+=cleaned.Length;processedFrames++;captureSamples=0;packetLastProcessed=Stopwatch.GetTimestamp();if(packetSamples==0){packetTimestamp=frameTimestamp;packetFirstProcessed=packetLastProcessed;packetCaptureQualified=true;}packetCaptureQualified&=captureBlockQualified;
 // Non-finite output throws, which leads to fallback. Negative values scale by 32768 and positive
 // by 32767, so -1 maps to -32768 and 1 maps to 32767.
 foreach(var value in cleaned){if(!float.IsFinite(value))throw new IOException("NonFiniteProcessedPcm");var clipped=Math.Clamp(value,-1f,1f);BinaryPrimitives.WriteInt16LittleEndian(packet.AsSpan(packetSamples*2),(short)Math.Round(clipped*(clipped<0?32768f:32767f)));packetSamples++;}
 // Only the packet that follows a discontinuity carries a Callback observation with its
 // discontinuity flag set.
 if(packetSamples*2==packet.Length){outputs.Add(new AudioFrame(sourceId,sourceGeneration,sequence++,packetTimestamp,emittedSamples,providerInput,packet,packetDiscontinuity?new(AudioTimestampSource.Callback,null,true,false,null):null).WithPacketTiming(new(packetTimestamp,packetFirstProcessed,packetLastProcessed,Stopwatch.GetTimestamp(),packetCaptureQualified)));packetDiscontinuity=false;emittedSamples+=outputs[^1].SampleCount;packetSamples=0;}
 }
 // Position tracking advances only after the whole frame succeeds.
 inputSequence=native.Sequence;nextSourceSample=native.SourceSampleIndex+native.SampleCount;return outputs;
 }
 catch(Exception exception) when(exception is not OutOfMemoryException and not StackOverflowException)
 {
 // Sequence and emittedSamples are restored, so baseline output continues from where processed
 // output last stood. Unsent partial outputs from this call are dropped.
 fallback=exception.GetType().Name;sequence=priorSequence;emittedSamples=priorEmitted;DisableProcessor();return Baseline(baselinePackets);
 }
 finally
 {
 var finished=Stopwatch.GetTimestamp();var processingLatencyValue=Stopwatch.GetElapsedTime(started,finished).TotalMilliseconds;var health=processingLatency.Observe(finished,processingLatencyValue,native.Duration);
 // Processed RMS is the square root of the pooled squared sum over all samples, and the clipping
 // ratio is pooled the same way.
 if(fallback!=null){processedSignal=null;speech=inputSpeech=null;appliedGainDb=0;}else if(signalCount>0)processedSignal=new(Math.Sqrt(sumSquare/signalCount),maximum,clippedCount/signalCount,invalidSampleCount);
 // Reference coverage and native statistics are reported only while no fallback is active.
 Volatile.Write(ref snapshot,new(processor!=null&&fallback==null,fallback,processedFrames,discontinuities,discarded,missingReference,invalidReference,processingLatencyValue,"Unknown",inputSignal,processedSignal,inputSpeech?.NoiseFloorRmsEstimate,appliedGainDb,speech?.BoostPermitted??false,invalidCaptureSamples,inputSpeech?.QuietAnchorAvailable??false,speech?.NoiseFloorRmsEstimate,bus?.Snapshot(),fallback==null?expectedReferenceSamples:0,fallback==null?coveredReferenceSamples:0,referenceEpoch,health,fallback==null?processor?.Statistics:null,fallback==null?processor?.VoiceActivity:null,configuration.Enabled));
 }
}
 /// <summary>
 /// Only the first call does any work. Later calls return an empty list.
 /// </summary>
 public IReadOnlyList<AudioFrame>Finish(IReadOnlyList<AudioFrame>baselinePackets)
 {
 ObjectDisposedException.ThrowIf(disposed,this);if(finished)return Array.Empty<AudioFrame>();finished=true;if(fallback!=null)return Baseline(baselinePackets);if(processor is null||nativeFormat is null)return Array.Empty<AudioFrame>();
 if(captureSamples>0)
 {
 // The unfilled tail of each channel is zeroed before the padded block is processed.
 for(var channel=0;channel<processor.CaptureChannels;channel++)capture.AsSpan(channel*processor.CaptureSamplesPerChannel+captureSamples,processor.CaptureSamplesPerChannel-captureSamples).Clear();
 // Output length is ceil(captured × provider rate / native rate). 250 native samples at 48 kHz to
 // 16 kHz gives ceil(83.33) = 84. Only that prefix passes through gain and into the packet.
 var outputSamples=checked((int)(((long)captureSamples*providerInput.SampleRate+nativeFormat.SampleRate-1)/nativeFormat.SampleRate));var drain=inbox!.DrainInto(bus!);invalidReference+=drain.Invalid;if(drain.NeedsReconvergence){processor.Reset();referenceEpoch++;}missingReference+=bus!.Read(frameTimestamp,reference);processor.ProcessRender(reference);processor.ProcessCapture(capture,cleaned,0);var cleanedPrefix=cleaned.AsSpan(0,outputSamples);var signal=AudioSignalMetrics.Measure(cleanedPrefix);var evidence=speechEvidence.Observe(signal);var progress=gain.Process(cleanedPrefix,TimeSpan.FromSeconds(outputSamples/(double)providerInput.SampleRate),evidence.BoostPermitted);appliedGainDb=progress.AppliedGainDb;packetLastProcessed=Stopwatch.GetTimestamp();if(packetSamples==0){packetTimestamp=frameTimestamp;packetFirstProcessed=packetLastProcessed;packetCaptureQualified=true;}packetCaptureQualified&=captureBlockQualified;
 foreach(var value in cleanedPrefix){if(!float.IsFinite(value))throw new IOException("NonFiniteProcessedPcm");var clipped=Math.Clamp(value,-1f,1f);BinaryPrimitives.WriteInt16LittleEndian(packet.AsSpan(packetSamples++*2),(short)Math.Round(clipped*(clipped<0?32768f:32767f)));}captureSamples=0;processedFrames++;
 }
 // A partial packet is flushed as a shorter final frame.
 if(packetSamples==0)return Array.Empty<AudioFrame>();
 AudioFrame output=new AudioFrame(sourceId,sourceGeneration,sequence++,packetTimestamp,emittedSamples,providerInput,packet.AsSpan(0,packetSamples*2),packetDiscontinuity?new(AudioTimestampSource.Callback,null,true,false,null):null).WithPacketTiming(new(packetTimestamp,packetFirstProcessed,packetLastProcessed,Stopwatch.GetTimestamp(),packetCaptureQualified));emittedSamples+=output.SampleCount;packetSamples=0;packetDiscontinuity=false;Volatile.Write(ref snapshot,Snapshot with{ProcessedFrames=processedFrames,NativeStatistics=processor.Statistics,NativeVoiceActivity=processor.VoiceActivity});return new[]{output};
 }
 IReadOnlyList<AudioFrame>Baseline(IReadOnlyList<AudioFrame>frames)
 {
 // Baseline frames are counted in provider-rate samples, like emittedSamples. A frame that ends at
 // or before emittedSamples is dropped. With emittedSamples at 1000, a frame at 960 with 320
 // samples loses 40 samples and advances the position to 1280. Dropped counts are converted to
 // native units.
 var output=new List<AudioFrame>(frames.Count);foreach(var authoritative in frames){if(authoritative.Format!=providerInput||(sourceId!=Guid.Empty&&(authoritative.StreamId!=sourceId||authoritative.Generation!=sourceGeneration)))throw new IOException("FallbackFormatOrGenerationChanged");long end=checked(authoritative.SourceSampleIndex+authoritative.SampleCount);if(end<=emittedSamples){discarded+=(long)authoritative.SampleCount*(nativeFormat?.SampleRate??providerInput.SampleRate)/authoritative.Format.SampleRate;continue;}int overlap=checked((int)Math.Max(0,emittedSamples-authoritative.SourceSampleIndex));var frame=overlap==0?authoritative:BaselineSuffix(authoritative,overlap);output.Add(frame.WithSourcePosition(sequence++,frame.SourceSampleIndex));emittedSamples=end;}return output;
 }
 AudioFrame BaselineSuffix(AudioFrame frame,int overlap)
 {
 // The copy is sliced by overlap × BlockAlign. Timestamp, source index, device position and packet
 // capture time all shift by the trimmed samples. Other metadata is carried over unchanged.
 var bytes=GC.AllocateUninitializedArray<byte>(frame.ByteCount);frame.CopyPcmTo(bytes);var elapsed=SamplesToTimestamp(overlap,frame.Format.SampleRate);var observation=frame.CaptureObservation;if(observation?.DeviceSamplePosition is{} device)observation=observation with{DeviceSamplePosition=checked(device+overlap)};var trimmed=new AudioFrame(frame.StreamId,frame.Generation,frame.Sequence,checked(frame.MonotonicTimestamp+elapsed),checked(frame.SourceSampleIndex+overlap),frame.Format,bytes.AsSpan(overlap*frame.Format.BlockAlign),observation);if(frame.SourceMetadata is{} metadata)trimmed=trimmed.WithSourceMetadata(metadata);if(frame.ProcessingCompletedTimestamp is{} completed)trimmed=trimmed.WithProcessingCompletedTimestamp(completed);if(frame.PacketTiming is{} timing)trimmed=trimmed.WithPacketTiming(timing with{CaptureTimestamp=checked(timing.CaptureTimestamp+elapsed)});discarded+=(long)overlap*(nativeFormat?.SampleRate??providerInput.SampleRate)/frame.Format.SampleRate;return trimmed;
 }
 /// <summary>
 /// This gives Stopwatch ticks. At a 10,000,000 Hz frequency, 160 samples at 16000 Hz equal 100,000
 /// ticks.
 /// </summary>
 static long SamplesToTimestamp(long samples,int rate)=>checked(samples*Stopwatch.Frequency/rate);
 /// <summary>
 /// A 96000 index at 48 kHz native scales to 32000 at 16 kHz.
 /// </summary>
 long ScaleSourceSamples(long samples,int nativeRate)=>checked(samples*providerInput.SampleRate/nativeRate);
 /// <summary>
 /// The inbox is stopped and unsubscribed before the final drain, so the bus receives what was
 /// already queued. The epoch advances whenever the processor goes away.
 /// </summary>
 void DisableProcessor(){referenceEpoch++;inbox?.Stop();if(renderSource is not null){renderSource.RenderStreamOpened-=inbox!.Open;renderSource.RenderStreamClosed-=inbox.Close;renderSource.RenderReferenceAvailable-=OnRender;}if(bus is not null)inbox!.DrainInto(bus);processor?.Dispose();processor=null;}
 /// <summary>
 /// Repeated calls do nothing. Partial capture and packet samples are added to the discarded count
 /// in native-rate units.
 /// </summary>
 public void Dispose()
 {if(disposed)return;disposed=true;DisableProcessor();discarded+=captureSamples+(long)packetSamples*(nativeFormat?.SampleRate??providerInput.SampleRate)/providerInput.SampleRate;captureSamples=packetSamples=0;Volatile.Write(ref snapshot,Snapshot with{AecAvailable=false,DiscardedCaptureSamples=discarded,NativeStatistics=null,NativeVoiceActivity=null,ExpectedReferenceSamples=0,CoveredReferenceSamples=0,ReferenceEpoch=referenceEpoch});}
}
