/*
 * Checks whether an opened DORMEDEX database may be loaded as working data. CheckAsync reads the
 * DGC_SchemaInfo key/value rows inside a read call and builds a DormedexFileStatus, whose
 * IsPeopleReady and Problem then decide whether to refuse the file and what message to show.
 */
using Dapper;

namespace Dormedex.Data;

/// <summary>
/// What DORMEDEX read from the opened file's SchemaInformation rows. Used to
/// refuse files that were last opened with an older DORMEDEX before loading
/// their data as current working data.
/// </summary>
public sealed record DormedexFileStatus(
	bool CreatedByClient,
	int? DormedexSchemaLevel,
	string? DormedexAppVersion)
{
	/// <summary>
	/// A null level fails the lifted comparison, so a file without a level passes only when
	/// CreatedByClient is true. Level 0 fails either way, and level 1 or more passes.
	/// </summary>
	public bool IsPeopleReady
		=> DormedexSchemaLevel >= DormedexCompatibility.RequiredDormedexSchemaLevel
		|| (CreatedByClient && DormedexSchemaLevel is null);

	public string? Problem
	{
		get
		{
			if (IsPeopleReady) return null;
			// The stored app version is added in parentheses only when it is non-empty.
			return "This DORMEDEX file was last used with an older DORMEDEX"
				+ (string.IsNullOrEmpty(DormedexAppVersion)
					? ""
					: " (" + DormedexAppVersion + ")")
				+ ". Open it once in DORMEDEX "
				+ DormedexCompatibility.RequiredDormedexVersionName
				+ " or later, then try again. Older versions of DORMEDEX can remove the people AlnoTro keeps in the file.";
		}
	}
}

/// <summary>
/// Reads the SchemaInformation keys DORMEDEX uses as its file provenance marker.
/// </summary>
public static class DormedexCompatibility
{
	public const int RequiredDormedexSchemaLevel = 1;
	public const string RequiredDormedexVersionName = "2026r03.3";
	public const string InfoDormedexSchemaLevel = "DormedexSchemaLevel";
	public const string InfoDormedexAppVersion = "DormedexAppVersion";

	public static async Task<DormedexFileStatus> CheckAsync(
		DormedexDatabase db,
		CancellationToken ct = default)
	{
		return await db.ReadAsync<DormedexFileStatus>(async conn =>
		{
			var tableCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
				"SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='DGC_SchemaInfo'",
				cancellationToken: ct)).ConfigureAwait(false);
			// A file without the table yields a status that is not ready, so Problem reports it.
			if (tableCount <= 0)
				return new DormedexFileStatus(CreatedByClient: false, DormedexSchemaLevel: null, DormedexAppVersion: null);

			var rows = await conn.QueryAsync<(string Key, string Value)>(new CommandDefinition(
				"SELECT Key, Value FROM DGC_SchemaInfo",
				cancellationToken: ct)).ConfigureAwait(false);
			// Keys match case-insensitively, and when a key repeats, the last row read wins.
			var info = rows.GroupBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);
			info.TryGetValue(DormedexSchemaEnsure.InfoCreatedBy, out var createdBy);
			info.TryGetValue(InfoDormedexSchemaLevel, out var levelText);
			info.TryGetValue(InfoDormedexAppVersion, out var appVersion);

			// A missing or non-numeric level becomes null, the same as no level written.
			int? level = int.TryParse(levelText, out var parsed) ? parsed : null;
			return new DormedexFileStatus(
				string.Equals(createdBy, DormedexFileFactory.CreatedByClient, StringComparison.Ordinal),
				level,
				string.IsNullOrWhiteSpace(appVersion) ? null : appVersion);
		}, ct).ConfigureAwait(false);
	}
}
