/*
 * Records a stream of PCM audio frames as a series of WAV segment files in a new per-recording
 * folder, with a JSON manifest listing the segments and gaps. CreateAsync makes the folder and
 * writes the first manifest. WriteAsync checks each frame and starts a new segment when the
 * sequence or sample index breaks, the format changes, or the current segment is full. Segments
 * are written as .partial.wav files and renamed when they are closed. CompleteAsync closes the
 * last segment and marks the manifest Completed; DisposeAsync marks it Interrupted otherwise. Any
 * failure during a write or completion sets the faulted flag, after which both calls throw.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ClosedXML.Excel;
using LiveTranslate.Core;
using LiveTranslate.Providers.OpenAI;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
namespace LiveTranslate.Infrastructure;
public sealed record OpenedRecordingSink(IRecordingFrameSink Sink, string DirectoryPath);

public sealed class SegmentedWaveRecordingSink : IRecordingFrameSink, IAsyncDisposable
{
    private readonly Guid streamId;
    private readonly AudioGeneration generation;
    private readonly List<Segment> segments = [];
    private readonly List<Gap> gaps = [];
    private readonly long segmentLimit;
    private readonly object disposalGate=new();
    private Pcm16WaveWriter? writer;
    private long? previousSequence,previousEndSample;
    private bool complete,disposed,faulted;
    private Task? disposal;

    public string DirectoryPath { get; }
    private SegmentedWaveRecordingSink(string directory,Guid streamId,AudioGeneration generation,long limit)
    { DirectoryPath=directory;this.streamId=streamId;this.generation=generation;segmentLimit=limit; }

    public static async Task<SegmentedWaveRecordingSink> CreateAsync(string selectedFolder,Guid streamId,AudioGeneration generation,long maxSegmentBytes=1000000000,CancellationToken token=default)
    {
        if(streamId==Guid.Empty||generation.Session<0||generation.Stream<0||maxSegmentBytes<4||maxSegmentBytes>4294967259L)
            throw new ArgumentOutOfRangeException(nameof(maxSegmentBytes));
        string root=Path.GetFullPath(selectedFolder); if(!Directory.Exists(root)) throw new DirectoryNotFoundException("Selected recording folder does not exist."); token.ThrowIfCancellationRequested();
        // The "N" format gives 32 hex digits with no dashes, so every call creates a new, separate
        // directory under the chosen root.
        string directory=Path.Combine(root,"recording-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
        var sink=new SegmentedWaveRecordingSink(directory,streamId,generation,maxSegmentBytes); await sink.SaveManifestAsync("Recording",token); return sink;
    }
    public async Task WriteAsync(AudioFrame frame,CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(disposed,this); if(complete||faulted)throw new InvalidOperationException("Recording is closed.");
        try
        {
            // Sequence numbers must strictly increase. Skipped numbers are allowed, but they are
            // recorded as gaps below.
            if(frame.StreamId!=streamId||frame.Generation!=generation||(previousSequence is long previous&&frame.Sequence<=previous))
                throw new ArgumentException("Recording frame identity or order mismatch.",nameof(frame));
            if(frame.ByteCount>segmentLimit)throw new ArgumentException("A recording frame exceeds the segment limit.",nameof(frame));
            // Example: the previous frame had sequence 7 and ended at sample 4800. A frame with
            // sequence 8 starting at 4800 continues the segment. Sequence 9, or a start at 5000,
            // records a gap and forces a new segment.
            bool discontinuity=previousSequence is long p&&(frame.Sequence!=p+1||frame.SourceSampleIndex!=previousEndSample);
            if(discontinuity){ if(gaps.Count>=4096)throw new IOException("Recording gap metadata limit reached."); gaps.Add(new(previousSequence!.Value,frame.Sequence,previousEndSample!.Value,frame.SourceSampleIndex)); }
            if(writer is not null&&(discontinuity||segments[^1].Format!=frame.Format)) await CloseSegmentAsync(token);
            if(writer is null) await OpenSegmentAsync(frame,token);
            // A full writer gets exactly one retry in a fresh segment. Because the frame is no
            // larger than segmentLimit, a second refusal is treated as an I/O error.
            if(!await writer!.TryWriteAsync(frame,token)){await CloseSegmentAsync(token);await OpenSegmentAsync(frame,token);if(!await writer!.TryWriteAsync(frame,token))throw new IOException("Frame cannot fit in a WAV segment.");}
            // checked turns an overflowing end sample into an exception, which the catch below
            // turns into a faulted sink.
            segments[^1].Samples+=frame.SampleCount; previousSequence=frame.Sequence; previousEndSample=checked(frame.SourceSampleIndex+frame.SampleCount);
        }catch{faulted=true;throw;}
    }
    private async Task OpenSegmentAsync(AudioFrame frame,CancellationToken token)
    {
        if(segments.Count>=10000)throw new IOException("Recording segment limit reached.");
        // The count is zero-padded to five digits, for example segment-00001.partial.wav for the
        // first segment. CreateNew throws rather than overwrite an existing file.
        string name=$"segment-{segments.Count+1:00000}.partial.wav";
        var file=new FileStream(Path.Combine(DirectoryPath,name),FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read,bufferSize:65536,options:FileOptions.Asynchronous);
        // If the WAV header cannot be set up, the stream is closed here, because no writer owns it
        // yet.
        try{writer=await Pcm16WaveWriter.CreateAsync(file,frame.Format,segmentLimit,false,token);}catch{await file.DisposeAsync();throw;}
        // The entry is added only after the writer exists, so segments[^1] always describes the
        // segment that writer is filling.
        segments.Add(new(){File=name,Format=frame.Format,FirstSequence=frame.Sequence,StartTimestamp=frame.MonotonicTimestamp,StartSampleIndex=frame.SourceSampleIndex});await SaveManifestAsync("Recording",token);
    }
    private async Task CloseSegmentAsync(CancellationToken token)
    {
        if(writer is null)return; await writer.CompleteAsync(token); await writer.DisposeAsync(); writer=null;
        // The .partial suffix is dropped only after the writer has completed, so a file named .wav
        // has been finalized.
        var segment=segments[^1]; string final=segment.File.Replace(".partial.wav",".wav",StringComparison.Ordinal);
        File.Move(Path.Combine(DirectoryPath,segment.File),Path.Combine(DirectoryPath,final),false); segment.File=final; segment.Complete=true;await SaveManifestAsync("Recording",token);
    }
    public async Task CompleteAsync(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(disposed,this); if(complete)return;
        if(faulted)throw new InvalidOperationException("Failed recording cannot be marked complete.");
        try{await CloseSegmentAsync(token);await SaveManifestAsync("Completed",token);complete=true;}
        catch{faulted=true;throw;}
    }
    private async Task SaveManifestAsync(string state,CancellationToken token)
    {
        string temp=Path.Combine(DirectoryPath,"manifest.tmp");
        byte[] json=JsonSerializer.SerializeToUtf8Bytes(new{Version=1,State=state,SessionId=streamId,Generation=generation,TimestampTicksPerSecond=Stopwatch.Frequency,Segments=segments,Gaps=gaps},new JsonSerializerOptions{WriteIndented=true});
        // The JSON is written to a temp file and then moved over manifest.json, so the manifest is
        // replaced in a single rename.
        await File.WriteAllBytesAsync(temp,json,token);File.Move(temp,Path.Combine(DirectoryPath,"manifest.json"),true);
    }
    public ValueTask DisposeAsync()
    {
        lock(disposalGate)
        {
            // The same disposal task is reused, so repeated calls share one cleanup. A new one
            // starts only if none exists or the last one failed or was cancelled.
            if(disposal is not{IsFaulted:false,IsCanceled:false})disposal=DisposeCoreAsync();
            return new(disposal);
        }
    }
    private async Task DisposeCoreAsync()
    {
        disposed=true;
        if(writer is not null){await writer.DisposeAsync();writer=null;}
        // The Interrupted state is written without a cancellation token, so a recording that was
        // never completed is still marked as such.
        if(!complete)await SaveManifestAsync("Interrupted",CancellationToken.None);
    }
    private sealed record Gap(long PreviousSequence,long NextSequence,long PreviousEndSample,long NextStartSample);
    /// <summary>
    /// Serialized into the manifest. File, Samples and Complete change while the segment is open;
    /// the rest are fixed when it starts.
    /// </summary>
    private sealed class Segment
    {
        public required string File{get;set;}
        public required PcmFormat Format{get;init;}
        public long FirstSequence{get;init;}
        public long StartTimestamp{get;init;}
        public long StartSampleIndex{get;init;}
        public long Samples{get;set;}
        public bool Complete{get;set;}
    }
}
