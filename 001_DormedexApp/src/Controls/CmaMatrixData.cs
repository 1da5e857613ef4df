namespace Dormedex.App.Controls;

/// <summary>One chromosome's CMA matrix: row labels and the cluster matrix. Placeholder until the Analysis issue brings the control that draws it.</summary>
public sealed record CmaMatrixData(IReadOnlyList<string> Labels, int[,] Matrix);
