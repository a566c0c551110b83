// Stand-in for the host platform's framework (Cloud.Public): the request context that the host hands
// to a business class, its parameters and the entity a job returns.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cloud.Public
{
    /// <summary>Marks a class or method the host offers as an API.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiAttr : Attribute
    {
        public ApiAttr(string name) { Name = name; }
        public ApiAttr(string code, string name) { Code = code; Name = name; }
        public string Code { get; }
        public string Name { get; }
    }
}

namespace Cloud.Public.Entity
{
    /// <summary>One request parameter.</summary>
    public class CloudParam
    {
        public CloudParam(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; set; }
        public int ToInt32() => int.Parse(Value, CultureInfo.InvariantCulture);
    }

    /// <summary>The request parameters and the user who sent them.</summary>
    public class CloudParamEntity
    {
        private readonly Dictionary<string, CloudParam> items = new Dictionary<string, CloudParam>(StringComparer.OrdinalIgnoreCase);
        public string UserId { get; set; }
        public string UserName { get; set; }

        public void Set(string name, string value, CloudDataType type = CloudDataType.String) => items[name] = new CloudParam(name, value);

        /// <summary>A missing parameter reads as an empty value.</summary>
        public CloudParam Get(string name) => items.TryGetValue(name, out var p) ? p : new CloudParam(name, "");
    }

    /// <summary>What a job returns to the host: it reads as success until the job sets Success false.</summary>
    public class CloudDataEntity
    {
        public bool Success { get; set; } = true;
        public string MessageInfo { get; set; }
        public int RecordCount { get; set; }
        public object Value { get; set; }
        public string Data { get; set; }
    }

    /// <summary>The host's settings, read from the request parameters of the same name ("1"/"true" is on).</summary>
    public class SystemParams
    {
        private readonly CloudParamEntity p;
        public SystemParams(CloudParamEntity p) { this.p = p; }
        public bool GetBoolean(string code) => p.Get(code).Value is "1" || p.Get(code).Value.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The request context of one call: its parameters, user, ids, dates and connections.</summary>
    public class CloudSelf
    {
        public CloudSelf(CloudParamEntity p) { Params = p; SystemParams = new SystemParams(p); }
        public CloudParamEntity Params { get; }
        public SystemParams SystemParams { get; }
        public string UserId => Params.UserId;
        public string UserName => Params.UserName;
        public string NewId => Guid.NewGuid().ToString();
        public DateTime GetDate => DateTime.Now;
        public CloudParam Get(string name) => Params.Get(name);
        public DbBase GetDbBase() => new DbBase();
        public DbLog GetDbLog() => new DbLog();
        public DbLabel GetDbLabel() => new DbLabel();
        /// <summary>The permission database, with the user's tables power_sty&lt;userid&gt; and power_dpt&lt;userid&gt;
        /// (named and quoted as the callers name them): views that grant every style and store. The SELECT is in
        /// parentheses, as the translation starts a new statement at a bare SELECT.</summary>
        public DbPower GetDbPower()
        {
            var db = new DbPower();
            string user = (UserId ?? "").Replace("]", "]]");
            db.Execute($@"CREATE OR REPLACE VIEW [power_sty{user}] AS (SELECT id, 1 AS access, 1 AS selection FROM b_style);
CREATE OR REPLACE VIEW [power_dpt{user}] AS (SELECT id, 1 AS access, 1 AS selection FROM b_depot);");
            return db;
        }

        /// <summary>Throws when a required value is empty.</summary>
        public void CheckStringParams(string name, string value, bool required = true, object errorCode = null)
        {
            if (required && string.IsNullOrEmpty(value))
                throw new ArgumentException(name + "不能为空!");
        }

        /// <summary>The value was already read as a number, so it is present.</summary>
        public void CheckIntParams(string name, int value, bool required = true, object errorCode = null) { }

        public int TableInsert(DbFactory db, string table, object data) => db.Insert(table, data);
    }

    /// <summary>Base of every business class; the host sets self before it calls a method.</summary>
    public class BaseBusiness
    {
        public CloudSelf self { get; set; }
    }
}
