// Stand-in for System.Data.OleDb with the Jet provider (Mono's OleDb is not implemented), with
// only the members that eBayHandling calls. It hands on to SQLite through Mono.Data.Sqlite: the
// Data Source of the connection string names the database file, and parameters bind by
// position, as OleDb binds them.
using System;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb {
    public class OleDbConnection {
        private string sDataSource = "";
        internal SqliteConnection Connection;

        public OleDbConnection(string connectionString) {
            foreach (string sPart in connectionString.Split(';')) {
                string[] sPair = sPart.Split(new char[] { '=' }, 2);
                if (sPair.Length == 2 && String.Compare(sPair[0].Trim(), "Data Source", true) == 0) sDataSource = sPair[1].Trim();
            }
        }

        // Like Jet, this opens only a database file that exists.
        public void Open() {
            if (!File.Exists(sDataSource)) throw new OleDbException("Could not find file '" + sDataSource + "'.");
            Connection = new SqliteConnection("Data Source=" + sDataSource);
            Connection.Open();
        }
    }

    public class OleDbCommand {
        private SqliteCommand command;
        public OleDbParameterCollection Parameters;

        public OleDbCommand(string sql, OleDbConnection connection) {
            command = new SqliteCommand(sql, connection.Connection);
            Parameters = new OleDbParameterCollection(command);
        }

        public int ExecuteNonQuery() { return command.ExecuteNonQuery(); }
        public OleDbDataReader ExecuteReader() { return new OleDbDataReader(command.ExecuteReader()); }
    }

    public class OleDbParameterCollection {
        private SqliteCommand command;
        internal OleDbParameterCollection(SqliteCommand command) { this.command = command; }

        // The name is not used: each value binds to the next "?" in the statement.
        public void AddWithValue(string name, object value) {
            SqliteParameter parameter = new SqliteParameter();
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }

    public class OleDbDataReader {
        private SqliteDataReader reader;
        internal OleDbDataReader(SqliteDataReader reader) { this.reader = reader; }

        public bool Read() { return reader.Read(); }
        public object GetValue(int i) { return reader.GetValue(i); }
        public void Close() { reader.Close(); }
    }

    public class OleDbError {
        public string Message;
    }

    public class OleDbException : Exception {
        public OleDbError[] Errors;

        public OleDbException(string message) : base(message) {
            OleDbError error = new OleDbError();
            error.Message = message;
            Errors = new OleDbError[] { error };
        }
    }
}
