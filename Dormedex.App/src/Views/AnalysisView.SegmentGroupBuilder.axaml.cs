/*
 * Builds one segment group's collapsible view in code rather than markup. An Expander's header row
 * shows a recolour picker, the name, the segment count, the total cM and an owner's-line badge,
 * and its body is a read-only grid of the group's segments. Every binding is a bare path with no
 * source, so all of them resolve against the DataContext the expander inherits: the group for
 * header parts and each segment row for grid cells. The service provider resolves the HexColor
 * converter and is passed on to the span-bar builder used for every row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Dormedex.App.ViewModels;
using Dormedex.Core.Data;

namespace Dormedex.App.Views;

public partial class AnalysisView : UserControl
{
    private partial class CompiledViewBuilders
    {
        /// <summary>
        /// One collapsible segment group: a header with colour, name, count,
        /// total cM and owner's line, and a grid of the group's segments.
        /// </summary>
        public static object BuildSegmentGroupExpander(IServiceProvider serviceProvider)
        {
            var expander = new Expander
            {
                Margin = new Thickness(0, 1, 0, 1),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // Ties the open or closed state to the group's IsExpanded, so the state is held by the
            // group object.
            expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded"));

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            expander.Header = header;

            var colorPicker = new ColorPicker
            {
                Width = 44,
                Height = 26,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Two-way through the HexColor resource converter, so picking a colour writes back to
            // ColorHex as well as showing it. If the resource is not an IValueConverter, the `as`
            // cast leaves Converter null.
            colorPicker.Bind(ColorView.ColorProperty, new Binding("ColorHex")
            {
                Converter = new StaticResourceExtension("HexColor").ProvideValue(serviceProvider) as IValueConverter,
                Mode = BindingMode.TwoWay,
            });
            // Disabled rather than hidden when CanRecolor is false, so the header layout stays the
            // same.
            colorPicker.Bind(InputElement.IsEnabledProperty, new Binding("CanRecolor"));
            ToolTip.SetTip(colorPicker, "Recolor this group");
            header.Children.Add(colorPicker);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            header.Children.Add(nameText);

            var countText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF5A6B7Cu),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Count 12 shows as "12 segments".
            countText.Bind(TextBlock.TextProperty, new Binding("Count") { StringFormat = "{0} segments" });
            header.Children.Add(countText);

            var totalText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF5A6B7Cu),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // N0 rounds to whole centimorgans with a culture-dependent group separator, so 1234.6
            // shows as "· 1,235 cM".
            totalText.Bind(TextBlock.TextProperty, new Binding("TotalCm") { StringFormat = "· {0:N0} cM" });
            header.Children.Add(totalText);

            var ownerBadge = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFEAF2FBu),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Visibility is bound on the Border rather than the text, so a group without an
            // owner's line shows no empty tinted badge.
            ownerBadge.Bind(Visual.IsVisibleProperty, new Binding("HasOwnerLine"));

            var ownerText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF2A5A8Au),
                FontSize = 11,
            };
            ownerText.Bind(TextBlock.TextProperty, new Binding("OwnerLine"));
            ToolTip.SetTip(ownerText, "Owner's line this group descends from (Sosa 2=paternal, 3=maternal)");
            ownerBadge.Child = ownerText;
            header.Children.Add(ownerBadge);

            // The height cap makes a large group scroll inside its own grid instead of stretching
            // the surrounding list.
            var grid = new DataGrid
            {
                IsReadOnly = true,
                MaxHeight = 320,
            };
            grid.Bind(DataGrid.ItemsSourceProperty, new Binding("Segments"));
            expander.Content = grid;

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Match",
                Binding = new Binding("Name"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Chr",
                Binding = new Binding("Chr"),
                Width = DataGridLength.Auto,
            });
            // One decimal place, so 7.46 shows as 7.5.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "cM",
                Binding = new Binding("Cm") { StringFormat = "{0:N1}" },
                Width = DataGridLength.Auto,
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Side",
                Binding = new Binding("Side"),
                Width = DataGridLength.Auto,
            });
            // The template ignores its row and scope arguments and builds a fresh span bar for
            // each cell. That bar gets its row data from the DataContext it inherits from the
            // cell.
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Segment",
                Width = new DataGridLength(220),
                CellTemplate = new FuncDataTemplate<SegmentAnalysisRow>(
                    (row, scope) => (Control)BuildTallSegmentSpanBar(serviceProvider)),
            });

            return expander;
        }
    }
}
