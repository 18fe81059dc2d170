// OpenAI realtime transcription provider component.
using System.Collections.Concurrent; using System.IO; using System.Runtime.CompilerServices; using System.Text; using System.Text.Json; using LiveTranslate.Core;
namespace LiveTranslate.Providers.OpenAI;
/// <summary>Speech-aware OpenAI input-audio transcription with bounded finite-input finalization.</summary>
public sealed class OpenAiTranscriptionProvider(IAudioFrameConverterFactory converters,IDiagnosticLog? diagnostics=null,Func<IOpenAiSocket>? socketFactory=null,Func<CancellationToken,Task<string>>? refreshCredential=null,Func<OpenAiDiagnosticContext>?diagnosticContext=null,int inputSampleRate=16000,bool preferNaturalEnglishTurns=false,bool preferShortVietnamesePauses=false):IRealtimeTranscriptionProvider{
/// <summary>
/// Scope label attached to every reconnect snapshot and to every reconnect log entry.
/// </summary>
const string ReconnectScope="transcription_provider_reopen_handshake_not_sustained_recovery";
/// <summary>
/// Reconnect counters are keyed by source language and compared case-insensitively, so "vi-VN" and
/// "VI-vn" share one ReopenMetrics entry. Each entry is read and written only under a lock on that
/// entry.
/// </summary>
readonly ConcurrentDictionary<string,ReopenMetrics>reopenMetrics=new(StringComparer.OrdinalIgnoreCase);
/// <summary>Gets non-secret reconnect counters by stable source-language key.</summary>
public IReadOnlyList<SessionProviderReconnectSnapshot> ReconnectSnapshots=>[.. reopenMetrics.OrderBy(pair=>pair.Key,StringComparer.OrdinalIgnoreCase).Select(pair=>{ lock(pair.Value)return new SessionProviderReconnectSnapshot("openai",AiProviderModelMapping.OpenAI.Transcription,"transcription",null,new SessionProviderReconnectMetrics(pair.Value.Attempts,pair.Value.Established,pair.Value.Failed),ReconnectScope,pair.Key);})];
IAudioFrameConverterFactory converters=converters;IDiagnosticLog?diagnostics=diagnostics;Func<IOpenAiSocket>?socketFactory=socketFactory;Func<CancellationToken,Task<string>>?refreshCredential=refreshCredential;
Func<OpenAiDiagnosticContext>?diagnosticContext=diagnosticContext;bool preferNaturalEnglishTurns=preferNaturalEnglishTurns;bool preferShortVietnamesePauses=preferShortVietnamesePauses;
/// <summary>Gets accepted mono PCM input.</summary>
public PcmFormat InputFormat{get;}= inputSampleRate is 16000 or 24000 ? new(inputSampleRate,1,PcmEncoding.Signed16LittleEndian): throw new ArgumentOutOfRangeException(nameof(inputSampleRate));
/// <summary>Gets capabilities.</summary>
public TranscriptionProviderCapabilities Capabilities{get;}=new(true,100,100,true);
/// <summary>Opens a realtime transcription session.</summary>
/// <param name="credential">Raw OpenAI API key or encoded translation/transcription bundle owned in memory.</param>
/// <param name="setup">Audio transcription setup.</param>
/// <param name="token">Cancellation or timeout token for this operation.</param>
/// <returns>The connected transcription session.</returns>
public async Task<IRealtimeTranscriptionSession>ConnectAsync(string credential,TranscriptionSetup setup,CancellationToken token=default){
// When refreshCredential is supplied, the credential argument is ignored and a freshly fetched
// value is used instead. Either value then goes through ProviderCredentialBundle.Resolve with the
// "stt" key.
var resolvedCredential=ProviderCredentialBundle.Resolve(refreshCredential is null?credential:await refreshCredential(token),"stt");
// Input is converted to 24 kHz mono 16-bit PCM, which matches the rate declared in the
// session.update payload below.
var converter=converters.Create(InputFormat,new PcmFormat(24000,1,PcmEncoding.Signed16LittleEndian),100);
// Keeps vocabulary entries that are non-blank, at most 100 characters long, and free of angle
// brackets and line breaks. Duplicates are then dropped case-insensitively, keeping the first
// spelling, and at most 100 entries are taken. For example, ["Kubernetes","kubernetes"," ","a<b"]
// becomes ["Kubernetes"].
var keywords=setup.CustomVocabulary.Where(item=>!string.IsNullOrWhiteSpace(item)&&item.Length<=100&&item.IndexOfAny(['<','>','\r','\n'])<0).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToArray();
// Longer prompts are cut to their first 2000 characters, so a 2500-character prompt sends 2000.
var prompt=setup.Prompt.Length>2000?setup.Prompt[..2000]:setup.Prompt;
// The setup's source language always overrides whatever language the diagnostic context carried.
var domain=(diagnosticContext?.Invoke()??new("domain",null,null)) with{ SourceLanguage=setup.SourceLanguage};
var socket=socketFactory?.Invoke()??new OpenAiSocket();
var connection=new OpenAiConnection(socket,diagnostics??NullDiagnosticLog.Instance,AiProviderModelMapping.OpenAI.Transcription,domain,null);
// turn_detection is null, so the server does not split turns itself. Turns end only when this
// session sends input_audio_buffer.commit.
var update=new{type="session.update",session=new{type="transcription",audio=new{input=new{format=new{type="audio/pcm",rate=24000},transcription=new{model=AiProviderModelMapping.OpenAI.Transcription,prompt,keywords,languages=new[]{OpenAiLanguageCapabilities.TranscriptionWireCode(setup.SourceLanguage)},delay=setup.Delay},turn_detection=(object?)null}}}};
// The first open for a language is not a reconnect. Opens counts every ConnectAsync call, and each
// later open raises Attempts. For example, a third connect for "vi" moves Opens from 2 to 3 and
// Attempts to 2.
var metrics=reopenMetrics.GetOrAdd(setup.SourceLanguage,_=>new());
bool reopen;lock(metrics){reopen=metrics.Opens++>0;if(reopen)metrics.Attempts++;}
if(reopen)LogReopen(connection,metrics,"provider.transcription_reconnect_attempt");
// Established and Failed are counted only for reopens. On failure the failure kind is logged as
// cancelled_or_timeout or connection, and the exception is rethrown.
try{await connection.OpenAsync(new(ServiceEndpoints.OpenAiRealtime+"/v1/realtime"),resolvedCredential,update,token);
if(reopen){lock(metrics)metrics.Established++;LogReopen(connection,metrics,"provider.transcription_reconnect_connected");}}
catch(Exception failure){if(reopen){lock(metrics)metrics.Failed++;LogReopen(connection,metrics,"provider.transcription_reconnect_failed",failure is OperationCanceledException?"cancelled_or_timeout":"connection");}throw;}
// Short Vietnamese pauses need both the provider flag and the setup flag, plus a primary language
// subtag of "vi" (for example "vi-VN" gives "vi").
bool shortVietnamesePauses=preferShortVietnamesePauses&&setup.PreferShortRecognizedTurns&&setup.SourceLanguage.Split('-')[0].Equals("vi",StringComparison.OrdinalIgnoreCase);
// The logged 300 ms is the same silence threshold the session applies when short Vietnamese pauses
// are active.
connection.Log("provider.transcription_hints_configured",properties:new Dictionary<string,object?>{["keywordCount"]=keywords.Length,["promptCharacters"]=prompt.Length,["shortVietnamesePauseMs"]=shortVietnamesePauses?300:0});
return new TranscriptionSession(connection,converter,new(keywords),setup.PreferShortRecognizedTurns,preferNaturalEnglishTurns&&setup.SourceLanguage.Split('-')[0].Equals("en",StringComparison.OrdinalIgnoreCase),shortVietnamesePauses);}
/// <summary>
/// Holding the metrics lock while logging keeps the three counters consistent with each other.
/// Supplying a failure kind raises the log level to Warning.
/// </summary>
static void LogReopen(OpenAiConnection connection,ReopenMetrics metrics,string name,string?failure=null){lock(metrics)connection.Log(name,failure is null?DiagnosticLogLevel.Information:DiagnosticLogLevel.Warning,new Dictionary<string,object?>{["reconnectAttempts"]=metrics.Attempts,["reconnectConnectionsEstablished"]=metrics.Established,["reconnectConnectionsFailed"]=metrics.Failed,["scope"]=ReconnectScope,["endpoint"]="/v1/realtime",["failureKind"]=failure});}
sealed class ReopenMetrics{public long Opens;public long Attempts;public long Established;public long Failed;}
/// <summary>
/// Splits the continuous audio stream into turns locally, using signal level and timing. Each turn
/// is committed explicitly, and completed transcripts are read back in commit order.
/// </summary>
sealed class TranscriptionSession(OpenAiConnection connection,IAudioFrameConverter converter,TranscriptionCodeFormatter codeFormatter,bool preferShortRecognizedTurns,bool preferNaturalEnglishTurns,bool preferShortVietnamesePauses):IRealtimeTranscriptionSession,ITranscriptionProgressControl{
OpenAiConnection connection=connection;IAudioFrameConverter converter=converter;TranscriptionCodeFormatter codeFormatter=codeFormatter;
bool preferShortRecognizedTurns=preferShortRecognizedTurns,preferNaturalEnglishTurns=preferNaturalEnglishTurns,preferShortVietnamesePauses=preferShortVietnamesePauses;
/// <summary>
/// The millisecond counters describe only the current uncommitted turn. reading, ending and
/// disposing are 0/1 flags accessed with Volatile or Interlocked.
/// </summary>
double turnMilliseconds,silenceMilliseconds,voicedMilliseconds;bool sawSpeech;int reading,ending,disposing;
/// <summary>
/// audioGate serializes sending, progress requests, ending and disposal cleanup. endGate guards
/// endingTask and disposalTask. inputSendFinished completes when the end operation finishes,
/// whether it succeeds or fails, and its continuations never run inline.
/// </summary>
readonly SemaphoreSlim audioGate=new(1,1);readonly object endGate=new();Task? endingTask,disposalTask;readonly TaskCompletionSource inputSendFinished=new(TaskCreationOptions.RunContinuationsAsynchronously);
/// <summary>
/// nextTurn holds audio that arrives after a boundary is decided but before the commit is sent.
/// committedTurns is read by the reader, so it is updated with Interlocked.
/// </summary>
long committedTurns;long turnPcmBytes;bool turnBoundaryPending;bool progressBoundaryPending;readonly List<AudioFrame>nextTurn=[];double nextTurnMilliseconds;
/// <summary>Gets a value indicating whether supports finite input completion.</summary>
public bool SupportsFiniteInputCompletion=>true;public bool?TransportConnected=>connection.TransportConnected;
/// <summary>Converts captured frames and sends them to the transcription stream.</summary>
/// <param name="frame">Frame value for this operation.</param>
/// <param name="token">Cancellation or timeout token for this operation.</param>
public async Task SendAudioAsync(AudioFrame frame,CancellationToken token){ObjectDisposedException.ThrowIf(Volatile.Read(ref disposing)!=0,this);if(Volatile.Read(ref ending)!=0)throw new InvalidOperationException("Luồng nhận dạng OpenAI đã kết thúc.");
 // The linked token makes a send stop when the connection lifetime ends as well as on caller
 // cancellation.
 using var linked=CancellationTokenSource.CreateLinkedTokenSource(token,connection.Lifetime);await audioGate.WaitAsync(linked.Token).ConfigureAwait(false);
 // A cancellation that arrives during a successful send is still surfaced to the caller.
 try{await SendAudioCoreAsync(frame,linked.Token).ConfigureAwait(false); linked.Token.ThrowIfCancellationRequested();return;}
 finally{audioGate.Release();}}
/// <summary>
/// ending is checked again after the gate is acquired, because EndAudioStreamAsync may have started
/// while this call was waiting.
/// </summary>
async Task SendAudioCoreAsync(AudioFrame frame,CancellationToken token){ if(Volatile.Read(ref ending)!=0)throw new InvalidOperationException("Luồng nhận dạng OpenAI đã kết thúc.");
 // The converter may yield zero or several frames per input frame, and empty frames are skipped.
 foreach(var processed in converter.Process(frame)){if(processed.ByteCount==0) continue;
  // After a boundary is decided, new audio is buffered rather than appended. Once at least 100 ms
  // has accumulated, the current turn is committed and the buffered audio starts the next one.
  // With 20 ms frames, the fifth buffered frame triggers the commit. The continue skips the
  // boundary check while buffering.
  if(turnBoundaryPending){nextTurn.Add(processed);nextTurnMilliseconds+=processed.Duration.TotalMilliseconds;if(nextTurnMilliseconds<100)continue;await CommitAsync(token).ConfigureAwait(false);await FlushNextTurnAsync(token).ConfigureAwait(false);}
  else await AppendPacketAsync(processed,token).ConfigureAwait(false);
  // A short pause applies only when the caller prefers short turns and the turn already has at
  // least 1500 ms of voiced audio.
  bool shortPause=preferShortRecognizedTurns&&voicedMilliseconds>=1500;
  // Silence needed: 300 ms for short Vietnamese pauses, 400 ms after a progress request or for a
  // short pause, otherwise 600 ms. By default a boundary needs speech, that silence and a turn of
  // at least 300 ms, or else any 12-second turn. English mode uses 300 or 600 ms of silence, and
  // applies the 12-second limit only to turns with no speech. Example: 2000 ms voiced, short
  // turns, not Vietnamese, 420 ms silence and a 2500 ms turn gives a boundary.
  var silenceRequired=shortPause&&preferShortVietnamesePauses?300:progressBoundaryPending||shortPause?400:600;turnBoundaryPending=preferNaturalEnglishTurns?!sawSpeech&&turnMilliseconds>=12000||sawSpeech&&silenceMilliseconds>=(voicedMilliseconds>=1500?300:600)&&turnMilliseconds>=300:sawSpeech&&silenceMilliseconds>=silenceRequired&&turnMilliseconds>=300||turnMilliseconds>=12000;}}
/// <summary>
/// The packet's bytes and duration are added to the turn only after its append has been sent.
/// </summary>
async Task AppendPacketAsync(AudioFrame packet,CancellationToken token){await connection.SendAsync(new{type="input_audio_buffer.append",audio=Convert.ToBase64String(packet.CopyPcm())},token);turnPcmBytes+=packet.ByteCount;
 // A packet counts as voiced when its RMS level is above -45 dBFS.
 turnMilliseconds+=packet.Duration.TotalMilliseconds;var signal=packet.MeasureSignal();bool voiced=signal.RmsDbfs>-45d;
 // Trailing silence resets on every voiced packet, while voiced time keeps accumulating across
 // gaps. For example, 300 ms voiced followed by 200 ms quiet gives silence 200 and voiced 300.
 sawSpeech|=voiced;if(voiced)voicedMilliseconds+=packet.Duration.TotalMilliseconds;silenceMilliseconds=voiced?0:silenceMilliseconds+packet.Duration.TotalMilliseconds;}
/// <summary>
/// The queue is copied and cleared before appending, so the replayed packets are counted toward the
/// new turn.
/// </summary>
async Task FlushNextTurnAsync(CancellationToken token){var queued=nextTurn.ToArray();nextTurn.Clear();nextTurnMilliseconds=0;foreach(var item in queued)await AppendPacketAsync(item,token).ConfigureAwait(false);}
/// <summary>
/// Empty turns are never committed. A normal commit needs at least 100 ms of audio, while the final
/// commit accepts any positive length, such as 40 ms of trailing audio.
/// </summary>
async Task CommitAsync(CancellationToken token,bool final=false){if(turnMilliseconds<=0||!final&&turnMilliseconds<100)return;
 // The turn count is raised before the commit is sent, so the reader already expects an
 // acknowledgement for it.
 long commitNumber=Interlocked.Increment(ref committedTurns);await connection.SendAsync(new{type="input_audio_buffer.commit"},token);
 // The turn statistics are captured, then all turn state is reset, which also consumes any pending
 // progress request.
 long bytes=turnPcmBytes;double duration=turnMilliseconds;double voiced=voicedMilliseconds;double silence=silenceMilliseconds;turnPcmBytes=0;turnBoundaryPending=false;progressBoundaryPending=false;turnMilliseconds=silenceMilliseconds=voicedMilliseconds=0;sawSpeech=false;
 // Logging errors are swallowed, so a commit that has already been sent is not reported as failed.
 try{connection.Log("provider.transcription_turn_committed",properties:new Dictionary<string,object?>{["sttTurnPcmBytes"]=bytes,["sttTurnDurationMs"]=duration,["sttCommitNumber"]=commitNumber,["sttFinalCommit"]=final?1:0,["sttTurnVoicedMs"]=voiced,["sttTrailingSilenceMs"]=silence});}catch{}}
/// <summary>Allows one explicit boundary at the next shorter pause for audio already containing speech.</summary>
/// <param name="token">Cancellation or timeout token for this operation.</param>
/// <returns>True when the boundary was requested.</returns>
public async Task<bool>RequestProgressAsync(CancellationToken token){
 // Uses the same linked token and gate as sending, so a progress request cannot interleave with a
 // frame being processed.
 using var linked=CancellationTokenSource.CreateLinkedTokenSource(token,connection.Lifetime);
 await audioGate.WaitAsync(linked.Token).ConfigureAwait(false);
 try{ObjectDisposedException.ThrowIf(Volatile.Read(ref disposing)!=0,this);
 // A progress request is refused while ending, while a boundary is already pending, before speech
 // is seen, or when less than 100 ms of audio is buffered. Accepting it lowers the silence
 // threshold for the current turn only.
 if(Volatile.Read(ref ending)!=0||turnBoundaryPending||progressBoundaryPending||!sawSpeech||turnMilliseconds<100)return false;
 progressBoundaryPending=true;return true;}finally{audioGate.Release();}}
/// <summary>Begins exactly one finite-input commit/flush operation with no later source event.</summary>
/// <param name="token">Cancellation or timeout token for this operation.</param>
/// <returns>The completed asynchronous operation.</returns>
public Task EndAudioStreamAsync(CancellationToken token){lock(endGate){ObjectDisposedException.ThrowIf(Volatile.Read(ref disposing)!=0,this);Volatile.Write(ref ending,1);return(endingTask??=EndAudioCoreAsync()).WaitAsync(token);}}
/// <summary>
/// Runs on the connection lifetime rather than the caller's token, so a caller's cancellation only
/// stops that caller from waiting. Buffered next-turn audio is flushed, then the converter tail,
/// then the final commit. The outer finally wakes the reader even when this fails.
/// </summary>
async Task EndAudioCoreAsync(){try{await audioGate.WaitAsync(connection.Lifetime).ConfigureAwait(false);try{await FlushNextTurnAsync(connection.Lifetime).ConfigureAwait(false);foreach(var frame in converter.Finish())await AppendPacketAsync(frame,connection.Lifetime).ConfigureAwait(false);await CommitAsync(connection.Lifetime,true).ConfigureAwait(false);connection.Lifetime.ThrowIfCancellationRequested();return;}finally{audioGate.Release();}}finally{inputSendFinished.TrySetResult();}}
/// <summary>
/// Taking endGate makes a reader that saw inputSendFinished complete wait until EndAudioStreamAsync
/// has stored endingTask.
/// </summary>
Task EndOperation{get{lock(endGate)return endingTask!;}}
/// <summary>
/// Races the next message against end of input. After input ends, it awaits the end operation,
/// which rethrows its failure. If canComplete holds, the pending read is cancelled: an
/// already-received message is still returned, and a cancellation caused only by this step yields
/// null. On any error, the read is cancelled, any document it produced is disposed, and the error
/// is rethrown.
/// </summary>
async Task<JsonDocument?>ReadOrCompleteAsync(Func<bool>canComplete,CancellationToken token){using var receiveCancellation=CancellationTokenSource.CreateLinkedTokenSource(token,connection.Lifetime);var receiving=connection.ReadAsync(receiveCancellation.Token);try{if(await Task.WhenAny(receiving,inputSendFinished.Task).ConfigureAwait(false)==inputSendFinished.Task){await EndOperation.ConfigureAwait(false);if(canComplete()){receiveCancellation.Cancel();try{return await receiving.ConfigureAwait(false);}catch(OperationCanceledException)when(!token.IsCancellationRequested&&!connection.Lifetime.IsCancellationRequested){return null;}}}return await receiving.ConfigureAwait(false);}catch{receiveCancellation.Cancel();try{(await receiving.ConfigureAwait(false))?.Dispose();}catch{}throw;}}
/// <summary>Reads updates asynchronously from this source.</summary>
/// <param name="token">Cancellation or timeout token for this operation.</param>
/// <returns>The asynchronous sequence of results.</returns>
public async IAsyncEnumerable<TranscriptionUpdate>ReadUpdatesAsync([EnumeratorCancellation]CancellationToken token){if(Interlocked.Exchange(ref reading,1)!=0)throw new InvalidOperationException("OpenAI chỉ có một bộ đọc.");
 // OpenAI model completion events are authoritative; a later resume/flush boundary alone must
 // not truncate the final turn before asynchronous transcription has had time to return.
 var commits=new Queue<string>();var seenItems=new HashSet<string>();var completed=new Dictionary<string,string>();var partials=new Dictionary<string,string>();
 // contiguousItems remembers the last 128 delivered item ids, so late duplicate events for them
 // are ignored.
 var contiguousItems=new HashSet<string>();var contiguousOrder=new Queue<string>();long acknowledged=0,delivered=0;
 while(!connection.Lifetime.IsCancellationRequested){token.ThrowIfCancellationRequested();
  // Commits can be acknowledged after their completion. A natural recording end is complete
  // only when every committed utterance already has its final result; mid-session silence and
  // live/replay boundaries are deliberately not terminal events.
  if(inputSendFinished.Task.IsCompleted){await EndOperation.ConfigureAwait(false);var naturalCount=Interlocked.Read(ref committedTurns);if(acknowledged>naturalCount)throw connection.InvalidPayload("transcription_final_commit_count");
   // The stream ends only when every sent commit is both acknowledged and delivered. Any leftover
   // pending, completed or partial entry then means the item ids did not match.
   if(acknowledged==naturalCount&&delivered==naturalCount){
    if(commits.Count!=0||completed.Count!=0||partials.Count!=0)throw connection.InvalidPayload("transcription_final_item_identity");
    yield break;}}
  // This is the same end check, evaluated after input ends while a read is still outstanding.
  using var root=await ReadOrCompleteAsync(()=>{long current=Interlocked.Read(ref committedTurns);if(acknowledged>current)throw connection.InvalidPayload("transcription_final_commit_count");
   if(acknowledged!=current||delivered!=current)return false;if(commits.Count!=0||completed.Count!=0||partials.Count!=0)throw connection.InvalidPayload("transcription_final_item_identity");
   // A null root means the read was cancelled because every turn had been delivered.
   return true;},token).ConfigureAwait(false);if(root is null)yield break;var envelope=root.RootElement;var type=OpenAiConnection.Type(root);string?itemId=null;bool ready=false;
  if(type is "input_audio_buffer.committed"or "conversation.item.input_audio_transcription.delta"or "conversation.item.input_audio_transcription.completed"){
   // Every turn event must carry a non-blank item_id of at most 256 characters.
   var item=ReadString(envelope,"item_id",256);if(string.IsNullOrWhiteSpace(item))throw new InvalidDataException("OpenAI trả mã lượt nói không hợp lệ.");
   if(contiguousItems.Contains(item))continue;
   // Repeated committed events for the same pending item count once. ready is set when the item
   // becomes the only pending commit, so its earlier partial can be shown.
   if(type=="input_audio_buffer.committed"){if(seenItems.Add(item)){acknowledged++;commits.Enqueue(item);ready=commits.Count==1;}
    connection.Log("provider.transcription_acknowledged",properties:new Dictionary<string,object?>{["pendingTurns"]=commits.Count});}
   else if(type=="conversation.item.input_audio_transcription.delta"&&!completed.ContainsKey(item)){var updated=partials.GetValueOrDefault(item)+ReadString(envelope,"delta",16000);
    // Deltas are concatenated per item, and a missing entry starts from null, which joins as an
    // empty string. The running text is capped at 16000 characters, and deltas that arrive after
    // completion are ignored.
    if(updated.Length>16000)throw new InvalidDataException("OpenAI trả lượt nói vượt giới hạn.");partials[item]=updated;itemId=item;}
   else if(type=="conversation.item.input_audio_transcription.completed"){var transcript=ReadString(envelope,"transcript",16000);
    // The first completed event for an item wins, and usage is logged only once. The item's
    // partial text is dropped either way.
    if(completed.TryAdd(item,transcript)){connection.Log("provider.transcription_completed_received",properties:new Dictionary<string,object?>{["characters"]=transcript.Length,["empty"]=string.IsNullOrWhiteSpace(transcript),["pendingTurns"]=commits.Count});
     var usage=OpenAiUsageMetadata.Read(envelope);if(usage.Count>0)connection.Log("provider.usage",properties:usage);}
    partials.Remove(item);}}
  else if(type is "conversation.item.input_audio_transcription.failed")throw new IOException("OpenAI không nhận dạng được lượt nói này.");
  // More than 64 entries in any pending map aborts reading.
  if(commits.Count>64||completed.Count>64||partials.Count>64)throw new IOException("OpenAI trả kết quả nhận dạng quá chậm.");
  // Finals are delivered strictly in commit order. With commits A then B, a completed B waits
  // until A completes, and then A and B are yielded in one pass.
  while(commits.TryPeek(out var completedCommit)&&completed.Remove(completedCommit,out var finalTranscript)){
   // A delivered id moves into a 128-entry FIFO that blocks later duplicates.
   commits.Dequeue();seenItems.Remove(completedCommit);partials.Remove(completedCommit);contiguousItems.Add(completedCommit);contiguousOrder.Enqueue(completedCommit);if(contiguousOrder.Count>128)contiguousItems.Remove(contiguousOrder.Dequeue());ready=true;
   var formatted=codeFormatter.Format(finalTranscript,out int formatChanges);if(formatChanges>0)connection.Log("provider.transcription_code_format_normalized",properties:new Dictionary<string,object?>{["formatChanges"]=formatChanges});
   connection.Log("provider.transcription_final_delivered",properties:new Dictionary<string,object?>{["characters"]=formatted.Length,["empty"]=string.IsNullOrWhiteSpace(formatted),["pendingTurns"]=commits.Count});delivered++;yield return new TranscriptionUpdate(formatted,true,completedCommit);}
  // The head turn's partial is yielded when that turn just reached the head or this event updated
  // it. The continue skips the single-partial fallback below.
  if(commits.TryPeek(out var current)&&(ready||current==itemId)&&partials.TryGetValue(current,out var partial)&&partial.Length>0){yield return new TranscriptionUpdate(codeFormatter.Format(partial,out _),false,current);continue;}
  // When every committed turn is acknowledged, nothing is queued and a single partial result
  // remains, that partial is surfaced as progress.
  if(commits.Count!=0||completed.Count!=0||partials.Count!=1||acknowledged!=Interlocked.Read(ref committedTurns))continue;var aliased=partials.First();if(!ready&&aliased.Key!=itemId||aliased.Value.Length<=0)continue;yield return new TranscriptionUpdate(codeFormatter.Format(aliased.Value,out _),false,aliased.Key);}
 // When the lifetime ends the loop exits by throwing cancellation rather than finishing quietly.
 token.ThrowIfCancellationRequested();connection.Lifetime.ThrowIfCancellationRequested();}
/// <summary>
/// A missing field, a non-string value or an overlong value throws, while an empty string is
/// accepted.
/// </summary>
static string ReadString(JsonElement root,string field,int maxLength)=>root.TryGetProperty(field,out var value)&&value.ValueKind==JsonValueKind.String&&value.GetString() is {} text&&text.Length<=maxLength?text:throw new InvalidDataException("OpenAI trả kết quả nhận dạng không hợp lệ.");
/// <summary>Releases OpenAI transcription transport.</summary>
/// <returns>The completed asynchronous operation.</returns>
public ValueTask DisposeAsync(){lock(endGate){Volatile.Write(ref disposing,1);Volatile.Write(ref ending,1);return new(disposalTask??=DisposeCoreAsync());}}
/// <summary>
/// The connection is disposed first. Then any end operation is awaited with its failure ignored,
/// and buffered audio is cleared under the gate so that no send is mid-way.
/// </summary>
async Task DisposeCoreAsync(){try{await connection.DisposeAsync().ConfigureAwait(false);}
 finally{Task? operation;lock(endGate)operation=endingTask;if(operation is not null)try{await operation.ConfigureAwait(false);}catch{}
  // This wait has no token, so disposal always waits for the current holder of the gate.
  await audioGate.WaitAsync().ConfigureAwait(false);try{nextTurn.Clear();nextTurnMilliseconds=0;}
  finally{audioGate.Release();}}}}
}
