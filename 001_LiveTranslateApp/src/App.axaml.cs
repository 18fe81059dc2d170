using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using LiveTranslate.App.ViewModels;
using LiveTranslate.App.Views;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Security.Windows;
using System.Net.Http;

namespace LiveTranslate.App;

public class App : Application
{
    public override void Initialize()
    {
        // Loads the XAML resources, so brushes, converters and templates become available only
        // after this call.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Requests go through DiagnosticHttpHandler into AppRuntime.Log as read now; before Initialize
    /// that is the null log.
    /// </summary>
    private static HttpClient CreateHttpClient(TimeSpan timeout) =>
        new(new DiagnosticHttpHandler(AppRuntime.Log)) { Timeout = timeout };
}
