// Stand-in for the host platform's framework (Cloud.Public): a row of named values and a list of rows.
using System;
using System.Collections.Generic;

namespace Cloud.Public
{
    /// <summary>Named values, names compared without case; a missing name reads as DBNull.</summary>
    public class DbObject : Dictionary<string, object>
    {
        public DbObject() : base(StringComparer.OrdinalIgnoreCase) { }

        public DbObject(string name, object value) : this() { Set(name, value); }

        public DbObject Set(string name, object value) { this[name] = value ?? DBNull.Value; return this; }

        public object GetValue(string name) => TryGetValue(name, out var v) && v != null ? v : DBNull.Value;

        public string GetString(string name) => GetValue(name) is DBNull ? "" : Convert.ToString(GetValue(name), System.Globalization.CultureInfo.InvariantCulture);

        public int GetInt32(string name) => GetValue(name) is DBNull ? 0 : Convert.ToInt32(GetValue(name));

        public decimal GetDecimal(string name) => GetValue(name) is DBNull ? 0m : Convert.ToDecimal(GetValue(name));
    }

    public class DbArray : List<DbObject> { }
}
