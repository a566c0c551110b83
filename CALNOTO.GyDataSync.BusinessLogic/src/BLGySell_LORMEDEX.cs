/*
 * Turns pending external shipping records into local shipping documents, one record at a time, and
 * reports progress and counts to the log as it goes. GYSellSource reads the pending rows on one
 * connection and sends each row to a builder. Rows whose depot text is "店铺发货" go to
 * OneAdd_GyMSell, and all others go to OneAdd_GySell. Each builder opens its own connection and
 * transaction, inserts a header, style lines and SKU lines, then fills the header totals from SQL.
 * It next runs the lock-month check and four confirmation stages, writes the result back to the
 * source row and commits. When a row fails, GYSellSource resets that source row's state, except
 * for the "not found or already generated" case.
 */
using System;
using System.Data;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic.system;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;

using CALNOTO.GyDataSync.BusinessLogic;
using CALNOTO.GyDataSync.DataAccess;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// 管易发货单生成F100发货单业务处理
    /// </summary>
    [ApiAttr("管易发货单生成F100发货单业务处理")]
    public class BLGySell_LORMEDEX : BaseBusiness
    {

        /// <summary>
        /// 获取并生成管易发货单
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYSellSource()
        {
            CloudDataEntity cde = new CloudDataEntity();
            DAGySell_LORMEDEX dal = new DAGySell_LORMEDEX();
            DALog dalLog = new DALog();
            using (DbBase db = self.GetDbBase())
            {
                DbLog log = self.GetDbLog();
                // The same tag is used as both the work tag and the title in every log and
                // progress record this run writes.
                string WorkTag = "203发货单生成-志华";
                // The progress ID comes from the request parameters and ties every log and
                // progress entry of this run to the caller's progress record.
                string WorkProgressID = self.Get("ProgressID").Value;
                en_LogMessage logMessage = new en_LogMessage(WorkTag, WorkProgressID, WorkTag, 1, "开始处理");
                en_Progress PlanProgress = new en_Progress(WorkProgressID, WorkTag, "获取检查开始", 1, 0, 1, "获取检查开始");

                // The start message and the initial progress are written before the query, so the
                // run shows as started even if reading the source rows throws.
                dalLog.SetLogMessage(log, logMessage);
                dalLog.SetProgressState(log, PlanProgress);
                int PlanNum = 0;
                int IsOKNum = 0;
                int IsErrorNum = 0;
                int NowRow = 0;
                //获取管易发货单数据
                DataTable dt = dal.Sel_GYSellSource(db);
                // A null table and an empty table are handled the same way: the loop is skipped,
                // PlanNum stays 0, and the final message reports that no valid data was found.
                if (dt != null && dt.Rows.Count > 0)
                {
                    PlanNum = dt.Rows.Count;
                    // The progress total is set to the row count here, and each later per-row
                    // progress reports its 1-based position against it.
                    PlanProgress = new en_Progress(WorkProgressID, WorkTag, "获取数据开始", PlanNum, 1, 1, "已获取:" + PlanNum.ToString() + "条数据,批量处理中...");
                    dalLog.SetProgressState(log, PlanProgress);

                    //逐单生成
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // NowRow is 1-based. For example, the third row (i = 2) reports 3 of
                        // PlanNum.
                        NowRow = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string code = dt.Rows[i]["code"].ToString();
                        // The depot text is trimmed because it is compared by exact equality, here
                        // with "店铺发货" and inside OneAdd_GySell with "总仓发货". Trailing spaces would
                        // otherwise send the row down the wrong branch.
                        string SellDepot = dt.Rows[i]["SellDepot"].ToString().Trim();
                        // MoveType only feeds the OpJson annotation, and only for shop-shipping
                        // rows.
                        string MoveType = dt.Rows[i]["MoveType"].ToString().Trim();

                        string OpJson = "发货机构：" + SellDepot;
                        // The per-row progress object is created first inside the try. If a
                        // builder throws, the catch therefore marks this row's progress rather
                        // than the previous row's.
                        try
                        {
                            //更新明细进度
                            PlanProgress = new en_Progress(WorkProgressID, WorkTag, "正在生成", PlanNum, NowRow, 0, "", "", code, "");
                            DbObject dbObj = new DbObject();
                            dbObj.Set("order_key", order_key);
                            dbObj.Set("gy_code", code);
                            // Both request parameters are re-read and converted for every row.
                            // Non-numeric text makes Convert.ToInt32 throw, which the catch
                            // records as a failure for each row in turn.
                            dbObj.Set("Post_feeCheck", System.Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            dbObj.Set("SellSureDate", System.Convert.ToInt32(self.Get("SellSureDate").Value));
                            // The value 10 is handed on to the builders, which pass it to the
                            // data-access lookup of the source header.
                            dbObj.Set("issell", 10);
                            CloudDataEntity OneCde = new CloudDataEntity();

                            // This is the only dispatch point. The exact text "店铺发货" selects the
                            // cross-area transfer builder, and every other depot value, including
                            // "总仓发货", uses the regular shipping builder.
                            if (SellDepot == "店铺发货")
                            {
                                OpJson = OpJson + "，生成：" + MoveType;
                                OneCde = OneAdd_GyMSell(dbObj, SellDepot);
                            }
                            else
                            {
                                OneCde = OneAdd_GySell(dbObj, SellDepot);
                            }

                            // The builder's message, its bill number (Data), the annotation and a
                            // status of 1 or -1 are copied onto this row's progress.
                            PlanProgress.WorkInfo = OneCde.MessageInfo;
                            PlanProgress.ZhxOrder = OneCde.Data;
                            PlanProgress.OpJson = OpJson;
                            // NowStatus is 1 on success and -1 on failure. This value drives the
                            // reset decision below.
                            PlanProgress.NowStatus = OneCde.Success ? 1 : -1;
                            if (OneCde.Success)
                            {
                                // Each row increments exactly one of the two counters: one of
                                // these two branches, or the catch if anything throws before them.
                                // IsOKNum plus IsErrorNum therefore always equals PlanNum.
                                IsOKNum++;
                            }
                            else
                            {
                                IsErrorNum++;
                            }
                        }
                        catch (Exception Err)
                        {
                            // An exception from a builder, including a conversion or validation
                            // failure, is reported as a failed row with its message, and the loop
                            // moves on to the next row.
                            PlanProgress.NowStatus = -1;
                            PlanProgress.WorkInfo = "生成出错:" + Err.Message;
                            IsErrorNum++;
                        }
                        // The per-row progress is written for successes and failures alike, before
                        // any state reset.
                        dalLog.SetProgressState(log, PlanProgress);
                        //生成失败时进行状态更新
                        if (PlanProgress.NowStatus != 1 && PlanProgress.WorkInfo != "单据不存在或已生成!")
                        {
                            // The reset runs on the outer connection. The builder's transaction is
                            // on a separate connection and is not part of this write.
                            DbObject dbObj = new DbObject();
                            dbObj.Set("order_key", order_key);
                            dbObj.Set("gy_code", code);
                            dbObj.Set("sellid", "");
                            dbObj.Set("ISSell", "0");
                            dal.EditGySellState(db, dbObj);
                        }
                    }
                    // This replaces the last per-row progress with the closing record. Its
                    // WorkInfo is filled in just below.
                    PlanProgress = new en_Progress(WorkProgressID, WorkTag, "同步结束", 1, 1, 1, "", "", "", "");
                }

                // When no rows were read, PlanProgress is still the initial object created before
                // the query. The end message is then written onto that object.
                if (PlanNum == 0)
                {
                    PlanProgress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // For example, 10 rows with 8 successes give "处理完成,本次共获取10,成功8,失败2".
                    PlanProgress.WorkInfo = "处理完成,本次共获取" + PlanNum.ToString() + ",成功" + IsOKNum.ToString() + ",失败" + IsErrorNum.ToString();
                }
                logMessage.workState = 1;
                logMessage.workMessage = PlanProgress.WorkInfo;
                dalLog.SetLogMessage(log, logMessage);
                dalLog.SetProgressState(log, PlanProgress);

                // The run always reports Success. Callers learn about row failures from
                // RecordCount, which holds the failure count, and from the summary text in Value.
                cde.Success = true;
                cde.MessageInfo = "处理完成!";
                cde.RecordCount = IsErrorNum;
                cde.Value = PlanProgress.WorkInfo;
            }
            return cde;
        }

        /// <summary>
        ///  生成单笔发货单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GySell(DbObject dobj, string SellDepot)
        {
            // Builds one regular shipping document from a source record inside a single
            // transaction on its own connection. Each early exit rolls back and returns Success
            // false with a message the caller inspects. Exceptions are not caught here and reach
            // the caller's per-row catch.
            CloudDataEntity cde = new CloudDataEntity();
            DAGySell_LORMEDEX dal = new DAGySell_LORMEDEX();
            using (DbBase db = self.GetDbBase())
            {
                // The transaction covers everything up to the commit at the end: the header, the
                // lines, any stock transfer, the price refresh and all confirmation stages,
                // because each of them receives this db.
                db.BeginTransaction();

                //检查是否满足生成条件
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                // The caller stored these as integers. They are read back as strings and converted
                // again, so a missing key fails in Convert.ToInt32.
                int Post_feeCheck = System.Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = System.Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = System.Convert.ToInt32(dobj.GetString("issell"));

                // Required-value checks on the four inputs, with 301 passed through as given.
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                //获取管易单据
                DbObject dsell = dal.GetGySell(db, order_key, gy_code, issell);
                // A missing or empty source header returns the exact message that the caller
                // treats as "do not reset".
                if (dsell == null || dsell.Count <= 0)
                {
                    cde.Success = false;
                    cde.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return cde;
                }

                // The source row's cr_user becomes the acting user for bill numbering, the lock
                // check and the confirmations. An empty value aborts before anything is written.
                if (dsell.GetValue("cr_user") == null || string.IsNullOrEmpty(dsell.GetValue("cr_user").ToString()))
                {
                    cde.Success = false;
                    cde.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return cde;
                }

                DASystemFormBill daFormBill = new DASystemFormBill();
                string UserId = dsell.GetValue("cr_user").ToString();
                string UserName = dsell.GetValue("cr_name").ToString();

                // The new document id is the header key and is later used as the code (parent
                // link) of every style and SKU line.
                string id = self.NewId;

                // The visible bill number is allocated under the u_sell_d form type for the source
                // user. It is stored in the header's code and later written back to the source row
                // as sellid.
                string bill = daFormBill.GetID(db, EnumFormType.u_sell_d, UserId, id);

                // set_date is parsed strictly. A null or invalid value throws, so the row fails
                // before the header is inserted.
                DateTime set_date = System.Convert.ToDateTime(dsell.GetValue("set_date"));

                // setdepot_id is reused later for the transfer-depot lookup and the lock-month
                // check.
                string setdepot_id = dsell.GetString("setdepot_id");
                string depot_id = dsell.GetString("depot_id");
                #region 插入发货单主表  
                //志华发货主表 
                dal.AddGySell(db, new
                {
                    id = id,
                    check_state = 0,
                    code = bill,
                    bill = dsell.GetValue("bill"),
                    selltype = dsell.GetValue("selltype"),
                    salestype = dsell.GetValue("salestype"),
                    d_type = enum_u_sell_d_type.GySell,

                    setmerchant_id = dsell.GetString("setmerchant_id"),
                    setdepot_id = dsell.GetString("setdepot_id"),
                    depot_id = dsell.GetString("depot_id"),
                    merchant_id = dsell.GetString("merchant_id"),

                    set_date = dsell.GetValue("set_date"),
                    get_date = dsell.GetValue("get_date"),

                    ar_date = self.GetDate,
                    comment = dsell.GetValue("comment"),
                    backdate = dsell.GetValue("backdate"),

                    sums = 0,
                    znums = 0,
                    spsums = 0,
                    rebate = 0,
                    jcsums = 0,
                    xpsums = 0,
                    jpsums = 0,

                    tag = 0,
                    sure_state = 0,

                    cr_date = dsell.GetValue("cr_date"),
                    cr_user = UserId,
                    cr_name = UserName
                });
                #endregion

                // The style lines are fetched with Post_feeCheck. If there are none, the rollback
                // also undoes the header that has just been inserted.
                DbArray StyleSource = dal.GetGySellStyle(db, order_key, gy_code, Post_feeCheck);
                //循环插入发货单子表
                if (StyleSource == null || StyleSource.Count <= 0)
                {
                    cde.Success = false;
                    cde.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return cde;
                }

                //保存管易款关系
                DbObject dbStyleCode = new DbObject();
                foreach (DbObject item in StyleSource)
                {
                    // Each style line gets a fresh id, recorded under its style_id so that SKU
                    // lines can point base_style_id at their parent line. If a style_id appears
                    // twice, the later id overwrites the earlier one in the map.
                    string SubID = self.NewId;
                    dbStyleCode.Set(item.GetString("style_id"), SubID);

                    #region 插入发货单款式表
                    // boxid is prefixed with "L" and left-padded to five digits. For example, "7"
                    // becomes "L00007", while "123456" is not truncated and becomes "L123456".
                    dal.AddGySellStyle(db, new
                    {
                        id = SubID,
                        code = id,
                        boxid = "L" + item.GetString("boxid").PadLeft(5, '0'),
                        style_id = item.GetValue("style_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    });
                    #endregion
                }
                // A document with style lines but no SKU lines is rolled back entirely.
                DbArray DetailSource = dal.GetGySellSku(db, order_key, gy_code, Post_feeCheck);
                if (DetailSource == null || DetailSource.Count <= 0)
                {
                    cde.Success = false;
                    cde.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return cde;
                }
                foreach (DbObject item in DetailSource)
                {
                    #region 插入发货单单货号颜色明细表
                    dal.AddGySellSub(db, new
                    {
                        id = self.NewId,
                        code = id,
                        base_style_id = dbStyleCode.GetValue(item.GetString("style_id")),
                        clothing_id = item.GetValue("clothing_id"),

                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    });
                    #endregion
                }
                //从SQL中汇总过来
                DbObject dbSum = dal.GetGySellSummany(db, id);
                // The header was inserted with zero totals. Here they are overwritten with sums
                // the data layer computes over the lines just inserted under id, so this step must
                // follow both line loops. sums and rebate keep their inserted value of 0.
                dal.UpdateGySummany(db, new
                {
                    znums = dbSum.GetValue("znums"),
                    spsums = dbSum.GetValue("spsums"),
                    jcsums = dbSum.GetValue("jcsums"),
                    xpsums = dbSum.GetValue("xpsums"),
                    jpsums = dbSum.GetValue("jpsums")
                }, id);


                // isexists_move is 0 when no transfer was considered, 1 when a transfer was
                // created, and -1 when stock was short but no transfer depot is configured. It
                // drives the note and the state written later.
                string move_id = "";
                string move_bill = "";
                int isexists_move = 0;
                //1总仓发货后生成总仓调拨
                if (SellDepot == "总仓发货")
                {
                    //检测总仓发货后是否存在库存不足
                    if (dal.ExistsMove(db, id))
                    {
                        // The shortage check runs against the saved document. A transfer is built
                        // only if the sending depot has its transfer source configured; otherwise
                        // only the -1 marker is kept.
                        if (dal.ExistsSetdepotBankName(db, setdepot_id))
                        {
                            isexists_move = 1;
                            move_id = self.NewId;
                            // The transfer number is allocated under self.UserId, unlike the
                            // shipping bill, which uses the source cr_user.
                            move_bill = daFormBill.GetID(db, EnumFormType.u_move, self.UserId, move_id);
                            // The same text becomes the transfer header comment and the note on
                            // all four transfer confirmation stages.
                            string Info = "发货单[" + bill + "]库存不足,自动生成仓间调拨单";
                            #region 获取库存不足部分
                            //获取主表数据
                            DbObject move_main = dal.GetMoveSellMain(db, id);
                            // Any missing piece of the transfer data rolls back the whole row,
                            // including the shipping document.
                            if (move_main == null || move_main.Count <= 0)
                            {
                                cde.Success = false;
                                cde.MessageInfo = "发货单需要生成总仓调拨单主表数据获取失败!";
                                db.Rollback();
                                return cde;
                            }
                            #region 插入调拨单主表
                            // send_bill links the transfer to the shipping bill. get_date reuses
                            // set_date, cr_date is the current time, and the totals start at zero
                            // until the summary update below.
                            self.TableInsert(db, "u_move", new
                            {
                                id = move_id,
                                check_state = 0,
                                bill = move_bill,
                                send_bill = bill,
                                gy_bill = move_main.GetValue("bill"),
                                selltype = move_main.GetValue("selltype"),
                                salestype = move_main.GetValue("salestype"),
                                movetype = move_main.GetValue("selltype"),
                                d_type = enum_u_move_d_type.AutoMoveSell,

                                setmerchant_id = move_main.GetValue("setmerchant_id"),
                                setdepot_id = move_main.GetValue("setdepot_id"),
                                merchant_id = move_main.GetString("merchant_id"),
                                depot_id = move_main.GetValue("depot_id"),

                                set_date = move_main.GetValue("set_date"),

                                get_date = move_main.GetValue("set_date"),

                                ar_date = self.GetDate,
                                comment = Info,
                                backdate = 0,

                                sums = 0,
                                znums = 0,
                                spsums = 0,

                                tag = 0,
                                sure_state = 0,

                                cr_date = self.GetDate,
                                cr_user = UserId,
                                cr_name = UserName
                            });
                            #endregion

                            DbArray move_Style = dal.GetMoveSellStyle(db, id);
                            // StyleID plays the same role for the transfer as dbStyleCode does for
                            // the shipping lines: it maps style_id to the new style line id.
                            DbObject StyleID = new DbObject();
                            // Transfer style lines are numbered by fetch order. For example, the
                            // first line gets "L00001" and the twelfth gets "L00012".
                            int SortId = 1;
                            if (move_Style == null || move_Style.Count <= 0)
                            {
                                cde.Success = false;
                                cde.MessageInfo = "发货单需要生成总仓调拨单款式数据获取失败!";
                                db.Rollback();
                                return cde;
                            }
                            foreach (DbObject item in move_Style)
                            {
                                string SubID = self.NewId;
                                StyleID.Set(item.GetString("style_id"), SubID);

                                #region 插入调拨单款式表
                                self.TableInsert(db, "u_movestyle", new
                                {
                                    id = SubID,
                                    pid = move_id,
                                    sortid = "L" + SortId.ToString().PadLeft(5, '0'),
                                    style_id = item.GetString("style_id"),
                                    dbnum = item.GetInt32("dbnum"),
                                    j_cost = item.GetValue("j_cost"),
                                    j_price = item.GetValue("j_price"),
                                    x_price = item.GetValue("x_price"),
                                    s_price = item.GetValue("s_price"),
                                    discount = item.GetValue("discount"),
                                    comment = "需要发货数量:" + item.GetString("sell_nums") + ",当前库存数量:" + item.GetString("stock_nums") + ",需要调拨数量:" + item.GetString("dbnum")
                                });

                                SortId++;
                                #endregion
                            }


                            DbArray move_Sku = dal.GetMoveSellSku(db, id);
                            if (move_Sku == null || move_Sku.Count <= 0)
                            {
                                cde.Success = false;
                                cde.MessageInfo = "发货单需要生成总仓调拨单SKU数据获取失败!";
                                db.Rollback();
                                return cde;
                            }
                            foreach (DbObject item in move_Sku)
                            {
                                #region 插入调拨单单货号颜色明细表
                                // The SKU quantity is dbnum, the transfer quantity, and not the
                                // shipped quantity. The comment records all three fetched values,
                                // for example "需要发货数量:10,当前库存数量:6,需要调拨数量:4".
                                self.TableInsert(db, "u_movesub", new
                                {
                                    id = self.NewId,
                                    code = move_id,
                                    base_style_id = StyleID.GetValue(item.GetString("style_id")),
                                    clothing_id = item.GetString("clothing_id"),
                                    nums = item.GetInt32("dbnum"),
                                    j_cost = item.GetValue("j_cost"),
                                    j_price = item.GetValue("j_price"),
                                    x_price = item.GetValue("x_price"),
                                    s_price = item.GetValue("s_price"),
                                    discount = item.GetValue("discount"),
                                    comment = "需要发货数量:" + item.GetString("sell_nums") + ",当前库存数量:" + item.GetString("stock_nums") + ",需要调拨数量:" + item.GetString("dbnum")

                                });
                                #endregion
                            }
                            //从SQL中汇总过来
                            DbObject dbMoveSum = dal.GetMoveSummany(db, move_id);
                            // The transfer totals are filled from SQL over the lines just
                            // inserted, in the same way as the shipping header.
                            dal.UpdateMoveSummany(db, new
                            {
                                znums = dbMoveSum.GetValue("znums"),
                                spsums = dbMoveSum.GetValue("spsums"),
                                jcsums = dbMoveSum.GetValue("jcsums"),
                                xpsums = dbMoveSum.GetValue("xpsums"),
                                jpsums = dbMoveSum.GetValue("jpsums")
                            }, move_id);

                            // Prices on the transfer are refreshed inside this transaction (with
                            // 1022003 passed as given) before the transfer is confirmed.
                            BLStylePriceRefreshPublic blStPrice = new BLStylePriceRefreshPublic(base.self.Params);
                            blStPrice.RefreshPricePublic(db, move_id, 1022003);



                            // The four transfer stages run in a fixed order: Check, Sure,
                            // GetCheck, GetSure. Each uses a new domain object that shares the
                            // same parameters and db, and each is dated with the current time
                            // rather than set_date.
                            CloudParamEntity param = new CloudParamEntity();
                            param.UserId = UserId;
                            param.UserName = UserName;
                            param.Set("id", move_id);
                            BLFormSureDomain SureBasis = new BLFormSureDomain(param, db);
                            SureBasis.ChkSureMove(EnumFormSureType.Check, move_id, DateTime.Now, Info);

                            SureBasis = new BLFormSureDomain(param, db);
                            SureBasis.ChkSureMove(EnumFormSureType.Sure, move_id, DateTime.Now, Info);

                            SureBasis = new BLFormSureDomain(param, db);
                            SureBasis.ChkSureMove(EnumFormSureType.GetCheck, move_id, DateTime.Now, Info);

                            SureBasis = new BLFormSureDomain(param, db);
                            SureBasis.ChkSureMove(EnumFormSureType.GetSure, move_id, DateTime.Now, Info);

                            #endregion

                        }
                        else
                        {
                            isexists_move = -1;
                        }
                    }
                }
                #region 1、检测锁定月份
                // The lock-month check runs after any transfer and before the shipping
                // confirmations, using the sending depot and set_date. If it throws, nothing in
                // this transaction is committed here.
                CloudParamEntity run_param = new CloudParamEntity();
                run_param.UserId = UserId;
                run_param.UserName = UserName;
                run_param.Set("id", id);
                BLFormCheckCommon chkCommon = new BLFormCheckCommon(run_param);
                chkCommon.CheckLockzmDate(db, setdepot_id, set_date);
                #endregion

                // A note is written whenever a shortage was found. In the -1 case, move_bill is
                // still empty, so cz_code is empty and the comment says no transfer was generated.
                if (isexists_move != 0)
                {
                    DbObject dbCz = new DbObject();
                    dbCz.Set("id", id);
                    dbCz.Set("cz_code", move_bill);
                    dbCz.Set("comment", isexists_move == 1 ? " 库存不足,自动产生调拨单[" + move_bill + "]至此仓" : " 库存不足,但发货仓店对应的调拨仓未设置,不生成成品仓库至此仓的自动调拨单!");
                    dal.EditSell_CZ(db, dbCz);
                }

                #region sure部分 【提交】,【登账】

                // The shipping confirmation stages follow the same fixed order as the transfer
                // stages, but are dated with the document's set_date.
                BLFormSureDomain blSure = new BLFormSureDomain(run_param, db);
                blSure.ChkSureSell(EnumFormSureType.Check, id, set_date, "管易发货单自动审核");

                blSure = new BLFormSureDomain(run_param, db);
                blSure.ChkSureSell(EnumFormSureType.Sure, id, set_date, "管易发货单自动登帐");

                blSure = new BLFormSureDomain(run_param, db);
                blSure.ChkSureSellGet(EnumFormSureType.GetCheck, id, set_date, "管易发货收货单自动审核");

                blSure = new BLFormSureDomain(run_param, db);
                blSure.ChkSureSellGet(EnumFormSureType.GetSure, id, set_date, "管易发货收货单自动登帐");



                #endregion 

                #region 更新管易结果状态
                // On success, the source row receives the bill as sellid and ISSell "1". ismove is
                // "-2" when no transfer bill exists, which covers both the 0 and -1 cases, and "1"
                // otherwise.
                DbObject dbState = new DbObject();
                dbState.Set("order_key", order_key);
                dbState.Set("gy_code", gy_code);
                dbState.Set("sellid", bill);
                dbState.Set("ISSell", "1");
                dbState.Set("moveid", move_bill);
                dbState.Set("ismove", string.IsNullOrEmpty(move_bill) ? "-2" : "1");
                dal.EditGyMoveSellState(db, dbState);
                #endregion

                // The bill number returned in Data is shown by the caller as this row's order on
                // its progress.
                cde.Data = bill;
                cde.MessageInfo = "发货单生成成功!";
                cde.Success = true;
                // The commit is reached only when every step above has succeeded.
                db.Commit();
            }
            return cde;
        }

        /// <summary>
        /// 跨区发货单生成
        /// </summary>
        /// <param name="dobj"></param>
        /// <param name="SellDepot"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GyMSell(DbObject dobj, string SellDepot)
        {
            // Builds one cross-area transfer-type shipping document for shop-shipping rows,
            // following the same steps as OneAdd_GySell. It numbers under u_move_d, takes gy_bill
            // and d_type from the source header and copies prices into a-prefixed columns. It
            // creates no stock-shortage transfer and uses the transfer-sell confirmation stages.
            CloudDataEntity cde = new CloudDataEntity();
            DAGySell_LORMEDEX dal = new DAGySell_LORMEDEX();
            using (DbBase db = self.GetDbBase())
            {
                // A single transaction on a separate connection covers the header, the lines, the
                // totals, the lock check and the confirmations.
                db.BeginTransaction();

                //检查是否满足生成条件
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                int Post_feeCheck = System.Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = System.Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = System.Convert.ToInt32(dobj.GetString("issell"));

                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                //获取管易单据
                DbObject dsell = dal.GetGyMSell(db, order_key, gy_code, issell);
                // A missing or empty source header returns the exact message that the caller
                // treats as "do not reset".
                if (dsell == null || dsell.Count <= 0)
                {
                    cde.Success = false;
                    cde.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return cde;
                }

                // An empty source cr_user aborts before anything is written.
                if (dsell.GetValue("cr_user") == null || string.IsNullOrEmpty(dsell.GetValue("cr_user").ToString()))
                {
                    cde.Success = false;
                    cde.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return cde;
                }

                DASystemFormBill daFormBill = new DASystemFormBill();
                string UserId = dsell.GetValue("cr_user").ToString();
                string UserName = dsell.GetValue("cr_name").ToString();

                string id = self.NewId;

                // Unlike the regular builder, the bill number here is allocated under the u_move_d
                // form type. It is later written back to the source row as moveid.
                string bill = daFormBill.GetID(db, EnumFormType.u_move_d, UserId, id);

                // A null or invalid set_date throws, so the row fails before anything is inserted.
                DateTime set_date = System.Convert.ToDateTime(dsell.GetValue("set_date"));

                string setdepot_id = dsell.GetString("setdepot_id");
                string depot_id = dsell.GetString("depot_id");
                #region 插入发货单主表  
                //志华发货主表 
                dal.AddGyMSell(db, new
                {
                    id = id,
                    check_state = 0,
                    code = bill,
                    gy_bill = dsell.GetValue("bill"),
                    selltype = dsell.GetValue("selltype"),
                    salestype = dsell.GetValue("salestype"),
                    d_type = dsell.GetValue("d_type"),

                    setmerchant_id = dsell.GetString("setmerchant_id"),
                    setdepot_id = dsell.GetString("setdepot_id"),
                    depot_id = dsell.GetString("depot_id"),
                    merchant_id = dsell.GetString("merchant_id"),

                    set_date = dsell.GetValue("set_date"),
                    get_date = dsell.GetValue("get_date"),

                    ar_date = self.GetDate,
                    comment = dsell.GetValue("comment"),
                    backdate = dsell.GetValue("backdate"),

                    sums = 0,
                    znums = 0,
                    spsums = 0,
                    rebate = 0,
                    jcsums = 0,
                    xpsums = 0,
                    jpsums = 0,

                    tag = 0,
                    sure_state = 0,

                    cr_date = dsell.GetValue("cr_date"),
                    cr_user = UserId,
                    cr_name = UserName
                });
                #endregion

                // Missing style lines roll back the header that has just been inserted.
                DbArray StyleSource = dal.GetGyMSellStyle(db, order_key, gy_code, Post_feeCheck);
                //循环插入发货单子表
                if (StyleSource == null || StyleSource.Count <= 0)
                {
                    cde.Success = false;
                    cde.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return cde;
                }

                //保存管易款关系
                DbObject dbStyleCode = new DbObject();
                foreach (DbObject item in StyleSource)
                {
                    // The style_id to line id map works as in the regular builder: a repeated
                    // style_id keeps only the last id.
                    string SubID = self.NewId;
                    dbStyleCode.Set(item.GetString("style_id"), SubID);

                    #region 插入发货单款式表
                    // ax_price, adiscount and as_price are copies of x_price, discount and s_price
                    // on the same line.
                    dal.AddGyMSellStyle(db, new
                    {
                        id = SubID,
                        code = id,
                        boxid = "L" + item.GetString("boxid").PadLeft(5, '0'),
                        style_id = item.GetValue("style_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        ax_price = item.GetValue("x_price"),
                        adiscount = item.GetValue("discount"),
                        as_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    });
                    #endregion
                }
                // A document with no SKU lines is rolled back entirely.
                DbArray DetailSource = dal.GetGyMSellSku(db, order_key, gy_code, Post_feeCheck);
                if (DetailSource == null || DetailSource.Count <= 0)
                {
                    cde.Success = false;
                    cde.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return cde;
                }
                foreach (DbObject item in DetailSource)
                {
                    #region 插入发货单单货号颜色明细表
                    // Each SKU line is linked to its style line through the map and carries the
                    // same price copies as the style lines.
                    dal.AddGyMSellSub(db, new
                    {
                        id = self.NewId,
                        code = id,
                        base_style_id = dbStyleCode.GetValue(item.GetString("style_id")),
                        clothing_id = item.GetValue("clothing_id"),

                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        ax_price = item.GetValue("x_price"),
                        adiscount = item.GetValue("discount"),
                        as_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    });
                    #endregion
                }
                //从SQL中汇总过来
                DbObject dbSum = dal.GetGyMSellSummany(db, id);
                // The a-prefixed totals copy two of the computed sums. For example, xpsums 500 and
                // spsums 450 give asums 500 and arebate 450.
                dal.UpdateGyMSellSummany(db, new
                {
                    znums = dbSum.GetValue("znums"),
                    spsums = dbSum.GetValue("spsums"),
                    jcsums = dbSum.GetValue("jcsums"),
                    xpsums = dbSum.GetValue("xpsums"),
                    jpsums = dbSum.GetValue("jpsums"),

                    asums = dbSum.GetValue("xpsums"),
                    arebate = dbSum.GetValue("spsums")
                }, id);

                #region 1、检测锁定月份
                // The lock-month check runs before any confirmation, using the sending depot and
                // set_date.
                CloudParamEntity run_param = new CloudParamEntity();
                run_param.UserId = UserId;
                run_param.UserName = UserName;
                run_param.Set("id", id);
                BLFormCheckCommon chkCommon = new BLFormCheckCommon(run_param);
                chkCommon.CheckLockzmDate(db, setdepot_id, set_date);
                #endregion

                #region sure部分 【提交】,【登账】


                // The four confirmation stages run in a fixed order, Check, Sure, GetCheck,
                // GetSure, using the transfer-sell variants, each with a new domain object that
                // shares the parameters and db.
                BLFormSureDomain blSure = new BLFormSureDomain(run_param, db);
                blSure.ChkSureMoveSell(EnumFormSureType.Check, id, set_date, "管易调拨发货单自动审核");

                blSure = new BLFormSureDomain(run_param, db);
                blSure.ChkSureMoveSell(EnumFormSureType.Sure, id, set_date, "管易调拨发货单自动登帐");

                blSure = new BLFormSureDomain(run_param, db);
                blSure.ChkSureMoveSellGet(EnumFormSureType.GetCheck, id, set_date, "管易调拨收货单自动审核");

                blSure = new BLFormSureDomain(run_param, db);
                blSure.ChkSureMoveSellGet(EnumFormSureType.GetSure, id, set_date, "管易调拨收货单自动登帐");


                #endregion 


                #region 更新管易结果状态
                // The source row is marked with an empty sellid, ISSell "-2", moveid set to this
                // bill and ismove "1". This distinguishes these rows from regular shipments, which
                // get ISSell "1".
                DbObject dbState = new DbObject();
                dbState.Set("order_key", order_key);
                dbState.Set("gy_code", gy_code);
                dbState.Set("sellid", "");
                dbState.Set("ISSell", "-2");
                dbState.Set("moveid", bill);
                dbState.Set("ismove", "1");
                dal.EditGyMSellState(db, dbState);
                #endregion

                // The returned bill is shown by the caller as this row's order on its progress.
                cde.Data = bill;
                cde.MessageInfo = "跨区发货单生成成功!";
                cde.Success = true;
                // The commit is reached only when every step above has succeeded.
                db.Commit();
            }
            return cde;
        }

    }
}
