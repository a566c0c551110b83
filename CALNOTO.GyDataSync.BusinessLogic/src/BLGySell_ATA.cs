/*
 * Turns pending source shipment rows into local shipping or transfer documents, one row at a time,
 * and records per-row progress plus a final summary in the log tables. GYSellSource reads the
 * pending rows and picks a generator for each one by its trimmed SellDepot value: OneAdd_GyMSell
 * for "店铺发货" and OneAdd_GySell for anything else. Each generator opens its own DbBase and
 * transaction. It validates its inputs, inserts a header, style lines and SKU lines, writes totals
 * back, runs the approval and posting steps, marks the source row as done, and commits.
 * OneAdd_GySell can also build and approve an automatic transfer document before posting the
 * shipment. Rows that fail are reset by GYSellSource so a later run picks them up again.
 */
using System;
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
    /// 管易发货单生成发货单
    /// </summary>
    [ApiAttr("管易发货单生成F100发货单业务处理")]
    public class BLGySell_ATA : BaseBusiness
    {
        /// <summary>
        /// 管易发货单生成F201发货单
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYSellSource()
        {
            // Success is set to true whenever the method reaches its end, even if rows failed.
            // Per-row outcome is carried by RecordCount (the error count) and Value (the summary
            // text).
            CloudDataEntity cloudata = new CloudDataEntity();
            DAGySell_ATA da = new DAGySell_ATA();
            DALog daLog = new DALog();
            // This connection only reads the pending rows and resets failed ones. Each document is
            // generated on a separate connection that OneAdd_GySell or OneAdd_GyMSell opens
            // through self.GetDbBase(), so a reset written here is not part of the generator's
            // transaction.
            using (DbBase dbase = self.GetDbBase())
            {

                DbLog dblog = self.GetDbLog();
                string MoudleName = "203发货单生成-志华";//模块名称
                string ProgressID = self.Get("ProgressID").Value;
                en_LogMessage logMessage = new en_LogMessage(MoudleName, ProgressID, MoudleName, 1, "开始处理");
                en_Progress Progress = new en_Progress(ProgressID, MoudleName, "获取检查开始", 1, 0, 1, "获取检查开始");
                // The start message and the first progress state are written before any data is
                // read. A run that finds nothing still leaves a start entry that is closed by the
                // summary below.
                daLog.SetLogMessage(dblog, logMessage);
                daLog.SetProgressState(dblog, Progress);
                int allCount = 0;
                int successCount = 0;
                int errCount = 0;
                int index = 0;
                // Each returned row must provide order_key, code, SellDepot and MoveType, which
                // the loop reads by name. A null table and an empty table both leave allCount at
                // 0.
                DataTable dt = da.Sel_GYSellSource(dbase);
                if (dt != null && dt.Rows.Count > 0)
                {
                    allCount = dt.Rows.Count;
                    Progress = new en_Progress(ProgressID, MoudleName, "获取数据开始", allCount, 1, 1, "已获取:" + allCount.ToString() + "条数据,批量处理中...");
                    daLog.SetProgressState(dblog, Progress);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // index is the 1-based position reported in progress. For example, the
                        // third row has i = 2 and is reported as position 3 of allCount.
                        index = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string gy_code = dt.Rows[i]["code"].ToString();
                        // SellDepot is trimmed because it is compared by exact string equality
                        // below. A trailing space would make the "店铺发货" test fail and send the row
                        // to OneAdd_GySell.
                        string SellDepot = dt.Rows[i]["SellDepot"].ToString().Trim();
                        string MoveType = dt.Rows[i]["MoveType"].ToString().Trim();
                       
                        // Operation ends up in the progress OpJson field. MoveType is appended
                        // only on the store branch and is otherwise not used.
                        string Operation = "发货机构：" + SellDepot;
                        try
                        {
                            // A fresh Progress is created for each row before any work starts.
                            // That way both the success path and the catch block update this row's
                            // record, not the previous one.
                            Progress = new en_Progress(ProgressID, MoudleName, "正在生成", allCount, index, 0, "", "", gy_code, "");

                            DbObject obj = new DbObject();
                            obj.Set("order_key", order_key);
                            obj.Set("gy_code", gy_code);
                            // Both run parameters are re-read and converted with Convert.ToInt32
                            // for every row. A non-numeric value throws inside the try, so each
                            // row is counted as an error and reset.
                            obj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            obj.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            // The fixed value 10 is forwarded unchanged as the issell argument of
                            // GetGySell or GetGyMSell.
                            obj.Set("issell", 10);
                            CloudDataEntity cdl = new CloudDataEntity();
                            // Only an exact "店铺发货" takes the transfer-document path. Every other
                            // value, including an empty one, takes the shipment path, and inside
                            // that path only "总仓发货" can trigger an automatic transfer.
                            if (SellDepot == "店铺发货")
                            {
                                Operation = Operation + "，生成：" + MoveType;
                                cdl = OneAdd_GyMSell(obj, SellDepot);
                            }
                            else
                            {
                                cdl = OneAdd_GySell(obj, SellDepot);
                            }
                            // On success, Data holds the generated document code: SellId from
                            // OneAdd_GySell or MoveBillId from OneAdd_GyMSell. It is recorded as
                            // ZhxOrder.
                            Progress.WorkInfo = cdl.MessageInfo;
                            Progress.ZhxOrder = cdl.Data;
                            Progress.OpJson = Operation;
                            // NowStatus 1 marks success and -1 marks failure. The reset check
                            // after the progress write depends on this value.
                            Progress.NowStatus = cdl.Success ? 1 : -1;
                            if (cdl.Success)
                            {
                                successCount = successCount + 1;
                            }
                            else
                            {
                                errCount = errCount + 1;
                            }
                        }
                        catch (Exception e)
                        {
                            // A thrown exception counts as one error. Its WorkInfo starts with
                            // "生成出错:", so it can never equal the not-found message, and the source
                            // row is always reset for an exception.
                            Progress.NowStatus = -1;
                            Progress.WorkInfo = "生成出错:" + e.Message;
                            errCount = errCount + 1;
                        }
                        // The progress state is written once per row, after either the result or
                        // the exception has been recorded.
                        daLog.SetProgressState(dblog, Progress);
                        // Any status other than 1, whether from a failed result or a thrown
                        // exception, except an order not found or already generated, resets the source order to ISSell 0 with an empty sellid, so
                        // the next run picks it up again.
                        if (Progress.NowStatus != 1 && Progress.WorkInfo != "单据不存在或已生成!")
                        {
                            DbObject sobj = new DbObject();
                            sobj.Set("order_key", order_key);
                            sobj.Set("gy_code", gy_code);
                            sobj.Set("sellid", "");
                            sobj.Set("ISSell", "0");
                           
                            // The reset clears sellid and sets ISSell to "0" through the outer
                            // connection, keyed by order_key and gy_code.
                            da.EditGySellState(dbase, sobj); 
                        }
                    }
                    // This final state is created only when rows were found. With no rows,
                    // Progress is still the initial start object, and only its WorkInfo is
                    // overwritten below.
                    Progress = new en_Progress(ProgressID, MoudleName, "同步结束", 1, 1, 1, "", "", "", "");
                }
                // allCount is 0 both when the query returns null and when it returns an empty
                // table.
                if (allCount == 0)
                {
                    Progress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // For example, 10 rows with 8 successes and 2 failures give
                    // "处理完成,本次共获取10,成功8,失败2".
                    Progress.WorkInfo = "处理完成,本次共获取" + allCount.ToString() + ",成功" + successCount.ToString() + ",失败" + errCount.ToString();
                }
                // The log message created at the start is reused and given workState 1 and the
                // same summary text as the progress record, whatever the failure count.
                logMessage.workState = 1;
                logMessage.workMessage = Progress.WorkInfo;
                daLog.SetLogMessage(dblog, logMessage);
                daLog.SetProgressState(dblog, Progress);
                cloudata.Success = true;
                cloudata.MessageInfo = "处理完成!";
                // RecordCount holds the number of failed rows, not the total number read.
                cloudata.RecordCount = errCount;
                cloudata.Value = Progress.WorkInfo;
            }
            return cloudata;
        }
        #region 生成F201发货单
        /// <summary>
        /// 生成F201发货单
        /// </summary>
        /// <returns></returns>
        CloudDataEntity OneAdd_GySell(DbObject dobj,string SellDepot)
        {
            // Each early exit below sets Success to false, sets a MessageInfo, and rolls back
            // before returning. Success is set to true only just before the commit.
            CloudDataEntity cloudata = new CloudDataEntity();
            DAGySell_ATA dal = new DAGySell_ATA();
            // The header, lines, totals, optional transfer, approvals and source-state update
            // share one transaction. The only commit is at the end, so an early return discards
            // every insert made before it.
            using (DbBase dbase = self.GetDbBase())
           {
               dbase.BeginTransaction();
               string order_key = dobj.GetString("order_key");
               string gy_code = dobj.GetString("gy_code");
               // The caller stored these values as ints, and they are read back as strings and
               // converted again.
               int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
               int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
               int issell = Convert.ToInt32(dobj.GetString("issell"));
               // All four inputs are validated with the same flag and code 301 after the
               // transaction has begun.
               self.CheckStringParams("管易单据order_key", order_key, true, 301);
               self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
               self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
               self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                //添加aggregate主表数据
                DbObject obj = dal.GetGySell(dbase, order_key, gy_code, issell);
                if (obj == null || obj.Count <= 0)
                {
                    cloudata.Success = false;
                    cloudata.MessageInfo = "单据不存在或已生成!";
                    dbase.Rollback();
                    return cloudata;
                }
                // cr_user from the source header becomes the user for bill numbering, the
                // created-by fields and all approval steps, so an empty value stops the row before
                // anything is inserted.
                if (obj.GetValue("cr_user") == null || string.IsNullOrEmpty(obj.GetValue("cr_user").ToString()))
                {
                    cloudata.Success = false;
                    cloudata.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    dbase.Rollback();
                    return cloudata;
                }

                DASystemFormBill dsysBill = new DASystemFormBill();
                string userId = obj.GetValue("cr_user").ToString();
                string userName = obj.GetValue("cr_name").ToString();
                // AId is the internal id that links the header, style lines and SKU lines. SellId
                // is the document code returned by GetID for SELL_F201, and it is stored and
                // reported to the caller.
                string AId = self.NewId;
                string SellId = dsysBill.GetID(dbase, EnumFormType.SELL_F201, userId, AId);
                // dateSet is parsed from the header's set_date. It is used by the lock-date check
                // and as the date of all four shipment approval steps.
                DateTime dateSet = Convert.ToDateTime(obj.GetValue("set_date"));
                string setDepotId = obj.GetString("setdepot_id");
                string depotId = obj.GetString("depot_id");
                // Most header fields are copied from the source. d_type is fixed to D3_GY,
                // sure_date is the current date, and the return and counter fields start at 0.
                var SellData_F201 = new
                {
                    id = AId,
                    row_id = 0,
                    code = SellId,
                    bill = obj.GetValue("bill"),
                    selltype = obj.GetValue("selltype"),
                    salestype = obj.GetValue("salestype"),
                    d_type = enum_u_sell_d_type.D3_GY,
                    setmerchant_id = obj.GetString("setmerchant_id"),
                    setdepot_id = obj.GetString("setdepot_id"),
                    depot_id = obj.GetString("depot_id"),
                    merchant_id = obj.GetString("merchant_id"),
                    set_date = obj.GetValue("set_date"),
                    get_date = obj.GetValue("get_date"),
                    sure_date = self.GetDate,
                    comment = obj.GetValue("comment"),
                    backdate = obj.GetValue("backdate"),
                    cs_sl = 0,
                    cs_num = 0, 
                    SZReturn_P = 0,
                    SZReturn = 0,
                    FZReturn = 0,
                    SZReturn_F = 0,
                    FZReturn_F = 0,
                    gh_state = 0,
                    gh_num = 0,
                    cr_date = obj.GetValue("cr_date"),
                    cr_user = userId,
                    cr_name = userName,
                };
                dal.AddGySell(dbase, SellData_F201);
               
                // Details are fetched only after the header has been inserted, so missing style or
                // SKU rows roll that header back. Post_feeCheck is forwarded to both detail
                // queries.
                DbArray dbstyle = dal.GetGySellStyle(dbase, order_key, gy_code, Post_feeCheck);
                if (dbstyle == null || dbstyle.Count <= 0)
                {
                    cloudata.Success = false;
                    cloudata.MessageInfo = "单据款式明细不存在!";
                    dbase.Rollback();
                    return cloudata;
                }
                // objStyle maps each source style_id to the id of its new style line. The SKU loop
                // below uses it to attach each SKU line to its style line, so the style loop must
                // run first.
                DbObject objStyle = new DbObject();
                foreach (DbObject k in dbstyle)
                {
                    string ID = self.NewId;
                    objStyle.Set(k.GetString("style_id"), ID);
                    // boxid is "L" followed by the source boxid left-padded with zeros to five
                    // characters. For example, "12" becomes "L00012". PadLeft never truncates, so
                    // "123456" gives "L123456".
                    var objStyle_i = new
                    {
                        id = ID,
                        code = AId,
                        boxid = "L"+ k.GetString("boxid").PadLeft(5,'0'),
                        style_id = k.GetValue("style_id"),
                        nums = k.GetValue("nums"),
                        j_cost = k.GetValue("j_cost"),
                        j_price = k.GetValue("j_price"),
                        x_price = k.GetValue("x_price"),
                        discount = k.GetValue("discount"),
                        s_price = k.GetValue("s_price"),
                        comment = k.GetValue("comment")
                    };
                    dal.AddGySellStyle(dbase, objStyle_i);
                }

                DbArray dbSku = dal.GetGySellSku(dbase, order_key, gy_code, Post_feeCheck);
                if (dbSku == null || dbSku.Count <= 0)
                {
                    cloudata.Success = false;
                    cloudata.MessageInfo = "单据SKU明细不存在!";
                    dbase.Rollback();
                    return cloudata;
                }

                foreach (DbObject k in dbSku)
                {
                    // Each SKU line gets its own new id, points at the header through AId, and
                    // takes its style line id from the objStyle lookup.
                    var objSku_i = new
                    {
                        id = self.NewId,
                        code = AId,
                        style_id = objStyle.GetValue(k.GetString("style_id")),
                        clothing_id = k.GetValue("clothing_id"),
                        nums = k.GetValue("nums"),
                        j_cost = k.GetValue("j_cost"),
                        j_price = k.GetValue("j_price"),
                        x_price = k.GetValue("x_price"),
                        discount = k.GetValue("discount"),
                        s_price = k.GetValue("s_price"),
                        comment = k.GetValue("comment")
                    };
                    dal.AddGySellSub(dbase, objSku_i);
                }

                // Totals are read back by AId after both detail loops and written onto the header.
                // Running this before the inserts would leave the totals without those lines.
                DbObject dbSummany = dal.GetGySellSummany(dbase, AId);
                var objSummany = new
                {
                    znums=dbSummany.GetValue("znums"),
                    spsums=dbSummany.GetValue("spsums"),
                    jcsums=dbSummany.GetValue("jcsums"),
                    xpsums=dbSummany.GetValue("xpsums"),
                    jpsums=dbSummany.GetValue("jpsums")
                };
                dal.UpdateGySummany(dbase,objSummany, AId);
                //自动产生单据
                string MoveId = "";
                string MoveBillId = "";
                // isMove stays 0 when no transfer is considered. It becomes 1 when a transfer is
                // created and -1 when one is needed but ExistsSetdepotBankName is false. MoveId
                // and MoveBillId stay empty unless isMove is 1.
                int isMove = 0;
                // Only an exact "总仓发货" goes on to the transfer checks. The caller never passes
                // "店铺发货" here.
                if (SellDepot == "总仓发货")
                {

                    // ExistsMove is checked against the shipment lines just inserted under AId.
                    // The comment text built below describes a true result as a stock shortage.
                    if (dal.ExistsMove(dbase, AId))
                    {
                     
                        if (dal.ExistsSetdepotBankName(dbase, setDepotId))
                        {
                            isMove = 1;
                            MoveId = self.NewId;
                            // The transfer code is numbered for MOVE_D101 under self.UserId. The
                            // approval steps below use userId from the source header.
                            MoveBillId = dsysBill.GetID(dbase, EnumFormType.MOVE_D101, self.UserId, MoveId);
                            string move_comment = "发货单[" + SellId + "]库存不足,自动生成仓间调拨单";
                            // The transfer header is built from data read by AId, so it reflects
                            // the shipment just inserted. No data returned rolls everything back.
                            DbObject move = dal.GetMoveSellMain(dbase, AId);
                            if (move == null || move.Count <= 0)
                            {
                                cloudata.Success = false;
                                cloudata.MessageInfo = "发货单需要生成总仓调拨单主表数据获取失败!";
                                dbase.Rollback();
                                return cloudata;
                            }
                            // movetype is copied from the selltype column, and get_date reuses
                            // set_date. sell_id links the transfer to SellId, and d_type is fixed
                            // to D2_SELL.
                            var move_para = new
                            {
                                id = MoveId,
                                row_id = 0,
                                bill_id = MoveBillId,
                                sell_id = SellId,
                                bill = move.GetValue("bill" ),
                                selltype =  move.GetValue("selltype" ),
                                salestype =move.GetValue("salestype"),
                                movetype =  move.GetValue("selltype"),
                                d_type = enum_u_move_d_type.D2_SELL,
                                setmerchant_id = move.GetValue("setmerchant_id"),
                                setdepot_id = move.GetValue("setdepot_id"),
                                merchant_id = move.GetString("merchant_id"),
                                depot_id = move.GetValue("depot_id"),
                                set_date = move.GetValue("set_date"),
                                get_date = move.GetValue("set_date"),
                                cr_date = self.GetDate,
                                comment = move_comment,
                                backdate = 0,
                                gh_state = 0,
                                gh_num = 0,
                                cs_sl = 0,
                                cs_num = 0,
                                zh_date = self.GetDate,
                                lk_user = userId,
                                lk_name =userName,
                            };
                            self.TableInsert(dbase, "u_move", move_para);
                            DbArray movestyle = dal.GetMoveSellStyle(dbase, AId);
                            DbObject objMoveStyle = new DbObject();
                            // Transfer style lines are numbered in order from 1, giving "L00001",
                            // "L00002" and so on, rather than taking the source boxid as the
                            // shipment does.
                            int indexMoveStyle = 1;
                            if (movestyle == null || movestyle.Count <= 0)
                            {
                                cloudata.Success = false;
                                cloudata.MessageInfo = "发货单需要生成总仓调拨单款式数据获取失败!";
                                dbase.Rollback();
                                return cloudata;
                            }
                            foreach (DbObject k in movestyle)
                            {
                                string IDStyle = self.NewId;
                                objMoveStyle.Set(k.GetString("style_id"), IDStyle );
                                // The line comment records three quantities as text. For example,
                                // sell_nums 10, stock_nums 4 and dbnum 6 give
                                // "需要发货数量:10,当前库存数量:4,需要调拨数量:6".
                                var movestyle_i = new
                                {
                                    id = IDStyle,
                                    bill_id = MoveId,
                                    sc_code = "L"+indexMoveStyle.ToString().PadLeft(5,'0'),
                                    style_id = k.GetString("style_id"),
                                    dbnum = k.GetInt32("dbnum"),
                                    j_cost = k.GetValue("j_cost"),
                                    j_price = k.GetValue("j_price"),
                                    x_price = k.GetValue("x_price"),
                                    s_price = k.GetValue("s_price"),
                                    discount = k.GetValue("discount"),
                                    comment = "需要发货数量:" + k.GetString("sell_nums") + ",当前库存数量:" + k.GetString("stock_nums") + ",需要调拨数量:" + k.GetString("dbnum")
                                };
                                indexMoveStyle++;
                                self.TableInsert(dbase, "u_movestyle", movestyle_i); 
                            }

                            DbArray dbmoveSku = dal.GetMoveSellSku(dbase, AId);
                            if (dbmoveSku == null || dbmoveSku.Count <= 0)
                            {
                                cloudata.Success = false;
                                cloudata.MessageInfo = "发货单需要生成总仓调拨单SKU数据获取失败!";
                                dbase.Rollback();
                                return cloudata;
                            }
                            foreach (DbObject k in dbmoveSku)
                            {
                                // The SKU quantity is dbnum, the transfer amount, and the line is
                                // attached to its style line through the objMoveStyle map built
                                // above.
                                var movesub_i = new
                                {
                                    id = self.NewId,
                                    code = MoveId,
                                    style_id = objMoveStyle.GetValue(k.GetString("style_id")),
                                    clothing_id = k.GetString("clothing_id"),
                                    nums = k.GetInt32("dbnum"),
                                    j_cost = k.GetValue("j_cost"),
                                    j_price = k.GetValue("j_price"),
                                    x_price = k.GetValue("x_price"),
                                    s_price = k.GetValue("s_price"),
                                    discount = k.GetValue("discount"),
                                    comment = "需要发货数量:" + k.GetString("sell_nums") + ",当前库存数量:" + k.GetString("stock_nums") + ",需要调拨数量:" + k.GetString("dbnum")
                                };
                                self.TableInsert(dbase, "u_movesub", movesub_i);
                            }
                            // Transfer totals are read back by MoveId after its detail inserts and
                            // written onto the transfer header before prices are refreshed.
                            DbObject dbMoveSummany = dal.GetMoveSummany(dbase, MoveId);
                            var objMoveSummany = new
                            {
                                znums = dbMoveSummany.GetValue("znums"),
                                spsums = dbMoveSummany.GetValue("spsums"),
                                jcsums = dbMoveSummany.GetValue("jcsums"),
                                xpsums = dbMoveSummany.GetValue("xpsums"),
                                jpsums = dbMoveSummany.GetValue("jpsums")
                            };
                            dal.UpdateMoveSummany(dbase, objMoveSummany, MoveId);
                            //测算价格
                            BLStylePriceRefreshPublic blp = new BLStylePriceRefreshPublic(self.Params);
                            // The price refresh is handed the same dbase as the inserts, together
                            // with MoveId and the fixed value 1022003.
                            blp.RefreshPricePublic(dbase, MoveId, 1022003);
 
                            //自动审核
                            CloudParamEntity moveCloudParamEntity = new CloudParamEntity();
                            moveCloudParamEntity.UserId = userId;
                            moveCloudParamEntity.UserName = userName;
                            moveCloudParamEntity.Set("id", MoveId);
                            BLFormSureDomain moveSureDmain = new BLFormSureDomain(moveCloudParamEntity, dbase);
                            moveSureDmain.ChkSureMove(EnumFormSureType.APP_MOVE, MoveId, DateTime.Now, move_comment);
                            moveSureDmain = new BLFormSureDomain(moveCloudParamEntity, dbase);
                            moveSureDmain.ChkSureMove(EnumFormSureType.SURE_MOVE, MoveId, DateTime.Now, move_comment);
                            moveSureDmain = new BLFormSureDomain(moveCloudParamEntity, dbase);
                            moveSureDmain.ChkSureMove(EnumFormSureType.APP_MOVE_GET, MoveId, DateTime.Now, move_comment);
                            moveSureDmain = new BLFormSureDomain(moveCloudParamEntity, dbase);
                            moveSureDmain.ChkSureMove(EnumFormSureType.SURE_MOVE_GET, MoveId, DateTime.Now, move_comment);

                      }
                        else
                        {
                            isMove = -1; 
                        }
                    }
                }
                //自动登帐，发货收货单
                CloudParamEntity cloudParamEntity = new CloudParamEntity();
                cloudParamEntity.UserId = userId;
                cloudParamEntity.UserName = userName;
                cloudParamEntity.Set("id", AId);
                BLFormCheckCommon blfc4 = new BLFormCheckCommon(cloudParamEntity);
                // The lock-date check for the settlement depot and dateSet runs before any
                // shipment approval step.
                blfc4.CheckLockzmDate(dbase, setDepotId, dateSet);
                // When a transfer was considered (isMove 1 or -1), the header gets cz_code and a
                // comment. For -1, MoveBillId was never assigned, so cz_code is an empty string.
                if (isMove!=0)
                {
                    DbObject dbEditCz = new DbObject();
                    dbEditCz.Set("id", AId);
                    dbEditCz.Set("cz_code", MoveBillId);
                    if (isMove == 1)
                    {
                        dbEditCz.Set("comment", " 库存不足,自动产生调拨单[" + MoveBillId + "]至此仓");

                    }
                    else
                    {
                        dbEditCz.Set("comment", " 库存不足,但发货仓店对应的调拨仓未设置,不生成成品仓库至此仓的自动调拨单!");
                    }
                    dal.EditSell_CZ(dbase, dbEditCz); 
                     
                }
                // The shipment is approved and posted (APP_SELL, SURE_SELL), then its receipt side
                // is approved and posted (APP_SELL_GET, SURE_SELL_GET). All four steps are dated
                // dateSet, and each uses a fresh BLFormSureDomain.
                BLFormSureDomain AppSellSureDmain = new BLFormSureDomain(cloudParamEntity, dbase);
                AppSellSureDmain.ChkSureSell(EnumFormSureType.APP_SELL, AId, dateSet, "管易发货单自动审核");
                AppSellSureDmain = new BLFormSureDomain(cloudParamEntity, dbase);
                AppSellSureDmain.ChkSureSell(EnumFormSureType.SURE_SELL, AId, dateSet, "管易发货单自动登帐");
                AppSellSureDmain = new BLFormSureDomain(cloudParamEntity, dbase);
                AppSellSureDmain.ChkSureSellGet(EnumFormSureType.APP_SELL_GET, AId, dateSet, "管易发货收货单自动审核");
                AppSellSureDmain = new BLFormSureDomain(cloudParamEntity, dbase);
                AppSellSureDmain.ChkSureSellGet(EnumFormSureType.SURE_SELL_GET, AId, dateSet, "管易发货收货单自动登帐");
                //更新Gy管易发货单状态
                DbObject UpdateSellState = new DbObject();
                UpdateSellState.Set("order_key", order_key);
                UpdateSellState.Set("gy_code", gy_code);
                UpdateSellState.Set("sellid", SellId);
                UpdateSellState.Set("ISSell", "1");
                UpdateSellState.Set("moveid", MoveBillId);
                UpdateSellState.Set("ismove", string.IsNullOrEmpty(MoveBillId) ? "-2" : "1");
                dal.EditGyMoveSellState(dbase, UpdateSellState);

                // SellId is returned as Data, which the caller records as the generated order.
                cloudata.Data = SellId;
                cloudata.MessageInfo = "发货单生成成功!";
                cloudata.Success = true;
                // This is the only commit, so nothing from this row persists unless every step
                // above completed.
                dbase.Commit();
              
           }
           return cloudata;
        }
        #endregion
        #region 生成调拨单
        /// <summary>
        /// 生成调拨单
        /// </summary>
        /// <returns></returns>
        CloudDataEntity OneAdd_GyMSell(DbObject dobj, string SellDepot)
        {
            // This method follows the same steps as OneAdd_GySell but produces a single transfer
            // document (MOVE_D102) in place of a shipment, with no extra automatic transfer.
            CloudDataEntity cloudata = new CloudDataEntity();
            DAGySell_ATA dal = new DAGySell_ATA();
            using (DbBase dbase = self.GetDbBase())
            {
                // One transaction covers the header, lines, totals, approvals and source-state
                // update. Each early return rolls it back before leaving.
                dbase.BeginTransaction();

                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = Convert.ToInt32(dobj.GetString("issell"));
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                //添加aggregate主表数据
                DbObject obj = dal.GetGyMSell(dbase, order_key, gy_code,issell);
                if (obj == null || obj.Count <= 0)
                {
                    cloudata.Success = false;
                    cloudata.MessageInfo = "单据不存在或已生成!";
                    dbase.Rollback();
                    return cloudata;
                }
                if (obj.GetValue("cr_user") == null || string.IsNullOrEmpty(obj.GetValue("cr_user").ToString()))
                {
                    cloudata.Success = false;
                    cloudata.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    dbase.Rollback();
                    return cloudata;
                }

                DASystemFormBill dsysBill = new DASystemFormBill();
                string userId = obj.GetValue("cr_user").ToString();
                string userName = obj.GetValue("cr_name").ToString();
                // MoveId is the internal id that links the transfer's lines. MoveBillId is its
                // document code, numbered under the source header's userId.
                string MoveId = self.NewId;
                string MoveBillId = dsysBill.GetID(dbase, EnumFormType.MOVE_D102, userId, MoveId);
                DateTime dateSet = Convert.ToDateTime(obj.GetValue("set_date"));
                string setDepotId = obj.GetString("setdepot_id");
                string depotId = obj.GetString("depot_id");

                // Unlike the shipment header, d_type here is copied from the source data instead
                // of being fixed.
                var MoveData_D102 = new
                {
                    id = MoveId,
                    row_id = 0,
                    code = MoveBillId,
                    bill = obj.GetValue("bill"),
                    selltype = obj.GetValue("selltype"),
                    salestype = obj.GetValue("salestype"),
                    d_type = obj.GetValue("d_type"),
                    setmerchant_id = obj.GetString("setmerchant_id"),
                    setdepot_id = obj.GetString("setdepot_id"),
                    depot_id = obj.GetString("depot_id"),
                    merchant_id = obj.GetString("merchant_id"),
                    set_date = obj.GetValue("set_date"),
                    get_date = obj.GetValue("get_date"),
                    sure_date = self.GetDate,
                    comment = obj.GetValue("comment"),
                    backdate = obj.GetValue("backdate"),
                    cs_sl = 0,
                    cs_num = 0,
                    SZReturn_P = 0,
                    SZReturn = 0,
                    FZReturn = 0,
                    SZReturn_F = 0,
                    FZReturn_F = 0,
                    gh_state = 0,
                    gh_num = 0,
                    cr_date = obj.GetValue("cr_date"),
                    cr_user = userId,
                    cr_name = userName
                };
                dal.AddGyMSell(dbase, MoveData_D102);

                DbArray dbstyle = dal.GetGyMSellStyle(dbase, order_key, gy_code, Post_feeCheck);
                if (dbstyle == null || dbstyle.Count <= 0)
                {
                    cloudata.Success = false;
                    cloudata.MessageInfo = "单据款式明细不存在!";
                    dbase.Rollback();
                    return cloudata;
                }
                // objStyle maps each source style_id to its new style line id, which the SKU loop
                // uses to link each SKU line.
                DbObject objStyle = new DbObject();
                foreach (DbObject k in dbstyle)
                {
                    string ID = self.NewId;
                    objStyle.Set(k.GetString("style_id"), ID);
                    // The dfx_ price, discount and sale-price fields start as copies of x_price,
                    // discount and s_price. boxid uses the same "L" plus five-digit padding as in
                    // OneAdd_GySell.
                    var objStyle_i = new
                    {
                        id = ID,
                        code = MoveId,
                        boxid = "L" + k.GetString("boxid").PadLeft(5,'0'),
                        style_id = k.GetValue("style_id"),
                        nums = k.GetValue("nums"),
                        j_cost = k.GetValue("j_cost"),
                        j_price = k.GetValue("j_price"),
                        x_price = k.GetValue("x_price"),
                        discount = k.GetValue("discount"),
                        s_price = k.GetValue("s_price"),
                        dfx_price = k.GetValue("x_price"),
                        dfx_discount = k.GetValue("discount"),
                        dfx_s_price = k.GetValue("s_price"),
                        comment = k.GetValue("comment")
                    };
                    dal.AddGyMSellStyle(dbase, objStyle_i);
                }

                DbArray dbSku = dal.GetGyMSellSku(dbase, order_key, gy_code, Post_feeCheck);
                if (dbSku == null || dbSku.Count <= 0)
                {
                    cloudata.Success = false;
                    cloudata.MessageInfo = "单据SKU明细不存在!";
                    dbase.Rollback();
                    return cloudata;
                }

                foreach (DbObject k in dbSku)
                {
                    // SKU lines repeat the dfx_ copies and take their style line id from objStyle
                    // by the source style_id.
                    var objSku_i = new
                    {
                        id = self.NewId,
                        code = MoveId,
                        style_id = objStyle.GetValue(k.GetString("style_id")),
                        clothing_id = k.GetValue("clothing_id"),
                        nums = k.GetValue("nums"),
                        j_cost = k.GetValue("j_cost"),
                        j_price = k.GetValue("j_price"),
                        x_price = k.GetValue("x_price"),
                        discount = k.GetValue("discount"),
                        s_price = k.GetValue("s_price"),
                        dfx_price = k.GetValue("x_price"),
                        dfx_discount = k.GetValue("discount"),
                        dfx_s_price = k.GetValue("s_price"),
                        comment = k.GetValue("comment")
                    };
                    dal.AddGyMSellSub(dbase, objSku_i);
                }

                // Totals are read back by MoveId after the detail inserts. get_xpsums and
                // get_spsums start as copies of xpsums and spsums.
                DbObject dbSummany = dal.GetGyMSellSummany(dbase, MoveId);
                var objSummany = new
                {
                    znums = dbSummany.GetValue("znums"),
                    spsums = dbSummany.GetValue("spsums"),
                    jcsums = dbSummany.GetValue("jcsums"),
                    xpsums = dbSummany.GetValue("xpsums"),
                    jpsums = dbSummany.GetValue("jpsums"),
                    get_xpsums = dbSummany.GetValue("xpsums"),
                    get_spsums = dbSummany.GetValue("spsums")
                };
                dal.UpdateGyMSellSummany(dbase,objSummany, MoveId);
                CloudParamEntity cloudParamEntity = new CloudParamEntity();
                cloudParamEntity.UserId = userId;
                cloudParamEntity.UserName = userName;
                cloudParamEntity.Set("id", MoveId);
                BLFormCheckCommon blfc4 = new BLFormCheckCommon(cloudParamEntity);
                // The lock-date check for the settlement depot and dateSet runs before any
                // approval step.
                blfc4.CheckLockzmDate(dbase, setDepotId,dateSet);
                // The same four stages are run through ChkSureMoveSell and ChkSureMoveSellGet, all
                // dated dateSet and each with a fresh BLFormSureDomain.
                BLFormSureDomain AppSellSureDmain = new BLFormSureDomain(cloudParamEntity, dbase);
                AppSellSureDmain.ChkSureMoveSell(EnumFormSureType.APP_MOVE, MoveId, dateSet, "管易调拨发货单自动审核");
                AppSellSureDmain = new BLFormSureDomain(cloudParamEntity, dbase);
                AppSellSureDmain.ChkSureMoveSell(EnumFormSureType.SURE_MOVE, MoveId, dateSet, "管易调拨发货单自动登帐");
                AppSellSureDmain = new BLFormSureDomain(cloudParamEntity, dbase);
                AppSellSureDmain.ChkSureMoveSellGet(EnumFormSureType.APP_MOVE_GET, MoveId, dateSet, "管易调拨收货单自动审核");
                AppSellSureDmain = new BLFormSureDomain(cloudParamEntity, dbase);
                AppSellSureDmain.ChkSureMoveSellGet(EnumFormSureType.SURE_MOVE_GET, MoveId, dateSet, "管易调拨收货单自动登帐");
                //更新Gy管易发货单状态
                DbObject UpdateSellState = new DbObject();
                UpdateSellState.Set("order_key", order_key);
                UpdateSellState.Set("gy_code", gy_code);
                UpdateSellState.Set("sellid","");
                UpdateSellState.Set("ISSell", "-2");
                UpdateSellState.Set("moveid", MoveBillId);
                UpdateSellState.Set("ismove", "1");
                dal.EditGyMSellState(dbase, UpdateSellState);

                // MoveBillId is returned as Data, and the only commit follows after all the steps
                // above.
                cloudata.Data = MoveBillId;
                cloudata.MessageInfo = "跨区发货单生成成功!";
                cloudata.Success = true;
                dbase.Commit();

            }
            return cloudata;
        }
        #endregion
    }
}
