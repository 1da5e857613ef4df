using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Dormedex.App.ViewModels;

namespace Dormedex.App;

/// <summary>
/// Maps a view model to its view by name: Dormedex.App.ViewModels.XxxViewModel shows as
/// Dormedex.App.Views.XxxView, so a new workspace view needs no registration.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        var name = data!.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
        var type = typeof(ViewLocator).Assembly.GetType(name);
        return type is null ? new TextBlock { Text = "No view for " + name } : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
