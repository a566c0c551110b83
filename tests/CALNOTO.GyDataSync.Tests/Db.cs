// Shared test helpers: stage rows, read back what a job wrote, and run a job as the start does.
using System;
using System.IO;
using Cloud.Public;
using Cloud.Public.Entity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALNOTO.GyDataSync.Tests
{
    public static class Db
    {
        /// <summary>Empties the tables, then the log and progress tables and the counters.</summary>
        public static void Clear(params string[] tables)
        {
            using var db = new DbBase();
            foreach (var t in tables) db.Execute("DELETE FROM [" + t + "]");
            db.Execute("DELETE FROM lzj_GY_InterfaceLog; DELETE FROM lzj_GY_WorkProgress; DELETE FROM tm_formlist");
        }

        public static void Add(string table, params object[] rows)
        {
            using var db = new DbBase();
            foreach (var row in rows) db.Insert(table, row);
        }

        public static DbArray Rows(string sql, object args = null)
        {
            using var db = new DbBase();
            return db.Query(sql, args ?? new { });
        }

        public static DbObject Row(string sql, object args = null) => Rows(sql, args)[0];

        /// <summary>Runs "Class.Method" through the start; returns its entity and what the host's engine printed.</summary>
        public static (CloudDataEntity res, string printed) Run(string job, params string[] pairs)
        {
            var old = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try { return (Host.Call(job, pairs), printed.ToString()); }
            finally { Console.SetOut(old); }
        }
    }
}
