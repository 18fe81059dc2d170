using LiveTranslate.Core;
using Microsoft.Win32;
using System.Text.Json;

namespace LiveTranslate.ChromeBridge;
/// <summary>
/// Selection is computed on every read, so it always reflects the current Identity, with the fixed
/// Digital profile that every Chrome tab uses.
/// </summary>
public sealed record ChromeDirectoryTab(ChromeTabIdentity Identity,string Title)
{public AudioInputPlaybackActivity PlaybackActivity{get;init;}
public AudioInputSelection Selection=>new(AudioInputSourceType.ChromeTab,Identity.SourceId,AudioSourceProcessingProfile.Digital);}
