/*
 * Turns pending source orders into shipping bills, one order at a time, with progress and log
 * entries for the run. LMSellSource reads pending rows through Sel_GYSellSource. For each row it
 * adds the Post_feeCheck and SellSureDate settings from the request context and a fixed issell of
 * 10, then calls OneAdd_GySell. OneAdd_GySell works in one transaction on its own connection: it
 * loads the order, inserts the header, style lines and SKU lines, and recomputes totals. It then
 * runs the lock-date check, audit, posting and the send and receive steps, marks the order with
 * the bill number and commits. The loop resets failed rows to pending unless the order was
 * reported as not found or already generated.
 */
#region 命名空间

using System;
using System.Data;
using Cloud.Domain;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic.business;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Domain.BusinessLogic;

#endregion

namespace CALNOTO.GyDataSync.BusinessLogic
{
    [ApiAttr("华丝能猫发货单生成F100发货单业务处理")]
    public class BLLmSell_HS : BaseBusiness
    {
        /// <summary>
        /// 批量生成发货单
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity LMSellSource()
        {
            // Success is set to true whenever this method returns; RecordCount holds the failure
            // count and Value the summary text.
            CloudDataEntity model = new CloudDataEntity();
            DALmSell_HS dalinfo = new DALmSell_HS();
            DALog dalogic = new DALog();
            #region 获取上下文

            // This connection serves only the read of pending rows and the reset of failed ones;
            // each order is built on a separate connection inside OneAdd_GySell.
            using (DbBase dbService = self.GetDbBase())
            {

                DbLog log = self.GetDbLog();
                string pword = "203发货单生成-veldaren";
                // ProgressID keys every progress state of the run; pword names the log and
                // progress entries.
                string pkey = self.Get("ProgressID").Value;
                string lkey = pword;
                string workName = pword;
                workName += "";
                string workInfo = "开始处理";

                en_LogMessage nowmessage = new en_LogMessage(lkey, pkey, workName, 1, workInfo);
                en_Progress nowstate = new en_Progress(pkey, pword, "获取检查开始", 1, 0, 1, "获取检查开始");

                dalogic.SetLogMessage(log, nowmessage);
                dalogic.SetProgressState(log, nowstate);

                int successnums = 0;
                int errornums = 0;
                int countnew = 0;
                int i = 0;

                // A null table and an empty table both skip the loop and leave countnew at 0,
                // which selects the no-data text at the end.
                DataTable sellTable = dalinfo.Sel_GYSellSource(dbService);//获取需要同步的数据
                if (sellTable != null && sellTable.Rows.Count > 0)
                {
                    countnew = sellTable.Rows.Count;
                    nowstate = new en_Progress(pkey, pword, "获取数据开始", countnew, 1, 1,
                                               "已获取:" + countnew.ToString() + "条数据,批量处理中...");

                    dalogic.SetProgressState(log, nowstate);
                    for (int key = 0; key < sellTable.Rows.Count; key++)
                    {
                        // i is the 1-based row position reported in progress, e.g. key 0 reports 1
                        // of countnew.
                        i = key + 1;
                        string order_key = sellTable.Rows[key]["order_key"].ToString();
                        // The source column code is carried forward as gy_code.
                        string gy_code = sellTable.Rows[key]["code"].ToString();
                        try
                        {
                            nowstate = new en_Progress(pkey, pword, "正在生成", countnew, i,
                                                       0, "", "", gy_code, "");

                            DbObject otherdata = new DbObject();
                            otherdata.Set("order_key", order_key);
                            otherdata.Set("gy_code", gy_code);
                            // Post_feeCheck and SellSureDate are read from the request context for
                            // every row and converted with Convert.ToInt32. A non-integer value
                            // throws inside the try, so every row then fails.
                            otherdata.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            otherdata.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            // issell 10 becomes SellSureType in OneAdd_GySell and is passed to
                            // GetGySell with the order keys.
                            otherdata.Set("issell", 10);

                            CloudDataEntity onemodel = OneAdd_GySell(otherdata);
                            // WorkInfo keeps the returned message, which the reset check below
                            // compares against the not-found text.
                            nowstate.WorkInfo = onemodel.MessageInfo;
                            nowstate.ZhxOrder = onemodel.Data;
                            // NowStatus 1 marks success and -1 failure.
                            nowstate.NowStatus = onemodel.Success ? 1 : -1;
                            if (onemodel.Success)
                            {
                                successnums++;
                            }
                            else
                            {
                                errornums++;
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception while building the bill is recorded with its message
                            // and counted as a failure; its WorkInfo never equals the not-found
                            // text, so the order is reset.
                            nowstate.NowStatus = -1;
                            nowstate.WorkInfo = "生成出错:" + e.Message;
                            errornums++;
                        }
                        // Progress for each row is written before any reset.
                        dalogic.SetProgressState(log, nowstate);
                        //如果不成功,尝试状态还原
                        if (!(nowstate.NowStatus == 1) && nowstate.WorkInfo != "单据不存在或已生成!")
                        {
                            // On any failure other than an order not found or already generated, sellid is cleared and ISSell is set to 0. This
                            // returns the order to the pending state for a later run.
                            DbObject newobj = new DbObject();
                            newobj.Set("order_key", order_key);
                            newobj.Set("gy_code", gy_code);
                            newobj.Set("sellid", "");
                            newobj.Set("ISSell", "0");
                            dalinfo.EditGySellState(dbService, newobj);
                        }
                    }

                    // The closing state replaces the last per-row state; its text is set below.
                    nowstate = new en_Progress(pkey, pword, "同步结束", 1, 1, 1, "", "", "", "");
                }

                // With no rows fetched, the initial state object is reused and only its text
                // changes.
                if (countnew == 0)
                {
                    nowstate.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 5 fetched, 4 built and 1 failed puts 5, 4 and 1 into the summary
                    // text.
                    nowstate.WorkInfo = "处理完成,本次共获取" + countnew.ToString() + ",成功" + successnums.ToString() + ",失败" + errornums.ToString();
                }

                // The log entry is closed with workState 1 whatever the failure count.
                nowmessage.workState = 1;
                nowmessage.workMessage = nowstate.WorkInfo;
                dalogic.SetLogMessage(log, nowmessage);
                dalogic.SetProgressState(log, nowstate);
                model.Success = true;
                model.MessageInfo = "处理完成!";
                model.RecordCount = errornums;
                model.Value = nowstate.WorkInfo;
            }

            #endregion

            return model;

        }
        /// <summary>
        /// 生成发货单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GySell(DbObject dobj)
        {
            // All work below shares one transaction on this method's connection. Each early return
            // rolls back, and only the end commits, after the order is marked.
            CloudDataEntity model = new CloudDataEntity();
            DALmSell_HS dalinfo = new DALmSell_HS();
            #region 获取上下文

            using (DbBase dbService = self.GetDbBase())
            {

                // The transaction starts before the checks, so every early return below has to
                // call Rollback.
                dbService.BeginTransaction();
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                // The three integers were stored into the DbObject as ints and are read back as
                // strings, then converted again.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int SellSureType = Convert.ToInt32(dobj.GetString("issell"));
                //------------------------check ----
                self.CheckStringParams("能猫单据order_key", order_key, true, 301);
                self.CheckStringParams("能猫单据gy_code", gy_code, true, 301);
                // Post_feeCheck and SellSureDate are checked as integers with code 301, and
                // order_key and gy_code as strings; issell has no check.
                self.CheckIntParams("能猫运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("能猫单据登帐日期类型SellSureDate", SellSureDate, true, 301);
                //--------------------欺诈检查------------

                DbObject cdobj = dalinfo.GetGySell(dbService, order_key, gy_code, SellSureType);
                // If no row matches the keys and issell, the message is the
                // not-found-or-already-generated text. The batch loop excludes exactly that text
                // from the reset, so such an order keeps its current state.
                if (cdobj == null || cdobj.Count <= 0)
                {
                    model.Success = false;
                    model.MessageInfo = "单据不存在或已生成!";
                    dbService.Rollback();
                    return model;
                }
                // A missing or empty cr_user stops the order before numbering, because cr_user is
                // passed to GetID and becomes the acting user for the check and posting steps.
                if (cdobj.GetValue("cr_user") == null || string.IsNullOrEmpty(cdobj.GetValue("cr_user").ToString()))
                {
                    model.Success = false;
                    model.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    dbService.Rollback();
                    return model;
                }
                DASystemFormBill dsfbill = new DASystemFormBill();
                string cr_user = cdobj.GetValue("cr_user").ToString();
                string cr_name = cdobj.GetValue("cr_name").ToString();

                // FIDFormat is the internal row id and FBillID is the bill number from GetID for
                // the shipping form type; FBillID is written back to the order and returned in
                // Data.
                string FIDFormat = self.NewId;
                string FBillID = dsfbill.GetID(dbService, EnumFormType.发货单, cr_user, FIDFormat);
                // The order's set_date is the date for the lock-date check and for all four
                // posting steps.
                DateTime FBillSureDate = Convert.ToDateTime(cdobj.GetValue("set_date"));
                //对发货门店进行账套.锁帐日期检查
                string setmerchant_id = cdobj.GetString("setdepot_id");
                // setmerchant_id holds the order's setdepot_id and is the value passed to the
                // lock-date check, while setdepot_id here holds the order's depot_id.
                string setdepot_id = cdobj.GetString("depot_id");
                //--------------------执行添加---------

                var addfhdg = new
                {
                    id = FIDFormat,
                    isdel = 0, //--删除标识
                    code = FBillID, //--单号
                    bill = cdobj.GetValue("bill"), //--boss单号
                    selltype = cdobj.GetValue("selltype"),
                    salestype = cdobj.GetValue("salestype"),
                    d_type = cdobj.GetValue("d_type"),
                    setmerchant_id = cdobj.GetString("setmerchant_id"),
                    setdepot_id = cdobj.GetString("setdepot_id"),
                    depot_id = cdobj.GetString("depot_id"),//销往门店
                    merchant_id = cdobj.GetString("merchant_id"),
                    set_date = cdobj.GetValue("set_date"),
                    get_date = cdobj.GetValue("get_date"),
                    up_date = self.GetDate,
                    comment = cdobj.GetValue("comment"),
                    backdate = cdobj.GetValue("backdate"),
                    znums = 0,
                    spsums = 0,
                    jcsums = 0,
                    xpsums = 0,
                    jpsums = 0,
                    ischeck = 0,
                    issure = 0,
                    issend = 0,
                    isget = 0,
                    cr_date = cdobj.GetValue("cr_date"),
                    cr_user,
                    cr_name
                };
                // The header is inserted with all totals and flags at 0; the totals are filled by
                // UpdateGySummany once the lines exist. The header goes in first because style and
                // SKU lines point to it through code = FIDFormat.
                dalinfo.AddGySell(dbService, addfhdg);

                // Post_feeCheck is passed to both detail queries; if no style lines come back, the
                // header is rolled back.
                DbArray stylelist = dalinfo.GetGySellStyle(dbService, order_key, gy_code, Post_feeCheck);
                if (stylelist == null || stylelist.Count <= 0)
                {
                    model.Success = false;
                    model.MessageInfo = "单据款式明细不存在!";
                    dbService.Rollback();
                    return model;
                }
                // sellstyles maps each source style_id to the id of its new style line, so every
                // SKU line can point to its style line through sellstyle_id.
                DbObject sellstyles = new DbObject();
                //--添加款式明细
                foreach (DbObject r in stylelist)
                {
                    string FIDstyleCC = self.NewId;
                    sellstyles.Set(r.GetString("style_id"), FIDstyleCC);//志华款式id-发货单款式id
                    // boxid becomes L plus the source value left-padded with zeros to five
                    // characters, e.g. 7 becomes L00007; longer values are kept whole.
                    var addfhdgstyle = new
                    {
                        id = FIDstyleCC,
                        code = FIDFormat,
                        boxid = "L"+r.GetString("boxid").PadLeft(5,'0'),
                        style_id = r.GetValue("style_id"),//款式
                        nums = r.GetValue("nums"),//数量                            
                        j_cost = r.GetValue("j_cost"),//--吊牌价成本 
                        j_price = r.GetValue("j_price"),//--吊牌价零售 
                        x_price = r.GetValue("x_price"),//--吊牌价吊牌价 
                        discount = r.GetValue("discount"),//--零售折扣 
                        s_price = r.GetValue("s_price"),//--零售价 
                        comment = r.GetValue("comment")
                    };
                    dalinfo.AddGySellStyle(dbService, addfhdgstyle);
                }
                // SKU lines are read after the style lines are in place; if none are found,
                // everything inserted so far is rolled back.
                DbArray sublist = dalinfo.GetGySellSku(dbService, order_key, gy_code, Post_feeCheck);
                if (sublist == null || sublist.Count <= 0)
                {
                    model.Success = false;
                    model.MessageInfo = "单据SKU明细不存在!";
                    dbService.Rollback();
                    return model;
                }
                foreach (DbObject r in sublist)
                {
                    // SKU lines copy their prices as they are and compute no sums here;
                    // sellstyle_id is looked up by style_id in sellstyles.
                    var addfhdgsub = new
                    {
                        id = self.NewId,
                        code = FIDFormat,
                        sellstyle_id = sellstyles.GetValue(r.GetString("style_id")),//款式
                        clothing_id = r.GetValue("clothing_id"),//颜色尺码                            
                        nums = r.GetValue("nums"),//数量 
                        j_cost = r.GetValue("j_cost"),//--吊牌价成本 
                        j_price = r.GetValue("j_price"),//--吊牌价零售 
                        x_price = r.GetValue("x_price"),//--吊牌价吊牌价 
                        discount = r.GetValue("discount"),//--零售折扣 
                        s_price = r.GetValue("s_price"),//--零售价 
                        comment = r.GetValue("comment")
                    };
                    dalinfo.AddGySellSub(dbService, addfhdgsub);
                }
                //--更新合计值
                DbObject sumdata = dalinfo.GetGySellSummany(dbService, FIDFormat);
                // Totals are read back from the inserted lines through GetGySellSummany and
                // written to the header with UpdateGySummany, replacing the zeros set at insert.
                var updatesummany = new
                {
                    znums = sumdata.GetValue("znums"),
                    spsums = sumdata.GetValue("spsums"),
                    jcsums = sumdata.GetValue("jcsums"),
                    xpsums = sumdata.GetValue("xpsums"),
                    jpsums = sumdata.GetValue("jpsums")
                };
                dalinfo.UpdateGySummany(dbService, updatesummany, FIDFormat);

                //最终执行
                //--------------------登帐处理---------
                //----------获取锁帐检查
                CloudParamEntity publicentity = new CloudParamEntity();
                // The creator from the order acts as the user for the lock-date check and every
                // posting step.
                publicentity.UserId = cr_user;
                publicentity.UserName = cr_name;
                publicentity.Set("id", FIDFormat);
                BLFormCheckCommon formService = new BLFormCheckCommon(publicentity);
                // The lock-date check runs before any audit or posting, with the order's
                // setdepot_id and set_date.
                formService.CheckLockzmDate(dbService, setmerchant_id, FBillSureDate);
                //-----------发货单退货单审核
                BLFormSureDomain formDomain = new BLFormSureDomain(publicentity, dbService);
                // Order matters: audit, then posting, then the send and receive steps, each with a
                // fresh BLFormSureDomain built on this same dbService.
                formDomain.ChkSureSell(EnumFormSureType.审核, FIDFormat, FBillSureDate, "能猫发货单自动审核");
                //-----------发货单退货单登帐
                formDomain = new BLFormSureDomain(publicentity, dbService);
                formDomain.ChkSureSell(EnumFormSureType.登帐, FIDFormat, FBillSureDate, "能猫发货单自动登帐");


                //财务-发出 
                formDomain = new BLFormSureDomain(publicentity, dbService);
                formDomain.ChkSureSellGet(EnumFormSureType.登帐发出, FIDFormat, FBillSureDate, "能猫发货收货单自动审核");
                //财务-收货
                formDomain = new BLFormSureDomain(publicentity, dbService);
                formDomain.ChkSureSellGet(EnumFormSureType.登帐财务收货, FIDFormat, FBillSureDate, "能猫发货收货单自动登帐");

                // The order is marked with FBillID and ISSell "1" inside the transaction, so the
                // mark and the bill are committed together.
                DbObject gysellset = new DbObject();
                gysellset.Set("order_key", order_key);
                gysellset.Set("gy_code", gy_code);
                gysellset.Set("sellid", FBillID);
                gysellset.Set("ISSell", "1");
                dalinfo.EditGySellState(dbService, gysellset);

                model.Data = FBillID;
                model.MessageInfo = "发货单生成成功!";
                model.Success = true;
                // Commit happens only here, after every step finished without an early return or
                // exception.
                dbService.Commit();

            }

            #endregion

            return model;
        }
    }
}
