/*
 * Stores records of any class type in a PostgreSQL table with an id column and a jsonb data
 * column, serialized with Newtonsoft.Json and the shared JsonSettings.Default. Reads return whole
 * records, so callers filter and sort in memory. SaveAsync upserts by id, and for id 0 it first
 * draws a new id from the table's serial sequence. DatabaseSchema runs the schema script kept in
 * the Database folder beside the server binaries.
 */
using Newtonsoft.Json;
using Npgsql;
using NpgsqlTypes;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Server.Database
{
    /// <summary>
    /// A table of records kept as jsonb beside their id; callers load and filter in memory.
    /// </summary>
    public class JsonTable<T> where T : class
    {
        private readonly NpgsqlDataSource _dataSource;
        private readonly string _table;

        public JsonTable(NpgsqlDataSource dataSource, string table)
        {
            _dataSource = dataSource;
            _table = table;
        }

        public async Task<T[]> GetAllAsync(CancellationToken cancellationToken)
        {
            // Ordered by id so repeated reads list records in the same order.
            await using var command = _dataSource.CreateCommand($"SELECT data FROM {_table} ORDER BY id");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var result = new List<T>();
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                result.Add(JsonConvert.DeserializeObject<T>(reader.GetString(0), JsonSettings.Default)!);
            return result.ToArray();
        }

        public async Task<T?> GetAsync(int id, CancellationToken cancellationToken)
        {
            await using var command = _dataSource.CreateCommand($"SELECT data FROM {_table} WHERE id = $1");
            // Bound to $1 by position, not by name.
            command.Parameters.Add(new NpgsqlParameter { Value = id });
            var data = (string?)await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // No matching row makes ExecuteScalarAsync return null, which gives a null record
            // instead of an exception.
            return data == null ? null : JsonConvert.DeserializeObject<T>(data, JsonSettings.Default);
        }

        /// <summary>
        /// Stores the record under its id; id 0 takes the next id, which withId writes into the record.
        /// </summary>
        public async Task<T> SaveAsync(int id, Func<int, T> withId, CancellationToken cancellationToken)
        {
            // Id 0 marks a record not yet stored. Values taken by PostgreSQL nextval are not
            // returned on failure, so ids can have gaps.
            if (id == 0)
            {
                await using var next = _dataSource.CreateCommand($"SELECT nextval(pg_get_serial_sequence('{_table}', 'id'))");
                id = Convert.ToInt32(await next.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
            }

            // The record is rebuilt with the final id before serializing, so the id column and the
            // id inside the JSON agree, and the caller gets the same object back.
            var record = withId(id);
            await using var command = _dataSource.CreateCommand(
                $"INSERT INTO {_table} (id, data) VALUES ($1, $2) ON CONFLICT (id) DO UPDATE SET data = excluded.data");
            command.Parameters.Add(new NpgsqlParameter { Value = id });
            // Typed as jsonb explicitly because the value is passed as a string.
            command.Parameters.Add(new NpgsqlParameter { Value = JsonConvert.SerializeObject(record, JsonSettings.Default), NpgsqlDbType = NpgsqlDbType.Jsonb });
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return record;
        }

        public async Task DeleteAsync(int id, CancellationToken cancellationToken)
        {
            // Deleting an id with no row affects nothing and raises no error.
            await using var command = _dataSource.CreateCommand($"DELETE FROM {_table} WHERE id = $1");
            command.Parameters.Add(new NpgsqlParameter { Value = id });
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public static class DatabaseSchema
    {
        /// <summary>
        /// Applies the schema shipped beside the server; every statement is safe to run again.
        /// </summary>
        public static void Apply(NpgsqlDataSource dataSource)
        {
            // Resolved from the application's base directory, so the working directory doesn't
            // matter.
            var sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Database", "schema.sql"));
            // The whole file is sent as one command, so it may hold several statements.
            using var command = dataSource.CreateCommand(sql);
            command.ExecuteNonQuery();
        }
    }
}
