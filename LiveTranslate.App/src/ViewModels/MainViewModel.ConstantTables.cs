/*
 * Holds fixed tables for the main view model: a one-hour update-check interval, two ordered lists
 * of diagnostic metric labels (one for audio sources and one for the Chrome bridge), three short
 * timing values, and three script-matching presets. Every member is static readonly, so all
 * instances share these values, which are set once when the type initializes.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Providers.Gemini;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Internal rather than private, so other code in this assembly can read it, unlike the private
    /// tables below.
    /// </summary>
    internal static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Eight labels kept in this order; they mix Vietnamese and English text.
    /// </summary>
    private static readonly string[] SourceDiagnosticMetricNames =
    [
        "Loại nguồn",
        "Source ID",
        "Capture method",
        "Application · PID",
        "Application · Loopback mode",
        "System · Self-exclusion",
        "Downmix",
        "Resample"
    ];
    /// <summary>
    /// Twenty-four labels, each starting with the same "Chrome · " prefix.
    /// </summary>
    private static readonly string[] ChromeTechnicalMetricNames =
    [
        "Chrome · Extension version",
        "Chrome · Protocol version",
        "Chrome · Bridge state",
        "Chrome · Báo cáo producer",
        "Chrome · Track / AudioContext",
        "Chrome · Frame capture / sent",
        "Chrome · Frame bridge nhận",
        "Chrome · Bỏ khi chưa có consumer",
        "Chrome · Bỏ từ producer",
        "Chrome · Sequence thiếu / trễ",
        "Chrome · WebSocket buffer",
        "Chrome · Receive jitter",
        "Chrome · RTT / clock offset",
        "Chrome · Tuổi phép sync tối thiểu",
        "Chrome · Clock skew",
        "Chrome · Cửa sổ clock skew",
        "Chrome · Sai lệch khớp clock",
        "Chrome · Độ nhạy RTT của skew",
        "Chrome · Phạm vi clock skew",
        "Chrome · Mẫu đầu tiên → desktop P50/P95",
        "Chrome · Cửa sổ ước tính",
        "Chrome · RTT/2 tham khảo",
        "Chrome · Phạm vi ước tính",
        "Chrome · Phạm vi đo"
    ];
    /// <summary>
    /// Twice OutputResetSilence: 600 ms against 300 ms.
    /// </summary>
    private static readonly TimeSpan SpeechResetSilence = TimeSpan.FromMilliseconds(600);
    private static readonly TimeSpan OutputResetSilence = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan MinimumResponseLatency = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Presets run from strictest to loosest: the first, second and fifth arguments fall
    /// (0.92→0.87→0.78, 0.78→0.68→0.55, 0.90→0.82→0.70), while the third and fourth rise (6→8→12,
    /// 2→3→4).
    /// </summary>
    private static readonly ScriptSensitivityOption[] StandardScriptSensitivities =
    [
        new("Chính xác", new ScriptMatchingSettings(0.92, 0.78, 6, 2, 0.90)),
        new("Cân bằng (Khuyến nghị)", new ScriptMatchingSettings(0.87, 0.68, 8, 3, 0.82)),
        new("Linh hoạt", new ScriptMatchingSettings(0.78, 0.55, 12, 4, 0.70))
    ];
}
