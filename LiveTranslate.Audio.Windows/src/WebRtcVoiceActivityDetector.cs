/*
 * Runs voice activity detection on 10 ms audio frames through four functions exported by a native
 * module, and publishes the latest decision as a snapshot that callers poll. Attach resolves the
 * exports and creates a native owner. When any step fails, it still returns a detector, whose
 * snapshot carries the failure reason and whose Process does nothing. Process checks each frame
 * and converts it to 16-bit samples, first resampling 24 kHz input to 16 kHz. ProcessPcm passes
 * full frames to the native code, while Reset and Dispose clear the shared buffers and counters.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using LiveTranslate.Core;
using NAudio.Dsp;

namespace LiveTranslate.Audio.Windows;
internal sealed class WebRtcVoiceActivityDetector:IDisposable
{
  readonly nint owner;readonly Destroy destroy;readonly ResetNative reset;readonly ProcessNative process;readonly int rate,inputRate;
  readonly WdlResampler? analysisResampler;
  int analysisPending;
  readonly short[] pcm;long epoch,frames,pendingTimestamp,pendingFrames;bool pending,pendingDecision,disposed;
  NativeVoiceActivity snapshot;
  /// <summary>
  /// Decisions from ProcessPcm are held in the pending fields and only turned into a snapshot when
  /// this is read. The sixth argument is true while fewer than 50 frames have been counted: a
  /// decision staged at frame 20 sets it, one at frame 60 does not.
  /// </summary>
  public NativeVoiceActivity Snapshot{get{if(pending){pending=false;
    snapshot=new(true,null,epoch,pendingTimestamp,pendingFrames,pendingFrames<50,pendingDecision,2);}return snapshot;}}
  readonly float[] analysisOutput=[];
  /// <summary>
  /// Only 24 kHz input is analysed at another rate (16 kHz); every other rate goes to the native
  /// code unchanged.
  /// </summary>
  internal WebRtcVoiceActivityDetector(int rate,nint owner=0,Destroy? destroy=null,
    ResetNative? reset=null,ProcessNative? process=null,string? unavailable=null)
  {inputRate=rate;this.rate=rate==24_000?16_000:rate;this.owner=owner;this.destroy=destroy!;this.reset=reset!;this.process=process!;
    // Holds one 10 ms frame at the analysis rate, e.g. 160 samples for 16 kHz. It is empty when
    // there is no native owner.
    pcm=owner==0?[]:new short[this.rate/100];
    if(owner!=0&&inputRate==24_000)
    {analysisResampler=new WdlResampler();
      analysisResampler.SetMode(true,2,false,64,32);
      analysisResampler.SetFilterParms();analysisResampler.SetFeedMode(true);
      analysisResampler.SetRates(inputRate,this.rate);
      analysisOutput=new float[256];
    }
    snapshot=new(owner!=0,unavailable,0,null,0,owner!=0,null,2);}
  /// <summary>
  /// An unsupported rate, a zero module, any missing export or a zero owner from create each give a
  /// detector without native state, told apart only by the unavailable reason.
  /// </summary>
  public static WebRtcVoiceActivityDetector Attach(nint module,int rate)
  {if(rate is not (8_000 or 16_000 or 24_000 or 32_000 or 48_000))
    return new(rate,unavailable:"NativeVadFormatUnsupported");
    if(module==0||!NativeLibrary.TryGetExport(module,"livetranslate_webrtc_vad_create_v1",out var createExport)
      ||!NativeLibrary.TryGetExport(module,"livetranslate_webrtc_vad_destroy_v1",out var destroyExport)
    ||!NativeLibrary.TryGetExport(module,"livetranslate_webrtc_vad_reset_v1",out var resetExport)
    ||!NativeLibrary.TryGetExport(module,"livetranslate_webrtc_vad_process_v1",out var processExport))
    return new(rate,unavailable:"NativeVadExtensionUnavailable");
    var create=Marshal.GetDelegateForFunctionPointer<Create>(createExport);
    var destroy=Marshal.GetDelegateForFunctionPointer<Destroy>(destroyExport);var reset=Marshal.GetDelegateForFunctionPointer<ResetNative>(resetExport);
    var process=Marshal.GetDelegateForFunctionPointer<ProcessNative>(processExport);var owner=create(2);
    return owner==0?new(rate,unavailable:"NativeVadOwnerUnavailable"):new(rate,owner,destroy,reset,process);}
  public void Process(ReadOnlySpan<float> output)
  {ObjectDisposedException.ThrowIf(disposed,this);
    if(process is null)return;
    // Callers must pass exactly 10 ms of input, e.g. 480 samples at 48 kHz. Any other length
    // invalidates the snapshot and drops the frame.
    if(output.Length!=inputRate/100){Invalidate("NativeVadFormatInvalid");return;}
    foreach(var sample in output)if(!float.IsFinite(sample)){Invalidate("NativeVadPcmInvalid");return;}
    if(analysisResampler is not null)
    {var produced=analysisResampler.ResamplePrepare(output.Length,1,out var input,out var inputOffset);
      if(produced!=output.Length){Invalidate("NativeVadAnalysisBufferInvalid");return;}
      output.CopyTo(input.AsSpan(inputOffset,produced));
      var generated=analysisResampler.ResampleOut(analysisOutput,0,produced,analysisOutput.Length,1);
      // Resampled output does not line up with frame boundaries, so samples build up in pcm across
      // calls, and each time 160 have gathered, ProcessPcm runs on them.
      for(var index=0;index<generated;index++)
      {pcm[analysisPending++]=Quantize(analysisOutput[index]);if(analysisPending==pcm.Length){analysisPending=0;ProcessPcm();}}
      return;}
    for(var index=0;index<output.Length;index++)pcm[index]=Quantize(output[index]);
    ProcessPcm();}
  /// <summary>
  /// Scales to 16-bit range; 1.0 becomes 32768 and is clamped to 32767, while -1.0 gives -32768
  /// exactly.
  /// </summary>
  static short Quantize(float sample)=>(short)Math.Clamp(MathF.Round(Math.Clamp(sample,-1f,1f)*32_768),short.MinValue,short.MaxValue);
  unsafe void ProcessPcm()
  {int status,decision;fixed(short*data=pcm)status=process!(owner,rate,(nint)data,(uint)pcm.Length,out decision);
    if(status!=0||decision is not (0 or 1)){Invalidate("NativeVadReadFailed");return;}
    frames++;
    // Only the first decision and every 20th after it are staged, one per 200 ms of analysed
    // audio. The other frames are still fed to the native detector.
    if(frames!=1&&frames%20!=0)return;
    pendingDecision=decision==1;pendingTimestamp=Stopwatch.GetTimestamp();pendingFrames=frames;pending=true;}
  /// <summary>
  /// Clearing pending stops a staged decision from replacing the failure on the next read. A
  /// repeated reason leaves the existing snapshot, including its frame count, as it was.
  /// </summary>
  void Invalidate(string reason){pending=false;if(snapshot.UnavailableReason!=reason)
      snapshot=new(owner!=0,reason,epoch,null,frames,true,null,2);}
  /// <summary>
  /// The epoch increment sets apart snapshots taken after the reset. A nonzero result from the
  /// native reset is reported, and without a native owner the earlier unavailable reason is kept.
  /// </summary>
  public void Reset(){ObjectDisposedException.ThrowIf(disposed,this);epoch++;frames=0;pending=false;analysisPending=0;Array.Clear(pcm);analysisResampler?.Reset(0);Array.Clear(analysisOutput);string? unavailableReason=reset is not null&&reset(owner)!=0?"NativeVadResetFailed":owner==0?snapshot.UnavailableReason:null;snapshot=new(owner!=0,unavailableReason,epoch,null,0,owner!=0,null,2);}
  /// <summary>
  /// Repeat calls return early, so the native owner is destroyed at most once.
  /// </summary>
  public void Dispose(){if(disposed)return;disposed=true;pending=false;analysisPending=0;Array.Clear(pcm);Array.Clear(analysisOutput);
    snapshot=new(false,"Disposed",epoch,null,frames,false,null,2);
    if(owner!=0)destroy(owner);}
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate nint Create(int mode);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate void Destroy(nint owner);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate int ProcessNative(nint owner,int rate,nint pcm,
    uint samples,out int decision);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate int ResetNative(nint owner);
}
