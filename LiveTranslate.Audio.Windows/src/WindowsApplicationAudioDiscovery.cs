/*
 * Describes an application that plays audio, keyed by a source id built from its process id and
 * start time. It also declares the discovery contract that lists such applications, looks one up
 * by source id and reports system playback activity.
 */
using System.Globalization;using LiveTranslate.Core;namespace LiveTranslate.Audio.Windows;
public sealed record WindowsAudioApplication(uint ProcessId,long StartTimeUtcTicks,string DisplayName,
  string ExecutableName,string IconPath,string? ExecutablePath=null){public bool? IsPlayingAudio{get;init;}
  public string SourceId=>$"process:{ProcessId.ToString(CultureInfo.InvariantCulture)}:{StartTimeUtcTicks.ToString(CultureInfo.InvariantCulture)}";
  /// <summary>
  /// Reverses SourceId: "process:42:7" gives pid 42 and ticks 7. NumberStyles.None rejects signs
  /// and whitespace, and a zero pid, a pid above int.MaxValue or zero ticks fail.
  /// </summary>
  internal static bool TryIdentity(string sourceId,out uint pid,out long ticks)
  {pid=0;ticks=0;var p=sourceId.Split(':');
    if(p.Length==3&&p[0]=="process"&&uint.TryParse(p[1],NumberStyles.None,CultureInfo.InvariantCulture,out pid)
      &&pid>0&&pid<=int.MaxValue&&long.TryParse(p[2],NumberStyles.None,CultureInfo.InvariantCulture,out ticks))return ticks>0;
    return false;}}
public interface IWindowsApplicationAudioDiscovery
{IReadOnlyList<WindowsAudioApplication>Enumerate();WindowsAudioApplication? Find(string sourceId);
  bool IsRelatedToCurrentProcess(uint processId);
  /// <summary>
  /// Implementations that cannot read system playback state report it as unknown.
  /// </summary>
  AudioInputPlaybackActivity ReadSystemPlaybackActivity()=>AudioInputPlaybackActivity.Unknown;}
