/*
 * Builds the Settings screen entirely in code as a scrolling column of white cards, one each for
 * database facts and maintenance, data sources, match statuses, false-positive regions and CSV
 * import templates. Almost every text, command, visibility and list is a compiled binding made by
 * CreateBinding, so the screen reads from and writes to whatever object is the view's DataContext.
 * The CSV templates card rebinds its own DataContext to the CsvTemplates property, so bindings
 * inside that card resolve against that object instead. PopulateContent builds the whole tree,
 * puts it in view.Content, and finishes by attaching and completing a name scope.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using Dormedex.Core.Data;
using Dormedex.Core.Model;

namespace Dormedex.App.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Builds the settings layout: database facts and maintenance, data sources,
        /// match statuses, false-positive regions and CSV import templates.
        /// </summary>
        private static void PopulateContent(IServiceProvider serviceProvider, SettingsView view)
        {
            // Brushes shared by every control below; the values are ARGB with a fully opaque alpha
            // byte. faint and muted colour secondary text so it stands apart from the headings.
            var white = new ImmutableSolidColorBrush(0xFFFFFFFF);
            var faint = new ImmutableSolidColorBrush(0xFF8195A8);
            var muted = new ImmutableSolidColorBrush(0xFF5A6B7C);

            // A local factory, not a shared instance, because an Avalonia control can have only
            // one parent. Each card needs its own heading TextBlock.
            TextBlock Heading(string text) => new TextBlock
            {
                Text = text,
                FontWeight = FontWeight.SemiBold,
                FontSize = 16
            };

            // Small muted caption placed above an input in the CSV template editor. Each call
            // returns a new control.
            TextBlock FieldLabel(string text) => new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = muted
            };

            // Wraps a section's panel in a white rounded box with 20 px padding. It is called once
            // per card, so no Border is shared.
            Border Card(Control child) => new Border
            {
                Background = white,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20),
                Child = child
            };

            // MaxWidth together with left alignment keeps the form at most 820 px wide on wide
            // windows instead of stretching across them.
            var root = new StackPanel
            {
                Spacing = 16,
                MaxWidth = 820,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The root panel goes into a ScrollViewer so that the tall column of cards scrolls
            // when the view is shorter than its content. Children are added to the same instance
            // afterwards.
            view.Content = new ScrollViewer { Content = root };

            root.Children.Add(new TextBlock
            {
                Text = "Settings",
                FontSize = 24,
                FontWeight = FontWeight.SemiBold
            });
            // The version text comes from a one-step binding path, so it follows AppVersion on the
            // DataContext.
            root.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = CreateBinding(XamlIlHelpers.SettingsAppVersionPropertyInfo()),
                Foreground = faint,
                FontSize = 12
            });

            // Database
            var database = new StackPanel { Spacing = 8 };
            database.Children.Add(Heading("Database"));
            // A two-step path, Info then FilePath. Each step uses a property-changed accessor, so
            // the text updates when Info is replaced as well as when FilePath changes.
            database.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = CreateBinding(
                    XamlIlHelpers.SettingsInfoPropertyInfo(),
                    XamlIlHelpers.DatabaseInfoFilePathPropertyInfo()),
                Foreground = muted,
                TextWrapping = TextWrapping.Wrap
            });

            // A horizontal row of the database statistics with 24 px between items. Each statistic
            // is its own bound TextBlock.
            var counts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
            var schemaBinding = CreateBinding(
                XamlIlHelpers.SettingsInfoPropertyInfo(),
                XamlIlHelpers.DatabaseInfoSchemaVersionPropertyInfo());
            // StringFormat wraps the bound value for display; a schema version of 7 shows as
            // "Schema v7".
            schemaBinding.StringFormat = "Schema v{0}";
            counts.Children.Add(new TextBlock { [!TextBlock.TextProperty] = schemaBinding });
            // SizeDisplay is bound as given, with no format, so it must already be display text.
            counts.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = CreateBinding(XamlIlHelpers.SettingsSizeDisplayPropertyInfo())
            });
            var peopleBinding = CreateBinding(
                XamlIlHelpers.SettingsInfoPropertyInfo(),
                XamlIlHelpers.DatabaseInfoPersonCountPropertyInfo());
            // N0 inserts group separators and drops decimals; 12345 shows as "12,345 people" under
            // an English culture.
            peopleBinding.StringFormat = "{0:N0} people";
            counts.Children.Add(new TextBlock { [!TextBlock.TextProperty] = peopleBinding });
            var matchBinding = CreateBinding(
                XamlIlHelpers.SettingsInfoPropertyInfo(),
                XamlIlHelpers.DatabaseInfoMatchCountPropertyInfo());
            // Same N0 formatting as the person count, applied to the match count and labelled as
            // segments.
            matchBinding.StringFormat = "{0:N0} segments";
            counts.Children.Add(new TextBlock { [!TextBlock.TextProperty] = matchBinding });
            var icwBinding = CreateBinding(
                XamlIlHelpers.SettingsInfoPropertyInfo(),
                XamlIlHelpers.DatabaseInfoIcwCountPropertyInfo());
            icwBinding.StringFormat = "{0:N0} ICWs";
            counts.Children.Add(new TextBlock { [!TextBlock.TextProperty] = icwBinding });
            database.Children.Add(counts);

            // A WrapPanel lets the buttons, progress bar and status flow onto a second line in
            // narrow windows. The right and bottom margins on each child provide the gaps.
            var maintenance = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // The button is enabled and run by the bound RemoveOrphans command. The view adds no
            // confirmation of its own.
            maintenance.Children.Add(new Button
            {
                Content = "Remove orphaned rows",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.SettingsRemoveOrphansCommandPropertyInfo()),
                Margin = new Thickness(0, 0, 10, 6)
            });
            maintenance.Children.Add(new Button
            {
                Content = "Compact database",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.SettingsCompactCommandPropertyInfo()),
                Margin = new Thickness(0, 0, 10, 6)
            });
            maintenance.Children.Add(new Button
            {
                Content = "Recompute family groups",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.SettingsRecomputeFamilyGroupsCommandPropertyInfo()),
                Margin = new Thickness(0, 0, 10, 6)
            });
            // The progress bar shows only while IsBusy is true. Being indeterminate, it signals
            // ongoing work without a percentage.
            maintenance.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Width = 80,
                [!Visual.IsVisibleProperty] = CreateBinding(XamlIlHelpers.SettingsIsBusyPropertyInfo()),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 6)
            });
            // The maintenance status text sits after the buttons and wraps, so long messages stay
            // inside the card.
            maintenance.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = CreateBinding(XamlIlHelpers.SettingsMaintenanceStatusPropertyInfo()),
                Foreground = muted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            });
            database.Children.Add(maintenance);

            database.Children.Add(new TextBlock
            {
                Text = "“Recompute family groups” tags each ancestor with the couple it descends from (from your matches' trees) — needed by the MRCA, Segment and Group Compare analyses.",
                Foreground = faint,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // The log folder path is shown with a "Logs: " prefix, for example "Logs:
            // C:\data\logs".
            var logBinding = CreateBinding(XamlIlHelpers.SettingsLogFolderPropertyInfo());
            logBinding.StringFormat = "Logs: {0}";
            database.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = logBinding,
                Foreground = faint,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
            // The finished database panel is wrapped in a card and appended, so the cards appear
            // in the order they are added to root.
            root.Children.Add(Card(database));

            // Data sources
            var sources = new StackPanel { Spacing = 8 };
            sources.Children.Add(Heading("Data sources"));
            // Lists the Sources collection. Each DormedexSource item gets a control tree from
            // TemplateBuilders.BuildSourceItem, built through a deferred factory with the service
            // provider, so each item's controls are created only when the template is applied.
            sources.Children.Add(new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = CreateBinding(XamlIlHelpers.SettingsSourcesPropertyInfo()),
                ItemTemplate = new DataTemplate
                {
                    DataType = typeof(DormedexSource),
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(
                        TemplateBuilders.BuildSourceItem, serviceProvider)
                }
            });

            // The inline editor row for adding or saving a source. Its fields bind to
            // NewSourceName, NewSourceShort and NewSourceHasSegments, and the save command reads
            // them.
            var sourceEditor = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 4, 0, 0)
            };
            sourceEditor.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = CreateBinding(XamlIlHelpers.SettingsNewSourceNamePropertyInfo()),
                Watermark = "Source name",
                Width = 200
            });
            sourceEditor.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = CreateBinding(XamlIlHelpers.SettingsNewSourceShortPropertyInfo()),
                Watermark = "Short",
                Width = 80
            });
            sourceEditor.Children.Add(new CheckBox
            {
                Content = "Segments",
                [!ToggleButton.IsCheckedProperty] = CreateBinding(XamlIlHelpers.SettingsNewSourceHasSegmentsPropertyInfo()),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Both the button label and its command are bound, so the view model decides what the
            // button says as well as what it does.
            sourceEditor.Children.Add(new Button
            {
                [!ContentControl.ContentProperty] = CreateBinding(XamlIlHelpers.SettingsSourceSaveLabelPropertyInfo()),
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.SettingsSaveSourceCommandPropertyInfo())
            });
            // The IsNotNull converter turns EditingSourceCode into a bool, so Cancel appears only
            // while an existing source is being edited and hides when the code is null.
            var editingSourceBinding = CreateBinding(XamlIlHelpers.SettingsEditingSourceCodePropertyInfo());
            editingSourceBinding.Converter = ObjectConverters.IsNotNull;
            sourceEditor.Children.Add(new Button
            {
                Content = "Cancel",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.SettingsCancelSourceEditCommandPropertyInfo()),
                [!Visual.IsVisibleProperty] = editingSourceBinding
            });
            // A status message from the view model about source or reference actions appears at
            // the end of the editor row.
            sourceEditor.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = CreateBinding(XamlIlHelpers.SettingsReferenceStatusPropertyInfo()),
                Foreground = muted,
                VerticalAlignment = VerticalAlignment.Center
            });
            sources.Children.Add(sourceEditor);
            root.Children.Add(Card(sources));

            // Match statuses
            var statuses = new StackPanel { Spacing = 8 };
            statuses.Children.Add(Heading("Match statuses"));
            // Lists the Statuses collection with BuildStatusItem. The same deferred-template
            // arrangement as the sources list applies, here for DormedexStatusCode items.
            statuses.Children.Add(new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = CreateBinding(XamlIlHelpers.SettingsStatusesPropertyInfo()),
                ItemTemplate = new DataTemplate
                {
                    DataType = typeof(DormedexStatusCode),
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(
                        TemplateBuilders.BuildStatusItem, serviceProvider)
                }
            });

            // The status editor mirrors the source editor: a name, a Hidden flag, a save button
            // with a bound label, and a Cancel button shown only while editing.
            var statusEditor = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 4, 0, 0)
            };
            statusEditor.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = CreateBinding(XamlIlHelpers.SettingsNewStatusNamePropertyInfo()),
                Watermark = "Status name",
                Width = 220
            });
            statusEditor.Children.Add(new CheckBox
            {
                Content = "Hidden",
                [!ToggleButton.IsCheckedProperty] = CreateBinding(XamlIlHelpers.SettingsNewStatusHiddenPropertyInfo()),
                VerticalAlignment = VerticalAlignment.Center
            });
            statusEditor.Children.Add(new Button
            {
                [!ContentControl.ContentProperty] = CreateBinding(XamlIlHelpers.SettingsStatusSaveLabelPropertyInfo()),
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.SettingsSaveStatusCommandPropertyInfo())
            });
            // Cancel is visible only when EditingStatusCode is non-null, through the same
            // null-check converter used for sources.
            var editingStatusBinding = CreateBinding(XamlIlHelpers.SettingsEditingStatusCodePropertyInfo());
            editingStatusBinding.Converter = ObjectConverters.IsNotNull;
            statusEditor.Children.Add(new Button
            {
                Content = "Cancel",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.SettingsCancelStatusEditCommandPropertyInfo()),
                [!Visual.IsVisibleProperty] = editingStatusBinding
            });
            statuses.Children.Add(statusEditor);
            root.Children.Add(Card(statuses));

            // False-positive segment regions
            var regions = new StackPanel { Spacing = 8 };
            regions.Children.Add(Heading("False-positive segment regions"));
            regions.Children.Add(new TextBlock
            {
                Text = "Segments overlapping these regions are excluded from Segment Analysis and the chromosome browser. Positions are in Mbp, per active kit.",
                Foreground = faint,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
            // Lists the FalsePositives rows with BuildFalsePositiveItem, one template instance per
            // FalsePositiveRow.
            regions.Children.Add(new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = CreateBinding(XamlIlHelpers.SettingsFalsePositivesPropertyInfo()),
                ItemTemplate = new DataTemplate
                {
                    DataType = typeof(FalsePositiveRow),
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(
                        TemplateBuilders.BuildFalsePositiveItem, serviceProvider)
                }
            });

            var regionEditor = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 4, 0, 0)
            };
            regionEditor.Children.Add(new TextBlock
            {
                Text = "Chr",
                VerticalAlignment = VerticalAlignment.Center
            });
            // The chromosome picker keeps Value within 1 to 23, so typing 30 ends at 23.
            // FormatString "0" shows whole numbers without decimals.
            regionEditor.Children.Add(new NumericUpDown
            {
                [!NumericUpDown.ValueProperty] = CreateBinding(XamlIlHelpers.SettingsNewFpChrPropertyInfo()),
                Minimum = 1m,
                Maximum = 23m,
                Width = 90,
                FormatString = "0"
            });
            // Start and end are free-text boxes bound to NewFpStart and NewFpEnd. This view passes
            // the text through unparsed, and any conversion to megabase positions happens behind
            // the bound properties.
            regionEditor.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = CreateBinding(XamlIlHelpers.SettingsNewFpStartPropertyInfo()),
                Watermark = "Start Mbp",
                Width = 100
            });
            regionEditor.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = CreateBinding(XamlIlHelpers.SettingsNewFpEndPropertyInfo()),
                Watermark = "End Mbp",
                Width = 100
            });
            // Add region, Seed defaults and Clear all are each driven only by their bound
            // commands. Any confirmation or validation lives behind those commands.
            regionEditor.Children.Add(new Button
            {
                Content = "Add region",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.SettingsAddFalsePositiveCommandPropertyInfo())
            });
            regionEditor.Children.Add(new Button
            {
                Content = "Seed defaults",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.SettingsSeedDefaultFalsePositivesCommandPropertyInfo())
            });
            regionEditor.Children.Add(new Button
            {
                Content = "Clear all",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.SettingsClearAllFalsePositivesCommandPropertyInfo())
            });
            // FalsePositiveStatus shows the result of the region actions next to the buttons.
            regionEditor.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = CreateBinding(XamlIlHelpers.SettingsFalsePositiveStatusPropertyInfo()),
                Foreground = muted,
                VerticalAlignment = VerticalAlignment.Center
            });
            regions.Children.Add(regionEditor);
            root.Children.Add(Card(regions));

            // CSV import templates
            var templates = new StackPanel { Spacing = 10 };
            // The card is created before its children are added because the DataContext binding is
            // set on the card itself. The binding on DataContext resolves against the inherited
            // settings context, then everything inside the card uses CsvTemplates as its source.
            var templatesCard = Card(templates);
            templatesCard[!StyledElement.DataContextProperty] = CreateBinding(XamlIlHelpers.SettingsCsvTemplatesPropertyInfo());
            templates.Children.Add(Heading("CSV import templates"));
            templates.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = muted,
                FontSize = 12,
                Text = "Define custom column mappings for CSV/paste imports (e.g. a vendor export the built-in templates don't cover). Saved templates appear on the Import screen alongside the built-ins."
            });

            // The list of saved templates is bound to Templates, and SelectedItem is bound to
            // Selected. Picking a row updates the selection that Edit and Delete act on. The grid
            // is read-only, single-selection, and capped at 200 px high.
            var templateGrid = new DataGrid
            {
                [!DataGrid.ItemsSourceProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesViewModelTemplatesPropertyInfo()),
                [!DataGrid.SelectedItemProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesViewModelSelectedPropertyInfo()),
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                MaxHeight = 200
            };
            // The Name column takes the remaining width, and Kind and Vendor size to their
            // content.
            templateGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Name",
                Binding = CreateBinding(XamlIlHelpers.CsvTemplateNamePropertyInfo()),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            templateGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Kind",
                Binding = CreateBinding(XamlIlHelpers.CsvTemplateKindPropertyInfo()),
                Width = DataGridLength.Auto
            });
            templateGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Vendor",
                Binding = CreateBinding(XamlIlHelpers.CsvTemplateVendorPropertyInfo()),
                Width = DataGridLength.Auto
            });
            templates.Children.Add(templateGrid);

            var templateActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            templateActions.Children.Add(new Button
            {
                Content = "New…",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesNewCommandPropertyInfo())
            });
            // Edit and Delete are enabled only while HasSelection is true, so they cannot run with
            // no template chosen.
            templateActions.Children.Add(new Button
            {
                Content = "Edit",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesEditCommandPropertyInfo()),
                [!InputElement.IsEnabledProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesHasSelectionPropertyInfo())
            });
            templateActions.Children.Add(new Button
            {
                Content = "Delete",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesDeleteCommandPropertyInfo()),
                [!InputElement.IsEnabledProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesHasSelectionPropertyInfo())
            });
            templateActions.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesStatusPropertyInfo()),
                Foreground = muted,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            templates.Children.Add(templateActions);

            var editorContent = new StackPanel { Spacing = 10 };
            // The editor panel appears only while IsEditing is true. New… and Edit presumably set
            // it, and Save and Cancel clear it, through the bound commands.
            templates.Children.Add(new Border
            {
                [!Visual.IsVisibleProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesIsEditingPropertyInfo()),
                Background = new ImmutableSolidColorBrush(0xFFF6F8FB),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14),
                Child = editorContent
            });

            // A WrapPanel holds the labelled fields so they reflow on narrow widths. Each field is
            // a label-over-input stack with the same right and bottom margin.
            var editorFields = new WrapPanel();
            var nameField = new StackPanel { Margin = new Thickness(0, 0, 16, 8) };
            nameField.Children.Add(FieldLabel("Name"));
            nameField.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesEditNamePropertyInfo()),
                Width = 220,
                Watermark = "e.g. Ancestry export"
            });
            editorFields.Children.Add(nameField);

            var vendorField = new StackPanel { Margin = new Thickness(0, 0, 16, 8) };
            vendorField.Children.Add(FieldLabel("Vendor"));
            vendorField.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesEditVendorPropertyInfo()),
                Width = 150
            });
            editorFields.Children.Add(vendorField);

            var kindField = new StackPanel { Margin = new Thickness(0, 0, 16, 8) };
            kindField.Children.Add(FieldLabel("Data kind"));
            // The choices come from Kinds, and the chosen one is bound to EditKind.
            kindField.Children.Add(new ComboBox
            {
                [!ItemsControl.ItemsSourceProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesKindsPropertyInfo()),
                [!SelectingItemsControl.SelectedItemProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesEditKindPropertyInfo()),
                Width = 140
            });
            editorFields.Children.Add(kindField);

            // Bottom alignment plus a 10 px bottom margin lines the checkbox up with the text
            // boxes that sit below their labels.
            editorFields.Children.Add(new CheckBox
            {
                Content = "Has header row",
                [!ToggleButton.IsCheckedProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesEditHasHeaderPropertyInfo()),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 10)
            });
            editorContent.Children.Add(editorFields);

            // The hint states that column numbers start at 1, so column A of a spreadsheet is 1. A
            // blank entry leaves that field unmapped.
            editorContent.Children.Add(new TextBlock
            {
                Text = "Column numbers (1 = first column; leave blank to skip a field)",
                FontSize = 12,
                Foreground = muted
            });

            // AutoGenerateColumns is off, so only the two columns below appear. Sorting is off so
            // the field rows keep the order FieldRows gives them.
            var fieldGrid = new DataGrid
            {
                [!DataGrid.ItemsSourceProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesFieldRowsPropertyInfo()),
                AutoGenerateColumns = false,
                CanUserSortColumns = false,
                MaxHeight = 260
            };
            // The Field column is read-only: users cannot rename fields here, only assign column
            // numbers to them.
            fieldGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Field",
                Binding = CreateBinding(XamlIlHelpers.CsvFieldRowFieldPropertyInfo()),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                IsReadOnly = true
            });
            // The Column cell is the editable one, 120 px wide. What it accepts depends on the
            // bound Column property of each row.
            fieldGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Column",
                Binding = CreateBinding(XamlIlHelpers.CsvFieldRowColumnPropertyInfo()),
                Width = new DataGridLength(120)
            });
            editorContent.Children.Add(fieldGrid);

            var editorActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The background is looked up by resource key. If there is no current application, or
            // the resource is missing or not an IBrush, the as-cast yields null and the button
            // keeps its default background.
            editorActions.Children.Add(new Button
            {
                Content = "Save template",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesSaveCommandPropertyInfo()),
                Background = Application.Current?.FindResource("DormedexPrimaryBrush") as IBrush,
                Foreground = white
            });
            editorActions.Children.Add(new Button
            {
                Content = "Cancel",
                [!Button.CommandProperty] = CreateBinding(XamlIlHelpers.CsvTemplatesCancelCommandPropertyInfo())
            });
            editorContent.Children.Add(editorActions);

            root.Children.Add(templatesCard);

            // Runs last, after the whole tree is built. A fresh name scope is attached to the view
            // and then completed, which closes it to further name registration.
            var nameScope = new NameScope();
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Turns one or more property descriptors into a compiled binding path, one step per
        /// descriptor, in the order given. For example, (Info, FilePath) reads
        /// DataContext.Info.FilePath.
        /// </summary>
        private static CompiledBindingExtension CreateBinding(params IPropertyInfo[] path)
        {
            var builder = new CompiledBindingPathBuilder(1);
            foreach (var property in path)
            {
                // Property returns the builder, so it is reassigned each time to keep chaining.
                // The property-changed accessor lets each step react when its source raises
                // PropertyChanged.
                builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
            }
            // The extension is assigned through the indexer form [!Property] = binding above,
            // which binds that property to the built path.
            return new CompiledBindingExtension(builder.Build());
        }
    }
}
