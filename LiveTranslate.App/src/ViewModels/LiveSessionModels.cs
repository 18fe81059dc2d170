/*
 * View-model types for an audio session screen: rows for output health, choices of input source
 * with live Chrome tab signal state, group options for source types, selectable recording tracks
 * and guide steps. Most display properties are computed on every read from a descriptor or a few
 * private fields rather than stored. So AudioInputChoice.UpdateDescriptor and UpdateChromeSignal
 * must raise change notifications by name for every dependent property, or bound views keep stale
 * text and colors. Chrome signal fields change only for Chrome tab choices, and availability is
 * reapplied to group options through SetAvailability.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

/// <summary>
/// Immutable display row; every optional text field defaults to the same placeholder label, and
/// Color drives BadgeBackground.
/// </summary>
public sealed record AudioHealthOutputRow(
    string Device,
    string Language,
    string Status,
    string Queue,
    string Latency,
    string Drift,
    string Underruns,
    Guid RouteId,
    string LatencyVariation = "Chưa xác định",
    string QueueWindow = "Chưa xác định",
    string Reconnects = "Chưa xác định",
    string Reference = "Chưa xác định",
    string TimingState = "Chưa xác định",
    string Color = "#576D8D",
    bool CanRecover = false,
    string? Issue = null)
{
    /// <summary>
    /// Keeps the text before the first " · " separator; a value without that separator is returned
    /// whole.
    /// </summary>
    public string DisplayLatencyVariation => LatencyVariation.Split(" · ")[0];
    public string StatusIcon => HasWarning ? "warning" : "statusDot";
    /// <summary>
    /// One known warning prefix is replaced by a fixed shorter message; any other warning keeps
    /// only the text before the first ". Hãy", so whatever follows it is dropped.
    /// </summary>
    public string DisplayWarning
        => Warning.StartsWith("Độ trễ của loa đang dao động")
            ? "Độ trễ không ổn định. Biến thiên latency cao hơn mức khuyến nghị."
            : Warning.Split(". Hãy")[0];

    /// <summary>
    /// A whitespace-only Issue counts as no warning, although Warning still returns that text.
    /// </summary>
    public bool HasWarning => !string.IsNullOrWhiteSpace(Issue);

    public string Warning => Issue ?? "";

    /// <summary>
    /// Only three foreground colors have matching light backgrounds; any other value, including the
    /// default #576D8D, falls back to #F0F6FB.
    /// </summary>
    public string BadgeBackground => Color switch
    {
        "#087F7A" => "#DDF9EF",
        "#A56808" => "#FFF3DC",
        "#D92344" => "#FFE6EC",
        _ => "#F0F6FB"
    };
}

/// <summary>
/// Wraps one source descriptor for the picker and owns the icon bitmap, which Dispose releases.
/// </summary>
public sealed class AudioInputChoice : ObservableObject, IDisposable
{
    public AudioInputChoice(AudioInputSourceDescriptor descriptor)
    {
        Descriptor = descriptor;
        // An icon is loaded only for application loopback sources, and only here; UpdateDescriptor
        // never reloads it.
        ApplicationIcon = descriptor.Selection.Type == AudioInputSourceType.ApplicationLoopback
            ? ApplicationSourceIcon.Load(descriptor.ApplicationExecutablePath)
            : null;
    }

    public AudioInputSourceDescriptor Descriptor { get; private set; }

    public bool IsApplication => Descriptor.Selection.Type == AudioInputSourceType.ApplicationLoopback;
    public Bitmap? ApplicationIcon { get; private set; }
    public bool HasApplicationIcon => ApplicationIcon is not null;
    public bool ShowApplicationFallback => IsApplication && !HasApplicationIcon;

    public void Dispose()
    {
        // After disposal HasApplicationIcon reads false, so application sources fall back to
        // ShowApplicationFallback and ShowSourceIcon on later reads.
        ApplicationIcon?.Dispose();
        ApplicationIcon = null;
    }

    public string Name => Descriptor.DisplayName;
    public bool IsChrome => Descriptor.Selection.Type == AudioInputSourceType.ChromeTab;
    public string IconKind => SourceIcon(Descriptor.Selection.Type);
    /// <summary>
    /// Static so AudioInputGroupOption can reuse the same icon mapping for a source type.
    /// </summary>
    public static string SourceIcon(AudioInputSourceType type)
        => type switch
        {
            AudioInputSourceType.Microphone => "microphone",
            AudioInputSourceType.PhysicalInputDevice => "headphones",
            AudioInputSourceType.ChromeTab => "chrome",
            _ => "device"
        };

    public bool ShowSourceIcon => !HasApplicationIcon;
    public string? SiteLabel => Descriptor.SiteLabel;
    public bool HasSiteLabel => !string.IsNullOrWhiteSpace(SiteLabel);
    // The picker may replace an unshared, paused, or disconnected Chrome
    // source without disturbing a configured session. Settings must still
    // allow an unhealthy remembered source to be selected; it becomes active
    // again only after the selected Chrome tab actually reconnects.
    public bool CanSelect
        => Available &&
           (!IsChrome || Descriptor.Capabilities.CanStart(AudioInputSourceType.ChromeTab));
    /// <summary>
    /// All four signal conditions must hold; a silent, stale or frameless Chrome source shows no
    /// meter.
    /// </summary>
    public bool ShowLevel
        => IsChrome && CanSelect && chromeFramesFresh &&
           chromeHasFrames && !chromeSilent;
    // Match normal audio meters on a logarithmic scale: display headroom falls
    // from 0dB to -60dB so speech levels remain visibly comparable to a
    // microphone bar instead of flickering near the floor.
    public double Level
    {
        get
        {
            if (!ShowLevel) return 0;
            const double floorDb = 60;
            // The 0.000001 floor keeps Log10 finite for a zero level. Example: level 0.1 gives -20
            // dB, then (−20+60)/60·100 ≈ 66.7; level 1 gives 100; any level at or below 0.001
            // clamps to 0.
            var db = 20 * Math.Log10(Math.Max(chromeLevel, 0.000001));
            return Math.Clamp((db + floorDb) / floorDb * 100, 0, 100);
        }
    }
    /// <summary>
    /// Chrome branches are checked in order: not selectable, silent, frames seen but stale,
    /// otherwise sharing. Other sources show their unavailable reason, or the activity label only
    /// while Playing or Muted, or else an empty string that makes HasRowStatus false.
    /// </summary>
    public string RowStatus
    {
        get
        {
            if (IsChrome)
            {
                if (!CanSelect) return ActivityLabel + "\nChưa chia sẻ";
                // Stopping mix-minus monitoring while this surface is merely
                // backgrounded is normal. Describe the precise state instead
                // of falsely telling the user to reselect an active tab.
                if (chromeSilent) return "Đang chia sẻ\n(Chưa có âm thanh)";
                if (chromeHasFrames && !chromeFramesFresh) return "Đang chờ âm thanh";
                return "Đang chia sẻ";
            }

            if (!Available) return Descriptor.Capabilities.UnavailableReason ?? "Không khả dụng";
            return Descriptor.PlaybackActivity is AudioInputPlaybackActivity.Playing or AudioInputPlaybackActivity.Muted
                ? ActivityLabel
                : "";
        }
    }
    public bool HasRowStatus => RowStatus.Length > 0;
    public string RowStatusBackground => IsChrome
        ? (CanSelect ? (chromeSilent ? "#FFF7E6" : "#EEF8F1") : "#F3F5F8")
        : "Transparent";
    public string RowStatusColor => IsChrome
        ? (chromeSilent ? "#C77A16" : (CanSelect ? "#16865A" : ActivityColor))
        : ActivityColor;

    // Observation is independent of activation. A backgrounded active tab just
    // blanks its screenshot, while explicitly pausing the shared capture stops
    // observation entirely; changing activity must not spoof a new/resumed
    // source as Off.
    private bool chromeFramesFresh;
    private bool chromeHasFrames;
    private bool chromeSilent;
    /// <summary>
    /// Raw snapshot level, reset to 0 whenever the snapshot belongs to another source.
    /// </summary>
    private double chromeLevel;
    /// <summary>
    /// Non-Chrome choices ignore snapshots. A snapshot counts only when its SourceId matches and
    /// RemoteCaptureClosed is false, so a null snapshot clears every flag and the level; the
    /// null-forgiving uses rely on sameSource being true.
    /// </summary>
    internal void UpdateChromeSignal(ChromeSharePresentationSnapshot? state)
    {
        if (!IsChrome) return;
        var sameSource = state?.SourceId == Descriptor.Selection.SourceId &&
                         state?.RemoteCaptureClosed == false;
        chromeHasFrames = sameSource && state!.HasAudioFrames;
        chromeFramesFresh = sameSource && state!.FramesFresh;
        // No frames or stale frames are "unknown", never PCM zero. The tray
        // therefore stays in Waiting/Retained behavior instead of falsely
        // announcing a real Chrome mute during a transient stall.
        chromeSilent = chromeHasFrames && chromeFramesFresh &&
                       state!.Level <= 0.001 &&
                       (state.LastAudibleAgeMs is >= 1500 ||
                        (state.LastAudibleAgeMs is null && state.AudioObservationAgeMs >= 1500));
        chromeLevel = sameSource ? state!.Level : 0;
        // HasRowStatus is not raised because every Chrome branch of RowStatus returns non-empty
        // text.
        foreach (var name in new[] { nameof(ShowLevel), nameof(Level), nameof(RowStatus), nameof(RowStatusColor), nameof(RowStatusBackground) })
            OnPropertyChanged(name);
    }

    public override string ToString() => Name;
    /// <summary>
    /// Shown only for a system loopback source that can start and reports its own output excluded.
    /// </summary>
    public string? Description
        => Descriptor.Selection.Type == AudioInputSourceType.SystemLoopback && Descriptor.Capabilities.CanStart(AudioInputSourceType.SystemLoopback) && Descriptor.Capabilities.SelfOutputExcluded
            ? "Không bao gồm âm thanh do ZenleLor phát."
            : null;
    public bool HasDescription => Description is not null;
    /// <summary>
    /// Unavailability overrides any playback activity; an unknown activity is worded differently
    /// for microphones and physical inputs than for other sources.
    /// </summary>
    public string ActivityLabel
    {
        get
        {
            if (!Available) return "Không khả dụng";
            return Descriptor.PlaybackActivity switch
            {
                AudioInputPlaybackActivity.Playing => "Đang phát âm thanh",
                AudioInputPlaybackActivity.Silent => "Chưa phát âm thanh",
                AudioInputPlaybackActivity.Muted => "Đang tắt tiếng",
                _ => Descriptor.Selection.Type is AudioInputSourceType.Microphone or AudioInputSourceType.PhysicalInputDevice
                    ? "Chưa kiểm tra tín hiệu thu"
                    : "Chưa xác định âm thanh"
            };
        }
    }
    /// <summary>
    /// Green only when available and Playing; every other case uses the grey color.
    /// </summary>
    public string ActivityColor => !Available || Descriptor.PlaybackActivity != AudioInputPlaybackActivity.Playing
        ? "#60708D"
        : "#16865A";

    /// <summary>
    /// An equal descriptor raises nothing. Type-derived properties such as IsChrome, IsApplication,
    /// IconKind and ShowLevel are not re-raised here.
    /// </summary>
    internal void UpdateDescriptor(AudioInputSourceDescriptor value)
    {
        if (value == Descriptor) return;
        Descriptor = value;
        foreach (var name in new[]
                 {
                     nameof(Descriptor), nameof(Name), nameof(Available), nameof(Description), nameof(HasDescription),
                     nameof(ActivityLabel), nameof(ActivityColor), nameof(CanSelect), nameof(SiteLabel), nameof(HasSiteLabel),
                     nameof(RowStatus), nameof(HasRowStatus), nameof(RowStatusColor), nameof(RowStatusBackground)
                 })
            OnPropertyChanged(name);
    }

    public bool Available => IsAvailable(Descriptor);

    /// <summary>
    /// A source is available if it can start as its own type; a Chrome tab also passes when its
    /// capabilities report Available even though it cannot start yet.
    /// </summary>
    internal static bool IsAvailable(AudioInputSourceDescriptor descriptor)
        // An unhealthy Chrome source should remain visible/selectable for
        // Settings; the running service cannot promote it until the selected
        // tab's existing Native Messaging control port reconnects.
        => descriptor.Capabilities.CanStart(descriptor.Selection.Type) ||
           (descriptor.Selection.Type == AudioInputSourceType.ChromeTab && descriptor.Capabilities.Available);
}

/// <summary>
/// Enabled by default with no reason until SetAvailability applies real availability.
/// </summary>
public sealed class AudioInputGroupOption : ObservableObject
{
    private bool isEnabled = true;
    private string? unavailableReason;
    public AudioInputGroupOption(AudioInputSourceType type, string label)
    {
        Type = type;
        Label = label;
    }

    public AudioInputSourceType Type { get; }
    public string Label { get; }
    public string IconKind => AudioInputChoice.SourceIcon(Type);
    public string? Detail => Type switch
    {
        AudioInputSourceType.PhysicalInputDevice => "Line-in / USB mixer / Virtual input",
        AudioInputSourceType.ApplicationLoopback => "Thu âm từ một ứng dụng trên máy",
        AudioInputSourceType.SystemLoopback => "Toàn bộ âm thanh máy (loại trừ ZenleLor)",
        _ => null
    };
    public bool HasDetail => Detail is not null;
    public override string ToString() => Label;

    public bool IsEnabled => isEnabled;
    public string? UnavailableReason => unavailableReason;

    internal void SetAvailability(AudioInputSourceTypeAvailability availability)
    {
        // SetProperty notifies only when a value differs, so reapplying the same availability
        // raises nothing.
        SetProperty(ref isEnabled, availability.Available, nameof(IsEnabled));
        SetProperty(ref unavailableReason, availability.UnavailableReason, nameof(UnavailableReason));
    }
}

public sealed partial class RecordingTrackChoice : ObservableObject
{
    /// <summary>
    /// The class is partial so the toolkit attribute on isSelected can generate an observable
    /// IsSelected property.
    /// </summary>
    public RecordingTrackChoice(RecordingAudioStream stream, string label) { Stream = stream; Label = label; }
    public RecordingAudioStream Stream { get; }
    public string Label { get; }
    [ObservableProperty] private bool isSelected;
}

/// <summary>
/// One step of the Chrome guide; HasExtensionsAddress is carried as given for the view to read.
/// </summary>
public sealed record ChromeGuideStep(string Title, string Body, bool HasExtensionsAddress);
