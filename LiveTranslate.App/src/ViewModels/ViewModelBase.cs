/*
 * Abstract base for view models, supplying only ObservableObject's change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LiveTranslate.App.ViewModels;

public abstract class ViewModelBase : ObservableObject;
