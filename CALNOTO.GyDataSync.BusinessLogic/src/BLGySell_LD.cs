/*
 * Converts pending shipping orders from an external order source into local bills, one database
 * transaction per order, and writes progress and log records as it goes. GYSellSource reads the
 * pending list and routes each row by its shipping-depot text. Store-shipped rows go to
 * OneAdd_GyMoveOrMSell, which writes a same-area transfer or a store-return bill. All other rows
 * go to OneAdd_GySell, which writes a sell bill and, for central-warehouse shipping, may also
 * create and post a stock transfer. Both builders insert the header, then style rows, then SKU
 * rows, store header totals, run the lock-period check, approve and post, and mark the source
 * order as generated before committing. Exceptions raised while building an order are caught per
 * order and counted as failures, and a failed order's generated mark is reset so a later run picks
 * it up again.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;

using Cloud.Public.Entity;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.util;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.util;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.BusinessLogic.mainBill;

using Cloud.Domain.Entity;
using Cloud.Domain.DataAccess.business;
using Cloud.Domain.DataAccess.domain;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Domain.BusinessLogic.domain;
using Cloud.Domain.BusinessLogic.report.live;
using Cloud.Domain.BusinessLogic.print;

using CALNOTO.GyDataSync.DataAccess;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// 管易发货单生成F100发货单业务处理
    /// </summary>
    [ApiAttr("海川定制-管易发货单生成F100发货单业务处理")]
    public class BLGySell_LD : BaseBusiness
    {
        #region 获取数据,推送Gmmas F100发货单信息
        /// <summary>
        /// 获取数据,推送Gmmas发货单信息
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYSellSource()
        {
            // Runs one batch: it fetches pending orders, builds each one through a private builder
            // and reports totals. The result is Success true with the same message even when
            // orders failed. RecordCount holds the failure count and Value holds the summary text,
            // so callers read those to learn the outcome.
            CloudDataEntity retDataEntity = new CloudDataEntity();
            DAGySell_LD DAGySellData = new DAGySell_LD();
            DALog DALogCls = new DALog();

            // This connection serves the pending-order query and the reset of failed orders. Each
            // builder calls self.GetDbBase again and begins its own transaction on the object it
            // gets back.
            using (DbBase db = self.GetDbBase())
            {
                DbLog DBLog = self.GetDbLog();
                // timingCode is used both as the progress code and as the task name in every log
                // and progress record. ProgressID comes from the call parameters and keys all
                // progress rows of this run.
                string timingCode = "203发货单生成-明远";
                string gmmasCode = self.Get("ProgressID").Value;

                #region 日志与开始进度显示

                //日志信息
                string _progressCode = timingCode;
                string _progressID = gmmasCode;
                // The start log entry has state 1. The same logMessage object is updated and
                // written again at the end, so both writes carry the same code and id.
                en_LogMessage logMessage = new en_LogMessage(_progressCode, _progressID, timingCode, 1, "开始处理");
                en_Progress progress = new en_Progress(_progressID, timingCode, "获取检查开始", 1, 0, 1, "获取检查开始");
                DALogCls.SetLogMessage(DBLog, logMessage);
                DALogCls.SetProgressState(DBLog, progress);

                #endregion

                // gyRowsCount stays 0 when the query returns null or no rows, and that selects the
                // no-data summary below instead of the counts.
                int gyRowsCount = 0;
                int sucessCount = 0;//成功总数
                int faultCount = 0; //失败总数
                int idx = 0;
                DataTable dtGyOrders = DAGySellData.Sel_GYSellSource(db);
                if (dtGyOrders != null && dtGyOrders.Rows.Count > 0)
                {
                    #region 开始批量处理
                    gyRowsCount = dtGyOrders.Rows.Count;
                    // The progress total is set to the row count, so each per-order record, built
                    // with idx running from 1 to gyRowsCount, shows its position in the batch.
                    progress = new en_Progress(_progressID, timingCode, "获取数据开始", gyRowsCount, 1, 1, "已获取:" + gyRowsCount.ToString() + "条数据,批量处理中...");
                    DALogCls.SetProgressState(DBLog, progress);

                    for (int i = 0; i < dtGyOrders.Rows.Count; i++)
                    {
                        idx = i + 1;
                        // A DBNull cell becomes an empty string through ToString. Missing keys
                        // therefore reach the builders as empty strings, where they meet the
                        // required-parameter checks.
                        string order_key = dtGyOrders.Rows[i]["order_key"].ToString();
                        string gy_code = dtGyOrders.Rows[i]["code"].ToString();

                        //用于输出信息展示
                        string SellDepot = dtGyOrders.Rows[i]["SellDepot"].ToString().Trim(); //发货机构
                        // SellDepot picks the route below and is also passed to OneAdd_GySell.
                        // MoveType matters only on the store-shipping route, where it picks a
                        // transfer or a store return.
                        string MoveType = dtGyOrders.Rows[i]["MoveType"].ToString().Trim();   //生成区域类型
                        string opJson = "发货机构：" + SellDepot + "";

                        #region 生成F100单据
                        try
                        {
                            // Each order gets a fresh progress record with status 0 that carries
                            // the source code. It is filled in after the builder returns or after
                            // an exception.
                            progress = new en_Progress(_progressID, timingCode, "正在生成", gyRowsCount, idx, 0, "", "", gy_code, "");
                            //配置参数
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gy_code);
                            // Both settings come from the batch parameters and are parsed per
                            // order. A non-numeric value therefore throws inside the try, and
                            // every order fails through the catch instead of the batch stopping.
                            dobj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            dobj.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            // The fixed value 10 is forwarded as issell to the source-order fetch
                            // in both builders.
                            dobj.Set("issell", 10);
                            dobj.Set("SellDepot", SellDepot);
                            dobj.Set("MoveType_Desc", MoveType);

                            //管易发货单转为F100发货类型单
                            CloudDataEntity oneRet = new CloudDataEntity();
                            // Only the exact store-shipping text takes the transfer or
                            // store-return route. Any other value, including the central-warehouse
                            // text, goes to the sell-bill builder, which checks for the
                            // central-warehouse text itself.
                            if (SellDepot == "店铺发货")
                            {
                                opJson = opJson + "，生成：" + MoveType;
                                oneRet = this.OneAdd_GyMoveOrMSell(dobj); //按区域类型，生成跨区调拨或同区调拨（即门店退货类型） 

                            }
                            else
                            {
                                oneRet = this.OneAdd_GySell(dobj, SellDepot);
                            }
                            // The builder's message, the created bill code returned in Data and
                            // the display text are copied onto progress, so the progress row shows
                            // this order's outcome.
                            progress.WorkInfo = oneRet.MessageInfo;
                            progress.ZhxOrder = oneRet.Data;
                            progress.OpJson = opJson;
                            // NowStatus is 1 on success and -1 otherwise, and the reset check
                            // after the try relies on these values. Each pass increments exactly
                            // one of the two counters, so successes plus failures always equal
                            // gyRowsCount.
                            progress.NowStatus = oneRet.Success == true ? 1 : -1;

                            if (oneRet.Success == true)
                            {
                                sucessCount++;
                            }
                            else
                            {
                                faultCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            //处理异常
                            progress.NowStatus = -1;
                            // Any exception raised while building, checking or posting an order
                            // lands here. The order counts as failed, and the exception text is
                            // kept for its progress row.
                            progress.WorkInfo = "生成出错:" + ex.Message;
                            faultCount++;
                        }
                        #endregion

                        //进度状态显示
                        DALogCls.SetProgressState(DBLog, progress);
                        // A failed order, other than one not found or already generated, has its generated-sell mark cleared (sellid empty, ISSell
                        // back to "0"), so the next run picks it up again. Successful orders were
                        // already marked inside their own transaction.
                        if (progress.NowStatus != 1 && progress.WorkInfo != "单据不存在或已生成!")
                        {
                            //若失败，回更F100生成状态
                            DbObject etDbObject = new DbObject();
                            etDbObject.Set("order_key", order_key);
                            etDbObject.Set("gy_code", gy_code);
                            etDbObject.Set("sellid", "");
                            etDbObject.Set("ISSell", "0");
                            // This write sits outside the try, so an exception from it leaves the
                            // loop and GYSellSource altogether.
                            DAGySellData.EditGySellState(db, etDbObject);
                        }
                    }
                    #endregion

                    //结束
                    progress = new en_Progress(_progressID, timingCode, "同步结束", 1, 1, 1, "", "", "", "");
                }
                // With no rows, progress is still the start record created at the top, and only
                // its WorkInfo changes. For example, 10 rows with 8 successes and 2 failures
                // produce a summary listing 10, 8 and 2 in that order.
                if (gyRowsCount == 0)
                {
                    progress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    progress.WorkInfo = "处理完成,本次共获取" + gyRowsCount.ToString() + ",成功" + sucessCount.ToString() + ",失败" + faultCount.ToString();
                }

                // workState 1 is written even when orders failed. The failure count appears only
                // in the message text.
                logMessage.workState = 1;
                logMessage.workMessage = progress.WorkInfo;
                DALogCls.SetLogMessage(DBLog, logMessage);
                DALogCls.SetProgressState(DBLog, progress);

                retDataEntity.Success = true;
                retDataEntity.MessageInfo = "处理完成!";
                // RecordCount carries the number of failures, not the number of rows processed.
                retDataEntity.RecordCount = faultCount;
                retDataEntity.Value = progress.WorkInfo;
            }

            return retDataEntity;
        }
        /// <summary>
        /// 生成F100发货单
        /// </summary>
        /// <param name="dobj"></param>
        private CloudDataEntity OneAdd_GySell(DbObject dobj, string SellDepot)
        {
            // Builds and posts one sell bill for a single source order inside one transaction.
            // Every validation failure rolls back and returns Success false with a message. The
            // method commits, and returns the new bill code in Data, only after the header, style
            // rows, SKU rows, totals, optional transfer, lock-period check, approvals and
            // source-state writeback have all finished.
            CloudDataEntity ret = new CloudDataEntity();
            DAGySell_LD DAGySellData = new DAGySell_LD();

            using (DbBase db = self.GetDbBase())
            {
                // The transaction begins before any read. The source fetch, all inserts, the
                // postings and the state writeback therefore commit or roll back together.
                db.BeginTransaction();

                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                // issell arrives from the caller as 10 and is passed to GetGySell.
                int issell = Convert.ToInt32(dobj.GetString("issell"));

                // These are required-parameter checks using code 301. Post_feeCheck is later
                // forwarded to both detail queries.
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                //1、获取管易发货单
                DbObject GySellMain = DAGySellData.GetGySell(db, order_key, gy_code, issell);
                // No row means the order is missing or no longer matches the issell filter. The
                // caller matches this exact message and skips its state reset, so an order that
                // was already generated keeps its mark.
                if (GySellMain == null || GySellMain.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return ret;
                }
                #region 将管易用户名查找为Gmmas用户编号
                // A mapped local user is required because it becomes the creator, the numbering
                // owner and the approving user of the sell bill.
                if (GySellMain.GetValue("cr_user") == null || string.IsNullOrEmpty(GySellMain.GetValue("cr_user").ToString()))
                {
                    ret.Success = false;
                    ret.MessageInfo = "明远用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return ret;
                }
                //Gmmas用户编号与名称获取
                DASystemFormBill formBill = new DASystemFormBill();
                string cr_user = GySellMain.GetValue("cr_user").ToString();
                string cr_name = GySellMain.GetValue("cr_name").ToString();
                #endregion

                //2、解析管易发货单至F100发货单
                #region 生成发货单单据编号
                string sellid = self.NewId;
                // The readable bill number comes from the sell numbering sequence for cr_user and
                // is tied to the new row id sellid. sell_code is the value the caller receives in
                // Data.
                string sell_code = formBill.GetID(db, EnumFormType.销售, cr_user, sellid);
                // set_date is the business date for the lock-period check and for every sell
                // approval below. Convert.ToDateTime throws on a value that is not a date, and the
                // caller's catch then records the order as failed.
                DateTime set_date = Convert.ToDateTime(GySellMain.GetValue("set_date"));
                string sell_depot = GySellMain.GetString("setdepot_id");  //发货仓库
                string move_depot = GySellMain.GetString("depot_id");     //收货仓库
                #endregion
                #region 生成发货单主表
                // The header copies business fields from the source row, stamps a fixed origin
                // type, and sets every approval, print and status flag to 0.
                var GmmasSellMain = new
                {
                    id = sellid,
                    deleted = 0,              //是否删除：1为删除
                    code = sell_code,         //单据序号
                    bill = GySellMain.GetValue("bill"),
                    selltype = GySellMain.GetValue("selltype"),
                    salestype = GySellMain.GetValue("salestype"),
                    d_type = enum_u_sell_d_type.志华管易,
                    setmerchant_id = GySellMain.GetString("setmerchant_id"),
                    setdepot_id = GySellMain.GetString("setdepot_id"),
                    depot_id = GySellMain.GetString("depot_id"),
                    merchant_id = GySellMain.GetString("merchant_id"),
                    set_date = GySellMain.GetValue("set_date"),
                    get_date = GySellMain.GetValue("get_date"),
                    state_date = self.GetDate,
                    comment = GySellMain.GetValue("comment"),
                    backdate = GySellMain.GetValue("backdate"),
                    state_sure1 = 0,
                    state_sure2 = 0,
                    isfeng = 0,
                    istreasury = 0,
                    state_zf = 0,
                    state_move = 0,
                    isgetsure1 = 0,
                    isgetsure2 = 0,
                    isprint = 0,
                    cr_date = GySellMain.GetValue("cr_date"),
                    cr_user = cr_user,
                    cr_name = cr_name
                };
                // The header is inserted first, so the style and SKU rows can reference sellid
                // through code.
                DAGySellData.AddGySell(db, GmmasSellMain);
                #endregion
                #region 获取单据款式明细
                // Style rows are fetched only after the header insert. If none come back, the
                // rollback also undoes the header insert.
                DbArray GySellStyles = DAGySellData.GetGySellStyle(db, order_key, gy_code, Post_feeCheck);
                if (GySellStyles == null || GySellStyles.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return ret;
                }
                // Maps each source style_id to the newly generated style-row id, so the SKU rows
                // below can point at their style row through mstyle_id.
                DbObject sellstyle_newids = new DbObject();
                foreach (DbObject dobj_gysell in GySellStyles)
                {
                    string sstyle_id = self.NewId;
                    sellstyle_newids.Set(dobj_gysell.GetString("style_id"), sstyle_id);
                    var sstyle = new
                    {
                        id = sstyle_id,//款式ID
                        code = sellid,//单据行ID
                        boxid = "L"+ dobj_gysell.GetString("boxid").PadLeft(5, '0'),
                        style_id = dobj_gysell.GetValue("style_id"),
                        nums = dobj_gysell.GetValue("nums"),
                        j_cost = dobj_gysell.GetValue("j_cost"),
                        j_price = dobj_gysell.GetValue("j_price"),
                        x_price = dobj_gysell.GetValue("x_price"),
                        discount = dobj_gysell.GetValue("discount"),
                        s_price = dobj_gysell.GetValue("s_price"),
                        comment = dobj_gysell.GetValue("comment"),
                    };
                    DAGySellData.AddGySellStyle(db, sstyle);
                }
                #endregion
                #region 发货单Sku明细构建生成
                // Missing SKU rows also roll back the header and style rows inserted above.
                DbArray GySellSkus = DAGySellData.GetGySellSku(db, order_key, gy_code, Post_feeCheck);
                if (GySellSkus == null || GySellSkus.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return ret;
                }
                foreach (DbObject dobj_gysell in GySellSkus)
                {
                    var ssub = new
                    {
                        id = self.NewId,
                        code = sellid,
                        mstyle_id = sellstyle_newids.GetValue(dobj_gysell.GetString("style_id")),
                        clothing_id = dobj_gysell.GetValue("clothing_id"),
                        nums = dobj_gysell.GetValue("nums"),
                        j_cost = dobj_gysell.GetValue("j_cost"),
                        j_price = dobj_gysell.GetValue("j_price"),
                        x_price = dobj_gysell.GetValue("x_price"),
                        discount = dobj_gysell.GetValue("discount"),
                        s_price = dobj_gysell.GetValue("s_price"),
                        comment = dobj_gysell.GetValue("comment"),
                    };
                    DAGySellData.AddGySellSub(db, ssub);
                }
                #endregion
                #region 发货单数量同步更新
                // Totals are read for sellid after all detail rows exist and are then written onto
                // the header, so this step has to follow the SKU loop.
                DbObject Summany = DAGySellData.GetGySellSummany(db, sellid);
                var _Summany = new
                {
                    znums = Summany.GetValue("znums"),
                    spsums = Summany.GetValue("spsums"),
                    jcsums = Summany.GetValue("jcsums"),
                    xpsums = Summany.GetValue("xpsums"),
                    jpsums = Summany.GetValue("jpsums")
                };
                DAGySellData.UpdateGySummany(db, _Summany, sellid);
                #endregion

                //3、仓间调拨单解析（发货仓库不够发生成调拨单）
                string move_code = "", moveid = ""; int iSellCZ = 0; //iSellCZ标志：0未判断，1需生成仓间调拨单，-1该单已取消，不能生成仓间调拨单
                #region 仓间调拨单解析（发货仓不够发生成调拨单）
                // Transfer handling applies only to central-warehouse shipping. ExistsMove is
                // asked about the sell bill just written. When it returns true,
                // ExistsSetdepotBankName decides between building a transfer (iSellCZ 1) and only
                // noting the shortfall on the sell bill (iSellCZ -1). For any other depot text, or
                // when ExistsMove returns false, iSellCZ stays 0 and move_code stays empty.
                if (SellDepot == "总仓发货")
                {
                    if (DAGySellData.ExistsMove(db, sellid))
                    {
                        //若发货仓库的巡回调拨仓不存在，该单据不能自动生成仓间调拨单
                        if (DAGySellData.ExistsSetdepotBankName(db, sell_depot))
                        {
                            iSellCZ = 1;
                            moveid = self.NewId;
                            //生成调拨单编号
                            move_code = formBill.GetID(db, EnumFormType.调拨, self.UserId, moveid);
                            #region 调拨单主表数据
                            string moveComment = "发货单[" + sell_code + "]库存不足,自动生成仓间调拨单";
                            // The transfer header data is fetched by sellid, so it reflects the
                            // sell header inserted earlier in this same transaction.
                            DbObject sellMoveMain = DAGySellData.GetMoveSellMain(db, sellid);
                            if (sellMoveMain == null || sellMoveMain.Count <= 0)
                            {
                                ret.Success = false;
                                ret.MessageInfo = "发货单需要生成总仓调拨单主表数据获取失败!";
                                db.Rollback();
                                return ret;
                            }
                            // get_date repeats set_date, tagtype repeats selltype, and sellcode
                            // links the transfer back to the sell bill's readable number.
                            var uMMoveMain = new
                            {
                                id = moveid,
                                deleted = 0,
                                code = move_code,
                                sellcode = sell_code,
                                bill = sellMoveMain.GetValue("bill"),
                                selltype = sellMoveMain.GetValue("selltype"),
                                salestype = sellMoveMain.GetValue("salestype"),
                                tagtype = sellMoveMain.GetValue("selltype"),
                                d_type = enum_u_move_d_type.志华管易,
                                setmerchant_id = sellMoveMain.GetValue("setmerchant_id"),
                                setdepot_id = sellMoveMain.GetValue("setdepot_id"),
                                merchant_id = sellMoveMain.GetString("merchant_id"),
                                depot_id = sellMoveMain.GetValue("depot_id"),
                                set_date = sellMoveMain.GetValue("set_date"),
                                get_date = sellMoveMain.GetValue("set_date"),
                                state_date = self.GetDate,
                                comment = moveComment,
                                state_sure1 = 0,
                                state_sure2 = 0,
                                isgetSure1 = 0,
                                isgetSure2 = 0,
                                state_move = 0,
                                ObjsGetFirst_date = self.GetDate,   //第1次：转入仓库发送商品给业务员日期
                                cr_user = cr_user,
                                cr_name = cr_name
                            };
                            self.TableInsert(db, "u_move", uMMoveMain);
                            #endregion
                            #region 调拨单款式明细生成
                            // Each transfer style row comes back with the quantity to move
                            // (dbnum), the sell quantity and the stock quantity. All three are
                            // written into that row's comment text.
                            DbArray moveStyle = DAGySellData.GetMoveSellStyle(db, sellid);
                            DbObject movestyle_newids = new DbObject();
                            int iStyleCount = 1;
                            if (moveStyle == null || moveStyle.Count <= 0)
                            {
                                ret.Success = false;
                                ret.MessageInfo = "发货单需要生成总仓调拨单款式数据获取失败!";
                                db.Rollback();
                                return ret;
                            }
                            foreach (DbObject dobj_move in moveStyle)
                            {
                                string mstyle_id = self.NewId;
                                movestyle_newids.Set(dobj_move.GetString("style_id"), mstyle_id);
                                // iStyleCount produces consecutive box numbers: the first style
                                // gets L00001, the second L00002 and the tenth L00010.
                                var mStyle = new
                                {
                                    id = mstyle_id,
                                    code = moveid,
                                    boxid = "L" + iStyleCount.ToString().PadLeft(5, '0'), //每个款式的箱号都为:"1"，不满足存储规则，故用【款式行号】代替箱号
                                    style_id = dobj_move.GetString("style_id"),
                                    nums = dobj_move.GetInt32("dbnum"),
                                    j_cost = dobj_move.GetValue("j_cost"),
                                    j_price = dobj_move.GetValue("j_price"),
                                    x_price = dobj_move.GetValue("x_price"),
                                    s_price = dobj_move.GetValue("s_price"),
                                    discount = dobj_move.GetValue("discount"),
                                    comment = "需要发货数量:" + dobj_move.GetString("sell_nums") + ",当前库存数量:" + dobj_move.GetString("stock_nums") + ",需要调拨数量:" + dobj_move.GetString("dbnum"),
                                };
                                self.TableInsert(db, "u_movestyle", mStyle);
                                iStyleCount++;
                            }
                            #endregion
                            #region 调拨单款式明细汇总生成
                            DbArray moveSku = DAGySellData.GetMoveSellSku(db, sellid);
                            if (moveSku == null || moveSku.Count <= 0)
                            {
                                ret.Success = false;
                                ret.MessageInfo = "发货单需要生成总仓调拨单SKU数据获取失败!";
                                db.Rollback();
                                return ret;
                            }
                            foreach (DbObject dobj_movesku in moveSku)
                            {
                                var mSku = new
                                {
                                    id = self.NewId,
                                    code = moveid,
                                    mstyle_id = movestyle_newids.GetValue(dobj_movesku.GetString("style_id")),
                                    clothing_id = dobj_movesku.GetString("clothing_id"),
                                    nums = dobj_movesku.GetInt32("dbnum"),
                                    j_cost = dobj_movesku.GetValue("j_cost"),
                                    j_price = dobj_movesku.GetValue("j_price"),
                                    x_price = dobj_movesku.GetValue("x_price"),
                                    s_price = dobj_movesku.GetValue("s_price"),
                                    discount = dobj_movesku.GetValue("discount"),
                                    comment = "需要发货数量:" + dobj_movesku.GetString("sell_nums") + ",当前库存数量:" + dobj_movesku.GetString("stock_nums") + ",需要调拨数量:" + dobj_movesku.GetString("dbnum"),
                                };
                                self.TableInsert(db, "u_movesub", mSku);
                            }
                            #endregion
                            #region 调拨单数量更新
                            // Transfer totals are read for moveid only after all transfer style
                            // and SKU rows are inserted, and are then written onto the transfer
                            // header.
                            DbObject moveSummany = DAGySellData.GetMoveSummany(db, moveid);
                            var _moveSummany = new
                            {
                                znums = moveSummany.GetValue("znums"),
                                spsums = moveSummany.GetValue("spsums"),
                                jcsums = moveSummany.GetValue("jcsums"),
                                xpsums = moveSummany.GetValue("xpsums"),
                                jpsums = moveSummany.GetValue("jpsums"),
                            };
                            DAGySellData.UpdateMoveSummany(db, _moveSummany, moveid);
                            #endregion
                            #region 重置调拨单价格
                            // Transfer prices are refreshed after the totals are stored. The
                            // refresh receives the open db, so it runs inside the same
                            // transaction.
                            BLStylePriceRefreshPublic BLStylePriceRefreshPublicCls = new BLStylePriceRefreshPublic(self.Params);
                            BLStylePriceRefreshPublicCls.RefreshPricePublic(db, moveid, enumux_refresh_style_price_type.仓调拨);
                            #endregion
                            #region 调拨单审核登帐
                            // The transfer is approved and posted as cr_user in four steps: header
                            // approval, header posting, receipt approval, receipt posting. Each
                            // step gets a fresh BLFormSureDomain on the same db and uses the
                            // current time rather than set_date. If any step throws, the commit is
                            // never reached and the exception goes to the caller's catch.
                            CloudParamEntity paramsEntity = new CloudParamEntity();
                            paramsEntity.UserId = cr_user;
                            paramsEntity.UserName = cr_name;
                            paramsEntity.Set("id", moveid);
                            BLFormSureDomain blSd = new BLFormSureDomain(paramsEntity, db);
                            blSd.ChkSureMove(EnumFormSureType.主表审核, moveid, DateTime.Now, moveComment);
                            blSd = new BLFormSureDomain(paramsEntity, db);
                            blSd.ChkSureMove(EnumFormSureType.主表登帐, moveid, DateTime.Now, moveComment);

                            //审核收发货单
                            blSd = new BLFormSureDomain(paramsEntity, db);
                            blSd.ChkSureMove(EnumFormSureType.收货单审核, moveid, DateTime.Now, moveComment);
                            //登帐收发货单
                            blSd = new BLFormSureDomain(paramsEntity, db);
                            blSd.ChkSureMove(EnumFormSureType.收货单登帐, moveid, DateTime.Now, moveComment);
                            #endregion
                        }
                        else
                        {
                            // ExistsSetdepotBankName returned false, so no transfer is written.
                            // The sell bill is still created and posted, and -1 only changes the
                            // note written back below.
                            iSellCZ = -1;
                        }
                    }
                }
                #endregion

                //4、锁帐期检测
                CloudParamEntity cloudParams = new CloudParamEntity();
                // The lock-period check receives the shipping depot and set_date. It runs after
                // every row, including any posted transfer, has been written, and before the sell
                // bill is approved.
                cloudParams.UserId = cr_user;
                cloudParams.UserName = cr_name;
                cloudParams.Set("id", sellid);
                BLFormCheckCommon formCheckCommon = new BLFormCheckCommon(cloudParams);
                formCheckCommon.CheckLockzmDate(db, sell_depot, set_date);

                #region 回更发货单仓间调拨信息
                // Writes cz_code and a comment onto the sell bill. For iSellCZ 1, the comment
                // contains the transfer number in brackets. For -1, cz_code is empty and the
                // comment states that no automatic transfer was made.
                if (iSellCZ != 0)
                {
                    DbObject czObj = new DbObject();
                    czObj.Set("id", sellid);
                    czObj.Set("cz_code", move_code);
                    if (iSellCZ == 1)
                    {
                        czObj.Set("comment", " 库存不足,自动产生调拨单[" + move_code + "]至此仓");
                    }
                    else
                    {
                        czObj.Set("comment", " 库存不足,但发货仓店对应的调拨仓未设置,不生成成品仓库至此仓的自动调拨单!");
                    }
                    DAGySellData.EditSell_CZ(db, czObj);
                }
                #endregion

                //5、发货单审核登帐
                CloudParamEntity cloudParam = new CloudParamEntity();
                // Sell approval and posting run as cr_user with set_date as the business date, in
                // the fixed order header approval, header posting, receipt approval, receipt
                // posting. The two receipt steps use ChkSureSellGet.
                cloudParam.UserId = cr_user;
                cloudParam.UserName = cr_name;
                cloudParam.Set("id", sellid);
                //审核发货单
                BLFormSureDomain blFD = new BLFormSureDomain(cloudParam, db);
                blFD.ChkSureSell(EnumFormSureType.主表审核, sellid, set_date, "管易发货单自动审核");
                //登帐发货单
                blFD = new BLFormSureDomain(cloudParam, db);
                blFD.ChkSureSell(EnumFormSureType.主表登帐, sellid, set_date, "管易发货单自动登帐");
                //审核收发货单
                blFD = new BLFormSureDomain(cloudParam, db);
                blFD.ChkSureSellGet(EnumFormSureType.收货单审核, sellid, set_date, "管易发货收货单自动审核");
                //登帐收发货单
                blFD = new BLFormSureDomain(cloudParam, db);
                blFD.ChkSureSellGet(EnumFormSureType.收货单登帐, sellid, set_date, "管易发货收货单自动登帐");

                #region 回更F100生成状态
                // Marks the source order as generated: ISSell becomes 1, the sellid column
                // receives the readable sell_code, and moveid receives move_code. ismove is 1 when
                // a transfer was built and -2 when move_code is empty. The write is part of the
                // transaction, so a rollback leaves the source order unmarked.
                DbObject fObj = new DbObject();
                fObj.Set("order_key", order_key);
                fObj.Set("gy_code", gy_code);
                fObj.Set("sellid", sell_code);
                fObj.Set("ISSell", "1");
                fObj.Set("moveid", move_code);
                fObj.Set("ismove", string.IsNullOrEmpty(move_code) ? "-2" : "1");//更新调拨状态
                DAGySellData.EditGyMoveSellState(db, fObj);
                #endregion

                ret.Data = sell_code;
                ret.MessageInfo = "发货单生成成功!";
                ret.Success = true;
                // The commit is reached only after every step has succeeded. Every early return
                // above rolls back first.
                db.Commit();
            }

            return ret;
        }
        /// <summary>
        /// 生成F100转运调拨单或门店退货单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GyMoveOrMSell(DbObject dobj)
        {
            // Builds and posts one bill for a store-shipped source order, either a same-area
            // transfer or a store return depending on MoveType, inside one transaction. It follows
            // the same header, style, SKU, totals, lock-check, approval and writeback sequence as
            // OneAdd_GySell, without any extra stock transfer.
            CloudDataEntity ret = new CloudDataEntity();
            DAGySell_LD DAGySellData = new DAGySell_LD();

            using (DbBase db = self.GetDbBase())
            {
                db.BeginTransaction();
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = Convert.ToInt32(dobj.GetString("issell"));
                string SellDepot = dobj.GetString("SellDepot");         //用于输出信息展示
                string MoveType = dobj.GetString("MoveType_Desc");      //用于输出信息展示
                // Only the exact same-area text gives move_Type 0, a transfer. Any other text,
                // including an empty one, gives 1, a store return.
                int move_Type = MoveType == "同区调拨" ? 0 : 1;

                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                //1、获取管易发货单
                DbObject GyMoveMSell = DAGySellData.GetGyMoveOrMSell(db, order_key, gy_code, issell);
                // This is the same not-found message as in the sell builder, so the caller skips
                // its state reset here too.
                if (GyMoveMSell == null || GyMoveMSell.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return ret;
                }
                #region 将管易用户名查找为Gmmas用户编号
                if (GyMoveMSell.GetValue("cr_user") == null || string.IsNullOrEmpty(GyMoveMSell.GetValue("cr_user").ToString()))
                {
                    ret.Success = false;
                    ret.MessageInfo = "明远用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return ret;
                }
                //Gmmas用户编号与名称获取
                DASystemFormBill formBill = new DASystemFormBill();
                string cr_user = GyMoveMSell.GetValue("cr_user").ToString();
                string cr_name = GyMoveMSell.GetValue("cr_name").ToString();
                #endregion

                //2、解析管易发货单至F100发货类型单
                #region 生成发货单单据编号
                string sellid = self.NewId;
                // move_Type picks both the numbering sequence and the table family. 0 uses the
                // transfer sequence with u_move, u_movestyle and u_movesub; 1 uses the
                // store-return sequence with u_msell, u_msellstyle and u_msellsub. The style and
                // sub table names are built by adding suffixes to the header name.
                string sell_code = formBill.GetID(db, move_Type == 0 ? EnumFormType.调拨 : EnumFormType.门店退货, cr_user, sellid);
                string sellstylepname = move_Type == 0 ? "u_move" : "u_msell";
                string sellstylename = sellstylepname + "style";
                string sellstylesub = sellstylepname + "sub";
                DateTime set_date = Convert.ToDateTime(GyMoveMSell.GetValue("set_date"));
                string sell_depot = GyMoveMSell.GetString("setdepot_id");  //发货仓库
                string move_depot = GyMoveMSell.GetString("depot_id");     //收货仓库
                #endregion
                #region 生成发货类型单主表数据
                // Unlike in the sell builder, d_type is copied from the source row instead of
                // being a fixed value.
                var GmmasSellMain = new
                {
                    id = sellid,
                    deleted = 0,              //是否删除：1为删除
                    code = sell_code,         //单据序号
                    bill = GyMoveMSell.GetValue("bill"),
                    selltype = GyMoveMSell.GetValue("selltype"),
                    salestype = GyMoveMSell.GetValue("salestype"),
                    d_type = GyMoveMSell.GetValue("d_type"),
                    setmerchant_id = GyMoveMSell.GetString("setmerchant_id"),
                    setdepot_id = GyMoveMSell.GetString("setdepot_id"),
                    depot_id = GyMoveMSell.GetString("depot_id"),
                    merchant_id = GyMoveMSell.GetString("merchant_id"),
                    set_date = GyMoveMSell.GetValue("set_date"),
                    get_date = GyMoveMSell.GetValue("get_date"),
                    state_date = self.GetDate,
                    comment = GyMoveMSell.GetValue("comment"),
                    backdate = GyMoveMSell.GetValue("backdate"),
                    state_sure1 = 0,
                    state_sure2 = 0,
                    isfeng = 0,
                    istreasury = 0,
                    state_zf = 0,
                    state_move = 0,
                    isgetsure1 = 0,
                    isgetsure2 = 0,
                    isprint = 0,
                    cr_date = GyMoveMSell.GetValue("cr_date"),
                    cr_user = cr_user,
                    cr_name = cr_name
                };
                DAGySellData.AddMoveMSell(db, sellstylepname, GmmasSellMain);
                #endregion
                #region 获取款式明细
                DbArray GySellStyles = DAGySellData.GetGyMSellStyle(db, order_key, gy_code, Post_feeCheck);
                if (GySellStyles == null || GySellStyles.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return ret;
                }
                DbObject sellstyle_newids = new DbObject();
                foreach (DbObject dobj_gysell in GySellStyles)
                {
                    string sstyle_id = self.NewId;
                    sellstyle_newids.Set(dobj_gysell.GetString("style_id"), sstyle_id);
                    // p3_price, p3_rate and p3_zhe copy x_price, discount and s_price from the
                    // same source row, so each row holds both sets of price fields with equal
                    // values.
                    var sstyle = new
                    {
                        id = sstyle_id,//款式ID
                        code = sellid,//单据行ID
                        boxid = "L" + dobj_gysell.GetString("boxid").PadLeft(5, '0'),
                        style_id = dobj_gysell.GetValue("style_id"),
                        nums = dobj_gysell.GetValue("nums"),
                        j_cost = dobj_gysell.GetValue("j_cost"),
                        j_price = dobj_gysell.GetValue("j_price"),
                        x_price = dobj_gysell.GetValue("x_price"),
                        discount = dobj_gysell.GetValue("discount"),
                        s_price = dobj_gysell.GetValue("s_price"),
                        p3_price = dobj_gysell.GetValue("x_price"),
                        p3_rate = dobj_gysell.GetValue("discount"),
                        p3_zhe = dobj_gysell.GetValue("s_price"),
                        comment = dobj_gysell.GetValue("comment"),
                    };
                    DAGySellData.AddMoveMSellStyle(db, sellstylename, sstyle);
                }
                #endregion
                #region 发货类型单Sku明细构建生成
                DbArray GySellSkus = DAGySellData.GetGyMSellSku(db, order_key, gy_code, Post_feeCheck);
                if (GySellSkus == null || GySellSkus.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return ret;
                }
                foreach (DbObject dobj_gysell in GySellSkus)
                {
                    var ssub = new
                    {
                        id = self.NewId,
                        code = sellid,
                        mstyle_id = sellstyle_newids.GetValue(dobj_gysell.GetString("style_id")),
                        clothing_id = dobj_gysell.GetValue("clothing_id"),
                        nums = dobj_gysell.GetValue("nums"),
                        j_cost = dobj_gysell.GetValue("j_cost"),
                        j_price = dobj_gysell.GetValue("j_price"),
                        x_price = dobj_gysell.GetValue("x_price"),
                        discount = dobj_gysell.GetValue("discount"),
                        s_price = dobj_gysell.GetValue("s_price"),
                        p3_price = dobj_gysell.GetValue("x_price"),
                        p3_rate = dobj_gysell.GetValue("discount"),
                        p3_zhe = dobj_gysell.GetValue("s_price"),
                        comment = dobj_gysell.GetValue("comment"),
                    };
                    DAGySellData.AddMoveMSellSub(db, sellstylesub, ssub);
                }
                #endregion
                #region 发货类型单数量同步更新
                // Totals are read for sellid from the chosen sub table. Before the header update,
                // p3sums repeats xpsums and ysums repeats spsums.
                DbObject Summany = DAGySellData.GetMoveMSellSummany(db, sellstylesub, sellid);
                var _Summany = new
                {
                    znums = Summany.GetValue("znums"),
                    spsums = Summany.GetValue("spsums"),
                    jcsums = Summany.GetValue("jcsums"),
                    xpsums = Summany.GetValue("xpsums"),
                    jpsums = Summany.GetValue("jpsums"),
                    p3sums = Summany.GetValue("xpsums"),
                    ysums = Summany.GetValue("spsums")
                };
                DAGySellData.UpdateMoveMSellSummany(db, sellstylepname, _Summany, sellid);
                #endregion

                //3、锁帐期检测
                CloudParamEntity cloudParams = new CloudParamEntity();
                cloudParams.UserId = cr_user;
                cloudParams.UserName = cr_name;
                cloudParams.Set("id", sellid);
                BLFormCheckCommon formCheckCommon = new BLFormCheckCommon(cloudParams);
                // The lock-period check covers the shipping depot and set_date. It runs after all
                // rows are written and before any approval.
                formCheckCommon.CheckLockzmDate(db, sell_depot, set_date);

                //4、发货类型单审核登帐
                CloudParamEntity cloudParam = new CloudParamEntity();
                cloudParam.UserId = cr_user;
                cloudParam.UserName = cr_name;
                cloudParam.Set("id", sellid);
                // move_Type 0 runs the transfer approval methods, ChkSureMove and ChkSureMoveGet;
                // 1 runs the store-return ones, ChkSureMoveSell and ChkSureMoveSellGet. Both paths
                // use set_date and the order header approval, header posting, receipt approval,
                // receipt posting.
                if (move_Type == 0)
                {
                    #region 审核登帐同区调拨单
                    //审核发货类型单
                    BLFormSureDomain blFD = new BLFormSureDomain(cloudParam, db);
                    blFD.ChkSureMove(EnumFormSureType.主表审核, sellid, set_date, "管易同区调拨发货单自动审核");
                    //登帐发货类型单
                    blFD = new BLFormSureDomain(cloudParam, db);
                    blFD.ChkSureMove(EnumFormSureType.主表登帐, sellid, set_date, "管易同区调拨发货单自动登帐");

                    //审核收发货类型单
                    blFD = new BLFormSureDomain(cloudParam, db);
                    blFD.ChkSureMoveGet(EnumFormSureType.收货单审核, sellid, set_date, "管易同区调拨收货单自动审核");
                    //登帐收发货类型单
                    blFD = new BLFormSureDomain(cloudParam, db);
                    blFD.ChkSureMoveGet(EnumFormSureType.收货单登帐, sellid, set_date, "管易同区调拨收货单自动登帐");
                    #endregion
                }
                else
                {
                    #region 审核登帐门店退货单
                    //审核发货类型单
                    BLFormSureDomain blFD = new BLFormSureDomain(cloudParam, db);
                    blFD.ChkSureMoveSell(EnumFormSureType.主表审核, sellid, set_date, "管易跨区调拨发货单自动审核");
                    //登帐发货类型单
                    blFD = new BLFormSureDomain(cloudParam, db);
                    blFD.ChkSureMoveSell(EnumFormSureType.主表登帐, sellid, set_date, "管易跨区调拨发货单自动登帐");

                    //审核收发货类型单
                    blFD = new BLFormSureDomain(cloudParam, db);
                    blFD.ChkSureMoveSellGet(EnumFormSureType.收货单审核, sellid, set_date, "管易跨区调拨收货单自动审核");
                    //登帐收发货类型单
                    blFD = new BLFormSureDomain(cloudParam, db);
                    blFD.ChkSureMoveSellGet(EnumFormSureType.收货单登帐, sellid, set_date, "管易跨区调拨收货单自动登帐");
                    #endregion
                }

                #region 回更F100生成状态
                // This writeback differs from the sell builder: sellid is cleared, ISSell becomes
                // -2, and the new bill's readable code goes into moveid with ismove 1.
                DbObject fObj = new DbObject();
                fObj.Set("order_key", order_key);
                fObj.Set("gy_code", gy_code);
                fObj.Set("sellid", "");
                fObj.Set("ISSell", "-2");   //-2标志该单已生成调拨或门店退货的反向发货单
                fObj.Set("moveid", sell_code);//发货单
                fObj.Set("ismove", "1");//更新调拨状态
                DAGySellData.EditGyMSellState(db, fObj);
                #endregion

                ret.Data = sell_code;
                // The message starts with the MoveType text, so the progress row shows which kind
                // of bill was created.
                ret.MessageInfo = MoveType + "调拨单生成成功!";
                ret.Success = true;
                db.Commit();
            }

            return ret;
        }
        #endregion
    }
}
