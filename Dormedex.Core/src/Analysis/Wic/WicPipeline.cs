using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dormedex.Core.Analysis.Wic
{
    /// <summary>
    /// Facade that orchestrates the full WIC clustering pipeline:
    ///   1. SharedClusteringDataAdapter → converts data to ClusterableMatch format
    ///   2. AppearanceWeightedMatrixBuilder → compute correlation coords
    ///   3. WicClusteringEngine → WIC clustering
    ///   4. WicResultAdapter → convert to structured clustering tree
    ///   5. SuperclusterBuilder → build superclusters
    ///   6. ClusterAnalyzer → statistics
    /// 
    /// Usage:
    ///   var result = await WicPipeline.RunAsync(matches, icwData, options, progress);
    ///   await WicPipeline.BuildAncestorOverlayAsync(result, ancestors, progress);
    ///   
    /// Result is a <see cref="WicClusterResult"/> that flows through all downstream services.
    /// </summary>
    public static class WicPipeline
    {
        /// <summary>
        /// Run the complete WIC pipeline: adapt → correlate → cluster → supercluster → analyze.
        /// </summary>
        /// <param name="matches">All matched persons.</param>
        /// <param name="icwData">ICW pairs (shared centimorgans between matched persons).</param>
        /// <param name="options">WIC clustering options (min CM, threshold, superclusters).</param>
        /// <param name="progress">Optional progress callback.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>Complete <see cref="WicClusterResult"/> ready for downstream services.</returns>
        public static async Task<WicClusterResult> RunAsync(
            Dictionary<string, CL_Match> matches,
            List<CL_ICW> icwData,
            WicOptions options,
            Action<string>? progress = null,
            CancellationToken ct = default)
        {
            // Step 1: Adapt data
            var adapter = new SharedClusteringDataAdapter();
            // Also returns the ICW cM lookup that the matrix builder uses to weight correlations.
            var (clusterableMatches, icwSharedCm) = await adapter.ConvertToClusterableMatches(
                matches, icwData, progress, ct);

            // Without any clusterable matches the later steps have nothing to work on, so only the
            // raw matches are returned and every other list stays empty.
            if (clusterableMatches.Count == 0)
                return new WicClusterResult { RawMatches = matches };

            // Cancellation is checked between the expensive steps, so a cancelled run stops at the
            // next step boundary instead of partway through one.
            ct.ThrowIfCancellationRequested();

            // Step 2: Build correlation matrix
            var superclusterCandidates = clusterableMatches
                .Where(m => m.Match.SharedCentimorgans > 200)
                .ToList();

            // Don't let superclusters consume more than half the data
            if (superclusterCandidates.Count > clusterableMatches.Count / 2)
                superclusterCandidates.Clear();

            // Supercluster candidates are matches above 200 cM. If they make up more than half of
            // all matches (for example 60 of 100, where the limit is 100 / 2 = 50), the list is
            // emptied and no candidates are passed on.
            progress?.Invoke(
                $"Building correlation matrix for {clusterableMatches.Count} matches...");

            // The M similarity floor comes from the options, while the F floor is fixed at 100.
            var matrixBuilder = new AppearanceWeightedMatrixBuilder(
                minSimilarityM: options.MinCm,
                minSimilarityF: 100);

            // The correlation coordinates are keyed by ClusterableMatch.Index; a match missing
            // from this dictionary later gets no leaf node at all.
            var correlationMatrix = await matrixBuilder.CorrelateAsync(
                clusterableMatches,
                superclusterCandidates,
                progress,
                ct,
                icwSharedCm);

            ct.ThrowIfCancellationRequested();

            // Step 3: Run WIC clustering
            progress?.Invoke($"Running WIC clustering ({options.Threshold} threshold)...");

            // The engine clusters the raw matches and ICW rows, not the adapted matches, so its
            // output is a list of TestGuid groups that Adapt maps back to indices.
            var engine = new WicClusteringEngine();
            var wicClusters = engine.Cluster(
                matches, icwData,
                threshold: options.Threshold,
                minClusterSize: options.MinClusterSize,
                maxClusterSize: options.MaxClusterSize,
                progressCallback: progress,
                cancellationToken: ct);

            ct.ThrowIfCancellationRequested();

            // Step 4: Adapt to clustering tree
            progress?.Invoke("Adapting WIC results...");

            var distanceMetric = new OverlapWeightedEuclideanDistanceSquared();
            // OrderedLeaves holds only matches that have correlation coordinates, so MatchCount
            // can be lower than the number of clusterable matches.
            var (primaryClusters, orderedLeaves) = WicResultAdapter.Adapt(
                wicClusters,
                clusterableMatches,
                correlationMatrix,
                distanceMetric);

            // ToDictionary throws if two clusterable matches share an Index.
            var matchesByIndex = clusterableMatches.ToDictionary(m => m.Index);

            // Step 5: Superclusters
            progress?.Invoke("Building superclusters...");

            // Superclusters are built over the primary clusters, so this step must follow Adapt.
            var superclusters = SuperclusterBuilder.Build(
                primaryClusters, icwData, clusterableMatches,
                options.SuperclusterThreshold, progress);

            // The assignment lists run parallel to orderedLeaves and line up only while that list
            // is not reordered afterwards.
            var (clusterAssignments, superclusterAssignments) =
                SuperclusterBuilder.BuildAssignments(orderedLeaves, primaryClusters, superclusters);

            ct.ThrowIfCancellationRequested();

            // Step 6: Statistics
            var stats = ClusterAnalyzer.Analyze(primaryClusters);

            // Build ICW shared CM lookup for downstream use
            // Dictionary<(string match, string icw), decimal>: bidirectional key dedup
            var icwCmMap = new Dictionary<(string, string), decimal>();
            // Each pair is stored once under an ordinal-ordered key, so (A,B) and (B,A) share an
            // entry and the first row seen wins. Rows with zero or negative cM, or a missing ID,
            // are skipped.
            foreach (var icw in icwData)
            {
                if (icw.ICWSharedCM > 0 && icw.MatchID != null && icw.ICWID != null)
                {
                    var key = string.CompareOrdinal(icw.MatchID, icw.ICWID) <= 0
                        ? (icw.MatchID, icw.ICWID)
                        : (icw.ICWID, icw.MatchID);
                    icwCmMap.TryAdd(key, icw.ICWSharedCM);
                }
            }

            progress?.Invoke(
                $"Complete: {primaryClusters.Count} clusters, " +
                $"{superclusters.Count} superclusters, " +
                $"{orderedLeaves.Count} matches");

            return new WicClusterResult
            {
                PrimaryClusters = primaryClusters,
                Superclusters = superclusters,
                ClusterableMatches = clusterableMatches,
                OrderedLeaves = orderedLeaves,
                CorrelationMatrix = correlationMatrix,
                ClusterAssignments = clusterAssignments,
                SuperclusterAssignments = superclusterAssignments,
                IcwSharedCmLookup = icwCmMap,
                Stats = stats,
                RawMatches = matches,
                MatchesByIndex = matchesByIndex
            };
        }

        /// <summary>
        /// Build the ancestor overlay after pipeline completion.
        /// 
        /// The caller should run this in a background task.
        /// </summary>
        /// <param name="result">Completed pipeline result.</param>
        /// <param name="ancestors">Ancestors to overlay onto the clusters.</param>
        /// <param name="progress">Progress callback.</param>
        /// <param name="onNewOverlayPairs">Callback for each new ancestor overlay pair.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>Task that completes when overlay is built.</returns>
        public static Task BuildAncestorOverlayAsync(
            WicClusterResult result,
            List<CL_Ancestor> ancestors,
            Action<string>? progress = null,
            Action<List<(string M1, string M2)>>? onNewOverlayPairs = null,
            CancellationToken ct = default)
        {
            // Runs on the thread pool and writes its results back into the given result object.
            // The token only prevents the work from starting; it is not checked during the build.
            return Task.Run(() =>
            {
                var (overlay, compactAncestors) = AncestorOverlayBuilder.Build(
                    ancestors,
                    result.OrderedLeaves,
                    result.ClusterAssignments,
                    result.MatchesByIndex,
                    result.RawMatches,
                    progressCallback: progress,
                    onNewOverlayPairs: onNewOverlayPairs);

                // Both dictionaries are replaced only after the build finishes, so readers see
                // either the old pair or the new pair, never a half-built one.
                result.AncestorOverlay = overlay;
                result.CompactAncestors = compactAncestors;
            }, ct);
        }
    }
}
