/*
 * Builds controls in code for a data-bound analysis view: two segment span bars and a caption text
 * block. Each control is set up between BeginInit and EndInit, binds its properties by name
 * against whatever data context it receives, and is returned as a plain object.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Dormedex.App.Controls;

namespace Dormedex.App.Views {
  public partial class AnalysisView : UserControl {
    private partial class CompiledViewBuilders {
      /// <summary>
      /// The bar reads Chr, Start, End and ColorHex from its data context; this tall variant is 18
      /// high with 4-unit left and right margins.
      /// </summary>
      public static object BuildTallSegmentSpanBar(IServiceProvider serviceProvider) {
        var bar = new SegmentSpanBar();
        // EndInit below closes this initialization block once all bindings and sizes are applied.
        bar.BeginInit();
        bar.Bind(SegmentSpanBar.ChrProperty, new Binding("Chr"));
        bar.Bind(SegmentSpanBar.StartProperty, new Binding("Start"));
        bar.Bind(SegmentSpanBar.EndProperty, new Binding("End"));
        bar.Bind(SegmentSpanBar.FillHexProperty, new Binding("ColorHex"));
        bar.Height = 18D;
        bar.Margin = new Thickness(4D, 0D, 4D, 0D);
        bar.EndInit();
        return bar;
      }

      /// <summary>
      /// Same bindings and margins as the tall bar; only the height, 16 instead of 18, differs.
      /// </summary>
      public static object BuildShortSegmentSpanBar(IServiceProvider serviceProvider) {
        var bar = new SegmentSpanBar();
        bar.BeginInit();
        bar.Bind(SegmentSpanBar.ChrProperty, new Binding("Chr"));
        bar.Bind(SegmentSpanBar.StartProperty, new Binding("Start"));
        bar.Bind(SegmentSpanBar.EndProperty, new Binding("End"));
        bar.Bind(SegmentSpanBar.FillHexProperty, new Binding("ColorHex"));
        bar.Height = 16D;
        bar.Margin = new Thickness(4D, 0D, 4D, 0D);
        bar.EndInit();
        return bar;
      }

      public static object BuildCaptionTextBlock(IServiceProvider serviceProvider) {
        var caption = new TextBlock();
        caption.BeginInit();
        // The caption text follows the data context's Label property.
        caption.Bind(TextBlock.TextProperty, new Binding("Label"));
        caption.EndInit();
        return caption;
      }
    }
  }
}
