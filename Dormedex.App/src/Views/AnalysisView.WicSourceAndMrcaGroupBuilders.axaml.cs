/*
 * Builds Avalonia controls in code for two data templates: a text block showing WicSourceName, and
 * an expander for one MRCA group. Every binding has no explicit source, so it resolves against the
 * DataContext of the item the template is applied to. The expander header holds a color picker,
 * the group name, a member count and a total cM figure. Its body is a read-only DataGrid of the
 * group's Members. FindHexColorConverter supplies the color picker's converter by looking up a
 * "HexColor" resource.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dormedex.App.ViewModels;

namespace Dormedex.App.Views;

public partial class AnalysisView : UserControl
{
    private partial class CompiledViewBuilders
    {
        public static object BuildWicSourceNameTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("WicSourceName"));
            return textBlock;
        }

        public static object BuildMrcaGroupExpander(IServiceProvider serviceProvider)
        {
            var expander = new Expander
            {
                Margin = new Thickness(0, 1, 0, 1),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded"));

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            expander.Header = header;

            var colorPicker = new ColorPicker
            {
                Width = 44,
                Height = 26,
                VerticalAlignment = VerticalAlignment.Center
            };
            // TwoWay, so a color picked here is written back to ColorHex through the converter. If
            // no "HexColor" converter is found, Converter is null and the binding runs without
            // one.
            colorPicker.Bind(ColorView.ColorProperty, new Binding("ColorHex")
            {
                Converter = FindHexColorConverter(serviceProvider),
                Mode = BindingMode.TwoWay
            });
            ToolTip.SetTip(colorPicker, "Recolor this group");
            header.Children.Add(colorPicker);

            var groupName = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            groupName.Bind(TextBlock.TextProperty, new Binding("GroupName"));
            header.Children.Add(groupName);

            var memberCount = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF5A6B7C),
                VerticalAlignment = VerticalAlignment.Center
            };
            // For example, a MemberCount of 12 displays "12 matches".
            memberCount.Bind(TextBlock.TextProperty, new Binding("MemberCount") { StringFormat = "{0} matches" });
            header.Children.Add(memberCount);

            var totalCm = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF5A6B7C),
                VerticalAlignment = VerticalAlignment.Center
            };
            // N0 rounds to a whole number with group separators, so 1234.6 shows as "· 1,235 cM"
            // under an en-US culture.
            totalCm.Bind(TextBlock.TextProperty, new Binding("TotalCm") { StringFormat = "· {0:N0} cM" });
            header.Children.Add(totalCm);

            // MaxHeight caps the grid at 320 pixels, so a large group scrolls inside the expander
            // instead of growing without limit.
            var grid = new DataGrid
            {
                IsReadOnly = true,
                MaxHeight = 320
            };
            grid.Bind(DataGrid.ItemsSourceProperty, new Binding("Members"));

            // The two star columns split the width left over after the Auto columns in a 1 : 1.5
            // ratio. For example, 250 px left over gives Match 100 px and MRCA Note 150 px.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Match",
                Binding = new Binding("Name"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Shared cM",
                Binding = new Binding("SharedCm") { StringFormat = "{0:N0}" },
                Width = DataGridLength.Auto
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Segs",
                Binding = new Binding("Segments"),
                Width = DataGridLength.Auto
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Side",
                Binding = new Binding("Side"),
                Width = DataGridLength.Auto
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "MRCA Note",
                Binding = new Binding("MrcaNote"),
                Width = new DataGridLength(1.5, DataGridLengthUnitType.Star)
            });

            expander.Content = grid;
            return expander;
        }

        /// <summary>
        /// Looks up the "HexColor" resource, first from the template's root object and then from
        /// the application.
        /// </summary>
        private static IValueConverter? FindHexColorConverter(IServiceProvider? serviceProvider)
        {
            object? converter = null;
            var root = (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as IResourceHost;
            // The root lookup is skipped when there is no provider, no root, or a root that is not
            // an IResourceHost. It also falls through when the root has no such resource.
            if (root is null || !root.TryFindResource("HexColor", out converter))
            {
                // Application.Current may be null, for example outside a running app; then
                // converter stays null.
                Application.Current?.TryFindResource("HexColor", out converter);
            }
            // A resource that exists but is not an IValueConverter also yields null here.
            return converter as IValueConverter;
        }
    }
}
