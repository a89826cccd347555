/*
 * Provides an ADO.NET provider over Npgsql: the factory creates wrapper connections, commands and
 * parameters. A PgSqlConnection owns one NpgsqlConnection and forwards state, transactions and
 * events to it. A PgSqlCommand keeps its own parameter list and, on every execute, builds a new
 * NpgsqlCommand on the connection's session and converts each PgSqlParameter into an
 * NpgsqlParameter. PgSqlDataTable loads a command's rows, and PgSqlKeywords holds the server's
 * reserved words.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using JallaRel.Common;
using Npgsql;
using NpgsqlTypes;

namespace JallaRel.PostgreSql
{
    #region PgSqlProviderFactory

    /// <summary>
    /// Only the connection, command and parameter creators are overridden; the others keep
    /// DbProviderFactory's defaults.
    /// </summary>
    public sealed class PgSqlProviderFactory : DbProviderFactory
    {
        /// <summary>
        /// This is the single shared instance that PgSqlConnection.DbProviderFactory returns.
        /// </summary>
        public static readonly PgSqlProviderFactory Instance = new PgSqlProviderFactory();

        public override DbConnection CreateConnection()
        {
            return new PgSqlConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new PgSqlCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new PgSqlParameter();
        }
    }

    #endregion

    #region PgSqlConnection

    /// <summary>
    /// A connection over one Npgsql server session; the connection string is Npgsql's.
    /// </summary>
    public class PgSqlConnection : DbConnection
    {
        /// <summary>
        /// Created once in the constructor and owned by this wrapper; every connection member
        /// delegates to it.
        /// </summary>
        private readonly NpgsqlConnection _session;

        /// <summary>
        /// Starts without a connection string; it can be assigned later through ConnectionString,
        /// before Open.
        /// </summary>
        public PgSqlConnection()
            : this(null)
        {
        }

        public PgSqlConnection(string connectionString)
        {
            _session = new NpgsqlConnection(connectionString);
            // Re-raises each Npgsql state change as this wrapper's StateChange, so listeners
            // attached to the wrapper see Open and Close happen.
            _session.StateChange += (sender, e) => OnStateChange(e);
        }

        internal NpgsqlConnection GetSession()
        {
            return _session;
        }

        public override string ConnectionString
        {
            get { return _session.ConnectionString; }
            set { _session.ConnectionString = value; }
        }

        public override string Database
        {
            get { return _session.Database; }
        }

        public override string DataSource
        {
            get { return _session.DataSource; }
        }

        /// <summary>
        /// The server's whole version text, as select version() gives it.
        /// </summary>
        public override string ServerVersion
        {
            // Each read runs a query on the server, so the connection must be open. The result is
            // the full descriptive text, not a bare version number.
            get
            {
                using (NpgsqlCommand command = new NpgsqlCommand("select version()", _session))
                    return (string)command.ExecuteScalar();
            }
        }

        public override ConnectionState State
        {
            get { return _session.State; }
        }

        protected override DbProviderFactory DbProviderFactory
        {
            get { return PgSqlProviderFactory.Instance; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            _session.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            _session.Open();
        }

        public override void Close()
        {
            _session.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Returns Npgsql's own transaction object, which is what lets CreateSessionCommand
            // pass it through with its `as NpgsqlTransaction` cast.
            return _session.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            // Binds the command to this wrapper, not to the session, and the session is resolved
            // at execution time.
            return new PgSqlCommand { Connection = this };
        }
    }

    #endregion

    #region PgSqlCommand

    /// <summary>
    /// Runs its text, or calls the function it names, on the connection's server session.
    /// </summary>
    public class PgSqlCommand : DbCommand, ICloneable
    {
        /// <summary>
        /// Holds wrapper parameters only; they are converted to Npgsql parameters afresh each time
        /// the command executes.
        /// </summary>
        private readonly PgSqlParameterCollection _parameters = new PgSqlParameterCollection();

        public bool FetchAll { get; set; }
        public override string CommandText { get; set; }
        /// <summary>
        /// This timeout is in seconds and is copied onto each NpgsqlCommand that gets built.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        /// <summary>
        /// Execution casts this to PgSqlConnection. Any other connection type throws
        /// InvalidCastException, and null throws NullReferenceException.
        /// </summary>
        protected override DbConnection DbConnection { get; set; }
        /// <summary>
        /// Only an NpgsqlTransaction, such as BeginDbTransaction returns, reaches the server
        /// command; any other object becomes no transaction.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _parameters; }
        }

        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return new PgSqlParameter();
        }

        /// <summary>
        /// Because a new NpgsqlCommand is built on every call, changing CommandText or a parameter
        /// Value between executions takes effect on the next run.
        /// </summary>
        private NpgsqlCommand CreateSessionCommand()
        {
            NpgsqlCommand command = new NpgsqlCommand(CommandText, ((PgSqlConnection)Connection).GetSession(), Transaction as NpgsqlTransaction);
            command.CommandType = CommandType;
            command.CommandTimeout = CommandTimeout;
            // Each item must be a PgSqlParameter; the collection accepts any DbParameter, and
            // another type throws InvalidCastException here.
            foreach (PgSqlParameter parameter in _parameters)
                command.Parameters.Add(parameter.CreateSessionParameter());
            return command;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // The behavior flags pass straight to Npgsql, so CloseConnection, for example, closes
            // the session when the reader closes.
            return CreateSessionCommand().ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            // The Npgsql command is disposed as soon as its result has been read.
            using (NpgsqlCommand command = CreateSessionCommand())
                return command.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            using (NpgsqlCommand command = CreateSessionCommand())
                return command.ExecuteScalar();
        }

        public object Clone()
        {
            // The copy keeps the text, type, connection, timeout and FetchAll, but not
            // Transaction. Its parameters are shallow copies, so their Value objects are shared
            // with the original.
            PgSqlCommand clone = new PgSqlCommand { CommandText = CommandText, CommandType = CommandType, Connection = Connection, CommandTimeout = CommandTimeout, FetchAll = FetchAll };
            foreach (PgSqlParameter parameter in _parameters)
                clone.Parameters.Add(parameter.Clone());
            return clone;
        }
    }

    #endregion

    #region PgSqlParameterCollection

    /// <summary>
    /// Backed by a plain list that allows duplicate names. Name lookups use ordinal == comparison
    /// and return the first match.
    /// </summary>
    public class PgSqlParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> _items = new List<DbParameter>();

        public override int Count
        {
            get { return _items.Count; }
        }

        public override object SyncRoot
        {
            get { return _items; }
        }

        public override int Add(object value)
        {
            // Returns the new item's position. A value that is not a DbParameter throws
            // InvalidCastException.
            _items.Add((DbParameter)value);
            return _items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear()
        {
            _items.Clear();
        }

        public override bool Contains(object value)
        {
            return _items.Contains((DbParameter)value);
        }

        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)_items).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        protected override DbParameter GetParameter(int index)
        {
            return _items[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            // An unknown name gives IndexOf -1, and the list indexer then throws
            // ArgumentOutOfRangeException. RemoveAt(string) and SetParameter(string, ...) behave
            // the same way.
            return _items[IndexOf(parameterName)];
        }

        public override int IndexOf(object value)
        {
            return _items.IndexOf((DbParameter)value);
        }

        public override int IndexOf(string parameterName)
        {
            // Matching is case-sensitive, so "@Id" does not find "@id".
            return _items.FindIndex(parameter => parameter.ParameterName == parameterName);
        }

        public override void Insert(int index, object value)
        {
            _items.Insert(index, (DbParameter)value);
        }

        public override void Remove(object value)
        {
            _items.Remove((DbParameter)value);
        }

        public override void RemoveAt(int index)
        {
            _items.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            _items.RemoveAt(IndexOf(parameterName));
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            _items[index] = value;
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            _items[IndexOf(parameterName)] = value;
        }
    }

    #endregion

    #region PgSqlParameter

    public enum PgSqlType
    {
        /// <summary>
        /// Starts at 1, so an unset PgSqlType (0) means an ordinary parameter typed through DbType.
        /// </summary>
        RefCursor = 1
    }

    public class PgSqlParameter : DbParameterBase
    {
        public PgSqlParameter()
        {
        }

        public PgSqlParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public PgSqlType PgSqlType { get; set; }

        internal PgSqlParameter Clone()
        {
            // Shallow copy: reference-typed values such as byte arrays are shared between the
            // original and the clone.
            return (PgSqlParameter)MemberwiseClone();
        }

        internal NpgsqlParameter CreateSessionParameter()
        {
            // A null Value is sent as DBNull.Value, so the server receives SQL NULL.
            NpgsqlParameter parameter = new NpgsqlParameter(ParameterName, Value ?? DBNull.Value);
            parameter.Direction = Direction;
            // A RefCursor parameter ignores DbType entirely and is typed as refcursor for Npgsql.
            if (PgSqlType == PgSqlType.RefCursor)
                parameter.NpgsqlDbType = NpgsqlDbType.Refcursor;
            else
                parameter.DbType = DbType;
            // Size, Precision and Scale are copied even when they are zero.
            parameter.Size = Size;
            parameter.Precision = Precision;
            parameter.Scale = Scale;
            return parameter;
        }
    }

    #endregion

    #region PgSqlDataTable

    /// <summary>
    /// A table that Open fills with the rows of its command.
    /// </summary>
    public class PgSqlDataTable : DataTable
    {
        private readonly PgSqlCommand _command;

        private PgSqlDataTable()
        {
        }

        /// <summary>
        /// This sets the Connection of the caller's command object itself, so the command stays
        /// bound to this connection afterwards.
        /// </summary>
        public PgSqlDataTable(PgSqlCommand command, PgSqlConnection connection)
        {
            _command = command;
            _command.Connection = connection;
        }

        public bool FetchAll { get; set; }

        public void Open()
        {
            // The connection must already be open, since this method does not open it.
            // DataTable.Load creates columns from the reader's schema when the table has none.
            using (DbDataReader reader = _command.ExecuteReader())
                Load(reader);
        }
    }

    #endregion

    #region PgSqlKeywords

    internal static class PgSqlKeywords
    {
        /// <summary>
        /// PostgreSQL's reserved key words, in upper case.
        /// </summary>
        internal static readonly Hashtable KeywordsHash = new Hashtable();

        static PgSqlKeywords()
        {
            // Keys and values are the same upper-case word, and Hashtable lookups are
            // case-sensitive, so callers must upper-case first: "SELECT" is found but "select" is
            // not. Each string fragment ends with a single space, so Split yields no empty
            // entries.
            foreach (string word in ("ALL ANALYSE ANALYZE AND ANY ARRAY AS ASC ASYMMETRIC AUTHORIZATION BINARY BOTH CASE CAST CHECK COLLATE COLLATION " +
                "COLUMN CONCURRENTLY CONSTRAINT CREATE CROSS CURRENT_CATALOG CURRENT_DATE CURRENT_ROLE CURRENT_SCHEMA CURRENT_TIME " +
                "CURRENT_TIMESTAMP CURRENT_USER DEFAULT DEFERRABLE DESC DISTINCT DO ELSE END EXCEPT FALSE FETCH FOR FOREIGN FREEZE FROM " +
                "FULL GRANT GROUP HAVING ILIKE IN INITIALLY INNER INTERSECT INTO IS ISNULL JOIN LATERAL LEADING LEFT LIKE LIMIT LOCALTIME " +
                "LOCALTIMESTAMP NATURAL NOT NOTNULL NULL OFFSET ON ONLY OR ORDER OUTER OVERLAPS PLACING PRIMARY REFERENCES RETURNING RIGHT " +
                "SELECT SESSION_USER SIMILAR SOME SYMMETRIC TABLE TABLESAMPLE THEN TO TRAILING TRUE UNION UNIQUE USER USING VARIADIC VERBOSE " +
                "WHEN WHERE WINDOW WITH").Split(' '))
                KeywordsHash[word] = word;
        }
    }

    #endregion
}
