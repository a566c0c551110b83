// Stand-in for the host platform's framework (Cloud.Public.DataAccess.system): document numbers, one
// increasing counter per document type, kept in the counter table.
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess.system
{
    public class DASystemFormBill
    {
        /// <summary>The next number of the type, e.g. 1036-00000001, drawn in the caller's transaction.</summary>
        public string GetID(DbFactory db, EnumFormType type, string userId, string formId)
        {
            string formtype = ((int)type).ToString();
            if (db.Execute("UPDATE sys_formbill_counter SET maxno = maxno + 1 WHERE formtype = @formtype", new { formtype }) == 0)
                db.Execute("INSERT INTO sys_formbill_counter (formtype, maxno) VALUES (@formtype, 1)", new { formtype });
            int no = Convert.ToInt32(db.Single("SELECT maxno FROM sys_formbill_counter WHERE formtype = @formtype", new { formtype }).GetValue("maxno"));
            return formtype + "-" + no.ToString("D8");
        }

        public string GetID(DbFactory db, enumFormType type, string userId, string formId) => GetID(db, (EnumFormType)(int)type, userId, formId);
    }
}
