/*
 * Shows the real MainWindow headlessly, creates a database through the harness and visits every
 * workspace. For each one it checks that the host shows the view named after the view model, with
 * that view model as its DataContext.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Dormedex.App;

namespace Dormedex.Tests.App;

public class ShellHeadlessTests
{
    [AvaloniaFact]
    public async Task Main_window_creates_a_database_and_shows_every_workspace_with_its_view()
    {
        await using var shell = new ShellHarness();
        var window = new MainWindow { DataContext = shell.Main };
        window.Show();
        var host = window.FindControl<ContentControl>("WorkspaceHost")!;
        Assert.Equal("WelcomeView", host.Presenter!.Child!.GetType().Name);

        await shell.NewDatabaseAsync();
        Assert.True(shell.Main.IsDatabaseOpen);

        foreach (var ws in shell.Main.Workspaces)
        {
            shell.Main.SelectedWorkspace = ws;
            // Runs queued dispatcher work and layout so the presenter holds the new view before it
            // is read.
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            var view = host.Presenter.Child!;
            Assert.Same(ws, view.DataContext);
            Assert.Equal(ws.GetType().Name.Replace("ViewModel", "View"), view.GetType().Name);
        }
        // Gives unawaited activation work time to finish, because a failure there would set
        // StatusMessage.
        await Task.Delay(100);
        Dispatcher.UIThread.RunJobs();
        Assert.Null(shell.Main.StatusMessage);
        window.Close();
    }
}
