/*
 * Drives the CMA workspace. The run command loads the active profile's top matches within a cM
 * range, then their in-common-with pairs and their segments, and clusters them per chromosome on a
 * pool thread. The result is kept in a private field. Each chromosome becomes a choice whose label
 * shows its segment and cluster counts. Selecting a choice rebuilds the matrix for that chromosome
 * from the stored result. Empty match or segment sets clear the result, the list and the matrix
 * before returning with a message.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormedex.App.Controls;
using Dormedex.App.Services;
using Dormedex.Core.Analysis.Cma;
using Dormedex.Core.Analysis.Wic;
using Dormedex.Core.Dna;
using Microsoft.Extensions.Logging;

namespace Dormedex.App.ViewModels;

/// <summary>Backing the CMA workspace — a per-chromosome shared-match cluster matrix.</summary>
public sealed partial class CmaAnalysisViewModel : ObservableObject
{
    private readonly DatabaseSession session;
    private readonly ILogger log;
    /// <summary>
    /// Passed to GetWicMatchesAsync with the cM range as the count of top matches to request per
    /// run.
    /// </summary>
    private const int TopN = 300;

    public CmaAnalysisViewModel(DatabaseSession session, ILogger log)
    {
        this.session = session;
        this.log = log;
        MinCm = 10;
        MaxCm = 1500;
        MinSnps = 500;
        Summary = "";
        Progress = "";
    }

    /// <summary>The cM range and SNP floor for the run.</summary>
    [ObservableProperty] private double minCm;
    [ObservableProperty] private double maxCm;
    [ObservableProperty] private int minSnps;

    [ObservableProperty] private bool isRunning;
    [ObservableProperty] private string summary;
    [ObservableProperty] private string progress;

    public ObservableCollection<ChromosomeChoice> Chromosomes { get; } = [];
    [ObservableProperty] private ChromosomeChoice? selectedChromosome;
    [ObservableProperty] private CmaMatrixData? matrix;

    private CmaResult? _result;

    /// <summary>
    /// Clamps to 0..100000 and writes back only when clamping changed the value. For example, -5
    /// becomes 0, and the reentrant call with 0 sees no change and stops. MinCm is not checked
    /// against MaxCm.
    /// </summary>
    partial void OnMinCmChanged(double value)
    {
        double c = Math.Clamp(value, 0, 100000);
        if (c != value) { MinCm = c; }
    }

    partial void OnMaxCmChanged(double value)
    {
        double c = Math.Clamp(value, 0, 100000);
        if (c != value) { MaxCm = c; }
    }

    partial void OnMinSnpsChanged(int value)
    {
        int c = Math.Clamp(value, 0, 100000);
        if (c != value) { MinSnps = c; }
    }

    /// <summary>
    /// Any assignment to SelectedChromosome, including the one in RunAsync, rebuilds the matrix.
    /// </summary>
    partial void OnSelectedChromosomeChanged(ChromosomeChoice? value) => BuildMatrix(value);

    [RelayCommand]
    private async Task RunAsync()
    {
        // Without an analysis service or active profile the command does nothing, so earlier
        // results stay visible.
        if (session.Analysis is null || session.ActiveProfile is null) { return; }
        IsRunning = true;
        Progress = "";
        Summary = "";
        // Progress<string> captures the current synchronization context when created, so reports
        // made after awaits update the bound Progress property there.
        IProgress<string> progress = new Progress<string>(s => Progress = s);
        try
        {
            long profileId = session.ActiveProfile.Id;
            progress.Report("Loading matches…");
            Dictionary<string, CL_Match> matches = await session.Analysis.GetWicMatchesAsync(
                profileId, MinCm, MaxCm, TopN);
            if (matches.Count == 0)
            {
                Reset();
                Summary = "No matches in this cM range.";
                return;
            }
            // Match keys are parsed as long IDs. A non-numeric key throws and ends in the catch.
            List<long> memberIds = matches.Keys.Select(long.Parse).ToList();
            progress.Report("Loading ICW graph…");
            List<CL_ICW> icwRows = await session.Analysis.GetWicIcwAsync(memberIds);
            progress.Report("Loading segments…");
            IReadOnlyList<CmaSegment> segments = await session.Analysis.GetCmaSegmentsAsync(
                profileId, memberIds, MinSnps);
            if (segments.Count == 0)
            {
                Reset();
                Summary = "No segment data for these matches (e.g. Ancestry-only kits carry no segments).";
                return;
            }

            // Rows missing either ID are dropped rather than turned into pairs with nulls.
            IEnumerable<CmaIcwPair> icw = icwRows
                .Where(r => r.MatchID is not null && r.ICWID is not null)
                .Select(r => new CmaIcwPair(r.MatchID!, r.ICWID!));
            var options = new CmaOptions(MinCm, MaxCm, MinSnps);
            progress.Report("Clustering by chromosome…");
            CmaResult result = await Task.Run(
                () => CmaAnalyzer.Analyze(segments, icw, options));
            // Stored before the list is filled, because selecting a choice calls BuildMatrix,
            // which reads _result.
            _result = result;
            Chromosomes.Clear();
            foreach (CmaChromosomeResult ch in result.Chromosomes)
            {
                Chromosomes.Add(new ChromosomeChoice(
                    $"Chr {Chromosome.Label(ch.Chromosome)}  ·  {ch.Rows.Count} seg, {ch.ClusterCount} cluster(s)", ch.Chromosome));
            }
            SelectedChromosome = Chromosomes.FirstOrDefault();
            Summary = $"{result.TotalRows:N0} segment rows · {result.TotalClusters:N0} clusters " +
                      $"across {result.Chromosomes.Count} chromosome(s).";
        }
        catch (Exception ex)
        {
            log.LogError(ex, "CMA run failed");
            Summary = "CMA run failed — see log.";
        }
        finally
        {
            IsRunning = false;
            // Runs on every exit, including both early returns, clearing the busy flag and
            // progress text.
            Progress = "";
        }
    }

    private void Reset()
    {
        _result = null;
        Chromosomes.Clear();
        Matrix = null;
    }

    private void BuildMatrix(ChromosomeChoice? choice)
    {
        // Cleared first so that a missing result or chromosome leaves no stale matrix shown.
        Matrix = null;
        if (_result is null || choice is null) { return; }
        CmaChromosomeResult? ch = _result.Chromosomes.FirstOrDefault(c => c.Chromosome == choice.Value);
        if (ch is null) { return; }
        // N0 rounds cM to whole numbers, so 37.6 shows as "38 cM".
        List<string> labels = ch.Rows.Select(r => $"{r.Name}  ·  {r.Cm:N0} cM").ToList();
        Matrix = new CmaMatrixData(labels, ch.ClusterMatrix);
    }
}
