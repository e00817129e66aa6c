// Stand-in for the SqlTableDependency package, which no registry here serves and which works only against SQL Server.
// It watches a table of PostgreSQL through Npgsql: a trigger sends each changed row with pg_notify, and a background
// loop that LISTENs on a connection of its own raises OnChanged with the row, or OnError when the watch fails.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using Npgsql;
using TableDependency.SqlClient.Base.Enums;
using TableDependency.SqlClient.Base.EventArgs;

namespace TableDependency.SqlClient.Base.Enums
{
    public enum ChangeType { Insert, Update, Delete }
}

namespace TableDependency.SqlClient.Base.EventArgs
{
    public class RecordChangedEventArgs<T> : System.EventArgs
    {
        public ChangeType ChangeType { get; set; }
        public T Entity { get; set; }
    }

    public class ErrorEventArgs : System.EventArgs
    {
        public Exception Error { get; set; }
    }
}

namespace TableDependency.SqlClient
{
    public class SqlTableDependency<T> where T : new()
    {
        private readonly string _connectionString;
        private readonly string _tableName;
        private readonly string _name = "tabledependency_" + Guid.NewGuid().ToString("N");
        private NpgsqlConnection _listener;
        private Thread _thread;
        private volatile bool _stopping;

        public event EventHandler<RecordChangedEventArgs<T>> OnChanged;
        public event EventHandler<ErrorEventArgs> OnError;

        public SqlTableDependency(string connectionString, string tableName)
        {
            _connectionString = connectionString;
            _tableName = tableName;
        }

        // timeOut and watchDogTimeOut bound SQL Server's WAITFOR and its clean-up; LISTEN needs neither.
        public void Start(int timeOut, int watchDogTimeOut)
        {
            _listener = new NpgsqlConnection(_connectionString);
            _listener.Open();
            Execute(_listener, "CREATE FUNCTION " + _name + "() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN " +
                "PERFORM pg_notify('" + _name + "', json_build_object('op', TG_OP, 'row', " +
                "CASE TG_OP WHEN 'DELETE' THEN row_to_json(OLD) ELSE row_to_json(NEW) END)::text); RETURN NULL; END $$; " +
                "CREATE TRIGGER " + _name + " AFTER INSERT OR UPDATE OR DELETE ON " + _tableName +
                " FOR EACH ROW EXECUTE FUNCTION " + _name + "(); LISTEN " + _name);
            _thread = new Thread(Listen) { IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _stopping = true;
            using (NpgsqlConnection connection = new NpgsqlConnection(_connectionString))
            {
                connection.Open();
                // The NOTIFY wakes the loop, which then sees _stopping and closes its connection.
                Execute(connection, "DROP TRIGGER IF EXISTS " + _name + " ON " + _tableName +
                    "; DROP FUNCTION IF EXISTS " + _name + "(); NOTIFY " + _name);
            }
            _thread.Join();
        }

        // Raises OnChanged outside Npgsql's own callback, so that an exception of a handler is not swallowed.
        private void Listen()
        {
            Queue<string> payloads = new Queue<string>();
            _listener.Notification += (sender, e) => payloads.Enqueue(e.Payload);
            while (!_stopping)
            {
                try
                {
                    _listener.Wait();
                }
                catch (Exception ex)
                {
                    if (!_stopping)
                        OnError?.Invoke(this, new ErrorEventArgs { Error = ex });
                    break;
                }
                while (payloads.Count > 0 && !_stopping)
                    OnChanged?.Invoke(this, ToEventArgs(payloads.Dequeue()));
            }
            _listener.Dispose();
        }

        private static void Execute(NpgsqlConnection connection, string sql)
        {
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
                command.ExecuteNonQuery();
        }

        // Fills T's properties from the row's columns by name, whatever their case, each converted to the property's type.
        private static RecordChangedEventArgs<T> ToEventArgs(string payload)
        {
            using (JsonDocument document = JsonDocument.Parse(payload))
            {
                T entity = new T();
                foreach (JsonProperty column in document.RootElement.GetProperty("row").EnumerateObject())
                {
                    var property = typeof(T).GetProperty(column.Name, System.Reflection.BindingFlags.IgnoreCase |
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (property == null || column.Value.ValueKind == JsonValueKind.Null)
                        continue;
                    object value = column.Value.ValueKind == JsonValueKind.Number ? column.Value.GetDecimal()
                        : column.Value.ValueKind == JsonValueKind.String ? column.Value.GetString()
                        : (object)column.Value.GetBoolean();
                    property.SetValue(entity, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
                }
                return new RecordChangedEventArgs<T>
                {
                    ChangeType = (ChangeType)Enum.Parse(typeof(ChangeType), document.RootElement.GetProperty("op").GetString(), true),
                    Entity = entity
                };
            }
        }
    }
}
