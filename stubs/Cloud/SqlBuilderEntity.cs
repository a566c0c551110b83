// Stand-in for the host platform's framework (Cloud.Public): builds a statement that may name the host's
// permission placeholders; the stand-in's permission system grants the user every store and style.
using System.Text;
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public class SqlBuilderEntity
    {
        private readonly DbFactory db;
        private readonly StringBuilder sql = new StringBuilder();

        public SqlBuilderEntity(DbFactory db, CloudParamEntity p) { this.db = db; }

        public void Append(string text) => sql.Append(text);

        public DbArray Query(object data) => db.Query(sql.ToString()
            .Replace("##power@dpt", "(SELECT id, 1 AS access, 1 AS selection FROM b_depot)")
            .Replace("##power@sty", "(SELECT id, 1 AS access, 1 AS selection FROM b_style)"), data);
    }
}
