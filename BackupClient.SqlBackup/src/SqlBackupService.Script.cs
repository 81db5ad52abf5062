/*
 * Exports one database as a T-SQL script file, split into batches by SqlScriptExportFormat.
 * ExportScriptAsync lists the user tables and opens the output. WriteScriptAsync writes the
 * header, creates missing schemas, creates each table from its columns and primary key, inserts
 * all rows, and then replays view, procedure, function and trigger definitions. Column metadata is
 * read once per table and reused for both CREATE TABLE and the data SELECT. All tables are created
 * before any data or module, so cross-table references resolve when the script runs. A failed
 * export deletes the partial file.
 */
using System.Data;
using System.Globalization;
using System.Text;
using BackupClient.Core.Sql;
using Microsoft.Data.SqlClient;
using Shared.Contracts.Models;

namespace BackupClient.SqlBackup;

public sealed partial class SqlBackupService
{
    /// <summary>Rows per INSERT statement; SQL Server accepts at most 1000 in one VALUES list.</summary>
    private const int ScriptRowsPerBatch = 500;

    /// <summary>
    /// Writes the database as a framed T-SQL script (<see cref="SqlScriptExportFormat"/>): schemas,
    /// tables with their primary keys, the table data, then views, procedures, functions and
    /// triggers in creation order. Encrypted modules have no definition and are left out.
    /// </summary>
    private async Task<string> ExportScriptAsync(SqlBackupConfig config, string db, string outputDirectory, CancellationToken ct)
    {
        // The file name comes from BuildBackupFileName with the current UTC time and a .sql
        // extension.
        var path = Path.Combine(outputDirectory, BuildBackupFileName(db, "Script", DateTime.UtcNow, ".sql"));
        // Keeps the profile's connection settings but switches the catalog to the database being
        // exported.
        var builder = new SqlConnectionStringBuilder(SqlBackupConnectionStringHelper.Resolve(config)) { InitialCatalog = db };
        await using var conn = new SqlConnection(builder.ConnectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);

        // Sorted by schema, then name, which fixes both the CREATE TABLE and the data order; the
        // object id links each table to its columns.
        var tables = new List<(string Schema, string Name, int Id)>();
        await using (var cmd = new SqlCommand(
                         "SELECT s.name, t.name, t.object_id FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE t.is_ms_shipped = 0 ORDER BY s.name, t.name;",
                         conn))
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                tables.Add((reader.GetString(0), reader.GetString(1), reader.GetInt32(2)));
        }

        try
        {
            // The writer is scoped to the try block, so it is closed before the catch deletes the
            // file. The output is UTF-8 without a byte order mark.
            await using var writer = new StreamWriter(path, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            await WriteScriptAsync(conn, writer, tables, ct).ConfigureAwait(false);
        }
        catch
        {
            // A half-written script must not be picked up by the upload of the SQL folder.
            File.Delete(path);
            // The original exception is rethrown after the delete.
            throw;
        }

        return path;
    }

    private static async Task WriteScriptAsync(
        SqlConnection conn,
        StreamWriter writer,
        List<(string Schema, string Name, int Id)> tables,
        CancellationToken ct)
    {
        // The header comes first so the format can be recognized when the script is read back.
        writer.WriteLine(SqlScriptExportFormat.Header);

        // Creates each non-dbo schema once. CREATE SCHEMA must be alone in its batch, hence the
        // EXEC; quotes are doubled for the nested literal, so schema a'b becomes [a''b] inside
        // N'...'.
        foreach (var schema in tables.Select(t => t.Schema).Distinct(StringComparer.Ordinal).Where(s => s != "dbo"))
        {
            SqlScriptExportFormat.WriteBatch(writer,
                $"IF SCHEMA_ID({Literal(schema)}) IS NULL EXEC(N'CREATE SCHEMA {Quote(schema).Replace("'", "''", StringComparison.Ordinal)}');");
        }

        // Filled in the CREATE TABLE pass and read again in the data pass.
        var columnsByTable = new Dictionary<int, List<ScriptColumn>>();
        foreach (var table in tables)
        {
            ct.ThrowIfCancellationRequested();
            var columns = await ReadColumnsAsync(conn, table.Id, ct).ConfigureAwait(false);
            columnsByTable[table.Id] = columns;
            SqlScriptExportFormat.WriteBatch(writer, await BuildCreateTableAsync(conn, table.Schema, table.Name, table.Id, columns, ct).ConfigureAwait(false));
        }

        // Data is written only after every table exists.
        foreach (var table in tables)
        {
            ct.ThrowIfCancellationRequested();
            await WriteTableDataAsync(conn, writer, table.Schema, table.Name, columnsByTable[table.Id], ct).ConfigureAwait(false);
        }

        // Oldest modules come first, with object_id breaking ties, so dependencies created earlier
        // come earlier. Modules with no stored definition are skipped.
        await using (var cmd = new SqlCommand(
                         """
                         SELECT m.definition FROM sys.sql_modules m JOIN sys.objects o ON o.object_id = m.object_id
                         WHERE o.is_ms_shipped = 0 AND o.type IN ('V', 'P', 'FN', 'IF', 'TF', 'TR') AND m.definition IS NOT NULL
                         ORDER BY o.create_date, o.object_id;
                         """,
                         conn))
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                SqlScriptExportFormat.WriteBatch(writer, reader.GetString(0));
        }

        // Flushes before the caller disposes the writer and returns the path.
        await writer.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// One row of column metadata, enough to rebuild the column definition and select its data.
    /// </summary>
    private sealed record ScriptColumn(
        string Name,
        string TypeName,
        short MaxLength,
        byte Precision,
        byte Scale,
        bool IsNullable,
        bool IsIdentity,
        string? IdentitySeed,
        string? IdentityIncrement,
        string? ComputedDefinition,
        bool IsAssemblyType);

    private static async Task<List<ScriptColumn>> ReadColumnsAsync(SqlConnection conn, int objectId, CancellationToken ct)
    {
        // User-defined alias types are written as their base system type, so the script needs no
        // CREATE TYPE; CLR assembly types keep their own name and are flagged.
        await using var cmd = new SqlCommand(
            """
            SELECT c.name, CASE WHEN ty.is_user_defined = 1 AND ty.is_assembly_type = 0 THEN TYPE_NAME(ty.system_type_id) ELSE ty.name END,
                   c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity,
                   CAST(ic.seed_value AS nvarchar(64)), CAST(ic.increment_value AS nvarchar(64)), cc.definition, ty.is_assembly_type
            FROM sys.columns c
            JOIN sys.types ty ON ty.user_type_id = c.user_type_id
            LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id
            LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
            WHERE c.object_id = @id
            ORDER BY c.column_id;
            """,
            conn);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = objectId;
        var list = new List<ScriptColumn>();
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new ScriptColumn(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt16(2),
                reader.GetByte(3),
                reader.GetByte(4),
                reader.GetBoolean(5),
                reader.GetBoolean(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.GetBoolean(10)));
        }

        return list;
    }

    private static async Task<string> BuildCreateTableAsync(
        SqlConnection conn,
        string schema,
        string name,
        int objectId,
        List<ScriptColumn> columns,
        CancellationToken ct)
    {
        // Computed columns keep only their expression. Identity columns fall back to seed 1 and
        // increment 1 when the value is NULL.
        var lines = columns.Select(c => c.ComputedDefinition is not null
                ? $"    {Quote(c.Name)} AS {c.ComputedDefinition}"
                : $"    {Quote(c.Name)} {FormatType(c)}" +
                  (c.IsIdentity ? $" IDENTITY({c.IdentitySeed ?? "1"},{c.IdentityIncrement ?? "1"})" : string.Empty) +
                  (c.IsNullable ? " NULL" : " NOT NULL"))
            .ToList();

        await using (var cmd = new SqlCommand(
                         """
                         SELECT k.name, col.name, ic.is_descending_key, i.type_desc
                         FROM sys.key_constraints k
                         JOIN sys.indexes i ON i.object_id = k.parent_object_id AND i.index_id = k.unique_index_id
                         JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                         JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
                         WHERE k.parent_object_id = @id AND k.type = 'PK'
                         ORDER BY ic.key_ordinal;
                         """,
                         conn))
        {
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = objectId;
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // Rows come in key order; the constraint name and index kind repeat on every row, so
            // the last read value is used.
            string? pkName = null, kind = null;
            var keyColumns = new List<string>();
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                pkName = reader.GetString(0);
                keyColumns.Add(Quote(reader.GetString(1)) + (reader.GetBoolean(2) ? " DESC" : " ASC"));
                kind = reader.GetString(3);
            }

            if (pkName is not null)
                lines.Add($"    CONSTRAINT {Quote(pkName)} PRIMARY KEY {kind} ({string.Join(", ", keyColumns)})");
        }

        // Uses \n line endings whatever the platform.
        return $"CREATE TABLE {Quote(schema)}.{Quote(name)} (\n{string.Join(",\n", lines)}\n);";
    }

    /// <summary>
    /// max_length -1 means max. For nchar and nvarchar it counts bytes, so 100 becomes
    /// nvarchar(50). Types that are not listed are written without a length.
    /// </summary>
    private static string FormatType(ScriptColumn c)
    {
        var type = c.TypeName.ToLowerInvariant();
        return type switch
        {
            "varchar" or "char" or "varbinary" or "binary" => $"{Quote(c.TypeName)}({(c.MaxLength == -1 ? "max" : c.MaxLength.ToString(CultureInfo.InvariantCulture))})",
            "nvarchar" or "nchar" => $"{Quote(c.TypeName)}({(c.MaxLength == -1 ? "max" : (c.MaxLength / 2).ToString(CultureInfo.InvariantCulture))})",
            "decimal" or "numeric" => $"{Quote(c.TypeName)}({c.Precision},{c.Scale})",
            "datetime2" or "time" or "datetimeoffset" => $"{Quote(c.TypeName)}({c.Scale})",
            _ => Quote(c.TypeName)
        };
    }

    /// <summary>
    /// INSERT batches of <see cref="ScriptRowsPerBatch"/> rows; identity values are kept, computed
    /// and rowversion columns are left to SQL Server.
    /// </summary>
    private static async Task WriteTableDataAsync(
        SqlConnection conn,
        TextWriter writer,
        string schema,
        string name,
        List<ScriptColumn> columns,
        CancellationToken ct)
    {
        // Computed and rowversion columns cannot be inserted. A table with nothing else left gets
        // no INSERT at all.
        var data = columns.Where(c => c.ComputedDefinition is null && c.TypeName is not ("timestamp" or "rowversion")).ToList();
        if (data.Count == 0)
            return;

        var table = $"{Quote(schema)}.{Quote(name)}";
        // CLR type values are selected as varbinary(max), so the reader returns bytes that
        // FormatValue can write.
        var select = string.Join(", ", data.Select(c => c.IsAssemblyType ? $"CAST({Quote(c.Name)} AS varbinary(max))" : Quote(c.Name)));
        var insert = $"INSERT INTO {table} ({string.Join(", ", data.Select(c => Quote(c.Name)))}) VALUES\n";
        var identity = data.Any(c => c.IsIdentity);

        // CommandTimeout 0 removes the time limit for large tables. SequentialAccess streams each
        // row, and columns are read in ascending order as it requires.
        await using var cmd = new SqlCommand($"SELECT {select} FROM {table};", conn) { CommandTimeout = 0 };
        await using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct).ConfigureAwait(false);
        var rows = new List<string>(ScriptRowsPerBatch);
        while (true)
        {
            // Each pass reads one row and flushes when the batch is full or the reader is
            // finished. Example: 1201 rows give batches of 500, 500 and 201; zero rows write
            // nothing.
            var more = await reader.ReadAsync(ct).ConfigureAwait(false);
            if (more)
            {
                var values = new string[data.Count];
                for (var i = 0; i < data.Count; i++)
                    values[i] = FormatValue(reader.GetValue(i));
                rows.Add("(" + string.Join(", ", values) + ")");
            }

            if (rows.Count == ScriptRowsPerBatch || (!more && rows.Count > 0))
            {
                var batch = insert + string.Join(",\n", rows) + ";";
                // Each batch turns IDENTITY_INSERT on and off around itself, so identity values
                // are kept.
                if (identity)
                    batch = $"SET IDENTITY_INSERT {table} ON;\n{batch}\nSET IDENTITY_INSERT {table} OFF;";
                SqlScriptExportFormat.WriteBatch(writer, batch);
                rows.Clear();
            }

            if (!more)
                return;
        }
    }

    /// <summary>T-SQL literal of a value read from SQL Server; dates go through datetime2 so every date type accepts them.</summary>
    internal static string FormatValue(object value) => value switch
    {
        DBNull or null => "NULL",
        string s => Literal(s),
        bool b => b ? "1" : "0",
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        DateTime dt => $"CAST(N'{dt.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture)}' AS datetime2)",
        DateTimeOffset dto => $"CAST(N'{dto.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture)}' AS datetimeoffset)",
        TimeSpan ts => $"N'{ts.ToString("hh\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture)}'",
        Guid g => $"N'{g:D}'",
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
        _ => Literal(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)
    };

    /// <summary>
    /// Doubles single quotes and adds the N prefix: O'Brien becomes N'O''Brien'.
    /// </summary>
    private static string Literal(string s) => "N'" + s.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Doubles closing brackets, so a]b becomes [a]]b].
    /// </summary>
    private static string Quote(string identifier) => "[" + identifier.Replace("]", "]]", StringComparison.Ordinal) + "]";
}
