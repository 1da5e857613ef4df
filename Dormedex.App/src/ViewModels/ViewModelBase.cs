using CommunityToolkit.Mvvm.ComponentModel;

namespace Dormedex.App.ViewModels;

/// <summary>Base of every view model: property-change notification.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
