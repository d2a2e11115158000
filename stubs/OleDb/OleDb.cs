/*
 * Stand-in for System.Data.OleDb and the Microsoft.Jet.OLEDB.4.0 provider, compiled into
 * ProgramCMR.Access.exe only outside Windows, where neither exists (Mono). It holds just the members
 * that the helper calls and hands the work on to SQLite through Mono.Data.Sqlite, so a catalogue
 * file here is an SQLite database under its .mdb name. As with Jet, only an existing file opens,
 * relationships are enforced, and a unique-index clash comes back as native error -1605.
 */
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.OleDb {
    internal enum OleDbType { VarWChar, LongVarWChar }

    internal sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder {
        public string Provider { get { return (string)this["Provider"]; } set { this["Provider"] = value; } }
        public string DataSource { get { return (string)this["Data Source"]; } set { this["Data Source"] = value; } }
    }

    internal sealed class OleDbConnection : IDisposable {
        internal readonly SqliteConnection Sqlite;

        public OleDbConnection(string connectionString) {
            OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder { ConnectionString = connectionString };
            Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder {
                DataSource = builder.DataSource, FailIfMissing = true
            }.ConnectionString);
        }

        public void Open() {
            OleDbCommand.Run(() => {
                Sqlite.Open();
                // SQLite checks foreign keys only when asked, on each connection.
                using (SqliteCommand command = new SqliteCommand("PRAGMA foreign_keys = ON", Sqlite)) return command.ExecuteNonQuery();
            });
        }

        public static void ReleaseObjectPool() { SqliteConnection.ClearAllPools(); }

        public void Dispose() { Sqlite.Dispose(); }
    }

    internal sealed class OleDbCommand : IDisposable {
        private readonly SqliteCommand command;

        public OleDbCommand(string commandText, OleDbConnection connection) {
            command = new SqliteCommand(commandText, connection.Sqlite);
            Parameters = new OleDbParameterCollection(command);
        }

        public OleDbParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery() { return Run(command.ExecuteNonQuery); }

        public OleDbDataReader ExecuteReader() { return new OleDbDataReader(Run(command.ExecuteReader)); }

        public void Dispose() { command.Dispose(); }

        /// <summary>
        /// Raises SQLite's errors as OleDbException; a UNIQUE or PRIMARY KEY clash gets Jet's
        /// duplicate-value error (-1605, SQLSTATE 3022), any other its SQLite result code.
        /// </summary>
        internal static T Run<T>(Func<T> action) {
            try { return action(); }
            catch (SqliteException ex) {
                bool duplicate = ex.ErrorCode == SQLiteErrorCode.Constraint && ex.Message.Contains("UNIQUE");
                throw new OleDbException(ex.Message, new OleDbError(duplicate ? -1605 : (int)ex.ErrorCode, duplicate ? "3022" : ""), ex);
            }
        }
    }

    /// <summary>
    /// The helper's ? placeholders are positional, so each parameter is added unnamed and SQLite
    /// binds them in the order they were added.
    /// </summary>
    internal sealed class OleDbParameterCollection {
        private readonly SqliteCommand command;

        internal OleDbParameterCollection(SqliteCommand command) { this.command = command; }

        public SqliteParameter Add(string name, OleDbType type, int size) { return Add(name, type); }

        public SqliteParameter Add(string name, OleDbType type) {
            SqliteParameter parameter = new SqliteParameter(DbType.String);
            command.Parameters.Add(parameter);
            return parameter;
        }
    }

    internal sealed class OleDbDataReader : IDisposable {
        private readonly SqliteDataReader reader;

        internal OleDbDataReader(SqliteDataReader reader) { this.reader = reader; }

        public bool Read() { return reader.Read(); }

        public string GetString(int ordinal) { return reader.GetString(ordinal); }

        public bool IsDBNull(int ordinal) { return reader.IsDBNull(ordinal); }

        public void Dispose() { reader.Dispose(); }
    }

    internal sealed class OleDbError {
        public readonly int NativeError;
        public readonly string SQLState;

        internal OleDbError(int nativeError, string sqlState) { NativeError = nativeError; SQLState = sqlState; }
    }

    internal sealed class OleDbException : Exception {
        public readonly OleDbError[] Errors;

        internal OleDbException(string message, OleDbError error, Exception inner) : base(message, inner) { Errors = new[] { error }; }
    }
}
