// Stand-in for the host platform's framework (Cloud.Public): data access. Each instance is its own
// PostgreSQL connection (PostgreSQL stands in for SQL Server; SqlDialect translates every statement).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Cloud.Public.Entity;
using Npgsql;
using NpgsqlTypes;

namespace Cloud.Public
{
    public class DbFactory : IDisposable
    {
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("GYDATASYNC_DB") ?? "Host=127.0.0.1;Port=5433;Username=postgres;Database=gydatasync";

        private readonly NpgsqlConnection conn = new NpgsqlConnection(ConnectionString);
        private NpgsqlTransaction tran;

        /// <summary>True where callers never dispose the instance (the log): it holds its connection only
        /// while a command or transaction runs.</summary>
        protected virtual bool ConnectionPerCommand => false;

        /// <summary>The database this connection works in.</summary>
        public string Database => conn.Database;

        public void BeginTransaction() => tran = Open().BeginTransaction();

        public void Commit() { tran?.Commit(); tran = null; Release(); }

        public void Rollback() { tran?.Rollback(); tran = null; Release(); }

        public void Dispose() { tran?.Dispose(); conn.Dispose(); }

        private NpgsqlConnection Open()
        {
            if (conn.State != ConnectionState.Open) conn.Open();
            return conn;
        }

        private void Release()
        {
            if (ConnectionPerCommand && tran == null) conn.Close();
        }

        /// <summary>The rows of the batch's last SELECT.</summary>
        public DataTable QueryTable(string sql, params object[] args)
        {
            using var release = new Releaser(this);
            using var cmd = Command(sql, args);
            using var reader = cmd.ExecuteReader();
            DataTable last = null;
            do
            {
                if (reader.FieldCount == 0) continue;
                var table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                    table.Columns.Add(UniqueName(table, reader.GetName(i)), reader.GetFieldType(i));
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
                last = table;
            } while (reader.NextResult());
            return last ?? new DataTable();
        }

        public DbArray Query(string sql, params object[] args)
        {
            var rows = new DbArray();
            foreach (DataRow row in QueryTable(sql, args).Rows)
            {
                var item = new DbObject();
                foreach (DataColumn col in row.Table.Columns) item.Set(col.ColumnName, row[col]);
                rows.Add(item);
            }
            return rows;
        }

        /// <summary>The first row, or null when there is none.</summary>
        public DbObject Single(string sql, params object[] args) => Query(sql, args).FirstOrDefault();

        public DbObject QueryItem(string sql, params object[] args) => Single(sql, args);

        public bool ExistsSql(string sql, params object[] args) => QueryTable(sql, args).Rows.Count > 0;

        public int Execute(string sql, params object[] args)
        {
            using var cmd = Command(sql, args);
            using var release = new Releaser(this);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>Inserts the object's named values; an object[] or a tuple fills the table's columns in their order.</summary>
        public int Insert(string table, object data)
        {
            var list = data is ITuple tuple ? Enumerable.Range(0, tuple.Length).Select(i => tuple[i]).ToArray() : data as object[];
            var values = list != null
                ? Columns(table).Zip(list, (c, v) => new KeyValuePair<string, object>(c, v)).ToList()
                : Values(data);
            values = Dates(table, values);
            string sql = $"INSERT INTO {Quote(table)} ({string.Join(",", values.Select(v => Quote(v.Key)))}) " +
                         $"VALUES ({string.Join(",", values.Select((v, i) => "@p" + i))})";
            using var cmd = Raw(sql);
            using var release = new Releaser(this);
            for (int i = 0; i < values.Count; i++) cmd.Parameters.Add(Parameter("p" + i, values[i].Value));
            return cmd.ExecuteNonQuery();
        }

        public int Update(string table, object set, object where)
        {
            var sets = Values(set);
            var keys = Values(where);
            string sql = $"UPDATE {Quote(table)} SET {string.Join(",", sets.Select((v, i) => $"{Quote(v.Key)}=@s{i}"))} " +
                         $"WHERE {string.Join(" AND ", keys.Select((v, i) => $"{Quote(v.Key)}=@w{i}"))}";
            using var cmd = Raw(sql);
            for (int i = 0; i < sets.Count; i++) cmd.Parameters.Add(Parameter("s" + i, sets[i].Value));
            for (int i = 0; i < keys.Count; i++) cmd.Parameters.Add(Parameter("w" + i, keys[i].Value));
            using var release = new Releaser(this);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>One page of pt.Sql ordered by pt.PrimaryKey; RecordCount is the total.</summary>
        public DbPageTable PageQuery(DbPageTable pt, params object[] args)
        {
            string sql = SqlDialect.Translate(pt.Sql);
            pt.RecordCount = Convert.ToInt32(QueryRaw($"SELECT COUNT(*) FROM ({sql}) t", args).Rows[0][0]);
            int size = Math.Max(pt.PageSize, 1), index = Math.Max(pt.PageIndex, 1);
            pt.Data = QueryRaw($"SELECT * FROM ({sql}) t ORDER BY {pt.PrimaryKey} LIMIT {size} OFFSET {(index - 1) * size}", args);
            return pt;
        }

        private DataTable QueryRaw(string sql, object[] args)
        {
            using var cmd = Raw(sql);
            AddParameters(cmd, args);
            var table = new DataTable();
            using (var reader = cmd.ExecuteReader()) table.Load(reader);
            return table;
        }

        private NpgsqlCommand Command(string sql, object[] args)
        {
            var cmd = Raw(SqlDialect.Translate(sql));
            AddParameters(cmd, args);
            return cmd;
        }

        private NpgsqlCommand Raw(string sql) => new NpgsqlCommand(sql, Open(), tran);

        /// <summary>Closes a per-command connection once the command is done.</summary>
        private sealed class Releaser : IDisposable
        {
            private readonly DbFactory db;
            public Releaser(DbFactory db) { this.db = db; }
            public void Dispose() => db.Release();
        }

        private static void AddParameters(NpgsqlCommand cmd, object[] args)
        {
            foreach (var v in args.SelectMany(Values))
                if (!cmd.Parameters.Contains(v.Key)) cmd.Parameters.Add(Parameter(v.Key, v.Value));
        }

        private List<string> Columns(string table)
        {
            using var cmd = Raw("SELECT column_name FROM information_schema.columns WHERE table_name=@t ORDER BY ordinal_position");
            cmd.Parameters.AddWithValue("t", table.ToLowerInvariant());
            var names = new List<string>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) names.Add(reader.GetString(0));
            return names;
        }

        /// <summary>A number stored into a datetime column is, as SQL Server converts it, that many days after 1900-01-01.</summary>
        private List<KeyValuePair<string, object>> Dates(string table, List<KeyValuePair<string, object>> values)
        {
            if (!values.Any(v => v.Value is int)) return values;
            using var cmd = Raw("SELECT column_name FROM information_schema.columns WHERE table_name=@t AND domain_name='datetime'");
            cmd.Parameters.AddWithValue("t", table.ToLowerInvariant());
            var dates = new HashSet<string>();
            using (var reader = cmd.ExecuteReader())
                while (reader.Read()) dates.Add(reader.GetString(0));
            return values.Select(v => v.Value is int n && dates.Contains(v.Key.ToLowerInvariant())
                ? new KeyValuePair<string, object>(v.Key, new DateTime(1900, 1, 1).AddDays(n)) : v).ToList();
        }

        /// <summary>Named values of a DbObject, a dictionary, an object's properties, or of each element of an object[].</summary>
        private static List<KeyValuePair<string, object>> Values(object data)
        {
            switch (data)
            {
                case null: return new List<KeyValuePair<string, object>>();
                case object[] list: return list.SelectMany(Values).ToList();
                case IDictionary dict:
                    return dict.Keys.Cast<object>().Select(k => new KeyValuePair<string, object>(k.ToString(), dict[k])).ToList();
                default:
                    return data.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0)
                        .Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(data))).ToList();
            }
        }

        /// <summary>Every value goes as untyped text, so the server converts it as SQL Server would.</summary>
        private static NpgsqlParameter Parameter(string name, object value)
        {
            object text = value switch
            {
                null or DBNull => DBNull.Value,
                bool b => b ? "1" : "0",
                Enum e => Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture),
                DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()
            };
            return new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = text };
        }

        private static string Quote(string name) => "\"" + name.ToLowerInvariant() + "\"";

        private static string UniqueName(DataTable table, string name)
        {
            string n = name;
            for (int i = 1; table.Columns.Contains(n); i++) n = name + i;
            return n;
        }
    }

    /// <summary>The business database.</summary>
    public class DbBase : DbFactory { }

    /// <summary>The log database (kept in the same PostgreSQL database).</summary>
    public class DbLog : DbFactory
    {
        protected override bool ConnectionPerCommand => true;
    }

    /// <summary>The label (barcode) database (kept in the same PostgreSQL database).</summary>
    public class DbLabel : DbFactory { }

    /// <summary>The permission database (kept in the same PostgreSQL database).</summary>
    public class DbPower : DbFactory { }
}
