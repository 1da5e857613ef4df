using System.Collections.Concurrent;

namespace Dormedex.Core.Analysis.Wic
{
    /// <summary>
    /// Builds each match's correlation coordinates from its ICW set: one coordinate per match it
    /// shares DNA with (itself included), weighted by how rarely that match appears across all
    /// ICW sets, so that a match seen with everyone says little and a rare one says much.
    /// Links whose shared cM is known and below the similarity floor are left out; a link that
    /// touches a supercluster candidate (a close relative) must reach the higher F floor.
    /// A match left with no link to another match gets no coordinates.
    /// </summary>
    public class AppearanceWeightedMatrixBuilder
    {
        private readonly double _minSimilarityM;
        private readonly double _minSimilarityF;

        public AppearanceWeightedMatrixBuilder(double minSimilarityM, double minSimilarityF)
        {
            _minSimilarityM = minSimilarityM;
            _minSimilarityF = minSimilarityF;
        }

        public Task<ConcurrentDictionary<int, float[]>> CorrelateAsync(
            List<ClusterableMatch> matches,
            List<ClusterableMatch> superclusterCandidates,
            Action<string>? progressCallback = null,
            CancellationToken cancellationToken = default,
            Dictionary<(int, int), float>? icwSharedCm = null)
        {
            return Task.Run(() =>
            {
                int size = matches.Count == 0 ? 0 : matches.Max(m => m.Index) + 1;
                var candidates = superclusterCandidates.Select(m => m.Index).ToHashSet();

                // The links that pass the floors, per match.
                var links = new Dictionary<int, List<int>>();
                var appearances = new int[size];
                foreach (var match in matches)
                {
                    var kept = new List<int> { match.Index };
                    foreach (var other in match.Coords)
                    {
                        if (other == match.Index || other < 0 || other >= size) continue;
                        if (icwSharedCm != null &&
                            (icwSharedCm.TryGetValue((match.Index, other), out var cm) ||
                             icwSharedCm.TryGetValue((other, match.Index), out cm)))
                        {
                            var floor = candidates.Contains(match.Index) || candidates.Contains(other)
                                ? _minSimilarityF
                                : _minSimilarityM;
                            if (cm < floor) continue;
                        }
                        kept.Add(other);
                    }
                    links[match.Index] = kept;
                    foreach (var k in kept) appearances[k]++;
                }
                cancellationToken.ThrowIfCancellationRequested();

                var result = new ConcurrentDictionary<int, float[]>();
                int done = 0;
                foreach (var (index, kept) in links)
                {
                    if (kept.Count < 2) continue;
                    var coords = new float[size];
                    // 1 + ln(N / appearances): never below 1, so every link counts as present.
                    foreach (var k in kept)
                        coords[k] = 1f + (float)Math.Log((double)matches.Count / appearances[k]);
                    result[index] = coords;
                    if (++done % 100 == 0)
                    {
                        progressCallback?.Invoke($"Correlated {done}/{links.Count} matches");
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
                return result;
            }, cancellationToken);
        }
    }
}
