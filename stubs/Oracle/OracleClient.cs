// Stand-in for ODP.NET: the members that ZalmeLia calls, handed on to MySqlConnector
// against MariaDB in its Oracle mode (stubs/Oracle/start).
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType { Int32, Varchar2 }

    public class OracleConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;

        public OracleConnection() { Inner = new MySqlConnection(); }

        public OracleConnection(string connectionString) { Inner = new MySqlConnection(connectionString); }

        public string ConnectionString { get => Inner.ConnectionString; set => Inner.ConnectionString = value; }

        public ConnectionState State => Inner.State;

        public void Open() { Inner.Open(); }

        public void Close() { Inner.Close(); }

        public void Dispose() { Inner.Dispose(); }
    }

    public class OracleParameterCollection
    {
        internal readonly MySqlParameterCollection Inner;

        internal OracleParameterCollection(MySqlParameterCollection inner) { Inner = inner; }

        /// <summary>
        /// Unlike ODP.NET, which returns an OracleParameter and binds by position unless BindByName
        /// is set, this returns a MySqlParameter. It is named with a leading @ and matched by name
        /// in the rewritten text, and Varchar2 maps to VarChar.
        /// </summary>
        public MySqlParameter Add(string name, OracleDbType type)
        {
            return Inner.Add("@" + name, type == OracleDbType.Int32 ? MySqlDbType.Int32 : MySqlDbType.VarChar);
        }

        public void Clear() { Inner.Clear(); }
    }

    public class OracleCommand : IDisposable
    {
        readonly MySqlCommand inner = new MySqlCommand();
        OracleConnection connection;

        public OracleCommand() { Parameters = new OracleParameterCollection(inner.Parameters); }

        public OracleCommand(string commandText, OracleConnection connection) : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public OracleConnection Connection { get => connection; set { connection = value; inner.Connection = value.Inner; } }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; }

        public OracleParameterCollection Parameters { get; }

        // A :NAME bind goes on as @NAME; a stored procedure runs as a CALL with the parameters in the order they were added.
        public int ExecuteNonQuery()
        {
            inner.CommandText = CommandType == CommandType.StoredProcedure
                ? "CALL " + CommandText + "(" + string.Join(", ", inner.Parameters.Select(p => p.ParameterName)) + ")"
                : Regex.Replace(CommandText, @":(\w+)", "@$1");
            return inner.ExecuteNonQuery();
        }

        public void Dispose() { inner.Dispose(); }
    }

    public class OracleDataAdapter
    {
        readonly MySqlDataAdapter inner;

        public OracleDataAdapter(string selectCommandText, OracleConnection connection)
        {
            inner = new MySqlDataAdapter(selectCommandText, connection.Inner);
        }

        public int Fill(DataTable dataTable) { return inner.Fill(dataTable); }
    }
}
