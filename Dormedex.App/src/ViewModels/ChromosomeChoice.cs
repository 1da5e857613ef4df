namespace Dormedex.App.ViewModels;

/// <summary>One labelled chromosome choice for a dropdown.</summary>
public sealed record ChromosomeChoice(string Label, int Value);
