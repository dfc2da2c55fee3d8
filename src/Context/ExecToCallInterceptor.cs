/*
 * Rewrites SQL Server style procedure calls into PostgreSQL CALL statements just before EF Core
 * runs non-query commands. Only text that starts with EXEC matches, so other commands pass through
 * unchanged, such as the schema DDL and the procedure script.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace RMS.GrpcService.Context;

// Turns the SQL Server form "EXEC name a,b" into PostgreSQL's "CALL name(a,b)".
public partial class ExecToCallInterceptor : DbCommandInterceptor {

    [GeneratedRegex(@"^\s*EXEC\s+(\w+)\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ExecPattern();

    private static void Rewrite(DbCommand command) {
        command.CommandText = ExecPattern().Replace(command.CommandText, "CALL $1($2)");
    }

    /// <summary>
    /// Returning result unchanged lets the rewritten command run. Reader and scalar commands are
    /// not rewritten.
    /// </summary>
    public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result) {
        Rewrite(command);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default) {
        Rewrite(command);
        return ValueTask.FromResult(result);
    }
}
