// The start: does the host's part. It creates the business class, gives it the request context built
// from name=value pairs, calls the method and prints what it returns.
//   dotnet run --project example -- <BLClass>.<Method> [name=value ...]
//   dotnet run --project example -- --sql <file>     runs a SQL Server script (the schema) on the database
using System;
using System.IO;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

public static class Host
{
    /// <summary>Calls job "Class.Method" with the request parameters "name=value" (UserId= and UserName= set the user).</summary>
    public static CloudDataEntity Call(string job, params string[] pairs)
    {
        var p = new CloudParamEntity();
        foreach (var pair in pairs)
        {
            int eq = pair.IndexOf('=');
            string name = pair.Substring(0, eq), value = pair.Substring(eq + 1);
            if (name == "UserId") p.UserId = value;
            else if (name == "UserName") p.UserName = value;
            else p.Set(name, value);
        }
        string[] parts = job.Split('.');
        var type = typeof(CALNOTO.GyDataSync.BusinessLogic.Class1).Assembly.GetType("CALNOTO.GyDataSync.BusinessLogic." + parts[0])
                   ?? throw new ArgumentException("no business class " + parts[0]);
        var business = (BaseBusiness)Activator.CreateInstance(type);
        business.self = new CloudSelf(p);
        var method = type.GetMethod(parts[1]) ?? throw new ArgumentException("no method " + job);
        try
        {
            return method.Invoke(business, null) as CloudDataEntity;
        }
        catch (System.Reflection.TargetInvocationException e)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: <BLClass>.<Method> [name=value ...] | --sql <file>");
            return 2;
        }
        if (args[0] == "--sql")
        {
            using (var db = new DbBase()) db.Execute(File.ReadAllText(args[1]));
            return 0;
        }
        var res = Call(args[0], args.Skip(1).ToArray());
        if (res == null) { Console.WriteLine("Done"); return 0; }
        Console.WriteLine("Success: " + res.Success);
        Console.WriteLine("MessageInfo: " + res.MessageInfo);
        Console.WriteLine("RecordCount: " + res.RecordCount);
        Console.WriteLine("Value: " + res.Value);
        Console.WriteLine("Data: " + res.Data);
        return 0;
    }
}
