/*
 * Resolves a view for a view model by naming convention. Match accepts any ViewModelBase instance,
 * and Build creates the control whose type name is derived from the view model's type name.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App;

[RequiresUnreferencedCode("Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;
        
        // Every occurrence is replaced: LiveTranslate.App.ViewModels.MainViewModel becomes
        // LiveTranslate.App.Views.MainView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // A name without an assembly qualifier is looked up only in the calling assembly and the
        // core library.
        var type = Type.GetType(name);

        if (type != null)
        {
            // The view type needs a public parameterless constructor and must derive from Control,
            // or this line throws.
            return (Control)Activator.CreateInstance(type)!;
        }
        
        // An unresolved name yields a visible placeholder instead of an exception.
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
