/*
 * Keeps a diagnostic log on disk as JSON lines under a root folder. Callers' entries are cleaned
 * of sensitive keys and values on the calling thread, then placed on a bounded queue. A single
 * background loop drains the queue into files grouped by year and month, starting a new file on a
 * date change or when the size limit is reached. Each closed file is gzip-compressed, and archives
 * are pruned by age and total size. Writer failures, maintenance failures and dropped entries are
 * exposed through Health, and HealthChanged fires on the first occurrence of each.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LiveTranslate.Core;
using IoPath=System.IO.Path;

namespace LiveTranslate.Infrastructure;

public sealed partial class PersistentDiagnosticLog:IDiagnosticLog,IDiagnosticLogHealth,IDisposable,IAsyncDisposable{
private readonly string root;
private readonly long maximumFileBytes;
/// <summary>
/// Many threads may write to this queue, but only WriteLoopAsync reads from it; its capacity of
/// 8192 limits how many entries can be waiting.
/// </summary>
private readonly Channel<Entry> queue;
private readonly Task writer;
/// <summary>
/// Called once per new log file; the public constructor opens with CreateNew, so an existing path
/// throws instead of being overwritten.
/// </summary>
private readonly Func<string,Stream> openOutput;
private readonly TimeSpan synchronousDisposeTimeout;
private readonly int processId=Environment.ProcessId;
/// <summary>
/// A fresh value for each log instance, written into every entry next to the process id.
/// </summary>
private readonly string processInstanceId=Guid.NewGuid().ToString("N");
// A non-finite number, such as a ratio over a zero count, is written as the string "NaN" or "Infinity".
private static readonly JsonSerializerOptions SerializerOptions=new(){NumberHandling=System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals};
/// <summary>
/// The three flags are 0 or 1 and change only through Interlocked; droppedEntries counts entries
/// the queue refused.
/// </summary>
private int disposed;long droppedEntries;int writerFailed;int maintenanceFailed;
public DiagnosticLogHealth Health=>new(Volatile.Read(ref writerFailed)!=0,Volatile.Read(ref maintenanceFailed)!=0,Interlocked.Read(ref droppedEntries));
public event Action<DiagnosticLogHealth>? HealthChanged;
/// <summary>
/// A handler that throws is ignored, so a subscriber cannot break writing or disposal.
/// </summary>
private void NotifyHealth(){try{HealthChanged?.Invoke(Health);}catch{}}
/// <summary>
/// Exchange returns the previous value, so handlers hear only the first change from 0 to 1 and
/// never a later repeat.
/// </summary>
private void MarkWriterFailed(){if(Interlocked.Exchange(ref writerFailed,1)==0)NotifyHealth();}
private void MarkMaintenanceFailed(){if(Interlocked.Exchange(ref maintenanceFailed,1)==0)NotifyHealth();}
private readonly TimeSpan retentionAge;
private readonly long maximumArchiveBytes;
/// <summary>
/// Defaults are 10 MiB per file, 100 MiB of archives, 30 days of retention and a two-second wait in
/// Dispose.
/// </summary>
public PersistentDiagnosticLog(string root,long maximumFileBytes=10_485_760,TimeSpan? retentionAge=null,long maximumArchiveBytes=104_857_600):this(root,maximumFileBytes,static path=>new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read,65_536,FileOptions.Asynchronous),TimeSpan.FromSeconds(2),retentionAge,maximumArchiveBytes){}
internal PersistentDiagnosticLog(string root,long maximumFileBytes,Func<string,Stream> openOutput,TimeSpan synchronousDisposeTimeout,TimeSpan? retentionAge=null,long maximumArchiveBytes=104_857_600){
// Files must allow at least 64 KiB.
ArgumentException.ThrowIfNullOrWhiteSpace(root);if(maximumFileBytes<65_536)throw new ArgumentOutOfRangeException(nameof(maximumFileBytes));
this.root=IoPath.GetFullPath(root);this.maximumFileBytes=maximumFileBytes;
ArgumentNullException.ThrowIfNull(openOutput);if(synchronousDisposeTimeout<=TimeSpan.Zero)throw new ArgumentOutOfRangeException(nameof(synchronousDisposeTimeout));
this.openOutput=openOutput;this.synchronousDisposeTimeout=synchronousDisposeTimeout;
this.retentionAge=retentionAge??TimeSpan.FromDays(30);if(this.retentionAge<=TimeSpan.Zero||maximumArchiveBytes<=0)throw new ArgumentOutOfRangeException(nameof(retentionAge));this.maximumArchiveBytes=maximumArchiveBytes;
// FullMode Wait only affects WriteAsync; Write uses TryWrite, which returns false when the queue
// is full, so the caller never blocks and the entry is dropped.
queue=Channel.CreateBounded<Entry>(new BoundedChannelOptions(8192){SingleReader=true,SingleWriter=false,FullMode=BoundedChannelFullMode.Wait});
writer=Task.Run(WriteLoopAsync);
}
/// <summary>
/// The level is ignored: logging stays on until disposal or a writer failure, and both of those are
/// permanent.
/// </summary>
public bool IsEnabled(DiagnosticLogLevel level)=>Volatile.Read(ref disposed)==0&&Volatile.Read(ref writerFailed)==0;
public void Write(DiagnosticLogLevel level,string eventName,IReadOnlyDictionary<string,object?>? properties=null,Exception? exception=null){
if(!IsEnabled(level))return;
// A name must be 1 to 96 lowercase letters, digits, '_', '.' or '-', so for example
// "Session.Start" is replaced by the fixed name.
var safeEventName=eventName!=null&&EventNamePattern().IsMatch(eventName)?eventName:"diagnostic.invalid_event_name";
// Every invalid key becomes "invalidProperty", so several of them collapse into one, where the
// last value wins; values are checked against the caller's original key.
var safeProperties=new Dictionary<string,object?>(StringComparer.Ordinal);if(properties!=null)foreach(var pair in properties)safeProperties[SafePropertyName(pair.Key)]=SanitizeValue(pair.Key,pair.Value);
var entry=new Entry(DateTimeOffset.UtcNow,Environment.CurrentManagedThreadId,level,safeEventName,safeProperties,exception?.GetType().FullName,exception?.HResult,exception==null?null:Redact(exception.Message),exception==null?null:Redact(exception.StackTrace??""));
// The drop count is kept on every failure, but handlers are told only when it first reaches 1.
if(!queue.Writer.TryWrite(entry)&&Interlocked.Increment(ref droppedEntries)==1)NotifyHealth();
}
private async Task WriteLoopAsync(){
StreamWriter? output=null;string? activePath=null;DateOnly activeDate=default;int sequence=0,entriesSinceFlush=0;long activeBytes=0;var lastFlush=Stopwatch.StartNew();
try{
// A root that is a reparse point is refused; the throw reaches the catch below and disables
// logging.
Directory.CreateDirectory(root);if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new IOException("Diagnostic log root is a reparse point.");
// Leftover .jsonl files from earlier runs are compressed before the first new file is opened.
ArchiveOrphanedLogs();PruneArchives();
// The same pending wait is reused, so the one-second idle race below does not lose a read
// notification.
var pendingRead=queue.Reader.WaitToReadAsync().AsTask();
while(true){
// While a file is open and nothing arrives within a second, buffered text is flushed to disk and
// the same wait is raced again.
if(output!=null&&!pendingRead.IsCompleted&&await Task.WhenAny(pendingRead,Task.Delay(TimeSpan.FromSeconds(1))).ConfigureAwait(false)!=pendingRead){await output.FlushAsync().ConfigureAwait(false);entriesSinceFlush=0;lastFlush.Restart();continue;}
// This is false only after the queue is completed and empty, which is how disposal ends the loop.
if(!await pendingRead.ConfigureAwait(false))break;
while(queue.Reader.TryRead(out var entry)){
var date=DateOnly.FromDateTime(entry.Timestamp.LocalDateTime);var line=Serialize(entry);var lineBytes=Encoding.UTF8.GetByteCount(line)+2;
// Roll to a new file when none is open, when the local date of the entry changes, or when the line
// plus two bytes for the newline would pass the size limit. For example, with the 10,485,760
// default and 10,485,700 bytes already written, a 100-byte line starts a new file. The bytes are
// counted here rather than read from the stream, whose length lags the writer's buffered text.
if(output==null||date!=activeDate||activeBytes+lineBytes>maximumFileBytes){
// The finished file is flushed and closed before Compress, which needs to read it in full.
if(output!=null){await output.FlushAsync().ConfigureAwait(false);output.Dispose();Compress(activePath!);PruneArchives();}
// The sequence counts files for this instance and fills the three-digit part of the name.
activeDate=date;activePath=CreatePath(entry.Timestamp,sequence++);output=new StreamWriter(openOutput(activePath),new UTF8Encoding(false));activeBytes=0;entriesSinceFlush=0;lastFlush.Restart();
}
// A flush happens on any Warning or higher, every 50 entries, or once a second has passed since
// the last flush.
await output.WriteLineAsync(line).ConfigureAwait(false);activeBytes+=lineBytes;if(entry.Level>=DiagnosticLogLevel.Warning||++entriesSinceFlush>=50||lastFlush.Elapsed>=TimeSpan.FromSeconds(1)){await output.FlushAsync().ConfigureAwait(false);entriesSinceFlush=0;lastFlush.Restart();}
}
pendingRead=queue.Reader.WaitToReadAsync().AsTask();
}
// The dropped count is recorded only when a file is open; if no entry was ever written, it is not
// recorded at all.
var dropped=Interlocked.Read(ref droppedEntries);if(dropped>0&&output!=null)await output.WriteLineAsync(Serialize(new Entry(DateTimeOffset.UtcNow,Environment.CurrentManagedThreadId,DiagnosticLogLevel.Information,"diagnostic.entries_dropped",new Dictionary<string,object?>{["count"]=dropped},null,null,null,null))).ConfigureAwait(false);
}catch{MarkWriterFailed();}finally{
// Each step is guarded on its own, so a failed flush still lets the stream be disposed.
if(output!=null){try{await output.FlushAsync().ConfigureAwait(false);}catch{MarkWriterFailed();}try{output.Dispose();}catch{MarkWriterFailed();}}
// The active file is compressed even after a failure, so a normal shutdown leaves only .gz files.
if(activePath!=null)Compress(activePath);PruneArchives();
}
}
private string Serialize(Entry entry){
var payload=new Dictionary<string,object?>(StringComparer.Ordinal){
["timestampUtc"]=entry.Timestamp.ToString("O"),["level"]=entry.Level.ToString(),["event"]=entry.EventName,["processId"]=processId,["processInstanceId"]=processInstanceId,["threadId"]=entry.ThreadId,["properties"]=entry.Properties
};
// The exception object is added only when an exception was passed to Write.
if(entry.ExceptionType!=null)payload["exception"]=new Dictionary<string,object?>{["type"]=entry.ExceptionType,["hResult"]=entry.HResult,["message"]=entry.ExceptionMessage,["stack"]=entry.ExceptionStack};
return System.Text.Json.JsonSerializer.Serialize(payload,SerializerOptions);
}
private string CreatePath(DateTimeOffset timestamp,int sequence){
// Folders are named from local time, the same clock used for the rollover date.
var directory=IoPath.Combine(root,timestamp.LocalDateTime.ToString("yyyy"),timestamp.LocalDateTime.ToString("MM"));Directory.CreateDirectory(directory);
// Sequence 7 becomes "007", and the name matches OwnedArchivePattern once ".gz" is added.
var stem=$"{timestamp.LocalDateTime:yyyyMMdd-HHmmss}-{processId}-{sequence:D3}";var candidate=IoPath.Combine(directory,stem+".jsonl");
// If the name already exists, raw or compressed, it becomes stem-01.jsonl, stem-02.jsonl and so
// on.
for(int id=1;File.Exists(candidate)||File.Exists(candidate+".gz");id++)candidate=IoPath.Combine(directory,$"{stem}-{id:D2}.jsonl");
return candidate;
}
// Crash-recovery path for runtime logs left behind by an earlier process.
private void ArchiveOrphanedLogs(){
try{
foreach(var path in Directory.EnumerateFiles(root,"*.jsonl",SafeEnumeration())){
// The exclusive open fails while any other handle is open, so a file still in use is skipped
// rather than compressed.
try{using(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.None)){}}catch(IOException){continue;}
Compress(path);
}
}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException)
{MarkMaintenanceFailed();}
}
/// <summary>
/// Recursion skips reparse points; with IgnoreInaccessible off, access errors throw and are counted
/// as maintenance failures by the callers.
/// </summary>
private static EnumerationOptions SafeEnumeration()=>new(){RecurseSubdirectories=true,AttributesToSkip=FileAttributes.ReparsePoint,IgnoreInaccessible=false};
private void PruneArchives(){
try{
if(!Directory.Exists(root)||(File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)return;
// The trailing separator stops the prefix check from matching a sibling folder such as root2.
var rootPath=IoPath.TrimEndingDirectorySeparator(IoPath.GetFullPath(root))+IoPath.DirectorySeparatorChar;
// Only names this class produces are taken, sorted oldest first by last write time.
var files=Directory.EnumerateFiles(root,"*.gz",SafeEnumeration()).Where(path=>OwnedArchivePattern().IsMatch(IoPath.GetFileName(path))).Select(path=>new FileInfo(path)).OrderBy(file=>file.LastWriteTimeUtc).ToArray();long total=files.Sum(file=>file.Length);var cutoff=DateTime.UtcNow-retentionAge;
foreach(var file in files){
// A file is kept if it is inside the retention window and the running total fits; for example,
// with 120 MiB against a 100 MiB limit, the oldest files are deleted until the total is 100 MiB or
// less, while expired files are always deleted.
if(file.LastWriteTimeUtc>=cutoff&&total<=maximumArchiveBytes)continue;
var full=IoPath.GetFullPath(file.FullName);if(!full.StartsWith(rootPath,StringComparison.OrdinalIgnoreCase)||(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)continue;
// If another handle holds the file, this open throws and the catch ends the whole pass.
using(new FileStream(full,FileMode.Open,FileAccess.Read,FileShare.None)){}var length=file.Length;File.Delete(full);total-=length;
}
}catch(Exception ex)when(ex is DirectoryNotFoundException||ex is IOException||ex is UnauthorizedAccessException){MarkMaintenanceFailed();}
}
// The original must remain until the replacement archive is fully flushed, closed
// and moved into place.
private void Compress(string path){
// The archive name is path.gz, or path.01.gz and so on if that exists; the temporary file sits
// next to it under a unique name.
if(!File.Exists(path))return;var target=path+".gz";for(int id=1;File.Exists(target);id++)target=path+$".{id:D2}.gz";var temporary=target+".tmp-"+Guid.NewGuid().ToString("N");
try{using(var source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(var destination=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var gzip=new GZipStream(destination,CompressionLevel.SmallestSize))source.CopyTo(gzip);
// The original's time is copied onto the archive, so pruning ages it by its last logged write, not
// by when it was compressed.
File.Move(temporary,target);File.SetLastWriteTimeUtc(target,File.GetLastWriteTimeUtc(path));File.Delete(path);
}
catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){MarkMaintenanceFailed();try{if(File.Exists(temporary))File.Delete(temporary);}catch{}}
}
private static object? SanitizeValue(string key,object? value){
// Counter keys come first because names like "audioBytes" and "totalTokens" would otherwise match
// SensitiveKeyPattern; audioBytes=4096 is kept, but -1 or the string "4096" is redacted.
if(SafeCounterPattern().IsMatch(key)&&value is byte or ushort or uint or ulong or short or int or long&&Convert.ToDecimal(value)>=0)return value;
// This is a case-insensitive substring match, so "userPassword" or "sourceText" is redacted.
if(SensitiveKeyPattern().IsMatch(key))return "[redacted]";
// Numbers and bools pass through unchanged, dates, ids and enums become strings, and every other
// value is redacted through its ToString.
return value switch{null=>null,string text=>Redact(text),bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal=>value,DateTime or DateTimeOffset or TimeSpan or Guid or Enum=>value.ToString(),_=>Redact(value.ToString()??"")};
}
private static string SafePropertyName(string? key)=>key!=null&&PropertyNamePattern().IsMatch(key)?key:"invalidProperty";
[GeneratedRegex("^[a-z0-9_.-]{1,96}$",RegexOptions.CultureInvariant)]private static partial Regex EventNamePattern();
[GeneratedRegex("^[0-9]{8}-[0-9]{6}-[0-9]+-[0-9]{3,}(?:-[0-9]{2,})?\\.jsonl(?:\\.[0-9]{2,})?\\.gz$",RegexOptions.CultureInvariant)]private static partial Regex OwnedArchivePattern();
[GeneratedRegex("^(audioBytes|providerPromptTokens|providerOutputTokens|providerTotalTokens|inputTokens|outputTokens|totalTokens|tokenCount)$",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase)]private static partial Regex SafeCounterPattern();
[GeneratedRegex("^[A-Za-z][A-Za-z0-9_.-]{0,63}$",RegexOptions.CultureInvariant)]private static partial Regex PropertyNamePattern();
[GeneratedRegex("credential|password|secret|token|authorization|api.?key|transcript|audio.?(?:payload|bytes)|pcm|document.?(?:text|content)|source.?text|raw.?text",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase)]private static partial Regex SensitiveKeyPattern();
[GeneratedRegex("(?i)(bearer\\s+)[^\\s,;]+",RegexOptions.CultureInvariant)]private static partial Regex BearerPattern();
[GeneratedRegex("(?i)\\b((?:access[_-]?)?token|credential|password|secret|(?:api[_-]?)?key|authorization)\\s*=\\s*[^&\\s,;]+",RegexOptions.CultureInvariant)]private static partial Regex SensitiveAssignmentPattern();
[GeneratedRegex("auth_tokens/[^\\s/?&]+",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase)]private static partial Regex AuthTokenPathPattern();
[GeneratedRegex("eyJ[A-Za-z0-9_-]{10,}\\.[A-Za-z0-9_-]{10,}(?:\\.[A-Za-z0-9_-]{10,})?",RegexOptions.CultureInvariant)]private static partial Regex JwtPattern();
private static string Redact(string value){
// Bearer values, key=value secrets, auth_tokens path parts and JWT-shaped strings are masked in
// that order.
if(value.Length==0)return value;var escaped=BearerPattern().Replace(value,"$1[redacted]");escaped=SensitiveAssignmentPattern().Replace(escaped,"$1=[redacted]");escaped=AuthTokenPathPattern().Replace(escaped,"auth_tokens/[redacted]");escaped=JwtPattern().Replace(escaped,"[redacted-jwt]");
// The profile path is replaced ignoring case, so user folders do not appear in messages or stacks.
var home=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);if(!string.IsNullOrWhiteSpace(home))escaped=escaped.Replace(home,"%USERPROFILE%",StringComparison.OrdinalIgnoreCase);
// Text longer than 8192 characters is cut to that length and marked.
return escaped.Length>8192?escaped[..8192]+"…[truncated]":escaped;
}
/// <summary>
/// Only the first call completes the queue; it waits at most the timeout, so the loop may still be
/// finishing after Dispose returns.
/// </summary>
public void Dispose(){if(Interlocked.Exchange(ref disposed,1)!=0)return;queue.Writer.TryComplete();try{writer.Wait(synchronousDisposeTimeout);}catch{}}
/// <summary>
/// This waits for the writer with no limit, even when Dispose ran first.
/// </summary>
public async ValueTask DisposeAsync(){if(Interlocked.Exchange(ref disposed,1)==0)queue.Writer.TryComplete();try{await writer.ConfigureAwait(false);}catch{}}
private sealed record Entry(DateTimeOffset Timestamp,int ThreadId,DiagnosticLogLevel Level,string EventName,IReadOnlyDictionary<string,object?> Properties,string? ExceptionType,int? HResult,string? ExceptionMessage,string? ExceptionStack);
}
