using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Dapper;

namespace Dormedex.Data.Repositories;

public sealed partial class PeopleRepository {
}
