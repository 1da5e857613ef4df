/*
 * Immutable record holding one key, its source and match name for display.
 */
namespace Dormedex.App.ViewModels;


/// <summary>
/// Equality compares all six fields, so equal Ids alone don't make records equal.
/// </summary>
public sealed record KitKeyDisplay(
    long    Id,
    int     SourceCode,
    string  Source,
    string  Key,
    string  MatchName,
    bool    IsPrimary);
