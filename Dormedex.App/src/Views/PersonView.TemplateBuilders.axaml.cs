/*
 * Builds PersonView's template controls in code; each factory ignores its IServiceProvider and
 * returns a new control. Group buttons and delete buttons run commands held by an ancestor's
 * DataContext and pass their own item as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Dormedex.App.ViewModels;

namespace Dormedex.App.Views;

public partial class PersonView : UserControl
{
    private static class PersonViewBuilders
    {
        public static object BuildIcwNameTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            return textBlock;
        }

        public static object BuildNoteDeleteButton(IServiceProvider serviceProvider)
        {
            return CreateRowDeleteButton(nameof(PersonViewModel.DeleteNoteCommand));
        }

        public static object BuildLinkDeleteButton(IServiceProvider serviceProvider)
        {
            return CreateRowDeleteButton(nameof(PersonViewModel.DeleteLinkCommand));
        }

        public static object BuildTreeGroupPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        public static object BuildTreeGroupButton(IServiceProvider serviceProvider)
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 6, 6)
            };
            // An empty path binds to the current item itself, so the button shows the group item.
            button.Bind(ContentControl.ContentProperty, new Binding());
            // The button's DataContext is the group item, so the command is taken from the nearest
            // ItemsControl ancestor's DataContext.
            button.Bind(Button.CommandProperty, new Binding("$parent[ItemsControl].DataContext.UseTreeGroupCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        private static Button CreateRowDeleteButton(string commandName)
        {
            var button = new Button
            {
                Content = "Delete",
                Margin = new Thickness(4, 2, 4, 2)
            };
            // The source here is the DataGrid control, not its context, so the path is prefixed,
            // giving "DataContext.DeleteNoteCommand" for notes.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(DataGrid)
                }
            });
            // Passes the row's own item, telling the command which entry to delete.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }
    }
}
