namespace Dormedex.App.ViewModels;

/// <summary>Shown before a database is open.</summary>
public sealed class WelcomeViewModel : ViewModelBase
{
}
