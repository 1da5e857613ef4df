using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Dormedex.App.ViewModels;
using Dormedex.Core.Models;
using Dormedex.Data;
using Dormedex.Import;
using Dormedex.Core.Interfaces;

namespace Dormedex.App.Views;

public partial class AnalysisView : UserControl
{
    private class CompiledViewBuilders
    {
        public static object BuildChromosomeChoiceLabel(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // BeginInit defers initialization until EndInit, so the binding is attached before the
            // control finishes initializing.
            textBlock.BeginInit();
            // The binding has no explicit source, so Label resolves against the inherited
            // DataContext, the chromosome entry.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Label"));
            textBlock.EndInit();
            return textBlock;
        }
    }
}
