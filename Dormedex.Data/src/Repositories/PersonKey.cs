namespace Dormedex.Data.Repositories;

/// <summary>
/// A typed linkage of a PersonId to an external handle.
/// </summary>
public sealed record PersonKey(long KeyId, long PersonId, string PersonGuid, int Source, string Key, string Name, bool OwnsProfile)
{
    /// <summary>
    /// Outside the constructor, so null unless set in an initializer; still part of equality.
    /// </summary>
    public string? PersonName { get; init; }
}
