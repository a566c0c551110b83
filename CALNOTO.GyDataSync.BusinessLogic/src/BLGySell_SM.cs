/*
 * Converts pending GY shipment records into local shipment forms, then audits and posts them, one
 * record per database transaction. GYSellSource reads the pending rows and routes each one by its
 * trimmed SellDepot value. "店铺发货" goes to OneAdd_GyMSell, which writes a cross-store move-shipment
 * form; every other value goes to OneAdd_GySell, which writes a sales shipment and can add an
 * automatic depot-to-depot move form. Each worker opens its own DbBase and begins a transaction,
 * copies the header, style rows and SKU rows, refills the totals, runs the audit and posting
 * steps, marks the source record and commits. Each early return rolls back. Progress and a final
 * tally go to the log connection through DALog, and a failed record has its ISSell flag set back
 * to 0 through the batch connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using CALNOTO.GyDataSync.DataAccess;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    #region 管易发货单生成F100发货单
    /// <summary>
    /// 管易发货单生成F100发货单
    /// </summary>
    [ApiAttr("管易发货单生成F100发货单业务处理")]
    public class BLGySell_SM : BaseBusiness
    {
        /// <summary>
        /// 后台处理(203发货单)
        /// </summary>
        public CloudDataEntity GYSellSource()
        {
            // Batch entry point. Once the loop finishes it always sets Success to true, so a
            // caller learns the per-record outcome only from the progress log, from Value (the
            // summary text) and from RecordCount, which holds the failure count rather than the
            // number of rows read.
            CloudDataEntity result = new CloudDataEntity();
            // The single data-access object used both for the pending-row query and for resetting
            // failed rows. The workers create their own instances.
            DAGySell_SM da = new DAGySell_SM();
            DALog log = new DALog();
            // This connection serves only the pending-row query and the failure resets. Each
            // worker opens a separate connection and transaction, so a worker's rollback does not
            // touch a reset written here.
            using (DbBase db = self.GetDbBase())
            {
                // Log and progress entries go through this separate log connection, not through
                // db.
                DbLog dbLog = self.GetDbLog();
                string rightinfo = "203发货单生成-veldaren";
                // Every log message and progress entry written in this run carries this id taken
                // from the request parameters.
                string progressId = this.self.Get("ProgressID").Value;
                en_LogMessage messgae = new en_LogMessage(rightinfo, progressId, rightinfo, 1, "开始处理");
                en_Progress progress = new en_Progress(progressId, rightinfo, "获取检查开始", 1, 0, 1, "获取检查开始");
                // The start message is written before any data is read. The same messgae object is
                // updated and written again at the end with the summary.
                log.SetLogMessage(dbLog, messgae);
                log.SetProgressState(dbLog, progress);
                // Each row increments exactly one of successCount and faildCount, either after the
                // worker returns or in the catch, so at the end successCount + faildCount ==
                // allCount.
                int allCount = 0, successCount = 0, faildCount = 0, nowCount = 0;
                //管易发货单
                DataTable dt = da.Sel_GYSellSource(db);
                // When the query returns null or no rows, the loop is skipped and progress is
                // still the start object. Its WorkInfo then gets the "no valid data found" text
                // below, and allCount stays 0.
                if (dt != null && dt.Rows.Count > 0)
                {
                    allCount = dt.Rows.Count;
                    // This first progress update reports how many rows were fetched before any are
                    // processed.
                    progress = new en_Progress(progressId, rightinfo, "获取数据开始", allCount, 1, 1, "已获取:" + allCount + "条数据,批量处理中...");
                    log.SetProgressState(dbLog, progress);
                    //最外面的循环
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Row position counted from 1 for the progress display. For example, the
                        // third row reports nowCount 3 of allCount.
                        nowCount = i + 1;
                        // order_key and code together identify the source record. They are passed
                        // to the worker and reused for the failure reset below.
                        string orderkey = dt.Rows[i]["order_key"].ToString();
                        string code = dt.Rows[i]["code"].ToString();
                        // Trimming matters because the routing below compares exact strings. A
                        // padded "店铺发货" would otherwise fall through to OneAdd_GySell.
                        string sellDepot = dt.Rows[i]["SellDepot"].ToString().Trim(); //"总仓发货"  or  "店铺发货"
                        string moveType = dt.Rows[i]["MoveType"].ToString().Trim();
                        // sucMsg records which depot type handled the row. For store shipments it
                        // also names the MoveType, and it ends up in progress.OpJson.
                        string sucMsg = "发货机构：" + sellDepot;

                        // The try keeps one bad record from stopping the batch. An exception only
                        // marks this row as failed and the loop goes on.
                        try
                        {
                            // The per-row progress object is created before the worker runs, so
                            // the catch block can still set its status and message.
                            progress = new en_Progress(progressId, rightinfo, "正在生成", allCount, nowCount, 0, string.Empty, string.Empty, code, string.Empty);

                            //发货单数据
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", orderkey);
                            dobj.Set("gy_code", code);
                            dobj.Set("Post_feeCheck", Convert.ToInt32(this.self.Get("Post_feeCheck").Value));
                            dobj.Set("SellSureDate", Convert.ToInt32(this.self.Get("SellSureDate").Value));
                            // issell 10 is passed on to the worker's source lookup (GetGySell or
                            // GetGyMSell) as its issell argument.
                            dobj.Set("issell", 10);

                            CloudDataEntity gyResult = new CloudDataEntity();
                            // Only the exact value "店铺发货" takes the store path. Anything else,
                            // including "总仓发货" or an empty string, goes to OneAdd_GySell, which
                            // runs its automatic move logic only for "总仓发货".
                            if (sellDepot == "店铺发货")
                            {
                                sucMsg += "，生成：" + moveType;
                                gyResult = OneAdd_GyMSell(dobj, sellDepot);
                            }
                            else
                            {
                                gyResult = OneAdd_GySell(dobj, sellDepot);  //添加
                            }
                            // The worker's message and new form code (Data) are copied into the
                            // progress entry. Data stays unset when the worker fails.
                            progress.WorkInfo = gyResult.MessageInfo;
                            progress.ZhxOrder = gyResult.Data;
                            progress.OpJson = sucMsg;
                            // NowStatus is 1 for success and -1 for failure. The reset check below
                            // tests against 1.
                            progress.NowStatus = gyResult.Success ? 1 : -1;
                            if (gyResult.Success) successCount += 1;
                            else faildCount += 1;
                        }
                        catch (Exception ex)
                        {
                            // An exception counts as a failure. Because WorkInfo then starts with
                            // "生成出错:", the reset condition below is always met for it.
                            progress.NowStatus = -1;
                            progress.WorkInfo = "生成出错:" + ex.Message;
                            faildCount += 1;
                        }

                        // One progress write per row, whether it succeeded, failed or threw.
                        log.SetProgressState(dbLog, progress);

                        //如果生成失败，则修改发货单的反生状态
                        if (progress.NowStatus != 1 && progress.WorkInfo != "单据不存在或已生成!")
                        {
                            DbObject d = new DbObject();
                            d.Set("order_key", orderkey);
                            d.Set("gy_code", code);
                            d.Set("sellid", "");
                            d.Set("ISSell", "0");
                            // The reset runs on the batch connection, after the worker's own
                            // transaction has already ended.
                            da.EditGySellState(db, d);
                        }
                    }
                    //读取成功，进度条还原
                    progress = new en_Progress(progressId, rightinfo, "同步结束", 1, 1, 1, string.Empty, string.Empty, string.Empty, string.Empty);
                }
                // Summary text, for example 3 rows with 2 successes gives "处理完成,本次共获取3,成功2,失败1".
                if (allCount == 0)
                    progress.WorkInfo = "处理结束：未检测到任何有效数据";
                else
                    progress.WorkInfo = "处理完成,本次共获取" + allCount + ",成功" + successCount + ",失败" + faildCount;

                // workState is set to 1 even when some rows failed. The failure count appears only
                // in the message text and in RecordCount.
                messgae.workState = 1; //处理成功
                messgae.workMessage = progress.WorkInfo;
                log.SetLogMessage(dbLog, messgae);
                log.SetProgressState(dbLog, progress);
                result.Success = true;
                result.MessageInfo = "处理完成!";
                // RecordCount carries faildCount, not the number of rows processed.
                result.RecordCount = faildCount;
                result.Value = progress.WorkInfo;
            }
            return result;
        }

        /// <summary>
        /// 添加管易发货单单据数据
        /// </summary>
        /// <param name="dobj">管易发货单DbObject</param>
        /// <param name="SellDepot">“总仓发货” or  “店铺发货”</param>
        private CloudDataEntity OneAdd_GySell(DbObject dobj, string SellDepot)
        {
            // Builds one sales shipment form from a source record inside a single transaction on
            // its own connection. Each missing-data case returns Success false with a message
            // after rolling back. On success Data holds the new form number.
            CloudDataEntity result = new CloudDataEntity();
            DAGySell_SM da = new DAGySell_SM();
            using (DbBase db = self.GetDbBase())
            {
                // The transaction covers the header, detail rows, optional move form, audit and
                // posting steps, and the source status update. Commit happens only as the last
                // step.
                db.BeginTransaction(); //开始事务，因为需要调拨

                string gy_order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                // Values travel through the DbObject and are converted back here. Conversion runs
                // before the parameter checks, so a non-numeric value throws here instead of
                // failing a check.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = Convert.ToInt32(dobj.GetString("issell"));

                // The key and code are required. The checks use code 301 as their last argument.
                self.CheckStringParams("管易单据order_key", gy_order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                // The lookup is filtered by issell (10 from the caller). Null or an empty object
                // means there is nothing left to convert, and the message returned is the one the
                // caller excludes from its reset.
                DbObject dbj_main = da.GetGySell(db, gy_order_key, gy_code, issell);
                if (dbj_main == null || !(dbj_main.Count > 0))
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return result;
                }
                // A creator user code is required. It becomes the form's creator, is used to
                // generate the form number, and is the user for every audit and posting step
                // below.
                if (dbj_main.GetValue("cr_user") == null || string.IsNullOrEmpty(dbj_main.GetValue("cr_user").ToString()))
                {
                    result.Success = false;
                    result.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return result;
                }

                #region 发货单分发货单、发货收货单
                string cr_user = dbj_main.GetValue("cr_user").ToString();
                string cr_name = dbj_main.GetValue("cr_name").ToString();
                // sell_id is the new form's primary key. sell_code is the human-facing form number
                // generated for the SellForm type under cr_user and linked to sell_id.
                string sell_id = self.NewId;
                EnumFormType bill_sell = EnumFormType.SellForm;
                string sell_code = new DASystemFormBill().GetID(db, bill_sell, cr_user, sell_id);
                // The posting date drives the lock-date check and is the date passed to all four
                // shipment audit and posting steps.
                DateTime set_date = Convert.ToDateTime(dbj_main.GetValue("set_date")); //登帐日期
                // The shipping depot id is used for the dedicated-depot lookup and for the
                // lock-date check.
                string become_bank_id = dbj_main.GetString("setdepot_id"); //发货
                string prodepot_id = dbj_main.GetString("depot_id"); //收货

                //添加发货单主数据
                da.AddGySell(db, new
                {
                    id = sell_id
                ,
                    norm = 0
                ,
                    code = sell_code
                ,
                    bill = dbj_main.GetValue("bill")
                ,
                    selltype = dbj_main.GetValue("selltype")
                ,
                    salestype = dbj_main.GetValue("salestype")
                ,
                    d_type = enum_u_sell_d_type.SalesShipments
                ,
                    setmerchant_id = dbj_main.GetString("setmerchant_id")
                ,
                    setdepot_id = dbj_main.GetString("setdepot_id")
                ,
                    depot_id = dbj_main.GetString("depot_id")
                ,
                    merchant_id = dbj_main.GetString("merchant_id")
                ,
                    set_date = dbj_main.GetValue("set_date")
                ,
                    get_date = dbj_main.GetValue("get_date")
                ,
                    cr_date = self.GetDate
                ,
                    comment = dbj_main.GetValue("comment")
                ,
                    backdate = dbj_main.GetValue("backdate")
                ,
                    znums = 0
                ,
                    spsums = 0
                ,
                    jcsums = 0
                ,
                    jpsums = 0
                ,
                    xpsums = 0
                ,
                    imports = 0
                ,
                    operate = 0
                ,
                    ylsums = 0
                ,
                    discount = 0
                ,
                    ordertime = dbj_main.GetValue("cr_date")
                ,
                    cr_user = cr_user
                ,
                    cr_name = cr_name
                });

                //查询发货单款式明细数据
                DbArray dbj_s_arr = da.GetGySellStyle(db, gy_order_key, gy_code, Post_feeCheck);
                // The header was inserted with every total at zero. A rollback here discards that
                // header, and the totals are filled from the detail rows only after both detail
                // loops.
                if (dbj_s_arr == null || !(dbj_s_arr.Count > 0))
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return result;
                }
                // Maps each style_id to the id of the style row inserted for it. SKU rows look up
                // their parent_id here, so all style rows must be written first.
                DbObject dbj_s_Type = new DbObject();  //用来存储主表ID
                //添加发货单款式明细数据
                foreach (DbObject s in dbj_s_arr)
                {
                    string sell_detail_id = this.self.NewId;
                    dbj_s_Type.Set(s.GetString("style_id"), sell_detail_id);
                    // Box ids are prefixed and zero-padded to five digits, for example "7" becomes
                    // "L00007". PadLeft never truncates, so "123456" becomes "L123456".
                    da.AddGySellStyle(db, new
                    {
                        id = sell_detail_id
                    ,
                        code = sell_id
                    ,
                        boxid = "L" + s.GetString("boxid").PadLeft(5, '0')
                    ,
                        style_id = s.GetValue("style_id")
                    ,
                        nums = s.GetValue("nums")
                    ,
                        j_cost = s.GetValue("j_cost")
                    ,
                        j_price = s.GetValue("j_price")
                    ,
                        x_price = s.GetValue("x_price")
                    ,
                        discount = s.GetValue("discount")
                    ,
                        s_price = s.GetValue("s_price")
                    ,
                        comment = s.GetValue("comment")
                    });
                }

                //查询发货单SKU明细数据
                DbArray dbj_d_arr = da.GetGySellSku(db, gy_order_key, gy_code, Post_feeCheck);
                // A missing SKU list rolls back the header and style rows already written in this
                // transaction.
                if (dbj_d_arr == null || !(dbj_d_arr.Count > 0))
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return result;
                }
                //添加发货单sku明细数据  
                foreach (DbObject d in dbj_d_arr)
                {
                    // parent_id links each SKU row to its style row through the style_id map.
                    // After this loop the totals are read back from the rows stored under sell_id
                    // and written onto the header.
                    da.AddGySellSub(db, new
                    {
                        id = self.NewId
                    ,
                        code = sell_id
                    ,
                        parent_id = dbj_s_Type.GetValue(d.GetString("style_id"))
                    ,
                        clothing_id = d.GetValue("clothing_id")
                    ,
                        nums = d.GetValue("nums")
                    ,
                        j_cost = d.GetValue("j_cost")
                    ,
                        j_price = d.GetValue("j_price")
                    ,
                        x_price = d.GetValue("x_price")
                    ,
                        discount = d.GetValue("discount")
                    ,
                        s_price = d.GetValue("s_price")
                    ,
                        comment = d.GetValue("comment")
                    });
                }
                //查询发货单款式汇总 款数、件数等
                DbObject dbj_detail_summay = da.GetGySellSummany(db, sell_id);
                //添加发货单款式数据 款数、件数等
                da.UpdateGySummany(db, new
                {
                    znums = dbj_detail_summay.GetValue("znums")
                    ,
                    spsums = dbj_detail_summay.GetValue("spsums")
                    ,
                    jcsums = dbj_detail_summay.GetValue("jcsums")
                    ,
                    xpsums = dbj_detail_summay.GetValue("xpsums")
                    ,
                    jpsums = dbj_detail_summay.GetValue("jpsums")
                }, sell_id);
                #endregion

                // Holds the id of the automatic move form. It stays empty when none is created.
                string sell_dep_move_name = ""; //自动生成的调拨单ID
                // The move form number. When it stays empty the source record gets ismove "-2" and
                // no move-form entries are queued below.
                string move_code = "";  //自动生成的调拨单单号
                // 0 means no automatic move was considered or needed, 1 means a move form was
                // created, and -1 means stock was short but no dedicated depot exists, so no move
                // form was made.
                int sell_dep_move = 0;  //是否有自动生成调拨单
                // Only the exact value "总仓发货" can trigger an automatic move. ExistsMove reads rows
                // keyed by sell_id, so it depends on the detail rows written above in this same
                // transaction.
                if (SellDepot == "总仓发货")
                {
                    //如果有总仓发货，先判断是否有需要自动生成的(总仓调拨至店铺) 如果有
                    if (da.ExistsMove(db, sell_id))
                    {
                        //判断发货仓的专仓是否存在，如果存在在生成总仓到专仓的调拨单，不存在将不自动生成调拨单
                        if (da.ExistsSetdepotBankName(db, become_bank_id))
                        {
                            // Reached only when a move is needed and the shipping depot has a
                            // dedicated depot.
                            sell_dep_move = 1;
                            sell_dep_move_name = self.NewId;
                            // The move form number is generated under self.UserId, while the
                            // shipment number above uses cr_user.
                            move_code = new DASystemFormBill().GetID(db, EnumFormType.MoveForm, self.UserId, sell_dep_move_name);
                            string comment = "发货单[" + sell_code + "]库存不足,自动生成仓间调拨单";
                            // The move header data is derived from the new shipment. A null or
                            // empty result rolls back the whole shipment.
                            DbObject dbj_move_main = da.GetMoveSellMain(db, sell_id); //发货单需要生成总仓调拨单主表数据
                            if (dbj_move_main == null || !(dbj_move_main.Count > 0))
                            {
                                result.Success = false;
                                result.MessageInfo = "发货单需要生成总仓调拨单主表数据获取失败!";
                                db.Rollback();
                                return result;
                            }
                            //添加一个调拨单主数据
                            self.TableInsert(db, "u_move", new
                            {
                                id = sell_dep_move_name
                                            ,
                                norm = 0
                                            ,
                                code = move_code
                                            ,
                                wc_code = sell_code
                                            ,
                                bill = dbj_move_main.GetValue("bill")
                                            ,
                                selltype = dbj_move_main.GetValue("selltype")
                                            ,
                                salestype = dbj_move_main.GetValue("salestype")
                                            ,
                                puttype = dbj_move_main.GetValue("selltype")
                                            ,
                                d_type = enum_u_move_d_type.SpecialMove
                                            ,
                                setmerchant_id = dbj_move_main.GetValue("setmerchant_id")
                                            ,
                                setdepot_id = dbj_move_main.GetValue("setdepot_id")
                                            ,
                                merchant_id = dbj_move_main.GetString("merchant_id")
                                            ,
                                depot_id = dbj_move_main.GetValue("depot_id")
                                            ,
                                set_date = dbj_move_main.GetValue("set_date")
                                            ,
                                get_date = dbj_move_main.GetValue("set_date")
                                            ,
                                cr_date = self.GetDate
                                            ,
                                comment = comment
                                            ,
                                znums = 0
                                            ,
                                spsums = 0
                                            ,
                                jcsums = 0
                                            ,
                                jpsums = 0
                                            ,
                                xpsums = 0
                                            ,
                                backdate = self.GetDate
                                            ,
                                cr_user = cr_user
                                            ,
                                cr_name = cr_name
                            });
                            //主数据完成，开始插入款式数据
                            DbArray arrstyle = da.GetMoveSellStyle(db, sell_id); //发货单需要生成总仓调拨单款式数据
                            // Maps style_id to the new move style-row id, in the same way
                            // dbj_s_Type does for the shipment.
                            DbObject styleArr = new DbObject();
                            // Sequential style code, so the first row gets "L00001" and the second
                            // "L00002".
                            int Typecode = 1; //款式编号
                            // This check runs after the u_move header insert, so a rollback here
                            // also discards that header.
                            if (arrstyle == null || !(arrstyle.Count > 0))
                            {
                                result.Success = false;
                                result.MessageInfo = "发货单需要生成总仓调拨单款式数据获取失败!";
                                db.Rollback();
                                return result;
                            }
                            foreach (DbObject s in arrstyle)
                            {
                                //添加一个调拨单款式数据
                                string movedetail_s_id = base.self.NewId;
                                styleArr.Set(s.GetString("style_id"), movedetail_s_id);
                                // dbnum is the quantity to move. The row comment records the
                                // needed, in-stock and to-move quantities, for example 10 needed,
                                // 4 in stock, 6 to move.
                                self.TableInsert(db, "u_movestyle", new
                                {
                                    id = movedetail_s_id
                                                ,
                                    master_id = sell_dep_move_name
                                                ,
                                    typecode = "L" + Typecode.ToString().PadLeft(5, '0')
                                                ,
                                    style_id = s.GetString("style_id")
                                                ,
                                    dbnum = s.GetInt32("dbnum")
                                                ,
                                    j_cost = s.GetValue("j_cost")
                                                ,
                                    j_price = s.GetValue("j_price")
                                                ,
                                    x_price = s.GetValue("x_price")
                                                ,
                                    s_price = s.GetValue("s_price")
                                                ,
                                    discount = s.GetValue("discount")
                                                ,
                                    comment = "需要发货数量:" + s.GetString("sell_nums") + ",当前库存数量:" + s.GetString("stock_nums") + ",需要调拨数量:" + s.GetString("dbnum")
                                });
                                // Incremented once per style row, so codes follow the order in
                                // which GetMoveSellStyle returns its rows.
                                Typecode += 1;
                            }
                            // A missing SKU list rolls back the move form together with the
                            // shipment.
                            DbArray ski_arr = da.GetMoveSellSku(db, sell_id); //发货单需要生成总仓调拨单SKU数据
                            if (ski_arr == null || !(ski_arr.Count > 0))
                            {
                                result.Success = false;
                                result.MessageInfo = "发货单需要生成总仓调拨单SKU数据获取失败!";
                                db.Rollback();
                                return result;
                            }
                            // Each SKU row is linked to its move style row through styleArr. Its
                            // quantity is the per-SKU dbnum.
                            foreach (DbObject d in ski_arr)
                            {
                                //插入调拨单sku数据
                                self.TableInsert(db, "u_movesub", new
                                {
                                    id = base.self.NewId
                                                ,
                                    code = sell_dep_move_name
                                                ,
                                    parent_id = styleArr.GetValue(d.GetString("style_id"))
                                                ,
                                    clothing_id = d.GetString("clothing_id")
                                                ,
                                    nums = d.GetInt32("dbnum")
                                                ,
                                    j_cost = d.GetValue("j_cost")
                                                ,
                                    j_price = d.GetValue("j_price")
                                                ,
                                    x_price = d.GetValue("x_price")
                                                ,
                                    s_price = d.GetValue("s_price")
                                                ,
                                    discount = d.GetValue("discount")
                                                ,
                                    comment = "需要发货数量:" + d.GetString("sell_nums") + ",当前库存数量:" + d.GetString("stock_nums") + ",需要调拨数量:" + d.GetString("dbnum")
                                });
                            }
                            //查询调拨单款式汇总 款数、件数等
                            DbObject dbj_s_summay = da.GetMoveSummany(db, sell_dep_move_name);
                            // Move totals are recomputed from the move rows just inserted,
                            // mirroring the shipment totals step.
                            da.UpdateMoveSummany(db, new
                            {
                                znums = dbj_s_summay.GetValue("znums")
                                , spsums = dbj_s_summay.GetValue("spsums")
                                , jcsums = dbj_s_summay.GetValue("jcsums")
                                , xpsums = dbj_s_summay.GetValue("xpsums")
                                , jpsums = dbj_s_summay.GetValue("jpsums")
                            }, sell_dep_move_name);

                            //调拨单刷新价格
                            BLStylePriceRefreshPublic bLStylePrice = new BLStylePriceRefreshPublic(this.self.Params);
                            // The price refresh runs on the same db. The number 1022003 is also
                            // the menuid queued for the move form below.
                            bLStylePrice.RefreshPricePublic(db, sell_dep_move_name, 1022003);

                            #region 反生调拨单
                            // The move is audited and posted as the source record's creator, not
                            // as the request user.
                            CloudParamEntity param = new CloudParamEntity();
                            param.UserId = cr_user;
                            param.UserName = cr_name;
                            param.Set("id", sell_dep_move_name);
                            // The four move steps run in this order: audit, post, receiving audit,
                            // receiving post. Each uses a fresh BLFormSureDomain given db, and
                            // each is dated DateTime.Now rather than set_date.
                            BLFormSureDomain bLFromSure = new BLFormSureDomain(param, db); //建立数据释放资源操作对象
                            bLFromSure.ChkSureMove(EnumFormSureType.MoveSureCheck, sell_dep_move_name, DateTime.Now, comment); //审核
                            bLFromSure = new BLFormSureDomain(param, db);
                            bLFromSure.ChkSureMove(EnumFormSureType.Move_Balance1, sell_dep_move_name, DateTime.Now, comment); //登帐
                            bLFromSure = new BLFormSureDomain(param, db);
                            bLFromSure.ChkSureMove(EnumFormSureType.MoveGetSureCheck, sell_dep_move_name, DateTime.Now, comment); //收货审核
                            bLFromSure = new BLFormSureDomain(param, db);
                            bLFromSure.ChkSureMove(EnumFormSureType.MoveGet_Balance1, sell_dep_move_name, DateTime.Now, comment); //收货登帐
                            #endregion
                        }
                        else
                        {
                            // Stock is short but there is no dedicated depot. The shipment still
                            // goes ahead and gets a note below.
                            sell_dep_move = -1;
                        }
                    }
                }

                #region 反生发货单保存后需要审核收货单
                // Parameters for the shipment's own checks and audits, run as the creator user
                // with the new form id.
                CloudParamEntity paraChk = new CloudParamEntity();
                paraChk.UserId = cr_user;
                paraChk.UserName = cr_name;
                paraChk.Set("id", sell_id);
                BLFormCheckCommon blChkComm = new BLFormCheckCommon(paraChk);
                // The lock-date check for the shipping depot runs before any shipment audit or
                // posting step.
                blChkComm.CheckLockzmDate(db, become_bank_id, set_date); //检验限制操作登账
                // Runs only when a move was attempted. For -1, move_code is still empty, so
                // cz_code is written as an empty string together with the "no dedicated depot"
                // note.
                if (sell_dep_move != 0)
                {
                    DbObject editSellCz = new DbObject();
                    editSellCz.Set("id", sell_id);
                    editSellCz.Set("cz_code", move_code);
                    if (sell_dep_move == 1)
                        editSellCz.Set("comment", " 库存不足,自动产生调拨单[" + move_code + "]至此仓");
                    else
                        editSellCz.Set("comment", " 库存不足,但发货仓店对应的调拨仓未设置,不生成成品仓库至此仓的自动调拨单!");
                    da.EditSell_CZ(db, editSellCz);
                }
                // The shipment is audited and then posted, both dated set_date. Order matters
                // because posting follows audit.
                BLFormSureDomain bLFromSureSell = new BLFormSureDomain(paraChk, db); //建立数据释放资源操作对象
                bLFromSureSell.ChkSureSell(EnumFormSureType.MoveSureCheck, sell_id, set_date, "管易发货单自动审核"); //审核
                bLFromSureSell = new BLFormSureDomain(paraChk, db);
                bLFromSureSell.ChkSureSell(EnumFormSureType.Move_Balance1, sell_id, set_date, "管易发货单自动登帐"); //登帐

                bLFromSureSell = new BLFormSureDomain(paraChk, db);
                // The receiving side of the same form is then audited and posted, again dated
                // set_date.
                bLFromSureSell.ChkSureSellGet(EnumFormSureType.MoveGetSureCheck, sell_id, set_date, "管易发货收货单自动审核"); //审核
                bLFromSureSell = new BLFormSureDomain(paraChk, db);
                bLFromSureSell.ChkSureSellGet(EnumFormSureType.MoveGet_Balance1, sell_id, set_date, "管易发货收货单自动登帐"); //登帐

                #endregion

                #region 设置GY发货单ZHX_ORDER
                // The source record is marked converted with ISSell "1". Note that sellid stores
                // the form number sell_code, not sell_id.
                DbObject editGySell = new DbObject();
                editGySell.Set("order_key", gy_order_key);
                editGySell.Set("gy_code", gy_code);
                editGySell.Set("sellid", sell_code);
                editGySell.Set("ISSell", "1"); //反生成功为1
                editGySell.Set("moveid", move_code);
                // ismove is "1" when a move form was created and "-2" otherwise, which includes
                // the -1 case.
                editGySell.Set("ismove", string.IsNullOrEmpty(move_code) ? "-2" : "1");
                da.EditGyMoveSellState(db, editGySell);
                #endregion

                #region 反生发货单的可发货单
                //开始反生发货单到收货单及调拨单
                DbArray aChssellget = da.GetGySellSubUnique(db, gy_order_key);		//获取可反生 发货收货单 的发货单或收货单对应款式

                // When the lookup returns nothing, no form entries are queued, but the shipment is
                // still audited and posted above.
                if (aChssellget != null && aChssellget.Count > 0)
                {
                    #region 循环需要登帐的单
                    // Entries here go through dbL, not db, so they are not part of the transaction
                    // begun on db; they are written only after the steps that can fail.
                    using (DbLabel dbL = self.GetDbLabel())		//连接数据库
                    {
                        // Each entry is a two-element DbArray. Index 0 holds the menuid and index
                        // 1 the form id, and the loop below reads them by those positions, so the
                        // order within each pair matters.
                        List<DbArray> ReauestForm = new List<DbArray>();
                        DbArray listform = new DbArray();
                        // The two shipment entries are always added. The code values are form ids
                        // (sell_id, sell_dep_move_name), not form numbers.
                        listform.Add(new DbObject("menuid", "1021002"));
                        listform.Add(new DbObject("code", sell_id));
                        ReauestForm.Add(listform);
                        listform = new DbArray();
                        listform.Add(new DbObject("menuid", "1021010"));
                        listform.Add(new DbObject("code", sell_id));
                        ReauestForm.Add(listform);
                        // The two move-form entries are added only when a move form was created.
                        if (!string.IsNullOrEmpty(move_code))
                        {
                            listform = new DbArray();
                            listform.Add(new DbObject("menuid", "1022003"));
                            listform.Add(new DbObject("code", sell_dep_move_name));
                            ReauestForm.Add(listform);
                            listform = new DbArray();
                            listform.Add(new DbObject("menuid", "1022004"));
                            listform.Add(new DbObject("code", sell_dep_move_name));
                            ReauestForm.Add(listform);
                        }
                        //发货单=>请求反生表=>查询发货单=》循环最外层登帐对应循环发货单=》循环里层的对应款式=》获取款式的sku
                        for (int i = 0; i < ReauestForm.Count; i++)
                        {
                            foreach (DbObject d in aChssellget)
                            {
                                // Each entry gets a fresh id and starts with state 0.
                                var formlogs = new
                                {
                                    id = base.self.NewId
                                    ,
                                    menuid = ReauestForm[i][0]["menuid"].ToString()
                                    ,
                                    code = ReauestForm[i][1]["code"].ToString()
                                    ,
                                    tmid = d.GetValue("tmid")
                                    ,
                                    clothingid = d.GetValue("clothingid")
                                    ,
                                    clothing_id = d.GetValue("clothing_id")
                                    ,
                                    nums = d.GetValue("nums")
                                    ,
                                    cr_name = cr_name
                                    ,
                                    cr_date = self.GetDate
                                    ,
                                    state = 0
                                };
                                // The entry is written through dbL, using the row's tmid, clothing
                                // ids and quantity.
                                da.AddGySellSubFormlist(dbL, formlogs);
                            }
                        }
                    }
                    #endregion
                }
                #endregion

                // Data is the form number, which the caller puts into the progress entry's
                // ZhxOrder.
                result.Data = sell_code;
                result.MessageInfo = "发货单生成成功!";
                result.Success = true;
                // The commit makes the header, details, move form, postings and source status
                // permanent together.
                db.Commit();
            }
            return result;
        }

        /// <summary>
        /// 添加管易调拨发货单单据数据-这部分暂时设计是生成完就审核登账
        /// </summary>
        /// <param name="dobj">管易发货单DbObject</param>
        /// <param name="SellDepot">“总仓发货” or  “店铺发货”</param>
        private CloudDataEntity OneAdd_GyMSell(DbObject dobj, string SellDepot)
        {
            // Builds a cross-store move-shipment form from a source record. Its steps mirror
            // OneAdd_GySell, but it uses the GyMSell data methods and the MoveFormCompleteShip
            // form type, copies d_type from the source, fills the extra zt* columns, never creates
            // an automatic move, and queues different menuids.
            CloudDataEntity result = new CloudDataEntity();
            DAGySell_SM da = new DAGySell_SM();
            using (DbBase db = self.GetDbBase())
            {
                // A single transaction covers the form, its details, the four audit and posting
                // steps, and the source status update.
                db.BeginTransaction(); //开始事务，因为需要调拨

                string gy_order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                // Values are converted back from the DbObject before the checks. A non-numeric
                // value throws here.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = Convert.ToInt32(dobj.GetString("issell"));

                self.CheckStringParams("管易单据order_key", gy_order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                // The issell filter works as in OneAdd_GySell. Null or empty returns the message
                // the caller excludes from its reset.
                DbObject dbj_main = da.GetGyMSell(db, gy_order_key, gy_code, issell);
                if (dbj_main == null || !(dbj_main.Count > 0))
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return result;
                }
                // The creator user code is required because it is the creator and the user for
                // numbering and for every audit step.
                if (dbj_main.GetValue("cr_user") == null || string.IsNullOrEmpty(dbj_main.GetValue("cr_user").ToString()))
                {
                    result.Success = false;
                    result.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return result;
                }

                #region 跨店发货单
                string cr_user = dbj_main.GetValue("cr_user").ToString();
                string cr_name = dbj_main.GetValue("cr_name").ToString();
                string sell_id = self.NewId;
                // The form number comes from the MoveFormCompleteShip series, not the SellForm
                // series.
                EnumFormType bill_sell = EnumFormType.MoveFormCompleteShip;
                string sell_code = new DASystemFormBill().GetID(db, bill_sell, cr_user, sell_id);
                // The posting date is used for the lock check and for all four steps below.
                DateTime set_date = Convert.ToDateTime(dbj_main.GetValue("set_date")); //登帐日期
                string become_bank_id = dbj_main.GetString("setdepot_id"); //发货
                string prodepot_id = dbj_main.GetString("depot_id"); //收货
                //插入发货单主数据
                da.AddGyMSell(db, new
                {
                    id = sell_id
                ,
                    norm = 0
                ,
                    code = sell_code
                ,
                    bill = dbj_main.GetValue("bill")
                ,
                    selltype = dbj_main.GetValue("selltype")
                ,
                    salestype = dbj_main.GetValue("salestype")
                ,
                    d_type = dbj_main.GetValue("d_type")
                ,
                    setmerchant_id = dbj_main.GetString("setmerchant_id")
                ,
                    setdepot_id = dbj_main.GetString("setdepot_id")
                ,
                    depot_id = dbj_main.GetString("depot_id")
                ,
                    merchant_id = dbj_main.GetString("merchant_id")
                ,
                    set_date = dbj_main.GetValue("set_date")
                ,
                    get_date = dbj_main.GetValue("get_date")
                ,
                    cr_date = self.GetDate
                ,
                    comment = dbj_main.GetValue("comment")
                ,
                    backdate = dbj_main.GetValue("backdate")
                ,
                    znums = 0
                ,
                    spsums = 0
                ,
                    jcsums = 0
                ,
                    jpsums = 0
                ,
                    xpsums = 0
                ,
                    imports = 0
                ,
                    operate = 0
                ,
                    ylsums = 0
                ,
                    discount = 0
                ,
                    ordertime = dbj_main.GetValue("cr_date")
                ,
                    cr_user = cr_user
                ,
                    cr_name = cr_name
                });

                //查询发货单款式明细数据
                DbArray dbj_s_arr = da.GetGyMSellStyle(db, gy_order_key, gy_code, Post_feeCheck);
                // The header was inserted with zero totals, and a rollback here discards it.
                if (dbj_s_arr == null || !(dbj_s_arr.Count > 0))
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return result;
                }
                // Maps style_id to the new style-row id. SKU rows need it for parent_id, so style
                // rows are written first.
                DbObject dbj_s_Type = new DbObject();  //用来存储主表ID
                //添加发货单款式明细数据
                foreach (DbObject s in dbj_s_arr)
                {
                    string sell_detail_id = this.self.NewId;
                    dbj_s_Type.Set(s.GetString("style_id"), sell_detail_id);
                    // Box ids are padded as in OneAdd_GySell ("7" becomes "L00007"). The zt*
                    // columns are copies of x_price, discount and s_price.
                    da.AddGyMSellStyle(db, new
                    {
                        id = sell_detail_id
                    ,
                        code = sell_id
                    ,
                        boxid = "L" + s.GetString("boxid").PadLeft(5, '0')
                    ,
                        style_id = s.GetValue("style_id")
                    ,
                        nums = s.GetValue("nums")
                    ,
                        j_cost = s.GetValue("j_cost")
                    ,
                        j_price = s.GetValue("j_price")
                    ,
                        x_price = s.GetValue("x_price")
                    ,
                        discount = s.GetValue("discount")
                    ,
                        s_price = s.GetValue("s_price")
                    ,
                        ztx_price = s.GetValue("x_price")
                    ,
                        ztdiscount = s.GetValue("discount")
                    ,
                        ztj_price = s.GetValue("s_price")
                    ,
                        comment = s.GetValue("comment")
                    });
                }

                //查询发货单SKU明细数据
                DbArray dbj_d_arr = da.GetGyMSellSku(db, gy_order_key, gy_code, Post_feeCheck);
                // A missing SKU list rolls back the header and style rows.
                if (dbj_d_arr == null || !(dbj_d_arr.Count > 0))
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return result;
                }
                //添加发货单sku明细数据  
                foreach (DbObject d in dbj_d_arr)
                {
                    // After this loop the totals are recomputed. ztxpsums copies xpsums and
                    // ztspsums copies spsums.
                    da.AddGyMSellSub(db, new
                    {
                        id = self.NewId
                    ,
                        code = sell_id
                    ,
                        parent_id = dbj_s_Type.GetValue(d.GetString("style_id"))
                    ,
                        clothing_id = d.GetValue("clothing_id")
                    ,
                        nums = d.GetValue("nums")
                    ,
                        j_cost = d.GetValue("j_cost")
                    ,
                        j_price = d.GetValue("j_price")
                    ,
                        x_price = d.GetValue("x_price")
                    ,
                        discount = d.GetValue("discount")
                    ,
                        s_price = d.GetValue("s_price")
                    ,
                        ztx_price = d.GetValue("x_price")
                    ,
                        ztdiscount = d.GetValue("discount")
                    ,
                        ztj_price = d.GetValue("s_price")
                    ,
                        comment = d.GetValue("comment")
                    });
                }
                //查询发货单款式汇总 款数、件数等
                DbObject dbj_detail_summay = da.GetGyMSellSummany(db, sell_id);
                //添加发货单款式数据 款数、件数等
                da.UpdateGyMSellSummany(db, new
                {
                    znums = dbj_detail_summay.GetValue("znums")
                    ,
                    spsums = dbj_detail_summay.GetValue("spsums")
                    ,
                    jcsums = dbj_detail_summay.GetValue("jcsums")
                    ,
                    xpsums = dbj_detail_summay.GetValue("xpsums")
                    ,
                    jpsums = dbj_detail_summay.GetValue("jpsums")
                    ,
                    ztxpsums = dbj_detail_summay.GetValue("xpsums")
                    ,
                    ztspsums = dbj_detail_summay.GetValue("spsums")
                }, sell_id);
                #endregion

                #region 反生发货单保存后需要审核收货单 此部分需要登账
                // Parameters for the checks and audits, run as the creator user with the new form
                // id.
                CloudParamEntity paraChk = new CloudParamEntity();
                paraChk.UserId = cr_user;
                paraChk.UserName = cr_name;
                paraChk.Set("id", sell_id);
                BLFormCheckCommon blChkComm = new BLFormCheckCommon(paraChk);
                // The lock-date check for the shipping depot runs before any audit or posting
                // step.
                blChkComm.CheckLockzmDate(db, become_bank_id, set_date); //检验限制操作登账
                // The send side is audited and posted, then the receiving side, all dated
                // set_date. There is no automatic move here, so only these four steps run.
                BLFormSureDomain bLFromSureSell = new BLFormSureDomain(paraChk, db); //建立数据释放资源操作对象
                bLFromSureSell.ChkSureMoveSell(EnumFormSureType.MoveSureCheck, sell_id, set_date, "管易调拨发货单自动审核"); //审核
                bLFromSureSell = new BLFormSureDomain(paraChk, db);
                bLFromSureSell.ChkSureMoveSell(EnumFormSureType.Move_Balance1, sell_id, set_date, "管易调拨发货单自动登帐"); //登帐

                bLFromSureSell = new BLFormSureDomain(paraChk, db);
                bLFromSureSell.ChkSureMoveSellGet(EnumFormSureType.MoveGetSureCheck, sell_id, set_date, "管易调拨收货单自动审核"); //审核
                bLFromSureSell = new BLFormSureDomain(paraChk, db);
                bLFromSureSell.ChkSureMoveSellGet(EnumFormSureType.MoveGet_Balance1, sell_id, set_date, "管易调拨收货单自动登帐"); //登帐
                #endregion

                #region 设置GY发货单ZHX_ORDER
                // The source record gets ISSell "-2" with an empty sellid. The form number goes
                // into moveid and ismove is always "1".
                DbObject editGyMSell = new DbObject();
                editGyMSell.Set("order_key", gy_order_key);
                editGyMSell.Set("gy_code", gy_code);
                editGyMSell.Set("sellid", "");
                editGyMSell.Set("ISSell", "-2"); //不必后续操作
                editGyMSell.Set("moveid", sell_code);
                editGyMSell.Set("ismove", "1");
                da.EditGyMSellState(db, editGyMSell);
                #endregion

                #region 反生发货单的可发货单
                //开始反生发货单到收货单及调拨单
                DbArray aChssellget = da.GetGySellSubUnique(db, gy_order_key);		//获取可反生 发货收货单 的发货单或收货单对应款式

                // When the lookup is empty, no entries are queued, but the form is still audited,
                // posted and committed.
                if (aChssellget != null && aChssellget.Count > 0)
                {
                    #region 循环需要登帐的单
                    // Entries here go through dbL, not db, so they are not part of the transaction
                    // begun on db; they are written only after the steps that can fail.
                    using (DbLabel dbL = self.GetDbLabel())		//连接数据库
                    {
                        // Exactly two entries are queued, both keyed by the form id sell_id. There
                        // is no move-form pair on this path.
                        List<DbArray> ReauestForm = new List<DbArray>();
                        DbArray listform = new DbArray();
                        listform.Add(new DbObject("menuid", "1022005"));
                        listform.Add(new DbObject("code", sell_id));
                        ReauestForm.Add(listform);
                        listform = new DbArray();
                        listform.Add(new DbObject("menuid", "1022006"));
                        listform.Add(new DbObject("code", sell_id));
                        ReauestForm.Add(listform);
                        //发货单=>请求反生表=>查询发货单=》循环最外层登帐对应循环发货单=》循环里层的对应款式=》获取款式的sku
                        for (int i = 0; i < ReauestForm.Count; i++)
                        {
                            // One entry per request item and per row, for example 3 rows give 6
                            // inserts.
                            foreach (DbObject d in aChssellget)
                            {
                                // Each entry gets a fresh id, the creator name, the current date
                                // and state 0.
                                var formlogs = new
                                {
                                    id = base.self.NewId
                                    ,
                                    menuid = ReauestForm[i][0]["menuid"].ToString()
                                    ,
                                    code = ReauestForm[i][1]["code"].ToString()
                                    ,
                                    tmid = d.GetValue("tmid")
                                    ,
                                    clothingid = d.GetValue("clothingid")
                                    ,
                                    clothing_id = d.GetValue("clothing_id")
                                    ,
                                    nums = d.GetValue("nums")
                                    ,
                                    cr_name = cr_name
                                    ,
                                    cr_date = self.GetDate
                                    ,
                                    state = 0
                                };
                                da.AddGySellSubFormlist(dbL, formlogs);
                            }
                        }
                    }
                    #endregion
                }
                #endregion

                // Data is the form number. The caller stores it in the progress entry.
                result.Data = sell_code;
                result.MessageInfo = "跨区发货单生成成功!";
                result.Success = true;
                // The commit finalises the form, its postings and the source status together.
                db.Commit();
            }
            return result;
        }
    }
    #endregion
}
