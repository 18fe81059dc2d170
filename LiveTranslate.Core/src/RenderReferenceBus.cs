/*
 * Buffers short PCM blocks from one to eight render endpoints, downmixed to mono and placed on the
 * master clock timeline, then reads them back as 48 kHz planar channels aligned to capture
 * timestamps. Accept checks each block against the endpoint's registered renderer, a strictly
 * rising sequence and the submitted-frame count, feeds the timing to a per-endpoint clock tracker,
 * and derives a drift-corrected start time that is snapped to the previous block's end when the
 * two agree. Read interpolates each endpoint's chunks at the requested instants and records
 * coverage for warmed-up endpoints. RegisterRenderer must precede Accept, and Mix sums Read's
 * output to mono.
 */
using System.Buffers.Binary;

namespace LiveTranslate.Core;

/// <summary>Describes a reference endpoint and its timing/health state.</summary>
public sealed record RenderReferenceEndpointSnapshot(
    string EndpointId,
    Guid RendererId,
    RenderTimingSnapshot Timing,
    int BufferedBlocks,
    TimeSpan BufferedDuration,
    long RejectedBlocks,
    long ResetCount);

/// <summary>Reports non-cyclic coverage across registered reference endpoints and capture ticks.</summary>
public sealed record RenderReferenceCoverageSnapshot(
    long ExpectedSamples,
    long CoveredSamples,
    int ActiveEndpoints,
    int WarmingEndpoints)
{
    /// <summary>
    /// Null when no warmed-up endpoint expected frames; for example, 960 expected and 864 covered
    /// gives 0.9.
    /// </summary>
    public double? Ratio => ExpectedSamples <= 0
        ? null
        : (double)CoveredSamples / ExpectedSamples;
}

/// <summary>Aligns up to eight render tap streams on one QPC timeline.</summary>
public sealed class RenderReferenceBus
{
    /// <summary>
    /// Output rate of Read, so its 9600-frame limit is 200 ms.
    /// </summary>
    public const int ReferenceRate = 48_000;

    private readonly IAudioMasterClock clock;
    private readonly Endpoint[] endpoints;
    private readonly Dictionary<string,Endpoint> byId;
    private readonly double historySeconds;
    private readonly int maximumBlocks;
    private readonly double referenceWarmupSeconds;
    /// <summary>
    /// Read rejects timestamps below this, so reads must be non-decreasing; -1 lets any first
    /// non-negative timestamp through.
    /// </summary>
    private long lastReadTimestamp = -1;
    /// <summary>
    /// Replaced on every Read and null until the first one.
    /// </summary>
    public RenderReferenceCoverageSnapshot? Coverage { get; private set; }

    public int Channels => endpoints.Length;

    public RenderReferenceBus(IAudioMasterClock clock, IEnumerable<string> endpointIds,
        TimeSpan? history = null, int maximumBlocksPerEndpoint = 256,
        TimeSpan? referenceWarmup = null)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(endpointIds);
        if(clock.Frequency <= 0) throw new ArgumentOutOfRangeException(nameof(clock));
        historySeconds=(history ?? TimeSpan.FromSeconds(2)).TotalSeconds;
        if(historySeconds<=0||historySeconds>5||maximumBlocksPerEndpoint<2||
           maximumBlocksPerEndpoint>1024)
            throw new ArgumentOutOfRangeException(nameof(history));
        this.clock=clock; maximumBlocks=maximumBlocksPerEndpoint;
        referenceWarmupSeconds=(referenceWarmup??TimeSpan.FromSeconds(1)).TotalSeconds;
        if(referenceWarmupSeconds<0||referenceWarmupSeconds>10)
            throw new ArgumentOutOfRangeException(nameof(referenceWarmup));
        // Ids are checked while Select runs inside ToArray, and array order fixes each endpoint's
        // planar channel index.
        endpoints=endpointIds.Select(id=>{
            ArgumentException.ThrowIfNullOrWhiteSpace(id); return new Endpoint(id,clock);
        }).ToArray();
        if(endpoints.Length is<1 or>8) throw new ArgumentOutOfRangeException(nameof(endpointIds));
        // Ordinal keys, so ids differing only in case are separate, and a repeated id makes
        // ToDictionary throw.
        byId=endpoints.ToDictionary(endpoint=>endpoint.Id,StringComparer.Ordinal);
    }

    /// <summary>Sets the current renderer identity and discards unrelated samples.</summary>
    public void RegisterRenderer(string endpointId,Guid rendererId)
    {
        if(rendererId==Guid.Empty) throw new ArgumentException("Renderer identity is required.",nameof(rendererId));
        // An unknown id throws from the indexer; re-registering the current renderer returns early
        // and keeps its buffered audio.
        var endpoint=byId[endpointId];
        if(endpoint.RendererId==rendererId) return;
        Clear(endpoint); endpoint.RendererId=rendererId; endpoint.Resets++;
    }

    /// <summary>
    /// Acts only for the current renderer; afterwards Accept returns Stale for that endpoint until
    /// a renderer is registered again.
    /// </summary>
    public void RemoveRenderer(string endpointId,Guid rendererId)
    {
        var endpoint=byId[endpointId];
        if(endpoint.RendererId!=rendererId) return;
        Clear(endpoint); endpoint.RendererId=Guid.Empty; endpoint.Resets++;
    }

    public RenderReferenceResult Accept(string endpointId,Guid rendererId,long sequence,
        long firstSubmittedFrame,PcmFormat format,ReadOnlySpan<byte> pcm,RenderTimingObservation timing)
    {
        // Stale returns skip Reject, so these drops are not counted; a repeated or older sequence
        // number is stale.
        if(!byId.TryGetValue(endpointId,out var endpoint)||rendererId==Guid.Empty||
           endpoint.RendererId!=rendererId||sequence<=endpoint.Sequence)
            return RenderReferenceResult.Stale;
        format.Validate();
        if(format.SampleRate!=timing.SampleRate||format.Channels is<1 or>2||pcm.IsEmpty||
           pcm.Length%format.BlockAlign!=0||firstSubmittedFrame<0)
            return Reject(endpoint,RenderReferenceResult.InvalidTiming);
        int frames=pcm.Length/format.BlockAlign;
        double duration=(double)frames/format.SampleRate;
        // A block may last at most 0.2 s, must end exactly at timing.SubmittedFrames, and may not
        // overlap frames already accepted; a forward gap is allowed and handled below.
        if(duration>0.2||
           firstSubmittedFrame>long.MaxValue-frames||firstSubmittedFrame+frames!=timing.SubmittedFrames||
           (endpoint.NextSubmittedFrame>=0&&firstSubmittedFrame<endpoint.NextSubmittedFrame))
            return Reject(endpoint,RenderReferenceResult.InvalidTiming);
        // Each frame averages its clamped channels; 16-bit samples are scaled by 1/32768, so
        // -32768 becomes -1, and any other encoding is read as 32-bit float.
        var mono=new float[frames];
        for(int frame=0;frame<frames;frame++)
        {
            double sum=0;
            for(int channel=0;channel<format.Channels;channel++)
            {
                int offset=(frame*format.Channels+channel)*format.BytesPerSample;
                float sample=format.Encoding==PcmEncoding.Signed16LittleEndian
                    ? BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice(offset,2))*(1f/32768)
                    : BinaryPrimitives.ReadSingleLittleEndian(pcm.Slice(offset,4));
                if(!float.IsFinite(sample)) return Reject(endpoint,RenderReferenceResult.InvalidTiming);
                sum+=Math.Clamp(sample,-1f,1f);
            }
            mono[frame]=(float)(sum/format.Channels);
        }
        // Runs after decoding, so a block with non-finite samples never reaches the tracker.
        if(!endpoint.Tracker.Observe(timing)) return Reject(endpoint,RenderReferenceResult.InvalidTiming);
        // Drift of 100 ppm gives 1.0001; device-time spans are divided by this to become master
        // seconds.
        double scale=1+(endpoint.Tracker.Snapshot.DriftPpm??0)/1_000_000;
        // Master time of the observation plus the gap between the block's first frame and the
        // device position; at 48 kHz with scale 1, master 10 s, first frame 48000 and device
        // position 0.9 s give a start of 10.1 s.
        double proposed=(double)timing.MasterTimestamp/clock.Frequency+
            ((double)firstSubmittedFrame/format.SampleRate-
             (double)timing.DevicePosition/timing.DeviceFrequency)/scale;
        double period=(1d/format.SampleRate)/scale;
        double start=proposed;
        var result=RenderReferenceResult.Accepted;
        // Skipped frames drop the continuity prediction and count a reset; chunks already buffered
        // stay.
        if(endpoint.NextSubmittedFrame>=0&&firstSubmittedFrame>endpoint.NextSubmittedFrame)
        {
            endpoint.NextTimestamp=null; endpoint.Resets++; result=RenderReferenceResult.Reconverging;
        }
        // When the prediction is within 100 ms, the start follows the previous end, moved by at
        // most 0.5% of the block length (±50 µs for 10 ms); a larger error discards all chunks.
        if(endpoint.NextTimestamp is { } next)
        {
            double error=proposed-next;
            if(Math.Abs(error)>0.1)
            {
                endpoint.Chunks.Clear(); endpoint.BufferedSeconds=0; endpoint.Resets++;
                result=RenderReferenceResult.Reconverging;
            }
            else start=next+Math.Clamp(error,-duration*0.005,duration*0.005);
        }
        // Drops chunks that end more than the history length before the later of the observation
        // time and this block's end.
        Prune(endpoint,Math.Max((double)timing.MasterTimestamp/clock.Frequency,
            start+frames*period)-historySeconds);
        // Evicts the oldest chunks until the new block fits the history budget.
        while(endpoint.Chunks.Count>0&&endpoint.BufferedSeconds+duration/scale>historySeconds+1e-9)
        {
            var oldest=endpoint.Chunks[0];
            endpoint.BufferedSeconds=Math.Max(0,
                endpoint.BufferedSeconds-oldest.Samples.Length*oldest.Period);
            endpoint.Chunks.RemoveAt(0);
        }
        // Continuity state advances before the capacity check, so a block rejected below still
        // moves the sequence and prediction on.
        endpoint.NextTimestamp=start+frames*period;
        endpoint.NextSubmittedFrame=timing.SubmittedFrames; endpoint.Sequence=sequence;
        // After the loop, the time test can fail only with no chunks left, when one block alone is
        // longer than the history.
        if(endpoint.Chunks.Count>=maximumBlocks||
           endpoint.BufferedSeconds+duration/scale>historySeconds+1e-9)
            return Reject(endpoint,RenderReferenceResult.CapacityExceeded);
        var chunk=new Chunk(start,period,mono);
        // Restarts the warm-up, which the next Read begins timing again.
        if(result==RenderReferenceResult.Reconverging)
            endpoint.ReferenceStartedAt=null;
        // frames*period equals duration/scale, matching the budget test above.
        endpoint.Chunks.Add(chunk); endpoint.BufferedSeconds+=frames*period;
        return result;
    }

    /// <summary>Reads one 48 kHz planar reference channel per endpoint, 0 when unavailable.</summary>
    public int Read(long captureTimestamp,Span<float> planarReference)
    {
        if(captureTimestamp<0||captureTimestamp<lastReadTimestamp)
            throw new ArgumentOutOfRangeException(nameof(captureTimestamp));
        if(planarReference.Length==0||planarReference.Length%Channels!=0)
            throw new ArgumentException("Whole planar channels are required.",nameof(planarReference));
        // Channel c occupies [c*frames, (c+1)*frames).
        int frames=planarReference.Length/Channels;
        if(frames>9600)
            throw new ArgumentException("Reference read exceeds 200 ms.",nameof(planarReference));
        lastReadTimestamp=captureTimestamp;
        double target=(double)captureTimestamp/clock.Frequency;
        int unavailableFrames=0;
        long expectedEndpointFrames=0;
        long coveredEndpointFrames=0;
        int activeEndpoints=0;
        int warmingEndpoints=0;
        // Positions without data stay 0.
        planarReference.Clear();
        for(int channel=0;channel<endpoints.Length;channel++)
        {
            var endpoint=endpoints[channel];
            bool warmedUp=false;
            // The warm-up clock starts at the first Read after registration or reconvergence;
            // frames are counted toward coverage only once it has run referenceWarmupSeconds.
            if(endpoint.RendererId!=Guid.Empty)
            {
                activeEndpoints++;
                endpoint.ReferenceStartedAt??=captureTimestamp;
                warmedUp=(double)(captureTimestamp-endpoint.ReferenceStartedAt.Value)/
                    clock.Frequency>=referenceWarmupSeconds;
                if(warmedUp) expectedEndpointFrames+=frames;
                else warmingEndpoints++;
            }
            // Chunks ending more than the history length before this read are dropped.
            Prune(endpoint,target-historySeconds);
            int chunkIndex=0;
            for(int i=0;i<frames;i++)
            {
                double t=target+(double)i/ReferenceRate;
                while(chunkIndex<endpoint.Chunks.Count&&endpoint.Chunks[chunkIndex].End<=t) chunkIndex++;
                // The instant lies after the last chunk or in a gap before the next one.
                if(chunkIndex==endpoint.Chunks.Count||t<endpoint.Chunks[chunkIndex].Start)
                {
                    unavailableFrames++;
                    continue;
                }
                var chunk=endpoint.Chunks[chunkIndex];
                if(warmedUp) coveredEndpointFrames++;
                // Fractional sample position; p = 3.25 gives 0.75·s[3] + 0.25·s[4].
                double p=Math.Clamp((t-chunk.Start)/chunk.Period,0,chunk.Samples.Length-1);
                int index=(int)p;
                float next=index+1<chunk.Samples.Length
                    ? chunk.Samples[index+1]
                    : chunk.Samples[index];
                // The last sample interpolates toward the next chunk only if that chunk starts
                // within half a period of this one's end; otherwise it holds its value.
                if(index+1==chunk.Samples.Length&&chunkIndex+1<endpoint.Chunks.Count&&
                   Math.Abs(endpoint.Chunks[chunkIndex+1].Start-chunk.End)<chunk.Period/2)
                    next=endpoint.Chunks[chunkIndex+1].Samples[0];
                planarReference[channel*frames+i]=
                    (float)(chunk.Samples[index]+(next-chunk.Samples[index])*(p-index));
            }
        }
        // Counts are per endpoint, so two warmed-up endpoints and 480 frames expect 960.
        Coverage=new(expectedEndpointFrames,coveredEndpointFrames,
            activeEndpoints,warmingEndpoints);
        // Summed over every channel, so two endpoints with no data and 480 frames return 960.
        return unavailableFrames;
    }

    /// <summary>Sums all planar channels into mono ERLE predictor input.</summary>
    public void Mix(ReadOnlySpan<float> planarReference,Span<float> mono)
    {
        if(mono.IsEmpty||planarReference.Length!=mono.Length*Channels)
            throw new ArgumentException("Inconsistent reference channel lengths.");
        mono.Clear();
        // Channels are added, not averaged, and not clamped, so two channels at 0.6 give 1.2.
        for(int channel=0;channel<Channels;channel++)
            for(int i=0;i<mono.Length;i++)
                mono[i]+=planarReference[channel*mono.Length+i];
    }

    /// <summary>
    /// Builds a new array on each call.
    /// </summary>
    public IReadOnlyList<RenderReferenceEndpointSnapshot> Snapshot()=>
        endpoints.Select(endpoint=>new RenderReferenceEndpointSnapshot(
            endpoint.Id,endpoint.RendererId,endpoint.Tracker.Snapshot,endpoint.Chunks.Count,
            TimeSpan.FromSeconds(endpoint.BufferedSeconds),endpoint.Rejected,endpoint.Resets)).ToArray();

    private static RenderReferenceResult Reject(Endpoint endpoint,RenderReferenceResult result)
    { endpoint.Rejected++; return result; }

    private static void Prune(Endpoint endpoint,double before)
    {
        int removed=0;
        // The 1e-10 tolerance removes a chunk that ends on the boundary despite rounding; the
        // floor below stops accumulated rounding from going negative.
        while(removed<endpoint.Chunks.Count&&endpoint.Chunks[removed].End<=before+1e-10)
        {
            endpoint.BufferedSeconds-=endpoint.Chunks[removed].Samples.Length*endpoint.Chunks[removed].Period;
            removed++;
        }
        if(removed>0) endpoint.Chunks.RemoveRange(0,removed);
        endpoint.BufferedSeconds=Math.Max(0,endpoint.BufferedSeconds);
    }
    /// <summary>
    /// Leaves RendererId and the Rejected and Resets counters to the caller.
    /// </summary>
    private static void Clear(Endpoint endpoint)
    {
        endpoint.Tracker.Reset(); endpoint.Chunks.Clear();
        endpoint.Sequence=endpoint.NextSubmittedFrame=-1;
        endpoint.NextTimestamp=null; endpoint.BufferedSeconds=0;
        endpoint.ReferenceStartedAt=null;
    }

    /// <summary>
    /// Start and Period are in master-clock seconds, with Period being the length of one sample.
    /// </summary>
    private sealed record Chunk(double Start,double Period,float[] Samples)
    {
        public double End=>Start+Samples.Length*Period;
    }

    private sealed class Endpoint(string id,IAudioMasterClock clock)
    {
        public string Id { get; }=id;
        public RenderClockTracker Tracker { get; }=new(clock);
        public List<Chunk> Chunks { get; }=new();
        public Guid RendererId;
        /// <summary>
        /// -1 means nothing accepted yet, so the first sequence must be at least 0.
        /// </summary>
        public long Sequence=-1,NextSubmittedFrame=-1,Rejected,Resets;
        public double? NextTimestamp;
        public double BufferedSeconds;
        /// <summary>
        /// Master clock ticks at the first Read since the last clear or reconvergence.
        /// </summary>
        public long? ReferenceStartedAt;
    }
}
