/*
 * Runs the SURE step for the sell bill whose id comes from the request parameter id, using the
 * request parameters, the current date and an empty memo, on a connection where no transaction is
 * begun here.
 */
using Cloud.Public.Entity;
using Cloud.Public;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using CALNOTO.GyDataSync.DataAccess;


namespace CALNOTO.GyDataSync.BusinessLogic
{
    public class Class1 : BaseBusiness
    {


        public void add()
        {
            using (DbBase db = this.self.GetDbBase())
            {
                string sellid = this.self.Get("id").Value;
                BLFormSureDomain auditSell = new BLFormSureDomain(this.self.Params, db);
                auditSell.ChkSureSell(EnumFormSureType.SURE, sellid, this.self.GetDate, "");
            }
        }
    }
}
