namespace Dormedex.Core.Search;

/// <summary>
/// The allowlisted searchable fields of the person browser. Each field pairs a display name
/// with the column it maps to.
/// </summary>
public sealed record PersonSearchField(string DisplayName, string Column)
{
    /// <summary>Relative name → RelativeName.</summary>
    public static readonly PersonSearchField Name = new("Relative Name", "RelativeName");
    /// <summary>Relative e-mail → ContactEmail.</summary>
    public static readonly PersonSearchField Email = new("Relative Email", "ContactEmail");
    /// <summary>Relative contact → ContactName.</summary>
    public static readonly PersonSearchField ContactName = new("Relative Contact", "ContactName");
    /// <summary>Surname → SurnameList.</summary>
    public static readonly PersonSearchField Surnames = new("Surname", "SurnameList");
    /// <summary>Family location → FamilyLocations.</summary>
    public static readonly PersonSearchField Locations = new("Family Location", "FamilyLocations");
    /// <summary>Maternal haplogroup → MaternalHaplogroup.</summary>
    public static readonly PersonSearchField MaternalHaplogroup = new("Maternal Haplogroup", "MaternalHaplogroup");
    /// <summary>Paternal haplogroup → PaternalHaplogroup.</summary>
    public static readonly PersonSearchField PaternalHaplogroup = new("Paternal Haplogroup", "PaternalHaplogroup");
    /// <summary>User defined → UserDefined.</summary>
    public static readonly PersonSearchField UserDefined = new("User Defined", "UserDefined");

    /// <summary>All fields, in display order.</summary>
    public static readonly IReadOnlyList<PersonSearchField> All =
    [
        Name,
        Email,
        ContactName,
        Surnames,
        Locations,
        MaternalHaplogroup,
        PaternalHaplogroup,
        UserDefined,
    ];

    /// <summary>The display name.</summary>
    public override string ToString() => DisplayName;
}
