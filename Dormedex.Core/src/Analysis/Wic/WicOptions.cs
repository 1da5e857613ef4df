namespace Dormedex.Core.Analysis.Wic
{
    /// <summary>Settings of one WIC pipeline run.</summary>
    public class WicOptions
    {
        /// <summary>ICW links sharing less than this many cM do not count in the correlation matrix.</summary>
        public double MinCm { get; set; }

        public WicThreshold Threshold { get; set; } = WicThreshold.Standard;

        /// <summary>0 or 1 = no minimum.</summary>
        public int MinClusterSize { get; set; }

        /// <summary>0 = no maximum.</summary>
        public int MaxClusterSize { get; set; }

        /// <summary>Minimum ICW overlap ratio for two primary clusters to join a supercluster.</summary>
        public double SuperclusterThreshold { get; set; } = 0.15;
    }
}
