// Stand-in for the host platform's framework: its document engine (audit, posting, shipping, receiving,
// lock dates, price refresh) is the host's and is not rebuilt here: each call prints one line naming
// itself and its arguments and changes nothing.
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic
{
    public class BLFormSureDomain
    {
        public BLFormSureDomain(CloudParamEntity p, DbFactory db) { }

        private static void Print(string call, EnumFormSureType type, string id, DateTime date, string comment) =>
            Console.WriteLine($"BLFormSureDomain.{call}({type}, {id}, {date:yyyy-MM-dd}, {comment})");

        public void ChkSureSell(EnumFormSureType type, string id, DateTime date, string comment) => Print(nameof(ChkSureSell), type, id, date, comment);
        public void ChkSureSellGet(EnumFormSureType type, string id, DateTime date, string comment) => Print(nameof(ChkSureSellGet), type, id, date, comment);
        public void ChkSureRetail(EnumFormSureType type, string id, DateTime date, string comment) => Print(nameof(ChkSureRetail), type, id, date, comment);
        public void ChkSureMove(EnumFormSureType type, string id, DateTime date, string comment) => Print(nameof(ChkSureMove), type, id, date, comment);
        public void ChkSureMoveGet(EnumFormSureType type, string id, DateTime date, string comment) => Print(nameof(ChkSureMoveGet), type, id, date, comment);
        public void ChkSureMoveSell(EnumFormSureType type, string id, DateTime date, string comment) => Print(nameof(ChkSureMoveSell), type, id, date, comment);
        public void ChkSureMoveSellGet(EnumFormSureType type, string id, DateTime date, string comment) => Print(nameof(ChkSureMoveSellGet), type, id, date, comment);
        public void ChkSureOutIndent(EnumFormSureType type, string id, DateTime date, string comment) => Print(nameof(ChkSureOutIndent), type, id, date, comment);
        public void ChkSureOutIndentSet(EnumFormSureType type, string id, DateTime date, string comment) => Print(nameof(ChkSureOutIndentSet), type, id, date, comment);
    }
}

namespace Cloud.Domain.BusinessLogic.business
{
    public class BLFormCheckCommon
    {
        public BLFormCheckCommon(CloudParamEntity p) { }

        public void CheckLockzmDate(DbFactory db, string depotId, DateTime date) =>
            Console.WriteLine($"BLFormCheckCommon.CheckLockzmDate({depotId}, {date:yyyy-MM-dd})");
    }
}

namespace Cloud.Public.BusinessLogic.system
{
    public class BLStylePriceRefreshPublic
    {
        public BLStylePriceRefreshPublic(CloudParamEntity p) { }

        public void RefreshPricePublic(DbFactory db, string id, object type) =>
            Console.WriteLine($"BLStylePriceRefreshPublic.RefreshPricePublic({id}, {type})");
    }
}
