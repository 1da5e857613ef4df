/*
 * Builds, in code, the item template for one false-positive region row in Settings: a chromosome
 * label, start and end positions in Mbp, and a delete button, laid out side by side. The texts
 * bind by name to the item's Chr, StartMbp and EndMbp, while the button takes its command from the
 * surrounding list's view model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace Dormedex.App.Views;

public partial class SettingsView : UserControl
{
    private partial class TemplateBuilders
    {
        // Row template for a false-positive region: chromosome, start/end (Mbp) and a delete button.
        public static object BuildFalsePositiveItem(IServiceProvider serviceProvider)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(0, 3, 0, 3),
            };

            var chr = new TextBlock { Width = 60, VerticalAlignment = VerticalAlignment.Center };
            chr.Bind(TextBlock.TextProperty, new Binding("Chr") { StringFormat = "Chr {0}" });
            row.Children.Add(chr);

            var start = new TextBlock { Width = 70, VerticalAlignment = VerticalAlignment.Center };
            // N1 shows one decimal with group separators in the current culture, so 12.345 becomes
            // "12.3".
            start.Bind(TextBlock.TextProperty, new Binding("StartMbp") { StringFormat = "{0:N1}" });
            row.Children.Add(start);

            row.Children.Add(new TextBlock { Text = "–", VerticalAlignment = VerticalAlignment.Center });

            var end = new TextBlock { Width = 70, VerticalAlignment = VerticalAlignment.Center };
            end.Bind(TextBlock.TextProperty, new Binding("EndMbp") { StringFormat = "{0:N1}" });
            row.Children.Add(end);

            var delete = new Button { Content = "Delete" };
            // The row's DataContext is the region item, so the command is looked up on the
            // enclosing ItemsControl's view model.
            delete.Bind(Button.CommandProperty, new Binding("$parent[ItemsControl].DataContext.DeleteFalsePositiveCommand"));
            // An empty binding passes the row's own item, telling the command which region to
            // delete.
            delete.Bind(Button.CommandParameterProperty, new Binding());
            row.Children.Add(delete);

            return row;
        }
    }
}
