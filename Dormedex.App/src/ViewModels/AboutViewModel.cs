/*
 * Supplies the About screen's read-only text: a title, a version string taken from the running
 * assembly, the log folder path, a product blurb and two fixed lists of getting-started and help
 * lines. Each value is either computed when read or set once when the view model is built, so the
 * view only binds to them.
 */
using System.Collections.Generic;
using Dormedex.Core;

namespace Dormedex.App.ViewModels;

/// <summary>In-app About / help: what DORMEDEX is and how to get started.</summary>
public sealed class AboutViewModel : WorkspaceViewModel
{
    public override string Title => "About";

    public string AppVersion
        => "DORMEDEX 4 · v" + (typeof(AboutViewModel).Assembly.GetName().Version?.ToString(3) ?? "?") + " · .NET/Avalonia rebuild";

    public string LogFolder => DormedexPaths.LogDirectory;
    public string Blurb =>
        "DORMEDEX 4 — Genealogical DNA Analysis Tool. Load your DNA matches from testing vendors, research and annotate them, paint shared segments across chromosomes, cluster matches, and work with ancestor trees to find common ancestors.";

    /// <summary>
    /// Created once per instance and exposed as read-only lists for binding.
    /// </summary>
    public IReadOnlyList<string> GettingStarted { get; } =
    [
        "Open or create a v3 DORMEDEX database from the top bar (Cmd+O / Cmd+N).",
        "Pick the active kit from the top-bar Profile selector — it scopes every screen.",
        "Import matches (Import workspace: AlnoTro database, CSV export, or a GEDCOM tree).",
        "Settings → Recompute family groups to enable the MRCA, Segment and Group Compare analyses.",
        "Explore: Matches, Chromosome Browser, Ancestors, Analysis, Search, and Research.",
    ];

    public IReadOnlyList<string> Help { get; } =
    [
        "Matches: virtualized grid — filter, sort, add, export.",
        "Analysis: Triangulation, ICW, Warthen Clusters (WIC), Surnames, MRCA, Segments, Group Compare.",
        "Research: per-family-group narratives and confirming a match's MRCA.",
        "Settings: database facts, reference tables, false-positive regions, and maintenance.",
    ];
}
