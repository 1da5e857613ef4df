using System.Globalization;

namespace Dormedex.Core;

/// <summary>
/// The source of wall-clock time, so that callers and tests can substitute their own clock.
/// It also formats the two date stamps the application writes.
/// </summary>
public interface IDormedexClock
{
    /// <summary>The current date and time.</summary>
    DateTime Now { get; }

    /// <summary>
    /// The transaction stamp. It is the current date and time as yyyy-MM-dd HH:mm:ss, formatted with
    /// the invariant culture.
    /// </summary>
    string Stamp() => Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// The import date. It is the current date as MM/dd/yyyy, formatted with the invariant culture.
    /// </summary>
    string ImportDate() => Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
}

/// <summary>The production clock — the system date and time.</summary>
public sealed class SystemClock : IDormedexClock
{
    /// <inheritdoc />
    public DateTime Now => DateTime.Now;
}
