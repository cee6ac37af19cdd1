/*
 * Persists system snapshots in SQLite as one row in Snapshots plus child rows in RegistryEntries
 * and FileSystemEntries that are linked by SnapshotId. Every public method opens its own
 * connection through OpenAsync, which also runs the schema script until one run has succeeded.
 * SaveAsync and DeleteAsync work inside a transaction, so a snapshot and its child rows are added
 * or removed together. GetAsync and ListAsync read those rows back into immutable arrays and
 * summary records. For in-memory connection strings, the constructor points every later connection
 * at one shared, named database that stays alive as long as the store holds its own connection.
 */
using System.Collections.Immutable;
using System.Globalization;
using Microsoft.Data.Sqlite;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Data;

/// <summary>
/// SQLite-backed <see cref="ISnapshotStore"/>. Stores snapshot metadata in the
/// <c>Snapshots</c> table with child rows in <c>RegistryEntries</c> and
/// <c>FileSystemEntries</c>. Accepts a connection string so tests can supply
/// a temporary database file or an in-memory database. Not thread-shared: each method opens a
/// fresh connection.
/// </summary>
public sealed class SqliteSnapshotStore : ISnapshotStore
{
	/// <summary>
	/// The schema has no foreign keys, so child rows are tied to a snapshot only by the SnapshotId
	/// value. The two indexes serve the per-snapshot lookups, counts and deletes. TakenAtUtc holds
	/// text in the round-trip "O" format.
	/// </summary>
	private const string SchemaSql = """
	                                 CREATE TABLE IF NOT EXISTS Snapshots (
	                                     Id         INTEGER PRIMARY KEY AUTOINCREMENT,
	                                     Label      TEXT NOT NULL,
	                                     TakenAtUtc TEXT NOT NULL
	                                 );
	                                 CREATE TABLE IF NOT EXISTS RegistryEntries (
	                                     SnapshotId INTEGER NOT NULL,
	                                     Hive       INTEGER NOT NULL,
	                                     KeyPath    TEXT NOT NULL,
	                                     ValueName  TEXT NULL,
	                                     Data       TEXT NULL
	                                 );
	                                 CREATE TABLE IF NOT EXISTS FileSystemEntries (
	                                     SnapshotId  INTEGER NOT NULL,
	                                     FullPath    TEXT NOT NULL,
	                                     IsDirectory INTEGER NOT NULL,
	                                     SizeBytes   INTEGER NOT NULL
	                                 );
	                                 CREATE INDEX IF NOT EXISTS IX_RegistryEntries_SnapshotId ON RegistryEntries(SnapshotId);
	                                 CREATE INDEX IF NOT EXISTS IX_FileSystemEntries_SnapshotId ON FileSystemEntries(SnapshotId);
	                                 """;

	// Delete order: children first to satisfy any future FK constraints.
	private static readonly string[] DeleteStatements =
	[
		"DELETE FROM RegistryEntries   WHERE SnapshotId = $id;",
		"DELETE FROM FileSystemEntries WHERE SnapshotId = $id;",
		"DELETE FROM Snapshots         WHERE Id = $id;"
	];

	/// <summary>
	/// The constructor may replace this with a rewritten in-memory connection string, and every
	/// later connection uses the replaced value.
	/// </summary>
	private readonly string _connectionString;
	/// <summary>
	/// This is read and written through Volatile without a lock. Two opens that race can both run
	/// the schema script, which is harmless because every statement in it uses IF NOT EXISTS.
	/// </summary>
	private int _schemaReady; // 0 = not checked, 1 = ensured
	/// <summary>
	/// This is non-null only for in-memory databases. It stays open so the shared database outlives
	/// the short-lived connections that each method opens and closes.
	/// </summary>
	private readonly SqliteConnection? _keepAlive;

	/// <param name="connectionString">
	/// SQLite connection string naming a database file, or <c>"Data Source=:memory:"</c>, which this store
	/// turns into one shared in-memory database kept open for its lifetime.
	/// </param>
	public SqliteSnapshotStore(string connectionString)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
		_connectionString = connectionString;
		SqliteProvider.Ensure();

		var builder = new SqliteConnectionStringBuilder(connectionString);
		// Both "Data Source=:memory:" and any string with Mode=Memory take this path. A given name
		// is kept, but bare ":memory:" becomes something like "snapshots-" plus 32 hex digits, so
		// each such store gets its own database.
		if (builder.DataSource == ":memory:" || builder.Mode == SqliteOpenMode.Memory)
		{
			// Each call opens its own connection, and a private in-memory database starts empty on
			// every open and is gone at the last close. The calls therefore share one named in-memory
			// database, which a connection held open keeps alive.
			if (builder.DataSource == ":memory:") builder.DataSource = $"snapshots-{Guid.NewGuid():N}";
			builder.Mode = SqliteOpenMode.Memory;
			// Shared cache lets separate connections in this process reach the same named
			// in-memory database.
			builder.Cache = SqliteCacheMode.Shared;
			_connectionString = builder.ToString();
			_keepAlive = new SqliteConnection(_connectionString);
			// The database is opened here, at construction, so it already exists and keeps its
			// contents between the calls that follow.
			_keepAlive.Open();
		}
	}

	/// <summary>
	/// Returns an open connection that the caller owns and must dispose.
	/// </summary>
	private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
	{
		var connection = new SqliteConnection(_connectionString);
		try
		{
			await connection.OpenAsync(ct).ConfigureAwait(false);
			if (Volatile.Read(ref _schemaReady) == 0)
			{
				await using var command = connection.CreateCommand();
				command.CommandText = SchemaSql;
				await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
				// The flag is set only after the script succeeds. If the script fails, the flag
				// stays 0 and the next open tries again.
				Volatile.Write(ref _schemaReady, 1);
			}

			return connection;
		}
		catch
		{
			// The caller never receives the connection when opening or the schema step fails, so
			// it is disposed here before the exception is rethrown.
			await connection.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	/// <inheritdoc />
	public async Task<long> SaveAsync(SystemSnapshot snapshot, string label, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(snapshot);
		ArgumentException.ThrowIfNullOrWhiteSpace(label);

		await using var connection = await OpenAsync(ct).ConfigureAwait(false);
		// If an exception escapes before the commit, disposing the uncommitted transaction rolls
		// it back, so no half-saved snapshot remains.
		await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

		long id;
		await using (var insert = connection.CreateCommand())
		{
			insert.Transaction = transaction;
			insert.CommandText =
				"INSERT INTO Snapshots (Label, TakenAtUtc) VALUES ($label, $takenAt); SELECT last_insert_rowid();";
			insert.Parameters.AddWithValue("$label", label);
			// GetAsync and ListAsync parse this text with RoundtripKind, so the offset survives
			// the round trip.
			insert.Parameters.AddWithValue("$takenAt", snapshot.TakenAt.ToString("O", CultureInfo.InvariantCulture));
			// SQLite hands back integers as long, which makes this cast valid.
			id = (long)(await insert.ExecuteScalarAsync(ct).ConfigureAwait(false))!;
		}

		await using (var insert = connection.CreateCommand())
		{
			insert.Transaction = transaction;
			insert.CommandText =
				"INSERT INTO RegistryEntries (SnapshotId, Hive, KeyPath, ValueName, Data) VALUES ($id, $hive, $key, $name, $data);";
			insert.Parameters.AddWithValue("$id", id);
			// Each parameter is created once and only its value changes per row, so one command
			// inserts every entry.
			var hiveParam = insert.Parameters.Add("$hive", SqliteType.Integer);
			var keyParam = insert.Parameters.Add("$key", SqliteType.Text);
			var nameParam = insert.Parameters.Add("$name", SqliteType.Text);
			var dataParam = insert.Parameters.Add("$data", SqliteType.Text);
			foreach (var entry in snapshot.RegistryEntries)
			{
				hiveParam.Value = (int)entry.Hive;
				keyParam.Value = entry.KeyPath;
				// A null ValueName or Data is stored as SQL NULL, and GetAsync turns IsDBNull back
				// into null.
				nameParam.Value = (object?)entry.ValueName ?? DBNull.Value;
				dataParam.Value = (object?)entry.Data ?? DBNull.Value;
				await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
			}
		}

		await using (var insert = connection.CreateCommand())
		{
			insert.Transaction = transaction;
			insert.CommandText =
				"INSERT INTO FileSystemEntries (SnapshotId, FullPath, IsDirectory, SizeBytes) VALUES ($id, $path, $dir, $size);";
			insert.Parameters.AddWithValue("$id", id);
			var pathParam = insert.Parameters.Add("$path", SqliteType.Text);
			var dirParam = insert.Parameters.Add("$dir", SqliteType.Integer);
			var sizeParam = insert.Parameters.Add("$size", SqliteType.Integer);
			foreach (var entry in snapshot.FileSystemEntries)
			{
				pathParam.Value = entry.FullPath;
				// The flag is stored as 1 or 0 and read back with GetBoolean.
				dirParam.Value = entry.IsDirectory ? 1 : 0;
				sizeParam.Value = entry.SizeBytes;
				await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
			}
		}

		// A snapshot with empty entry collections still commits a Snapshots row, just with no
		// child rows.
		await transaction.CommitAsync(ct).ConfigureAwait(false);
		return id;
	}

	/// <inheritdoc />
	public async Task<SystemSnapshot?> GetAsync(long id, CancellationToken ct = default)
	{
		await using var connection = await OpenAsync(ct).ConfigureAwait(false);

		DateTimeOffset takenAt;
		await using (var command = connection.CreateCommand())
		{
			command.CommandText = "SELECT TakenAtUtc FROM Snapshots WHERE Id = $id;";
			command.Parameters.AddWithValue("$id", id);
			// A missing Id makes the scalar null, which fails the string pattern, so the method
			// returns null instead of throwing.
			if (await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is not string text)
			{
				return null;
			}

			takenAt = DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
		}

		var registry = ImmutableArray.CreateBuilder<RegistryEntry>();
		await using (var command = connection.CreateCommand())
		{
			command.CommandText =
				"SELECT Hive, KeyPath, ValueName, Data FROM RegistryEntries WHERE SnapshotId = $id;";
			command.Parameters.AddWithValue("$id", id);
			await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
			while (await reader.ReadAsync(ct).ConfigureAwait(false))
			{
				// Reader ordinals follow the SELECT column order, and the stored int is cast back
				// to RegistryHive.
				registry.Add(new RegistryEntry(
					(RegistryHive)reader.GetInt32(0),
					reader.GetString(1),
					reader.IsDBNull(2) ? null : reader.GetString(2),
					reader.IsDBNull(3) ? null : reader.GetString(3)));
			}
		}

		var files = ImmutableArray.CreateBuilder<FileSystemEntry>();
		await using (var command = connection.CreateCommand())
		{
			command.CommandText =
				"SELECT FullPath, IsDirectory, SizeBytes FROM FileSystemEntries WHERE SnapshotId = $id;";
			command.Parameters.AddWithValue("$id", id);
			await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
			while (await reader.ReadAsync(ct).ConfigureAwait(false))
			{
				files.Add(new FileSystemEntry(
					reader.GetString(0),
					reader.GetBoolean(1),
					reader.GetInt64(2)));
			}
		}

		// The child queries have no ORDER BY, so the order of entries is whatever SQLite returns
		// and is not guaranteed to match the saved order.
		return new SystemSnapshot(takenAt, registry.ToImmutable(), files.ToImmutable());
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<SnapshotInfo>> ListAsync(CancellationToken ct = default)
	{
		await using var connection = await OpenAsync(ct).ConfigureAwait(false);
		await using var command = connection.CreateCommand();
		// The correlated COUNT subqueries report zero for a snapshot with no children. Ordering by
		// the AUTOINCREMENT Id lists snapshots in the order they were saved.
		command.CommandText = """
		                      SELECT s.Id, s.Label, s.TakenAtUtc,
		                             (SELECT COUNT(*) FROM RegistryEntries   r WHERE r.SnapshotId = s.Id),
		                             (SELECT COUNT(*) FROM FileSystemEntries f WHERE f.SnapshotId = s.Id)
		                      FROM Snapshots s
		                      ORDER BY s.Id;
		                      """;
		var results = new List<SnapshotInfo>();
		await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
		while (await reader.ReadAsync(ct).ConfigureAwait(false))
		{
			results.Add(new SnapshotInfo(
				reader.GetInt64(0),
				reader.GetString(1),
				DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
				reader.GetInt32(3),
				reader.GetInt32(4)));
		}

		return results;
	}

	/// <inheritdoc />
	public async Task DeleteAsync(long id, CancellationToken ct = default)
	{
		await using var connection = await OpenAsync(ct).ConfigureAwait(false);
		await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
		// Child rows are deleted before the parent, all inside one transaction. An unknown id
		// deletes nothing and does not throw.
		foreach (var sql in DeleteStatements)
		{
			await using var command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandText = sql;
			command.Parameters.AddWithValue("$id", id);
			await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
		}

		await transaction.CommitAsync(ct).ConfigureAwait(false);
	}
}
