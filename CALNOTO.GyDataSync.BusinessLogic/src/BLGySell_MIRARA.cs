/*
 * Generates sell documents from pending source orders. GYSellSource reads the candidate rows with
 * Sel_GYSellSource and calls OneAdd_GySell for each one. OneAdd_GySell writes the document header,
 * style rows, SKU rows and totals, may create and post a stock transfer, runs the confirm stages
 * and marks the source order, all inside one transaction. GYSellSource owns the progress and log
 * reporting and counts successes and failures. Each generation call opens its own DbBase, so every
 * order commits or rolls back on its own. OneAdd_GyMSell follows the same steps on the m_sell
 * tables, creates no transfer and leaves the source order in a different final state.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic.system;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;

using CALNOTO.GyDataSync.DataAccess;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// 顿妮娅定制-管易发货单生成F100发货单业务类
    /// </summary>
    [ApiAttr("顿妮娅定制-管易发货单生成F100发货单业务处理")]
    public class BLGySell_MIRARA : BaseBusiness
    {
        /// <summary>
        /// 获取可以生成的发货单数据并进行生成操作
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYSellSource()
        {
            // Runs one pass over every pending row and always returns Success true. The outcome is
            // carried in Value, which holds the final progress text, and in RecordCount, which
            // holds the number of failed rows, not the total. Example: 5 rows with 3 generated and
            // 2 failed give Value "处理完成,本次共获取5,成功3,失败2" and RecordCount 2.
            CloudDataEntity ret = new CloudDataEntity();

            // Used both for the selection query and for the state resets below, and both run on
            // the outer db opened next, not on the per-order transactions.
            DAGySell_MIRARA dagFormBill = new DAGySell_MIRARA();
            DALog daLog = new DALog();
            using (DbBase db = this.self.GetDbBase())
            {
                Cloud.Public.DbLog dbLog = this.self.GetDbLog();
                // The same text serves as the log key and as the title of every progress record in
                // this run.
                string cloudLogKey = "203发货单生成-veldaren";
                // The caller must supply ProgressID; every progress and log record of this run is
                // written under it.
                string ProgressID = this.self.Get("ProgressID").Value.ToString();

                //设置本次运行操作说明
                en_LogMessage logmessage = new en_LogMessage(cloudLogKey, ProgressID, cloudLogKey, 1, "开始处理");
                //显示进度条
                en_Progress progress = new en_Progress(ProgressID, cloudLogKey, "获取检查开始", 1, 0, 1, "获取检查开始");
                // The start message is written with state 1. The same logmessage object is reused
                // and rewritten at the end with the final summary.
                daLog.SetLogMessage(dbLog, logmessage);
                daLog.SetProgressState(dbLog, progress);

                // i is the 1-based position of the current row and feeds the progress counter.
                // Every row lands in exactly one of the success or error branches, so dbSucNum
                // plus dbErrorNum equals dbCount once the loop completes.
                int dbCount = 0, dbSucNum = 0, dbErrorNum = 0, i = 0;

                // The rows are read by column name as order_key, code, SellDepot and MoveType. A
                // null or empty table skips straight to the "no data" summary.
                DataTable dt = dagFormBill.Sel_GYSellSource(db);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Once rows exist, the progress total becomes the row count. Example: 5 rows
                    // show "已获取:5条数据,批量处理中...".
                    dbCount = dt.Rows.Count;
                    //设置进度条
                    progress = new en_Progress(ProgressID, cloudLogKey, "获取数据开始", dbCount, 1, 1, "已获取:" + dbCount.ToString() + "条数据,批量处理中...");
                    daLog.SetProgressState(dbLog, progress);

                    for (int j = 0; j < dt.Rows.Count; j++)
                    {
                        i = j + 1;
                        //取对应的数据值
                        string order_key = dt.Rows[j]["order_key"].ToString();
                        // code is the gy_code of the source order. It is shown on the progress
                        // record and passed to OneAdd_GySell as gy_code.
                        string code = dt.Rows[j]["code"].ToString();
                        // SellDepot is trimmed so that padding spaces do not break the exact
                        // comparison with "总仓发货" inside OneAdd_GySell.
                        string SellDepot = dt.Rows[j]["SellDepot"].ToString().Trim();
                        string MoveType = dt.Rows[j]["MoveType"].ToString().Trim();

                        // The trimmed SellDepot is attached as OpJson only when OneAdd_GySell
                        // returns normally.
                        string OpJsonInfo = "发货机构：" + SellDepot;
                        try
                        {
                            // A fresh progress record is built for each row with status 0 and the
                            // order code, then filled in after generation. If generation throws,
                            // the catch block fills in this same record.
                            progress = new en_Progress(ProgressID, cloudLogKey, "正在生成", dbCount, i, 0, "", "", code, "");

                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", code);
                            // Post_feeCheck and SellSureDate are read from the request parameters
                            // again for each row and converted to int. A non-numeric value throws
                            // here, inside the try, so that row is counted as a failure.
                            dobj.Set("Post_feeCheck", Convert.ToInt32(this.self.Get("Post_feeCheck").Value));
                            dobj.Set("SellSureDate", Convert.ToInt32(this.self.Get("SellSureDate").Value));
                            // issell 10 is passed through to GetGySell together with the two order
                            // keys as a selection argument.
                            dobj.Set("issell", 10);

                            //单据一次生成
                            CloudDataEntity EntityRet = new CloudDataEntity();
                            // OneAdd_GySell opens its own DbBase and transaction, so this row's
                            // document commits or rolls back independently of the other rows.
                            EntityRet = OneAdd_GySell(dobj, SellDepot);

                            // The returned document code (Data) is stored on the progress record,
                            // so the progress shows which document each order produced.
                            progress.WorkInfo = EntityRet.MessageInfo;
                            progress.ZhxOrder = EntityRet.Data;
                            progress.OpJson = OpJsonInfo;
                            // Any result other than Success is recorded as -1, which is the status
                            // the reset check below tests.
                            progress.NowStatus = EntityRet.Success ? 1 : -1;
                            if (EntityRet.Success)
                            {
                                dbSucNum = dbSucNum + 1;
                            }
                            else
                            {
                                dbErrorNum = dbErrorNum + 1;
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception thrown anywhere in OneAdd_GySell lands here. The row
                            // counts as failed, and because WorkInfo then starts with "生成出错:", the
                            // reset below applies to it.
                            progress.NowStatus = -1;
                            progress.WorkInfo = "生成出错:" + e.Message;
                            dbErrorNum = dbErrorNum + 1;
                        }
                        // The per-row progress is written before the reset, so the failure is
                        // already recorded even if the reset itself throws.
                        daLog.SetProgressState(dbLog, progress);
                        // A failed order, other than one not found or already generated, is set back to ISSell "0" with an empty sellid, so a
                        // later run can pick it up again. This write uses the outer connection,
                        // not the rolled-back transaction.
                        if (progress.NowStatus != 1 && progress.WorkInfo != "单据不存在或已生成!")
                        {
                            // Example: a row that fails with "单据SKU明细不存在!" is reset to ISSell "0"
                            // with sellid "", while a row that fails with "单据不存在或已生成!" is left
                            // unchanged.
                            DbObject dbobj1 = new DbObject();
                            dbobj1.Set("order_key", order_key);
                            dbobj1.Set("gy_code", code);
                            dbobj1.Set("sellid", "");
                            dbobj1.Set("ISSell", "0");
                            dagFormBill.EditGySellState(db, dbobj1);
                        }
                    }
                    //最后再重新设置主进度信息数据
                    progress = new en_Progress(ProgressID, cloudLogKey, "同步结束", 1, 1, 1, "", "", "", "");
                }
                // dbCount stays 0 whether the query returned null or no rows. In that case
                // progress is still the initial "获取检查开始" record and only its WorkInfo changes.
                if (dbCount == 0)
                {
                    progress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    progress.WorkInfo = "处理完成,本次共获取" + dbCount.ToString()
                        + ",成功" + dbSucNum.ToString() + ",失败" + dbErrorNum.ToString();
                }
                //设置处理完成日志
                logmessage.workState = 1;
                // The summary text is copied into the log message and the final progress record,
                // and is also returned as Value.
                logmessage.workMessage = progress.WorkInfo;
                daLog.SetLogMessage(dbLog, logmessage);
                daLog.SetProgressState(dbLog, progress);

                ret.Success = true;
                ret.MessageInfo = "处理完成!";
                ret.RecordCount = dbErrorNum;
                // Value repeats the final WorkInfo, so the caller gets the counts without reading
                // the progress records.
                ret.Value = progress.WorkInfo;
            }
            return ret;
        }

        /// <summary>
        /// 发货单生成，veldaren
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GySell(DbObject dobj, string SellDepot)
        {
            // Generates one sell document for a source order in a single transaction on a new
            // connection. On success it returns the document code in Data; otherwise it rolls back
            // and returns Success false with a message. The steps run in a fixed order: header
            // with zero totals, style rows, SKU rows, totals, optional stock transfer, date check,
            // four confirm stages, source-order state update, then Commit. An exception at any
            // step leaves before Commit and is handled by the caller.
            CloudDataEntity ret = new CloudDataEntity();
            DAGySell_MIRARA dagFormBill = new DAGySell_MIRARA();
            using (DbBase db = this.self.GetDbBase())
            {
                // Every write below, including the transfer and the confirm stages, is given this
                // db so that it belongs to this transaction.
                db.BeginTransaction();

                //得到管易的订单编号
                string order_key = dobj.GetString("order_key");
                string gyorder_code = dobj.GetString("gy_code");
                // These values arrive as ints from GYSellSource and are read back through
                // GetString before converting them again.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = Convert.ToInt32(dobj.GetString("issell"));
                //检查数据正确性
                base.self.CheckStringParams("管易单据order_key", order_key, true, 301);
                base.self.CheckStringParams("管易单据gy_code", gyorder_code, true, 301);
                base.self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                base.self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                //得到主表数据
                DbObject data = dagFormBill.GetGySell(db, order_key, gyorder_code, issell);
                // An empty result covers both a missing order and one already generated. The
                // caller excludes this exact message from its state reset.
                if (data == null || data.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据不存在或已生成!";
                    // Every early return rolls back before leaving, so nothing written in this
                    // method survives a failed check.
                    db.Rollback();
                    return ret;
                }
                // The document is created under the order's cr_user, so an empty cr_user stops
                // generation before any code is drawn or any row is inserted.
                if (data.GetValue("cr_user") == null || string.IsNullOrEmpty(data.GetValue("cr_user").ToString()))
                {
                    ret.Success = false;
                    ret.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return ret;
                }
                DASystemFormBill daSystemFormBill = new DASystemFormBill();
                //用指定用户编写生成
                string user_id = data.GetValue("cr_user").ToString();
                string user_name = data.GetValue("cr_name").ToString();
                // u_sell_id is the new header's primary id, and the style and SKU rows link to it
                // through their code field. The readable document code comes from GetID instead.
                string u_sell_id = base.self.NewId;
                // The document code is drawn inside this transaction under user_id, and u_sell_id is
                // passed in. After a rollback the code is not written to any document.
                string code = daSystemFormBill.GetID(db, EnumFormType.GySell, user_id, u_sell_id);
                // set_date is converted here and used later for the date-lock check and as the
                // date of the sell confirm stages. An unconvertible value throws before the header
                // is written.
                DateTime setdate = Convert.ToDateTime(data.GetValue("set_date"));

                string setdepot_id = data.GetString("setdepot_id");
                string depot_id = data.GetString("depot_id");
                // Header values are copied from the source row. d_type is fixed to GySell,
                // mod_date is the current time, and all totals start at 0 until the update after
                // the SKU rows.
                var dinfo = new
                {
                    id = u_sell_id,
                    sure = 0,
                    code = code,
                    bill = data.GetValue("bill"),
                    selltype = data.GetValue("selltype"),
                    salestype = data.GetValue("salestype"),
                    d_type = enum_u_sell_d_type.GySell,
                    setmerchant_id = data.GetString("setmerchant_id"),
                    setdepot_id = data.GetString("setdepot_id"),
                    depot_id = data.GetString("depot_id"),
                    merchant_id = data.GetString("merchant_id"),
                    set_date = data.GetValue("set_date"),
                    get_date = data.GetValue("get_date"),
                    mod_date = base.self.GetDate,
                    comment = data.GetValue("comment"),
                    backdate = data.GetValue("backdate"),
                    znums = 0,
                    spsums = 0,
                    jcsums = 0,
                    xpsums = 0,
                    jpsums = 0,
                    g_znums = 0,
                    g_spsums = 0,
                    g_xpsums = 0,
                    g_jpsums = 0,
                    cr_date = data.GetValue("cr_date"),
                    cr_user = user_id,
                    cr_name = user_name
                };
                dagFormBill.AddGySell(db, dinfo);

                //生成F100单据的款式明细
                DbArray styleArray = dagFormBill.GetGySellStyle(db, order_key, gyorder_code, Post_feeCheck);
                // Without style rows, the header insert above is rolled back with everything else.
                if (styleArray == null || styleArray.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return ret;
                }
                // dbstyle maps each style_id to the id of its newly inserted style row, so the SKU
                // loop can attach every SKU to its style row.
                DbObject dbstyle = new DbObject();
                foreach (DbObject styleData in styleArray)
                {
                    string u_sellstyle_id = base.self.NewId;
                    dbstyle.Set(styleData.GetString("style_id"), u_sellstyle_id);

                    // boxid is "L" plus the source boxid left-padded with zeros to five
                    // characters, so "7" becomes "L00007". Longer values are not cut, so "123456"
                    // becomes "L123456".
                    var styleinfo = new
                    {
                        id = u_sellstyle_id,
                        code = u_sell_id,
                        boxid = "L" + styleData.GetString("boxid").PadLeft(5, '0'),
                        style_id = styleData.GetValue("style_id"),
                        nums = styleData.GetValue("nums"),
                        j_cost = styleData.GetValue("j_cost"),
                        j_price = styleData.GetValue("j_price"),
                        x_price = styleData.GetValue("x_price"),
                        discount = styleData.GetValue("discount"),
                        s_price = styleData.GetValue("s_price"),
                        comment = styleData.GetValue("comment")
                    };

                    dagFormBill.AddGySellStyle(db, styleinfo);
                }

                //生成F100单据的明细
                DbArray skuArray = dagFormBill.GetGySellSku(db, order_key, gyorder_code, Post_feeCheck);
                if (skuArray == null || skuArray.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return ret;
                }
                // Each SKU row's sellstyle_id is looked up in dbstyle by style_id, so every style
                // returned by the SKU query must also be returned by the style query.
                foreach (DbObject skuData in skuArray)
                {
                    var skuinfo = new
                    {
                        id = base.self.NewId,
                        code = u_sell_id,
                        sellstyle_id = dbstyle.GetValue(skuData.GetString("style_id")),
                        clothing_id = skuData.GetValue("clothing_id"),
                        nums = skuData.GetValue("nums"),
                        j_cost = skuData.GetValue("j_cost"),
                        j_price = skuData.GetValue("j_price"),
                        x_price = skuData.GetValue("x_price"),
                        discount = skuData.GetValue("discount"),
                        s_price = skuData.GetValue("s_price"),
                        comment = skuData.GetValue("comment")
                    };

                    dagFormBill.AddGySellSub(db, skuinfo);
                }

                //最后要更新主表上的合计数据，先取得合计数据..发货金额
                DbObject summany = dagFormBill.GetGySellSummany(db, u_sell_id);
                // Totals are recomputed from the rows just inserted under u_sell_id, so this step
                // must follow both insert loops. The g_ totals on the header keep their initial 0.
                var summanyinfo = new
                {
                    znums = summany.GetValue("znums"),
                    spsums = summany.GetValue("spsums"),
                    jcsums = summany.GetValue("jcsums"),
                    xpsums = summany.GetValue("xpsums"),
                    jpsums = summany.GetValue("jpsums")
                };
                dagFormBill.UpdateGySummany(db, summanyinfo, u_sell_id);

                //根据需要来生成调拨单------------------------------------默认总仓发货方式才生成调拨单
                string moveSelld_id = "";
                // Both values stay empty unless a transfer is created, and the empty code later
                // selects ismove "-2". iSctype is 0 when the transfer branch is skipped or
                // ExistsMove is false, 1 when a transfer is written and posted, and -1 when
                // ExistsSetdepotBankName fails.
                string moveSelld_code = "";
                //调拨单生成情况
                int iSctype = 0;
                // Only this exact trimmed value enters the transfer branch; any other SellDepot
                // leaves iSctype at 0.
                if (SellDepot == "总仓发货")
                {
                    // ExistsMove checks against the document just inserted under u_sell_id, so it
                    // depends on the detail rows and totals above already being written.
                    if (dagFormBill.ExistsMove(db, u_sell_id))
                    {
                        // When this check fails, no transfer is written, but the sell document
                        // still proceeds and later receives an explanatory comment.
                        if (dagFormBill.ExistsSetdepotBankName(db, setdepot_id))
                        {
                            iSctype = 1;
                            //设置调拨单id
                            moveSelld_id = base.self.NewId;
                            //产生一个新编号
                            moveSelld_code = daSystemFormBill.GetID(db, EnumFormType.GyMove, base.self.UserId, moveSelld_id);
                            //生成调拨单的描述信息
                            string moveSelldContentInfo = "发货单[" + code + "]库存不足,自动生成仓间调拨单";

                            // The transfer header is built from the new sell document via
                            // GetMoveSellMain, not from the source order.
                            DbObject msellinfo = dagFormBill.GetMoveSellMain(db, u_sell_id);
                            // A missing transfer header also rolls back the sell document, because
                            // both share this transaction.
                            if (msellinfo == null || msellinfo.Count <= 0)
                            {
                                ret.Success = false;
                                ret.MessageInfo = "发货单需要生成总仓调拨单主表数据获取失败!";
                                db.Rollback();
                                return ret;
                            }
                            // The transfer uses set_date for both set_date and get_date, copies
                            // selltype into movetype, and is recorded under the same cr_user as
                            // the sell document. Its code, however, was drawn under
                            // base.self.UserId.
                            var info = new
                            {
                                id = moveSelld_id,
                                sure = 0,
                                code = moveSelld_code,
                                sell_code = code,
                                bill = msellinfo.GetValue("bill"),
                                selltype = msellinfo.GetValue("selltype"),
                                salestype = msellinfo.GetValue("salestype"),
                                movetype = msellinfo.GetValue("selltype"),
                                d_type = enum_u_move_d_type.MoveSell,//调拨发货
                                setmerchant_id = msellinfo.GetValue("setmerchant_id"),
                                setdepot_id = msellinfo.GetValue("setdepot_id"),
                                merchant_id = msellinfo.GetString("merchant_id"),
                                depot_id = msellinfo.GetValue("depot_id"),
                                set_date = msellinfo.GetValue("set_date"),
                                get_date = msellinfo.GetValue("set_date"),
                                mod_date = base.self.GetDate,
                                comment = moveSelldContentInfo,
                                znums = 0,
                                spsums = 0,
                                jcsums = 0,
                                xpsums = 0,
                                jpsums = 0,
                                cr_date = base.self.GetDate,
                                cr_user = user_id,
                                cr_name = user_name
                            };

                            // Transfer rows go straight through TableInsert into u_move,
                            // u_movestyle and u_movesub rather than through dagFormBill helpers.
                            base.self.TableInsert(db, "u_move", info);

                            //生成调拨单的款式明细
                            DbArray styleArray_move = dagFormBill.GetMoveSellStyle(db, u_sell_id);
                            DbObject dbstyle_move = new DbObject();
                            // move_index numbers the transfer style rows from 1, so three styles
                            // get L00001, L00002 and L00003. Sell rows, by contrast, keep the
                            // source boxid.
                            int move_index = 1;
                            // This check runs after the transfer header is inserted, so the
                            // rollback discards the header and the sell document together.
                            if (styleArray_move == null || styleArray_move.Count <= 0)
                            {
                                ret.Success = false;
                                ret.MessageInfo = "发货单需要生成总仓调拨单款式数据获取失败!";
                                db.Rollback();
                                return ret;
                            }
                            foreach (DbObject styleData_move in styleArray_move)
                            {
                                string u_movestyle_id = base.self.NewId;
                                // Maps style_id to the transfer style row id, for the SKU loop
                                // below.
                                dbstyle_move.Set(styleData_move.GetString("style_id"), u_movestyle_id);

                                // nums is the transfer quantity dbnum, not the sold quantity. The
                                // comment keeps sell_nums, stock_nums and dbnum side by side as
                                // text.
                                var styleinfo_move = new
                                {
                                    id = u_movestyle_id,
                                    move_id = moveSelld_id,
                                    boxid = "L" + move_index.ToString().PadLeft(5, '0'),//新增行数 + 1
                                    style_id = styleData_move.GetString("style_id"),
                                    nums = styleData_move.GetInt32("dbnum"),
                                    j_cost = styleData_move.GetValue("j_cost"),
                                    j_price = styleData_move.GetValue("j_price"),
                                    x_price = styleData_move.GetValue("x_price"),
                                    s_price = styleData_move.GetValue("s_price"),
                                    discount = styleData_move.GetValue("discount"),
                                    comment = "需要发货数量:" + styleData_move.GetString("sell_nums")
                                     + ",当前库存数量:" + styleData_move.GetString("stock_nums")
                                     + ",需要调拨数量:" + styleData_move.GetString("dbnum")
                                };
                                base.self.TableInsert(db, "u_movestyle", styleinfo_move);
                                move_index++;
                            }
                            //取得发货单SKU明细
                            DbArray skuArray_Move = dagFormBill.GetMoveSellSku(db, u_sell_id);
                            // The same rollback rule applies when the transfer has no SKU rows.
                            if (skuArray_Move == null || skuArray_Move.Count <= 0)
                            {
                                ret.Success = false;
                                ret.MessageInfo = "发货单需要生成总仓调拨单SKU数据获取失败!";
                                db.Rollback();
                                return ret;
                            }
                            foreach (DbObject skuData_Move in skuArray_Move)
                            {
                                // The SKU row's code field holds the transfer id, and movestyle_id
                                // is looked up in dbstyle_move by style_id.
                                var skuinfo_Move = new
                                {
                                    id = base.self.NewId,
                                    code = moveSelld_id,
                                    movestyle_id = dbstyle_move.GetValue(skuData_Move.GetString("style_id")),
                                    clothing_id = skuData_Move.GetString("clothing_id"),
                                    nums = skuData_Move.GetInt32("dbnum"),
                                    j_cost = skuData_Move.GetValue("j_cost"),
                                    j_price = skuData_Move.GetValue("j_price"),
                                    x_price = skuData_Move.GetValue("x_price"),
                                    s_price = skuData_Move.GetValue("s_price"),
                                    discount = skuData_Move.GetValue("discount"),
                                    comment = "需要发货数量:" + skuData_Move.GetString("sell_nums")
                                     + ",当前库存数量:" + skuData_Move.GetString("stock_nums")
                                     + ",需要调拨数量:" + skuData_Move.GetString("dbnum")
                                };

                                base.self.TableInsert(db, "u_movesub", skuinfo_Move);
                            }
                            //取得调拨单合计信息
                            DbObject summany_move = dagFormBill.GetMoveSummany(db, moveSelld_id);
                            // Transfer totals are read back after every u_movesub row exists, then
                            // written to the transfer header.
                            var summanyinfo_move = new
                            {
                                znums = summany_move.GetValue("znums"),
                                spsums = summany_move.GetValue("spsums"),
                                jcsums = summany_move.GetValue("jcsums"),
                                xpsums = summany_move.GetValue("xpsums"),
                                jpsums = summany_move.GetValue("jpsums")
                            };
                            dagFormBill.UpdateMoveSummany(db, summanyinfo_move, moveSelld_id);
                            //刷新调拨单单价
                            BLStylePriceRefreshPublic blStylePriceRefreshPublic = new BLStylePriceRefreshPublic(self.Params);
                            // The price refresh runs on the finished transfer inside the same db,
                            // after its totals are updated.
                            blStylePriceRefreshPublic.RefreshPricePublic(db, moveSelld_id, 1022003);
                            //对调拨单进行审核，登帐
                            CloudParamEntity paramsInfo = new CloudParamEntity();
                            // The transfer's confirm stages run as the order's cr_user, with the
                            // transfer id carried in paramsInfo.
                            paramsInfo.UserId = user_id;
                            paramsInfo.UserName = user_name;
                            paramsInfo.Set("id", moveSelld_id, CloudDataType.StringType);
                            // The stages run in the order Sure, SureApp, SureAppY, SureAppD. Each
                            // gets a new BLFormSureDomain over the same db, is dated DateTime.Now
                            // rather than set_date, and uses the transfer description as its note.
                            BLFormSureDomain blsure = new BLFormSureDomain(paramsInfo, db);
                            blsure.ChkSureMove(EnumFormSureType.Sure, moveSelld_id, DateTime.Now, moveSelldContentInfo);
                            blsure = new BLFormSureDomain(paramsInfo, db);
                            blsure.ChkSureMove(EnumFormSureType.SureApp, moveSelld_id, DateTime.Now, moveSelldContentInfo);
                            blsure = new BLFormSureDomain(paramsInfo, db);
                            blsure.ChkSureMove(EnumFormSureType.SureAppY, moveSelld_id, DateTime.Now, moveSelldContentInfo);
                            blsure = new BLFormSureDomain(paramsInfo, db);
                            blsure.ChkSureMove(EnumFormSureType.SureAppD, moveSelld_id, DateTime.Now, moveSelldContentInfo);
                        }
                        else
                        {
                            //发货仓店对应的调拨仓未设置
                            iSctype = -1;
                        }
                    }
                }

                //校验单据日期
                CloudParamEntity paramsInfo2 = new CloudParamEntity();
                // paramsInfo2 carries the sell document id and the cr_user identity for both the
                // date check and the sell confirm stages.
                paramsInfo2.UserId = user_id;
                paramsInfo2.UserName = user_name;
                paramsInfo2.Set("id", u_sell_id, CloudDataType.StringType);
                BLFormCheckCommon blFormCheckCommon1 = new BLFormCheckCommon(paramsInfo2);
                // The date check runs after every row is written and before any confirm stage,
                // using the send depot and set_date. An exception here leaves without Commit.
                blFormCheckCommon1.CheckLockzmDate(db, setdepot_id, setdate);

                // Only iSctype 1 or -1 changes the header. With -1, cz_code is written as the
                // still-empty moveSelld_code.
                if (iSctype != 0)
                {
                    //更新发货单上的调拨单号及备注
                    DbObject dbobj = new DbObject();
                    dbobj.Set("id", u_sell_id);
                    dbobj.Set("cz_code", moveSelld_code);
                    if (iSctype == 1)
                    {
                        // The comment names the transfer code that was just generated.
                        dbobj.Set("comment", " 库存不足,自动产生调拨单[" + moveSelld_code + "]至此仓");
                    }
                    else
                    {
                        // A fixed note records that no automatic transfer was produced.
                        dbobj.Set("comment", " 库存不足,但发货仓店对应的调拨仓未设置,不生成成品仓库至此仓的自动调拨单!");
                    }
                    dagFormBill.EditSell_CZ(db, dbobj);
                }
                //生成后审核登帐
                BLFormSureDomain blSure1 = new BLFormSureDomain(paramsInfo2, db);
                // The sell document is confirmed in four steps, all dated set_date. Sure and
                // SureApp go through ChkSureSell, then SureAppY and SureAppD go through
                // ChkSureSellGet, each on a new BLFormSureDomain over this db.
                blSure1.ChkSureSell(EnumFormSureType.Sure, u_sell_id, setdate, "管易发货单自动审核");
                blSure1 = new BLFormSureDomain(paramsInfo2, db);
                blSure1.ChkSureSell(EnumFormSureType.SureApp, u_sell_id, setdate, "管易发货单自动登帐");
                //加入收货收据的的情况
                blSure1 = new BLFormSureDomain(paramsInfo2, db);
                blSure1.ChkSureSellGet(EnumFormSureType.SureAppY, u_sell_id, setdate, "管易发货收货单自动审核");
                blSure1 = new BLFormSureDomain(paramsInfo2, db);
                blSure1.ChkSureSellGet(EnumFormSureType.SureAppD, u_sell_id, setdate, "管易发货收货单自动登帐");

                //更新关联单据
                DbObject dbobj1 = new DbObject();
                // The source order is updated with ISSell "1", the new document code as sellid and
                // the transfer code as moveid.
                dbobj1.Set("order_key", order_key);
                dbobj1.Set("gy_code", gyorder_code);
                dbobj1.Set("sellid", code);
                dbobj1.Set("ISSell", "1");
                dbobj1.Set("moveid", moveSelld_code);
                // Example: a transfer code from GetID gives ismove "1". No transfer, including the
                // -1 case, gives ismove "-2".
                dbobj1.Set("ismove", string.IsNullOrEmpty(moveSelld_code) ? "-2" : "1");
                dagFormBill.EditGyMoveSellState(db, dbobj1);

                //返回值
                ret.Data = code;
                // Success is set before Commit. If Commit throws, the exception leaves this method
                // and the caller counts the row as failed.
                ret.MessageInfo = "发货单生成成功!";
                ret.Success = true;

                db.Commit();
            }

            return ret;
        }

        /// <summary>
        /// Builds a cross-region sell document in the m_sell tables, following OneAdd_GySell's
        /// transaction pattern: header, style rows, SKU rows, totals, date check, four confirm
        /// stages, source-order update, then Commit. It creates no transfer, takes d_type from the
        /// source row, and fills the g_ price and total fields from their plain counterparts.
        /// </summary>
        private CloudDataEntity OneAdd_GyMSell(DbObject dobj, string SellDepot)
        {
            CloudDataEntity ret = new CloudDataEntity();
            DAGySell_MIRARA dagFormBill = new DAGySell_MIRARA();
            using (DbBase db = this.self.GetDbBase())
            {
                // All inserts and confirm stages below use this transaction, and each early return
                // rolls it back.
                db.BeginTransaction();

                //得到管易的订单编号
                string order_key = dobj.GetString("order_key");
                string gyorder_code = dobj.GetString("gy_code");
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = Convert.ToInt32(dobj.GetString("issell"));
                //检查数据正确性
                base.self.CheckStringParams("管易单据order_key", order_key, true, 301);
                base.self.CheckStringParams("管易单据gy_code", gyorder_code, true, 301);
                base.self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                base.self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                //得到主表数据
                DbObject data = dagFormBill.GetGyMSell(db, order_key, gyorder_code, issell);
                // This no-row message matches the one the caller excludes from its state reset.
                if (data == null || data.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return ret;
                }
                if (data.GetValue("cr_user") == null || string.IsNullOrEmpty(data.GetValue("cr_user").ToString()))
                {
                    ret.Success = false;
                    ret.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return ret;
                }
                DASystemFormBill daSystemFormBill = new DASystemFormBill();
                //用指定用户编写生成
                string user_id = data.GetValue("cr_user").ToString();
                string user_name = data.GetValue("cr_name").ToString();
                // u_m_sell_id links the style and SKU rows through m_sell_id. The readable code is
                // drawn with EnumFormType.GyMSell under cr_user.
                string u_m_sell_id = base.self.NewId;
                string code = daSystemFormBill.GetID(db, EnumFormType.GyMSell, user_id, u_m_sell_id);
                // set_date drives both the date-lock check and the date of all four confirm
                // stages.
                DateTime setdate = Convert.ToDateTime(data.GetValue("set_date"));

                string setdepot_id = data.GetString("setdepot_id");
                string depot_id = data.GetString("depot_id");
                // Unlike the sell header, d_type comes from the source row. Totals start at 0
                // until the update after the SKU rows.
                var dinfo = new
                {
                    id = u_m_sell_id,
                    sure = 0,
                    code = code,
                    bill = data.GetValue("bill"),
                    selltype = data.GetValue("selltype"),
                    salestype = data.GetValue("salestype"),
                    d_type = data.GetValue("d_type"),
                    setmerchant_id = data.GetString("setmerchant_id"),
                    setdepot_id = data.GetString("setdepot_id"),
                    depot_id = data.GetString("depot_id"),
                    merchant_id = data.GetString("merchant_id"),
                    set_date = data.GetValue("set_date"),
                    get_date = data.GetValue("get_date"),
                    mod_date = base.self.GetDate,
                    comment = data.GetValue("comment"),
                    backdate = data.GetValue("backdate"),
                    znums = 0,
                    spsums = 0,
                    jcsums = 0,
                    xpsums = 0,
                    jpsums = 0,
                    g_znums = 0,
                    g_spsums = 0,
                    g_xpsums = 0,
                    g_jpsums = 0,
                    cr_date = data.GetValue("cr_date"),
                    cr_user = user_id,
                    cr_name = user_name
                };
                //保存F100
                dagFormBill.AddGyMSell(db, dinfo);

                //生成F100单据的款式明细
                DbArray styleArray = dagFormBill.GetGyMSellStyle(db, order_key, gyorder_code, Post_feeCheck);
                if (styleArray == null || styleArray.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return ret;
                }
                // Maps style_id to the new m_sellstyle row id, for the SKU loop.
                DbObject dbstyle = new DbObject();
                foreach (DbObject styleData in styleArray)
                {
                    string u_m_sellstyle_id = base.self.NewId;
                    dbstyle.Set(styleData.GetString("style_id"), u_m_sellstyle_id);

                    // g_x_price, g_discount and g_s_price start as copies of x_price, discount and
                    // s_price. boxid is padded as in OneAdd_GySell, so "12" becomes "L00012".
                    var styleinfo = new
                    {
                        id = u_m_sellstyle_id,
                        m_sell_id = u_m_sell_id,
                        boxid = "L" + styleData.GetString("boxid").PadLeft(5, '0'),
                        style_id = styleData.GetValue("style_id"),
                        nums = styleData.GetValue("nums"),
                        j_cost = styleData.GetValue("j_cost"),
                        j_price = styleData.GetValue("j_price"),
                        x_price = styleData.GetValue("x_price"),
                        discount = styleData.GetValue("discount"),
                        s_price = styleData.GetValue("s_price"),
                        g_x_price = styleData.GetValue("x_price"),
                        g_discount = styleData.GetValue("discount"),
                        g_s_price = styleData.GetValue("s_price"),
                        comment = styleData.GetValue("comment")
                    };

                    dagFormBill.AddGyMSellStyle(db, styleinfo);
                }

                //生成F100单据的明细
                DbArray skuArray = dagFormBill.GetGyMSellSku(db, order_key, gyorder_code, Post_feeCheck);
                if (skuArray == null || skuArray.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return ret;
                }
                foreach (DbObject skuData in skuArray)
                {
                    // m_sellstyle_id is looked up in dbstyle by style_id, so every SKU's style
                    // must appear among the style rows.
                    var skuinfo = new
                    {
                        id = base.self.NewId,
                        m_sell_id = u_m_sell_id,
                        m_sellstyle_id = dbstyle.GetValue(skuData.GetString("style_id")),
                        clothing_id = skuData.GetValue("clothing_id"),
                        nums = skuData.GetValue("nums"),
                        j_cost = skuData.GetValue("j_cost"),
                        j_price = skuData.GetValue("j_price"),
                        x_price = skuData.GetValue("x_price"),
                        discount = skuData.GetValue("discount"),
                        s_price = skuData.GetValue("s_price"),
                        g_x_price = skuData.GetValue("x_price"),
                        g_discount = skuData.GetValue("discount"),
                        g_s_price = skuData.GetValue("s_price"),
                        comment = skuData.GetValue("comment")
                    };

                    dagFormBill.AddGyMSellSub(db, skuinfo);
                }

                //最后要更新主表上的合计数据，先取得合计数据..发货金额
                DbObject summany = dagFormBill.GetGyMSellSummany(db, u_m_sell_id);
                // g_xpsums and g_spsums are copied from xpsums and spsums, while g_znums and
                // g_jpsums on the header stay at their initial 0.
                var summanyinfo = new
                {
                    znums = summany.GetValue("znums"),
                    spsums = summany.GetValue("spsums"),
                    jcsums = summany.GetValue("jcsums"),
                    xpsums = summany.GetValue("xpsums"),
                    jpsums = summany.GetValue("jpsums"),
                    g_xpsums = summany.GetValue("xpsums"),
                    g_spsums = summany.GetValue("spsums")
                };
                dagFormBill.UpdateGyMSellSummany(db, summanyinfo, u_m_sell_id);

                //校验单据日期
                CloudParamEntity paramsInfo2 = new CloudParamEntity();
                paramsInfo2.UserId = user_id;
                paramsInfo2.UserName = user_name;
                paramsInfo2.Set("id", u_m_sell_id, CloudDataType.StringType);
                BLFormCheckCommon blFormCheckCommon1 = new BLFormCheckCommon(paramsInfo2);
                // Same date check as the sell path, run before the confirm stages.
                blFormCheckCommon1.CheckLockzmDate(db, setdepot_id, setdate);

                //生成后审核登帐
                BLFormSureDomain blSure1 = new BLFormSureDomain(paramsInfo2, db);
                // Stages run in order: Sure and SureApp through ChkSureMoveSell, then SureAppY and
                // SureAppD through ChkSureMoveSellGet, all dated set_date and each on a new
                // BLFormSureDomain.
                blSure1.ChkSureMoveSell(EnumFormSureType.Sure, u_m_sell_id, setdate, "管易调拨发货单自动审核");
                blSure1 = new BLFormSureDomain(paramsInfo2, db);
                blSure1.ChkSureMoveSell(EnumFormSureType.SureApp, u_m_sell_id, setdate, "管易调拨发货单自动登帐");
                //加入收货收据的的情况
                blSure1 = new BLFormSureDomain(paramsInfo2, db);
                blSure1.ChkSureMoveSellGet(EnumFormSureType.SureAppY, u_m_sell_id, setdate, "管易调拨收货单自动审核");
                blSure1 = new BLFormSureDomain(paramsInfo2, db);
                blSure1.ChkSureMoveSellGet(EnumFormSureType.SureAppD, u_m_sell_id, setdate, "管易调拨收货单自动登帐");

                //更新关联单据
                DbObject dbobj1 = new DbObject();
                dbobj1.Set("order_key", order_key);
                dbobj1.Set("gy_code", gyorder_code);
                dbobj1.Set("sellid", "");
                // Here the source order gets ISSell "-2" with an empty sellid, and the new code
                // goes into moveid with ismove "1", the reverse of the sell path.
                dbobj1.Set("ISSell", "-2");
                dbobj1.Set("moveid", code);
                dbobj1.Set("ismove", "1");

                dagFormBill.EditGyMSellState(db, dbobj1);

                //返回值
                ret.Data = code;
                ret.MessageInfo = "跨区发货单生成成功!";
                ret.Success = true;

                // Commit comes only after the state update, so a failure anywhere above returns or
                // throws before Commit.
                db.Commit();
            }
            return ret;
        }
    }
}
