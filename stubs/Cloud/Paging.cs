// Stand-in for the host platform's framework (Cloud.Public.Entity): a page request and its result.
using System.Data;

namespace Cloud.Public.Entity
{
    public class DbPageTable
    {
        public string Sql { get; set; }
        public string PrimaryKey { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int RecordCount { get; set; }
        public DataTable Data { get; set; }
    }
}
