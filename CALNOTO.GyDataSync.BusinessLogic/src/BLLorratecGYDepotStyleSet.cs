/*
 * Exposes API endpoints that maintain links between depots and styles, in two directions: by depot
 * (its styles) and by style (its depots). For each direction there is a list query, a clear-all, a
 * paged listing and an add, plus a single depot-style delete. Each method reads request parameters
 * through self.Get, opens a DbBase, hands the work to DALorratecGYDepotStyleSet and returns a
 * CloudDataEntity. Write methods return an empty result with no status or count set here. The two
 * add methods also open a DbPower and pass its Database and the current user id to the data layer.
 */
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public;
using Cloud.Public.DataBuilder;
using Cloud.Public.Entity;
using Cloud.Public.Enums;
using CALNOTO.GyDataSync.DataAccess;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    #region 【业务类】季候风定制-管易店铺款式参与库存同步设置
    /// <summary>
    /// 季候风定制-管易店铺款式参与库存同步设置
    /// </summary>
    [ApiAttr("季候风定制-管易店铺款式参与库存同步设置")]
    public class BLLorratecGYDepotStyleSet : BaseBusiness
    {

        #region 季候风定制-管易店铺款式参与库存同步设置

        /// <summary>
        /// 查询所选关联的管易店铺
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.lorratec.gydptlist.get", "查询所选关联的管易店铺")]
        public CloudDataEntity SelGYDptList()
        {
            CloudDataEntity result = new CloudDataEntity();

            string begdate = self.Get("begdate").Value;
            string enddate = self.Get("enddate").Value;


            using (DbBase dbBase = self.GetDbBase())
            {
                DALorratecGYDepotStyleSet da = new DALorratecGYDepotStyleSet();


                // The whole request parameter set goes to the data layer, and the returned model
                // is serialized with ModelToJson.
                result.Data = JsonHelper.ModelToJson(da.SelGYDptList(dbBase, self.Params));

            }

            return result;
        }



        /// <summary>
        /// 清除管易店铺下面所有款
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.lorratec.gydptstyle.clean", "清除管易店铺下面所有款")]
        public CloudDataEntity DelGYDptStyleList()
        {
            CloudDataEntity result = new CloudDataEntity();

            string begdate = self.Get("begdate").Value;
            string enddate = self.Get("enddate").Value;

            string depotid = self.Get("depotid").Value;

            using (DbBase dbBase = self.GetDbBase())
            {
                DALorratecGYDepotStyleSet da = new DALorratecGYDepotStyleSet();

                // The date range and depot id are passed on as raw strings with no check here;
                // which rows are removed is decided by the data layer.
                da.DelGYDptStyleList(dbBase, begdate, enddate, depotid);
            }

            return result;
        }



        /// <summary>
        /// 获取管易店铺下面的款式列表(分页)
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.lorratec.gydptstyle.pager", "获取管易店铺下面的款式列表(分页)")]
        public CloudDataEntity SelGYDptStylePager()
        {
            CloudDataEntity result = new CloudDataEntity();


            string begdate = self.Get("begdate").Value;
            string enddate = self.Get("enddate").Value;

            string depotid = self.Get("depotid").Value;

            string keywords = self.Get("keywords").Value;


            using (DbBase dbBase = self.GetDbBase())
            {
                DALorratecGYDepotStyleSet da = new DALorratecGYDepotStyleSet();

                DbPageTable pageTable = new Cloud.Public.Entity.DbPageTable();

                // Page index and size come from the request through ToInt32; the data layer fills
                // pageTable.Data and RecordCount.
                pageTable.PageIndex = self.Get("pageindex").ToInt32();

                pageTable.PageSize = self.Get("pagesize").ToInt32();

                da.SelGYDptStylePager(dbBase, pageTable, begdate, enddate, depotid, keywords);

                // The page data is serialized with ModelTofastJSON, a different serializer from
                // the list endpoints, and RecordCount carries the total for paging.
                result.Data = JsonHelper.ModelTofastJSON(pageTable.Data);

                result.RecordCount = pageTable.RecordCount;


            }
            return result;
        }

        /// <summary>
        /// 删除管易店铺的单个款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.lorratec.gydptstyle.delbyone", "删除管易店铺的单个款式")]
        public CloudDataEntity GYDptStyleDelByOne()
        {
            CloudDataEntity result = new CloudDataEntity();


            string depotid = self.Get("depotid").Value;
            string styleid = self.Get("styleid").Value;

            using (DbBase dbBase = self.GetDbBase())
            {
                DALorratecGYDepotStyleSet da = new DALorratecGYDepotStyleSet();

                // Removes one depot-style pair identified by depotid and styleid.
                da.GYDptStyleDelByOne(dbBase, depotid, styleid);


            }
            return result;
        }




        /// <summary>
        /// 管易店铺添加款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.lorratec.gydptstyle.add", "管易店铺添加款式")]
        public CloudDataEntity GYDptStyleAdd()
        {
            CloudDataEntity result = new CloudDataEntity();


            string begdate = self.Get("begdate").Value;
            string enddate = self.Get("enddate").Value;

            string depotid = self.Get("depotid").Value;

            // DbPower is opened outside DbBase, so DbBase is disposed first; dbPower.Database and
            // self.UserId are passed along with the date range and depot.
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase dbBase = self.GetDbBase())
                {
                    DALorratecGYDepotStyleSet da = new DALorratecGYDepotStyleSet();

                    da.GYDptStyleAdd(dbBase, dbPower.Database, self.UserId, begdate, enddate, depotid);

                }
            }

            return result;
        }



        /// <summary>
        /// 查询所选关联的管易款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.lorratec.gystylist.get", "查询所选关联的管易款式")]
        public CloudDataEntity SelGYStyList()
        {
            CloudDataEntity result = new CloudDataEntity();

            string begdate = self.Get("begdate").Value;
            string enddate = self.Get("enddate").Value;


            using (DbBase dbBase = self.GetDbBase())
            {
                DALorratecGYDepotStyleSet da = new DALorratecGYDepotStyleSet();


                // Mirrors the depot list endpoint: the full request parameters go to the style
                // list query and the result is serialized with ModelToJson.
                result.Data = JsonHelper.ModelToJson(da.SelGYStyList(dbBase, self.Params));

            }

            return result;
        }

        /// <summary>
        /// 清除管易款式下面所有店铺
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.lorratec.gystyledpt.clean", "清除管易款式下面所有店铺")]
        public CloudDataEntity DelGYStyleDptList()
        {
            CloudDataEntity result = new CloudDataEntity();

            string begdate = self.Get("begdate").Value;
            string enddate = self.Get("enddate").Value;

            string styleid = self.Get("styleid").Value;

            using (DbBase dbBase = self.GetDbBase())
            {
                DALorratecGYDepotStyleSet da = new DALorratecGYDepotStyleSet();

                // The style-side counterpart of the depot clear: it passes the date range and
                // styleid with no check here.
                da.DelGYStyleDptList(dbBase, begdate, enddate, styleid);
            }

            return result;
        }



        /// <summary>
        /// 获取管易款式下面的店铺列表(分页)
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.lorratec.gystyledpt.pager", "获取管易款式下面的店铺列表(分页)")]
        public CloudDataEntity SelGYStyleDptPager()
        {
            CloudDataEntity result = new CloudDataEntity();


            string begdate = self.Get("begdate").Value;
            string enddate = self.Get("enddate").Value;

            string styleid = self.Get("styleid").Value;

            string keywords = self.Get("keywords").Value;


            using (DbBase dbBase = self.GetDbBase())
            {
                DALorratecGYDepotStyleSet da = new DALorratecGYDepotStyleSet();

                DbPageTable pageTable = new Cloud.Public.Entity.DbPageTable();

                // Paging works as in the depot pager: index and size come from the request, and
                // the data layer fills Data and RecordCount.
                pageTable.PageIndex = self.Get("pageindex").ToInt32();

                pageTable.PageSize = self.Get("pagesize").ToInt32();

                da.SelGYStyleDptPager(dbBase, pageTable, begdate, enddate, styleid, keywords);

                result.Data = JsonHelper.ModelTofastJSON(pageTable.Data);

                result.RecordCount = pageTable.RecordCount;


            }
            return result;
        }




        /// <summary>
        /// 管易款式添加店铺
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.lorratec.gystyledpt.add", "管易款式添加店铺")]
        public CloudDataEntity GYStyleDptAdd()
        {
            CloudDataEntity result = new CloudDataEntity();


            string begdate = self.Get("begdate").Value;
            string enddate = self.Get("enddate").Value;

            string styleid = self.Get("styleid").Value;

            // Same connection nesting as the depot add, with styleid in place of depotid.
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase dbBase = self.GetDbBase())
                {
                    DALorratecGYDepotStyleSet da = new DALorratecGYDepotStyleSet();

                    da.GYStyleDptAdd(dbBase, dbPower.Database, self.UserId, begdate, enddate, styleid);

                }
            }

            return result;
        }



        #endregion
    }
    #endregion
}
