/*
 * Turns pending source shipment orders into posted sales shipments, one order at a time.
 * GYSellSource reads the pending rows and logs progress. For each row it passes the order keys and
 * two run parameters to OneAdd_GySell. That method does all the work for one order in its own
 * transaction and returns success, a message and the new shipment code. The outer loop counts
 * successes and failures, writes a progress record per row, and resets failed rows so a later run
 * can select them again. The run ends with a summary log entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic.system;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using System.Data;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// The class inherits BaseBusiness, and every member reaches parameters, database handles, new
    /// ids and dates through self.
    /// </summary>
    [ApiAttr("管易发货单生成F100发货单业务处理")]
    public class BLGySellAndMove : BaseBusiness
    {
        
        /// <summary>
        /// Runs one batch and returns a result whose Success is true even when rows fail.
        /// RecordCount holds the failure count and Value holds the summary text. Every log and
        /// progress write goes through the separate DbLog handle, not through dbBase.
        /// </summary>
        public CloudDataEntity GYSellSource()
        {
            CloudDataEntity result = new CloudDataEntity();

            // DA is used only to select pending rows and to reset failed ones; each order's
            // inserts happen inside OneAdd_GySell.
            DAGySell DA = new DAGySell();
            DALog dalog = new DALog();

            // This outer dbBase is separate from the one OneAdd_GySell opens per order, so the
            // failure reset below is not part of any order's transaction.
            using (DbBase dbBase = self.GetDbBase())
            {
                
                DbLog logDbBase = self.GetDbLog();


                // The same text serves as both the log type and the progress name for every record
                // this run writes.
                string syncType = "203发货单生成-veldaren";
                // ProgressID comes from the caller's parameters and ties all log and progress
                // records of this run together.
                string progressId = self.Get("ProgressID").Value;


                en_LogMessage LM = new en_LogMessage(syncType, progressId, syncType, 1, "开始处理");
                en_Progress SP = new en_Progress(progressId, syncType, "获取检查开始", 1, 0, 1, "获取检查开始");

                dalog.SetLogMessage(logDbBase, LM);
                dalog.SetProgressState(logDbBase, SP);


                // count is the number of rows fetched, sCount and fCount are the outcomes, and
                // nowSync is the 1-based position reported in progress.
                int count = 0;
                int sCount = 0;
                int fCount = 0;
                int nowSync = 0;

                // A null table and an empty table are handled the same way: the loop is skipped,
                // count stays 0, and the "no valid data" summary is written.
                System.Data.DataTable dt = DA.Sel_GYSellSource(dbBase);
                if (dt != null && dt.Rows.Count > 0)
                {
                    count = dt.Rows.Count;

                    // This progress record reports the total row count before any order is
                    // processed.
                    SP = new en_Progress(progressId, syncType, "获取数据开始", count, 1, 1, "已获取:" + count.ToString() + "条数据,批量处理中...");
                    dalog.SetProgressState(logDbBase, SP);



                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Gives a 1-based position, so with 5 rows the progress reports go 1
                        // through 5.
                        nowSync = i + 1;

                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string gy_code = dt.Rows[i]["code"].ToString();

                        try
                        {
                            // SP is replaced at the start of each row so that a failure later in
                            // the try still updates this row's record, not the previous one.
                            SP = new en_Progress(progressId, syncType, "正在生成", count, nowSync, 0, "", "",
                                gy_code,
                                "");


                            DbObject dobjIn = new DbObject();
                            dobjIn.Set("order_key", order_key );
                            dobjIn.Set("gy_code", gy_code );

                            // Both settings are read from run parameters for every row. A value
                            // that cannot be converted throws inside the try, so that row is
                            // counted as failed and reset.
                            dobjIn.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            dobjIn.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            // The fixed value 10 is passed through to the pending-order lookup in
                            // OneAdd_GySell.
                            dobjIn.Set("issell", 10);

                            // Exceptions thrown inside OneAdd_GySell end that order without
                            // reaching its Commit, and the catch below records them as failures.
                            CloudDataEntity data = OneAdd_GySell(  dobjIn );

                            SP.WorkInfo = data.MessageInfo;
                            // On success, Data carries the new shipment code, which is stored on
                            // the progress record.
                            SP.ZhxOrder = data.Data;

                            // NowStatus 1 marks success and -1 marks failure; the reset check
                            // below depends on exactly these values.
                            SP.NowStatus = (data.Success ? 1 : -1);

                            if (data.Success)
                                sCount++;
                            else
                                fCount++;
                        }
                        catch (Exception e1)
                        {
                            // The catch sets only status and message, so the reset below still
                            // runs for this row.
                            SP.NowStatus = -1;
                            SP.WorkInfo = "生成出错:" + e1.Message;
                            fCount++;
                        }


                        // One progress write per row, made after the outcome is known and before
                        // any reset.
                        dalog.SetProgressState(logDbBase, SP);


                        // A failed row, other than one not found or already generated, is reset to ISSell "0" with an empty sellid, so the order
                        // is selected again on a later run. A successful row is instead marked
                        // ISSell "1" inside OneAdd_GySell before its commit. This update runs on
                        // the outer dbBase, not inside the per-order transaction.
                        if (SP.NowStatus != 1 && SP.WorkInfo != "单据不存在或已生成!")
                        {
                            DbObject obj_upd = new DbObject();
                            obj_upd.Set("order_key", order_key);
                            obj_upd.Set("gy_code", gy_code);
                            obj_upd.Set("sellid", "");
                            obj_upd.Set("ISSell", "0");
                            DA.EditGySellState(dbBase, obj_upd);
                        }
                    }


                    // The final progress record replaces the last row's record; the summary text
                    // is filled in just below.
                    SP = new en_Progress(progressId, syncType, "同步结束", 1, 1, 1, "", "",
                            "",
                            "");
                }

                // When count is 0, SP is still the initial progress object from the start of the
                // run, and it receives the "no valid data" text.
                if (count == 0)
                    SP.WorkInfo = "处理结束：未检测到任何有效数据";
                else
                    SP.WorkInfo = "处理完成,本次共获取" + count.ToString() + ",成功" + sCount.ToString() + ",失败" + fCount.ToString();

                LM.workState = 1;
                LM.workMessage = SP.WorkInfo;
                
                // The same message goes to both the log entry and the progress record, so the two
                // agree on the summary.
                dalog.SetLogMessage(logDbBase, LM);
                dalog.SetProgressState(logDbBase, SP);


                result.Success = true;
                result.MessageInfo = "处理完成!";
                result.RecordCount = fCount;
                result.Value = SP.WorkInfo;
            }
            return result;
        }



        /// <summary>
        /// Builds one sales shipment from an imported order, inside a single transaction on its own
        /// DbBase. The steps are: header, style lines, SKU lines and totals. If stock is short, it
        /// also builds a transfer and posts it. It then posts the shipment and its receipt, marks
        /// the source order as done, and writes label rows. Every early return rolls back, and
        /// Commit is reached only at the end.
        /// </summary>
        private CloudDataEntity OneAdd_GySell(DbObject dobj)
        {
            // Each early return sets Success false and a message that the caller copies into the
            // progress record.
            CloudDataEntity result = new CloudDataEntity();

            DAGySell DA = new DAGySell();

            // A fresh DbBase per order means a failure rolls back only this order; orders
            // committed earlier in the batch stay committed.
            using (DbBase dbBase = self.GetDbBase())
            {
                dbBase.BeginTransaction();


                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                // The caller stored these as integers, and they are read back here as strings and
                // converted again.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = Convert.ToInt32(dobj.GetString("issell"));



                // Required checks with code 301 run before any data is read.
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);

                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);



                // The order is looked up by both keys and the issell value. A missing order
                // returns the exact message that GYSellSource tests to skip the state reset.
                DbObject gysellMain = DA.GetGySell(dbBase, order_key, gy_code, issell);
                if (gysellMain == null || gysellMain.Count == 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在或已生成!";
                    dbBase.Rollback();
                    return result;
                }

                // cr_user is required because it becomes the user for code numbering and for every
                // posting step below.
                if (gysellMain.GetValue("cr_user") == null || string.IsNullOrEmpty(gysellMain.GetValue("cr_user").ToString()))
                {
                    result.Success = false;
                    result.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    dbBase.Rollback();
                    return result;
                }


                DASystemFormBill DASFB = new DASystemFormBill();
                string zhxUserId = gysellMain.GetValue("cr_user").ToString();
                string zhxUserName = gysellMain.GetValue("cr_name").ToString();
                // The new shipment id is generated first, and the shipment code is then numbered
                // from it under the shipment form type and cr_user.
                string zhxFormId = self.NewId;
                string zhxFormCode = DASFB.GetID(dbBase, EnumFormType.ebm_sell, zhxUserId, zhxFormId);

                // set_date becomes a DateTime here because it is used both for the warehouse lock
                // check and as the posting date of the shipment.
                DateTime set_date =Convert.ToDateTime (gysellMain.GetValue("set_date"));

                string setdepot_id = gysellMain.GetString("setdepot_id");
                string depot_id = gysellMain.GetString("depot_id");

                // Totals start at zero and are overwritten after the detail lines exist, from a
                // summary query over those lines.
                var dobjAdd = new
                {
                    id = zhxFormId,
                    system_id = 0,
                    code = zhxFormCode,
                    bill = gysellMain.GetValue("bill"),
                    selltype = gysellMain.GetValue("selltype"),
                    salestype = gysellMain.GetValue("salestype"),
                    type = enum_u_sell_d_type.Sell_normal,
                    setmerchant_id = gysellMain.GetString("setmerchant_id"),
                    setdepot_id = gysellMain.GetString("setdepot_id"),
                    depot_id = gysellMain.GetString("depot_id"),
                    merchant_id = gysellMain.GetString("merchant_id"),
                    set_date = gysellMain.GetValue("set_date"),
                    get_date = gysellMain.GetValue("get_date"),
                    reg_date = self.GetDate,
                    comment = gysellMain.GetValue("comment"),
                    backdate = gysellMain.GetValue("backdate"),
                    znums = 0,
                    spsums = 0,
                    jcsums = 0,
                    xpsums = 0,
                    jpsums = 0,
                    xrate = 0,
                    zrate = 0,
                    jzsums = 0,
                    xzsums = 0,
                    cr_date = gysellMain.GetValue("cr_date"),
                    cr_user = zhxUserId,
                    cr_name = zhxUserName
                };

                DA.AddGySell(dbBase, dobjAdd);




                // Post_feeCheck is passed to both the style and the SKU queries, so it affects
                // which detail rows are returned.
                DbArray gysellStyle = DA.GetGySellStyle(dbBase, order_key, gy_code, Post_feeCheck);
                if (gysellStyle == null || gysellStyle.Count == 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    dbBase.Rollback();
                    return result;
                }


                // Maps each source style_id to the id of the style line created for it, so SKU
                // lines can point to their parent style line.
                DbObject dostlKey = new DbObject();

                foreach (DbObject dostl in gysellStyle)
                {
                    string zhxStyleId = self.NewId;

                    dostlKey.Set(dostl.GetString("style_id"), zhxStyleId); //用于附表UID生成记录

                    var doAdd = new
                    {
                        id = zhxStyleId,
                        code = zhxFormId,
                        boxid = "L" + dostl.GetString("boxid").PadLeft(5, '0'),
                        style_id = dostl.GetValue("style_id"),
                        nums = dostl.GetValue("nums"),
                        j_cost = dostl.GetValue("j_cost"),
                        j_price = dostl.GetValue("j_price"),
                        x_price = dostl.GetValue("x_price"),
                        discount = dostl.GetValue("discount"),
                        s_price = dostl.GetValue("s_price"),
                        comment = dostl.GetValue("comment")
                    };
                    
                    DA.AddGySellStyle(dbBase, doAdd);
                }


                //附表SKU
                DbArray gysellSku = DA.GetGySellSku(dbBase, order_key, gy_code, Post_feeCheck);
                if (gysellSku == null || gysellSku.Count == 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    dbBase.Rollback();
                    return result;
                }


                foreach (DbObject dosubl in gysellSku)
                {
                    var doAdd = new
                    {
                        id = self.NewId,
                        code = zhxFormId,
                        orderStyleId = dostlKey.GetValue(dosubl.GetString("style_id")),
                        clothing_id = dosubl.GetValue("clothing_id"),
                        nums = dosubl.GetValue("nums"),
                        j_cost = dosubl.GetValue("j_cost"),
                        j_price = dosubl.GetValue("j_price"),
                        x_price = dosubl.GetValue("x_price"),
                        discount = dosubl.GetValue("discount"),
                        s_price = dosubl.GetValue("s_price"),
                        comment = dosubl.GetValue("comment")
                    };
                    

                    DA.AddGySellSub(dbBase, doAdd);
                }


                //计算表头颜色，SKU数量
                DbObject dobjPp = DA.GetGySellSummany(dbBase, zhxFormId);

                var paramsPp = new
                {
                    znums = dobjPp.GetValue("znums"),
                    spsums = dobjPp.GetValue("spsums"),
                    jcsums = dobjPp.GetValue("jcsums"),
                    xpsums = dobjPp.GetValue("xpsums"),
                    jpsums = dobjPp.GetValue("jpsums")
                };

                DA.UpdateGySummany(dbBase, paramsPp, zhxFormId);



                //发货单数量有可能大于实际真正库存数量，此时自动生成仓间调拨单



                string moveId = "";
                string moveCode = "";


                // ExistsMove checks the new shipment, so it has to run after its lines and totals
                // are written.
                if (DA.ExistsMove(dbBase, zhxFormId))
                {
                    moveId = self.NewId;
                    // The transfer code is numbered under self.UserId, the running user, while the
                    // transfer's cr_user and its postings use the order's cr_user.
                    moveCode = DASFB.GetID(dbBase, EnumFormType.ebm_auto, self.UserId, moveId);

                    // memo becomes the transfer's comment and the note on each of its four posting
                    // steps.
                    string memo = "发货单[" + zhxFormCode + "]库存不足,自动生成仓间调拨单";

                    DbObject moveSellMain = DA.GetMoveSellMain(dbBase, zhxFormId);
                    if (moveSellMain == null || moveSellMain.Count == 0)
                    {
                        result.Success = false;
                        result.MessageInfo = "发货单需要生成总仓调拨单主表数据获取失败!";
                        dbBase.Rollback();
                        return result;
                    }

                    // get_date is filled from set_date too, and sale_type copies selltype, so the
                    // transfer's receiving date matches its ship date.
                    var dobjAdd_Move = new
                    {
                        id = moveId,
                        system_id = 0,
                        code = moveCode,
                        cz_code = zhxFormCode,
                        bill = moveSellMain.GetValue("bill"),
                        selltype = moveSellMain.GetValue("selltype"),
                        salestype = moveSellMain.GetValue("salestype"),
                        sale_type = moveSellMain.GetValue("selltype"),
                        type = enum_u_move_d_type.Move_normal,
                        setmerchant_id = moveSellMain.GetValue("setmerchant_id"),
                        setdepot_id = moveSellMain.GetValue("setdepot_id"),
                        merchant_id = moveSellMain.GetString("merchant_id"),
                        depot_id = moveSellMain.GetValue("depot_id"),
                        set_date = moveSellMain.GetValue("set_date"),
                        get_date = moveSellMain.GetValue("set_date"),
                        reg_date = self.GetDate,
                        comment = memo,
                        znums = 0,
                        spsums = 0,
                        jcsums = 0,
                        xpsums = 0,
                        jpsums = 0,
                        cr_date = self.GetDate,
                        cr_user = zhxUserId,
                        cr_name = zhxUserName
                    };

                    // The transfer header and lines are written with TableInsert on the same
                    // dbBase, so they share the order's transaction.
                    self.TableInsert(dbBase, "u_move", dobjAdd_Move);




                    //调拨单款式数据
                    DbArray moveSellStyle = DA.GetMoveSellStyle(dbBase, zhxFormId);

                    DbObject dostlKeyS = new DbObject();
                    // indexS numbers the transfer style lines from 1, giving codes "L00001",
                    // "L00002" and so on, independent of the shipment's boxid values.
                    int indexS = 1;
                    if (moveSellStyle == null || moveSellStyle.Count == 0)
                    {
                        result.Success = false;
                        result.MessageInfo = "发货单需要生成总仓调拨单款式数据获取失败!";
                        dbBase.Rollback();
                        return result;
                    }


                    foreach (DbObject dostl in moveSellStyle)
                    {
                        string strUid = self.NewId;

                        dostlKeyS.Set(dostl.GetString("style_id"), strUid); //用于附表UID生成记录

                        self.TableInsert(dbBase, "u_movestyle", new
                        {
                            id = strUid,
                            depotmoveId = moveId,
                            code = "L" + indexS.ToString().PadLeft(5, '0'), 
                            style_id = dostl.GetString("style_id"),
                            nums = dostl.GetInt32("dbnum") ,
                            j_cost = dostl.GetValue("j_cost"),
                            j_price = dostl.GetValue("j_price"),
                            x_price = dostl.GetValue("x_price"),
                            d_price = dostl.GetValue("s_price"),
                            amount = dostl.GetValue("discount"),
                            comment = "需要发货数量:" + dostl.GetString("sell_nums") + ",当前库存数量:" + dostl.GetString("stock_nums") + ",需要调拨数量:" + dostl.GetString("dbnum")
                        });

                        indexS++;
                    }





                    //调拨单SKU数据
                    DbArray sellMove = DA.GetMoveSellSku(dbBase, zhxFormId);

                    if (sellMove == null || sellMove.Count == 0)
                    {
                        result.Success = false;
                        result.MessageInfo = "发货单需要生成总仓调拨单SKU数据获取失败!";
                        dbBase.Rollback();
                        return result;
                    }

                    foreach (DbObject dosubl in sellMove)
                    {
                        self.TableInsert(dbBase, "u_movesub", new
                        {
                            id = self.NewId,
                            code = moveId,
                            movestyle_id = dostlKeyS.GetValue(dosubl.GetString("style_id")),
                            clothing_id = dosubl.GetString("clothing_id"),
                            nums = dosubl.GetInt32("dbnum"),
                            j_cost = dosubl.GetValue("j_cost"),
                            j_price = dosubl.GetValue("j_price"),
                            x_price = dosubl.GetValue("x_price"),
                            s_price = dosubl.GetValue("s_price"),
                            amount = dosubl.GetValue("discount"),
                            comment = "需要发货数量:" + dosubl.GetString("sell_nums") + ",当前库存数量:" + dosubl.GetString("stock_nums") + ",需要调拨数量:" + dosubl.GetString("dbnum")
                        });
                    }


                    //最后重新统计颜色，SKU数量


                    DbObject dobjMove = DA.GetMoveSummany(dbBase, moveId);

                    var paramsMove = new
                    {
                        znums = dobjMove.GetValue("znums"),
                        spsums = dobjMove.GetValue("spsums"),
                        jcsums = dobjMove.GetValue("jcsums"),
                        xpsums = dobjMove.GetValue("xpsums"),
                        jpsums = dobjMove.GetValue("jpsums")
                    };

                    DA.UpdateMoveSummany(dbBase, paramsMove, moveId);





                    //刷新调拨单的款式成本价C，建议零售价XL,定价D 折扣价J
                    BLStylePriceRefreshPublic blsprp = new BLStylePriceRefreshPublic(self.Params);
                    // 1022003 is the menu number that the label section below lists for transfers.
                    blsprp.RefreshPricePublic(dbBase, moveId, 1022003);
                    

                    //调拨单自动审核,登帐,收货审核,收货登帐

                    CloudParamEntity paramDataM = new CloudParamEntity();
                    // Postings run as the order's cr_user, carried in a parameter entity that
                    // holds the transfer id.
                    paramDataM.UserId = zhxUserId;
                    paramDataM.UserName = zhxUserName;
                    paramDataM.Set("id", moveId, CloudDataType.CloudDataString);


                    BLFormSureDomain BLFSD_M = new BLFormSureDomain(paramDataM, dbBase);
                    // The steps are check, post, receiving check and receiving post, in that
                    // order, each dated now and each on a new BLFormSureDomain sharing dbBase. The
                    // whole transfer is posted before the shipment's own posting starts.
                    BLFSD_M.ChkSureMove(EnumFormSureType.Check, moveId, DateTime.Now, memo);

                    BLFSD_M = new BLFormSureDomain(paramDataM, dbBase);
                    BLFSD_M.ChkSureMove(EnumFormSureType.Sure, moveId, DateTime.Now, memo);

                    BLFSD_M = new BLFormSureDomain(paramDataM, dbBase);
                    BLFSD_M.ChkSureMove(EnumFormSureType.Get_Check, moveId, DateTime.Now, memo);

                    BLFSD_M = new BLFormSureDomain(paramDataM, dbBase);
                    BLFSD_M.ChkSureMove(EnumFormSureType.Get_Sure, moveId, DateTime.Now, memo);
                }

                //锁定仓库的日期，在此日期之前的数据修改必需要解锁
                CloudParamEntity paramData = new CloudParamEntity();
                // This parameter entity carries the shipment id and cr_user, and it is used for
                // both the lock check and the shipment postings.
                paramData.UserId = zhxUserId;
                paramData.UserName = zhxUserName;
                paramData.Set("id", zhxFormId, CloudDataType.CloudDataString);

                BLFormCheckCommon BLFCC = new BLFormCheckCommon(paramData);
                // The lock check uses the shipping warehouse and set_date. It runs after any
                // transfer is posted and before the shipment is posted.
                BLFCC.CheckLockzmDate(dbBase, setdepot_id, set_date);




                //发货单审核登帐，发货收货单审核登帐


                if (!string.IsNullOrEmpty(moveCode))
                {
                    DbObject dobjSellUpd = new DbObject();
                    dobjSellUpd.Set("id", zhxFormId);
                    dobjSellUpd.Set("cz_code", moveCode);
                    dobjSellUpd.Set("comment", " 库存不足,自动产生调拨单[" + moveCode + "]至此仓");

                    DA.EditSell_CZ(dbBase, dobjSellUpd);
                }

                BLFormSureDomain BLFSD = new BLFormSureDomain(paramData, dbBase);
                // The shipment is checked and posted, then its receipt is checked and posted. All
                // four steps are dated set_date, and each uses a new BLFormSureDomain on the same
                // dbBase.
                BLFSD.ChkSureSell(EnumFormSureType.Check, zhxFormId, set_date, "管易发货单自动审核");

                BLFSD = new BLFormSureDomain(paramData, dbBase);
                BLFSD.ChkSureSell(EnumFormSureType.Sure, zhxFormId, set_date, "管易发货单自动登帐");

                BLFSD = new BLFormSureDomain(paramData, dbBase);
                BLFSD.ChkSureSellGet(EnumFormSureType.Get_Check, zhxFormId, set_date, "管易发货收货单自动审核");

                BLFSD = new BLFormSureDomain(paramData, dbBase);
                BLFSD.ChkSureSellGet(EnumFormSureType.Get_Sure, zhxFormId, set_date, "管易发货收货单自动登帐");



                
                DbObject dobjUd = new DbObject();
                dobjUd.Set("order_key", order_key);
                dobjUd.Set("gy_code", gy_code);
                dobjUd.Set("sellid", zhxFormCode);
                // ISSell "1" marks the source order as done; GYSellSource resets it to "0" only on
                // failure. ismove records "1" when a transfer was made and "-2" otherwise.
                dobjUd.Set("ISSell", "1");
                dobjUd.Set("moveid", moveCode);
                dobjUd.Set("ismove", (!string.IsNullOrEmpty(moveCode) ? "1" : "-2"));

                DA.EditGyMoveSellState(dbBase, dobjUd);

                // Label source rows are fetched by order_key alone. When there are none, the label
                // step is skipped and the order still succeeds.
                DbArray gysellSub = DA.GetGySellSubUniqueOld(dbBase, order_key);
                if (gysellSub != null && gysellSub.Count > 0)
                {
                    // Label rows go through dbLabel, not dbBase, so they are written only after
                    // the steps that can fail.
                    using (DbLabel dbLabel = self.GetDbLabel())
                    {
                        //菜单编号与单据表标签
                        //1021002  发货单，表标签：formlist1021002
                        //1021010  收货单，表标签：formlist1021010
                        //1022003  调拨单，表标签：formlist1022003
                        //1022004  调拨收货单，表标签：formlist1022004
                        List <DbArray> lo = new List<DbArray>();

                        // Each DbArray holds a menuid object at index 0 and a code object at index
                        // 1; the insert loop reads them by those positions.
                        DbArray darr = new DbArray();
                        darr.Add(new DbObject("menuid", "1021002"));
                        darr.Add(new DbObject("code", zhxFormId));
                        lo.Add(darr);

                        darr = new DbArray();
                        darr.Add(new DbObject("menuid", "1021010"));
                        darr.Add(new DbObject("code", zhxFormId));
                        lo.Add(darr);
                        
                        // The two transfer entries use the transfer id, while the shipment and
                        // receipt entries use the shipment id.
                        if (!string.IsNullOrEmpty(moveCode))
                        {
                            darr = new DbArray();
                            darr.Add(new DbObject("menuid", "1022003"));
                            darr.Add(new DbObject("code", moveId));
                            lo.Add(darr);

                            darr = new DbArray();
                            darr.Add(new DbObject("menuid", "1022004"));
                            darr.Add(new DbObject("code", moveId));
                            lo.Add(darr);
                        }

                        // Every label row is written once per entry, so 3 label rows with a
                        // transfer give 4 × 3 = 12 inserts, and 6 without one.
                        for (int i = 0; i < lo.Count; i++)
                        {
                            foreach (DbObject dosubl in gysellSub)
                            {

                                var doAdd = new
                                {
                                    id = self.NewId,
                                    menuid = ((DbObject)lo[i][0])["menuid"].ToString(),
                                    code = ((DbObject)lo[i][1])["code"].ToString(),
                                    idc = dosubl.GetValue("tmid"),  //条码编号
                                    clothingid = dosubl.GetValue("clothingid"),  //商品编号
                                    clothing_id = dosubl.GetValue("clothing_id"),  //商品编号
                                    nums = dosubl.GetValue("nums"),
                                    busy = zhxUserName,
                                    regDate = self.GetDate,
                                    orderType = 0
                                };


                                DA.AddGySellSubFormlist(dbLabel, doAdd);
                            }
                        }
                    }
                }


                

                // Data carries the shipment code back to GYSellSource, which shows it on the
                // progress record.
                result.Data = zhxFormCode;
                result.MessageInfo = "发货单生成成功!";
                result.Success = true;

                // Commit is the last call. An exception thrown anywhere earlier leaves the using
                // block without it and goes to the caller's catch.
                dbBase.Commit();
            }
            return result;
        }
    }
}
