// Stand-in for the host platform's framework (Cloud.Public): JSON, handed on to System.Text.Json.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;

namespace Cloud.Public
{
    public static class JsonHelper
    {
        public static string ModelToJson(object model) => JsonSerializer.Serialize(Plain(model));

        public static string ModelTofastJSON(object model) => ModelToJson(model);

        /// <summary>Rows become lists of name/value maps; DBNull becomes null.</summary>
        private static object Plain(object model) => model switch
        {
            DataTable t => t.Rows.Cast<DataRow>().Select(r => t.Columns.Cast<DataColumn>()
                .ToDictionary(c => c.ColumnName, c => r[c] is DBNull ? null : r[c])).ToList(),
            IEnumerable<DbObject> rows => rows.Select(r => r.ToDictionary(kv => kv.Key, kv => kv.Value is DBNull ? null : kv.Value)).ToList(),
            _ => model
        };
    }
}
