/*
 * Turns the source order rows returned by Sel_GYSellSource into shipping documents and runs their
 * confirmation steps. GYSellSource walks the rows one by one. It sends each row to OneAdd_GyMSell
 * when its SellDepot is "店铺发货" and to OneAdd_GySell otherwise, then records per-row progress and
 * tallies and resets the row's state when generation fails. Each generator opens its own
 * connection and transaction. It inserts a header with zero totals, then style rows, then SKU rows
 * linked to the style rows by style_id, recomputes the header totals, runs the confirmation
 * sequence and marks the source row before committing. OneAdd_GySell can also build and confirm a
 * warehouse transfer, and writes barcode rows through a separate label connection.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public.BusinessLogic.system;
using CALNOTO.GyDataSync.DataAccess;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// GYSellSource is the only public method; the two private generators are called once per
    /// source row and each returns a CloudDataEntity whose Success, MessageInfo and Data drive the
    /// caller's progress entry.
    /// </summary>
    [ApiAttr("管易发货单生成F100发货单业务处理")]
    public class BLGySell_CYMELIN : BaseBusiness
    {
        /// <summary>
        /// 批量生成发货信息
        /// </summary>
        public CloudDataEntity GYSellSource()
        {
            // Batch result; Success is set true at the end whatever the per-row outcomes, so
            // callers read the failure count from RecordCount and the summary text from Value.
            CloudDataEntity entry = new CloudDataEntity();
            DAGySell_CYMELIN da = new DAGySell_CYMELIN();
            DALog da_log = new DALog();
            // This connection only reads the source rows and resets failed rows; each generator
            // opens its own connection with its own transaction, so the reset here runs outside
            // the generator's rolled-back work.
            using (DbBase db = self.GetDbBase())
            {
                DbLog dbLog = self.GetDbLog();
                string mtitle = "203发货单生成-星河";
                // The same ProgressID is reused in every log and progress entry of this run, tying
                // them together.
                string progressId = self.Get("ProgressID").Value;
                string msg = mtitle;
                // The log entry is written once at the start and again at the end, then carrying
                // workState 1 and the summary text.
                en_LogMessage log = new en_LogMessage(msg, progressId, mtitle, 1, "开始处理");
                en_Progress progress = new en_Progress(progressId, mtitle, "获取检查开始", 1, 0, 1, "获取检查开始");
                da_log.SetLogMessage(dbLog, log);
                da_log.SetProgressState(dbLog, progress);
                // tcount is the number of rows read, scount and fcount count successes and
                // failures, and ncount is the 1-based position of the current row.
                int tcount = 0;
                int scount = 0;
                int fcount = 0;
                int ncount = 0;
                // A null or empty table skips the loop, leaving tcount at 0 and the initial
                // progress object in place for the final message.
                DataTable dt = da.Sel_GYSellSource(db);
                if (dt != null && dt.Rows.Count > 0)
                {
                    //总记录数
                    tcount = dt.Rows.Count;
                    // The total is reported before the loop starts, so a watcher sees the row
                    // count even if the first row takes long.
                    progress = new en_Progress(progressId, mtitle, "获取数据开始", tcount, 1, 1, "已获取:" + tcount.ToString() + "条数据,批量处理中...");
                    da_log.SetProgressState(dbLog, progress);
                    // Rows are handled independently: a failed result or an exception on one row
                    // is counted and the loop moves on to the next.
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        ncount = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string gy_code = dt.Rows[i]["code"].ToString();
                        // Trim matters because the depot value is compared below by exact string.
                        string depotId = dt.Rows[i]["SellDepot"].ToString().Trim();
                        string movetype = dt.Rows[i]["MoveType"].ToString().Trim();
                        // op goes into the progress entry; for shop shipments the move type is
                        // appended to it.
                        string op = "发货机构：" + depotId;
                        try
                        {
                            // A fresh progress object per row carries the total and the current
                            // position, for example row 3 of 10 gives 10 and 3, plus gy_code for
                            // display.
                            progress = new en_Progress(progressId, mtitle, "正在生成", tcount, ncount, 0, "", "", gy_code, "");
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gy_code);
                            // The settings are read and converted for each row, so a non-numeric
                            // setting throws inside the try and makes every row fail instead of
                            // stopping the batch.
                            dobj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            dobj.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            // issell 10 is passed through to the generators, which hand it to the
                            // source-row lookup.
                            dobj.Set("issell", 10);
                            CloudDataEntity entity = new CloudDataEntity();
                            // Only the exact value "店铺发货" goes to the cross-region generator; any
                            // other value, including "总仓发货", goes to OneAdd_GySell, which receives
                            // depotId as SellDepot.
                            if (depotId == "店铺发货") //跨区发货
                            {
                                op += "，生成：" + movetype;
                                entity = OneAdd_GyMSell(dobj, depotId);
                            }
                            else//生成发货单
                            {
                                entity = OneAdd_GySell(dobj, depotId);
                            }
                            // The generator's message and document code are copied for display,
                            // and status becomes 1 on success or -1 otherwise.
                            progress.WorkInfo = entity.MessageInfo;
                            progress.ZhxOrder = entity.Data;
                            progress.OpJson = op;
                            progress.NowStatus = entity.Success ? 1 : -1;
                            if (entity.Success)
                                scount++;
                            else
                                fcount++;
                        }
                        catch (Exception ex)
                        {
                            // An exception from either generator lands here; its WorkInfo starts
                            // with "生成出错:", so the reset below always runs for it.
                            progress.NowStatus = -1;
                            progress.WorkInfo = "生成出错:" + ex.Message;
                            fcount++;
                        }
                        // Progress is saved before the reset, so the stored entry reflects the
                        // generation outcome.
                        da_log.SetProgressState(dbLog, progress);
                        //生成不成功删除管易表的发货单号数据
                        if (progress.NowStatus != 1 && progress.WorkInfo != "单据不存在或已生成!")
                        {
                            // Failed rows get sellid cleared and ISSell "0". A row whose message
                            // is "单据不存在或已生成!" is not reset, because the generator found no row for
                            // its order_key, gy_code and issell 10, and its state is left as it
                            // was.
                            DbObject mobj = new DbObject();
                            mobj.Set("order_key", order_key);
                            mobj.Set("gy_code", gy_code);
                            mobj.Set("sellid", "");
                            mobj.Set("ISSell", "0");
                            da.EditGySellState(db, mobj);
                        }
                    }
                    //更新进度
                    progress = new en_Progress(progressId, mtitle, "同步结束", 1, 1, 1, "", "", "", "");
                }
                // With no rows, progress is still the initial "获取检查开始" object, so the summary text
                // lands on it. Example: 5 rows with 4 successes give "处理完成,本次共获取5,成功4,失败1".
                if (tcount == 0)
                    progress.WorkInfo = "处理结束：未检测到任何有效数据";
                else
                    progress.WorkInfo = "处理完成,本次共获取" + tcount.ToString() + ",成功" + scount.ToString() + ",失败" + fcount.ToString();

                // The closing log and progress writes run even when nothing was read.
                log.workState = 1;
                log.workMessage = progress.WorkInfo;
                da_log.SetLogMessage(dbLog, log);
                da_log.SetProgressState(dbLog, progress);
                entry.Success = true;
                entry.MessageInfo = "处理完成!";
                // RecordCount carries the failure count, not the total; in the example above it is
                // 1.
                entry.RecordCount = fcount;
                entry.Value = progress.WorkInfo;
            }
            return entry;
        }

        /// <summary>
        /// 生成一条发货信息
        /// </summary>
        /// <param name="dobj">单据主键和管易表状态</param>
        private CloudDataEntity OneAdd_GySell(DbObject dobj, string SellDepot)
        {
            // Returns Success false with a message when data is missing, or Success true with Data
            // set to the new sell code after Commit; exceptions from called methods propagate to
            // GYSellSource without a Commit.
            CloudDataEntity entry = new CloudDataEntity();
            DAGySell_CYMELIN da = new DAGySell_CYMELIN();
            using (DbBase db = self.GetDbBase())
            {
                // The transaction starts before the checks, so every early return below calls
                // Rollback before leaving.
                db.BeginTransaction();
                //参数检查
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                // The caller stored these values as ints; they are read back as strings and
                // converted again.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = Convert.ToInt32(dobj.GetString("issell"));
                self.CheckStringParams("管易单据order_key", order_key);
                self.CheckStringParams("管易单据gy_code", gy_code);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate);
                //单据信息
                DbObject mobj = da.GetGySell(db, order_key, gy_code, issell);
                if (mobj == null || mobj.Count == 0)
                {
                    entry.Success = false;
                    entry.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return entry;
                }
                // The source row's cr_user becomes the creating user of the sell and the user of
                // every confirmation step; an empty value stops generation before any insert.
                if (mobj.GetValue("cr_user") == null || string.IsNullOrEmpty(mobj.GetValue("cr_user").ToString()))
                {
                    entry.Success = false;
                    entry.MessageInfo = "星河用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return entry;
                }
                DASystemFormBill dabill = new DASystemFormBill();
                string userid = mobj.GetValue("cr_user").ToString();
                string username = mobj.GetValue("cr_name").ToString();
                // The row id is created first and passed to GetID, which returns the document code
                // for the 发货单 form type; the id links detail rows, the code goes into messages and
                // back to the caller.
                string gsell_id = self.NewId;
                string code = dabill.GetID(db, EnumFormType.发货单, userid, gsell_id);
                DateTime set_date = Convert.ToDateTime(mobj.GetValue("set_date"));
                string setdepot_id = mobj.GetString("setdepot_id");
                string depot_id = mobj.GetString("depot_id");

                // The header is inserted with all totals at zero; they are replaced by the totals
                // step after the SKU rows, so the header must exist before the details and the
                // totals must be computed after them.
                DbObject gs_dobj = new DbObject();
                gs_dobj.Set("id", gsell_id);
                gs_dobj.Set("stype", 0); //单据类型(0发货,1退货,2订货)
                gs_dobj.Set("code", code);
                gs_dobj.Set("bill", mobj.GetValue("bill"));
                gs_dobj.Set("selltype", mobj.GetValue("selltype"));
                gs_dobj.Set("salestype", mobj.GetValue("salestype"));
                gs_dobj.Set("ptype", enum_u_sell_d_type.管易发货单生成);
                gs_dobj.Set("setmerchant_id", mobj.GetString("setmerchant_id"));
                gs_dobj.Set("setdepot_id", mobj.GetString("setdepot_id"));
                gs_dobj.Set("depot_id", mobj.GetString("depot_id"));
                gs_dobj.Set("merchant_id", mobj.GetString("merchant_id"));
                gs_dobj.Set("set_date", mobj.GetValue("set_date"));
                gs_dobj.Set("get_date", mobj.GetValue("get_date"));
                gs_dobj.Set("crtime", self.GetDate);
                gs_dobj.Set("comment", mobj.GetValue("comment"));
                gs_dobj.Set("backdate", mobj.GetValue("backdate"));
                gs_dobj.Set("znums", 0);
                gs_dobj.Set("spsums", 0);
                gs_dobj.Set("jcsums", 0);
                gs_dobj.Set("jpsums", 0);
                gs_dobj.Set("xpsums", 0);
                gs_dobj.Set("cost_sum", 0);
                gs_dobj.Set("stax_sum", 0);
                gs_dobj.Set("stock_num", 0);
                gs_dobj.Set("stock_costsum", 0);
                gs_dobj.Set("cr_date", mobj.GetValue("cr_date"));
                gs_dobj.Set("cr_user", userid);
                gs_dobj.Set("cr_name", username);
                da.AddGySell(db, gs_dobj);
                //款式明细
                DbArray _array = da.GetGySellStyle(db, order_key, gy_code, Post_feeCheck);
                if (_array == null || _array.Count == 0)
                {
                    entry.Success = false;
                    entry.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return entry;
                }
                //款式列表
                DbObject _dict = new DbObject();
                foreach (DbObject _obj in _array)
                {
                    string gsellsku_id = self.NewId;
                    _dict.Set(_obj.GetString("style_id"), gsellsku_id);
                    DbObject sku_dobj = new DbObject();
                    sku_dobj.Set("id", gsellsku_id);
                    sku_dobj.Set("code", gsell_id);
                    // boxid is "L" followed by the source boxid left-padded to five digits. For example,
                    // boxid "7" gives "L00007". A longer boxid is not truncated.
                    sku_dobj.Set("boxid", "L" + _obj.GetString("boxid").PadLeft(5, '0'));
                    sku_dobj.Set("style_id", _obj.GetValue("style_id"));
                    sku_dobj.Set("nums", _obj.GetValue("nums"));
                    sku_dobj.Set("j_cost", _obj.GetValue("j_cost"));
                    sku_dobj.Set("j_price", _obj.GetValue("j_price"));
                    sku_dobj.Set("x_price", _obj.GetValue("x_price"));
                    sku_dobj.Set("discount", _obj.GetValue("discount"));
                    sku_dobj.Set("s_price", _obj.GetValue("s_price"));
                    sku_dobj.Set("comment", _obj.GetValue("comment"));
                    da.AddGySellStyle(db, sku_dobj);
                }
                //sku明细
                DbArray array_sku = da.GetGySellSku(db, order_key, gy_code, Post_feeCheck);
                if (array_sku == null || array_sku.Count == 0)
                {
                    entry.Success = false;
                    entry.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return entry;
                }
                foreach (DbObject _obj in array_sku)
                {
                    //明细表
                    DbObject sku_dobj = new DbObject();
                    sku_dobj.Set("id", self.NewId);
                    sku_dobj.Set("code", gsell_id);
                    // The parent link only points to a row written above when the SKU's style_id
                    // appeared among the style rows.
                    sku_dobj.Set("sellsku_id", _dict.GetValue(_obj.GetString("style_id")));
                    sku_dobj.Set("clothing_id", _obj.GetValue("clothing_id"));
                    sku_dobj.Set("nums", _obj.GetValue("nums"));
                    sku_dobj.Set("j_cost", _obj.GetValue("j_cost"));
                    sku_dobj.Set("j_price", _obj.GetValue("j_price"));
                    sku_dobj.Set("x_price", _obj.GetValue("x_price"));
                    sku_dobj.Set("discount", _obj.GetValue("discount"));
                    sku_dobj.Set("s_price", _obj.GetValue("s_price"));
                    sku_dobj.Set("comment", _obj.GetValue("comment"));
                    da.AddGySellSub(db, sku_dobj);
                }
                //更新主表合计
                DbObject dict = da.GetGySellSummany(db, gsell_id);
                DbObject summany_dobj = new DbObject();
                summany_dobj.Set("znums", dict.GetValue("znums"));
                summany_dobj.Set("spsums", dict.GetValue("spsums"));
                summany_dobj.Set("jcsums", dict.GetValue("jcsums"));
                summany_dobj.Set("xpsums", dict.GetValue("xpsums"));
                summany_dobj.Set("jpsums", dict.GetValue("jpsums"));
                da.UpdateGySummany(db, summany_dobj, gsell_id);

                // ismove records the transfer outcome: 0 when no transfer check applied, 1 when a
                // transfer was built, -1 when ExistsMove was true but ExistsSetdepotBankName was
                // false. cz_code and cz_id stay empty unless a transfer is built.
                string cz_code = "";
                string cz_id = "";
                int ismove = 0;

                #region 生成调拨单
                //登帐判断库存
                if (SellDepot == "总仓发货")
                {
                    // Only "总仓发货" reaches the transfer logic, and only when ExistsMove returns
                    // true for the new sell; both checks run against rows inserted in this
                    // transaction.
                    if (da.ExistsMove(db, gsell_id))
                    {
                        if (da.ExistsSetdepotBankName(db, setdepot_id))
                        {
                            //库存不足，自动生成调拨单
                            ismove = 1;
                            cz_id = self.NewId;
                            // The transfer code is taken for the 成品仓间调拨单 form type using
                            // self.UserId, whereas the sell used the source row's cr_user.
                            cz_code = dabill.GetID(db, EnumFormType.成品仓间调拨单, self.UserId, cz_id);
                            // This text goes into the transfer header's addmemo and into each
                            // transfer confirmation call.
                            string gsell_cz_info = "发货单[" + code + "]库存不足,自动生成仓间调拨单";

                            #region 调拨单表头
                            // Header, style and SKU data for the transfer are all derived from the
                            // new sell by gsell_id; any empty result rolls back the whole sell as
                            // well.
                            DbObject _objMain = da.GetMoveSellMain(db, gsell_id);
                            if (_objMain == null || _objMain.Count == 0)
                            {
                                entry.Success = false;
                                entry.MessageInfo = "发货单需要生成总仓调拨单主表数据获取失败!";
                                db.Rollback();
                                return entry;
                            }
                            DbObject cz_dobj = new DbObject();
                            cz_dobj.Set("id", cz_id);
                            cz_dobj.Set("stype", 0);
                            cz_dobj.Set("code", cz_code);
                            cz_dobj.Set("src_code", code);
                            cz_dobj.Set("bill", _objMain.GetValue("bill"));
                            cz_dobj.Set("selltype", _objMain.GetValue("selltype"));
                            cz_dobj.Set("salestype", _objMain.GetValue("salestype"));
                            // movetype copies selltype, and get_date below copies set_date rather
                            // than a separate receive date.
                            cz_dobj.Set("movetype", _objMain.GetValue("selltype"));
                            cz_dobj.Set("bstype", enum_u_move_d_type.总仓调拨);
                            cz_dobj.Set("setmerchant_id", _objMain.GetValue("setmerchant_id"));
                            cz_dobj.Set("setdepot_id", _objMain.GetValue("setdepot_id"));
                            cz_dobj.Set("merchant_id", _objMain.GetString("merchant_id"));
                            cz_dobj.Set("depot_id", _objMain.GetValue("depot_id"));
                            cz_dobj.Set("set_date", _objMain.GetValue("set_date"));
                            cz_dobj.Set("get_date", _objMain.GetValue("set_date"));
                            cz_dobj.Set("crtime", self.GetDate);
                            cz_dobj.Set("addmemo", gsell_cz_info);
                            cz_dobj.Set("znums", 0);
                            cz_dobj.Set("spsums", 0);
                            cz_dobj.Set("jcsums", 0);
                            cz_dobj.Set("jpsums", 0);
                            cz_dobj.Set("xpsums", 0);
                            cz_dobj.Set("stock_datetime", self.GetDate);
                            cz_dobj.Set("cr_user", userid);
                            cz_dobj.Set("cr_name", username);
                            // Transfer rows go in through self.TableInsert with explicit table
                            // names instead of DAGySell_CYMELIN methods.
                            self.TableInsert(db, "u_move", cz_dobj);
                            #endregion

                            #region 调拨款式
                            DbArray _array_style = da.GetMoveSellStyle(db, gsell_id);
                            DbObject _objStyle = new DbObject();
                            // i numbers the transfer style rows in order, giving ph_id "L00001"
                            // for the first and "L00002" for the second; unlike the sell's boxid
                            // it does not come from source data.
                            int i = 1;
                            if (_array_style == null || _array_style.Count == 0)
                            {
                                entry.Success = false;
                                entry.MessageInfo = "发货单需要生成总仓调拨单款式数据获取失败!";
                                db.Rollback();
                                return entry;
                            }
                            foreach (DbObject _obj in _array_style)
                            {
                                string dbsytleId = self.NewId;
                                // _objStyle maps style_id to the transfer style row id and is used
                                // by the transfer SKU rows the way _dict is used for the sell.
                                _objStyle.Set(_obj.GetString("style_id"), dbsytleId);
                                DbObject style_dobj = new DbObject();
                                style_dobj.Set("id", dbsytleId);
                                style_dobj.Set("move_id", cz_id);
                                style_dobj.Set("ph_id", "L" + i.ToString().PadLeft(5, '0'));
                                style_dobj.Set("style_id", _obj.GetString("style_id"));
                                // The quantity is dbnum; the memo records sell_nums, stock_nums
                                // and dbnum side by side in the format
                                // "需要发货数量:…,当前库存数量:…,需要调拨数量:…".
                                style_dobj.Set("nums", _obj.GetInt32("dbnum"));
                                style_dobj.Set("cost", _obj.GetValue("j_cost"));
                                style_dobj.Set("price", _obj.GetValue("j_price"));
                                style_dobj.Set("xprice", _obj.GetValue("x_price"));
                                style_dobj.Set("stax", _obj.GetValue("s_price"));
                                style_dobj.Set("discount", _obj.GetValue("discount"));
                                style_dobj.Set("addmemo", "需要发货数量:" + _obj.GetString("sell_nums")
                                               + ",当前库存数量:" + _obj.GetString("stock_nums")
                                               + ",需要调拨数量:" + _obj.GetString("dbnum")
                                               );
                                self.TableInsert(db, "u_movestyle", style_dobj);
                                i++;
                            }
                            #endregion

                            #region 调拨SKU
                            DbArray _array_sku2 = da.GetMoveSellSku(db, gsell_id);
                            if (_array_sku2 == null || _array_sku2.Count == 0)
                            {
                                entry.Success = false;
                                entry.MessageInfo = "发货单需要生成总仓调拨单SKU数据获取失败!";
                                db.Rollback();
                                return entry;
                            }
                            foreach (DbObject _obj in _array_sku2)
                            {
                                DbObject sku_dobj = new DbObject();
                                sku_dobj.Set("id", self.NewId);
                                sku_dobj.Set("code", cz_id);
                                // Transfer SKU rows link to their style row through _objStyle by
                                // style_id.
                                sku_dobj.Set("movestyle_id", _objStyle.GetValue(_obj.GetString("style_id")));
                                sku_dobj.Set("clothing_id", _obj.GetString("clothing_id"));
                                sku_dobj.Set("nums", _obj.GetInt32("dbnum"));
                                sku_dobj.Set("j_cost", _obj.GetValue("j_cost"));
                                sku_dobj.Set("j_price", _obj.GetValue("j_price"));
                                sku_dobj.Set("x_price", _obj.GetValue("x_price"));
                                sku_dobj.Set("discount", _obj.GetValue("discount"));
                                sku_dobj.Set("s_price", _obj.GetValue("s_price"));
                                sku_dobj.Set("addmemo", "需要发货数量:" + _obj.GetString("sell_nums")
                                               + ",当前库存数量:" + _obj.GetString("stock_nums")
                                               + ",需要调拨数量:" + _obj.GetString("dbnum")
                                               );
                                self.TableInsert(db, "u_movesub", sku_dobj);
                            }
                            #endregion

                            #region 主表合计
                            // Transfer totals are computed after its SKU rows exist, the same
                            // order as for the sell.
                            DbObject cz_dict = da.GetMoveSummany(db, cz_id);
                            DbObject cz_dobj_info = new DbObject();
                            cz_dobj_info.Set("znums", cz_dict.GetValue("znums"));
                            cz_dobj_info.Set("spsums", cz_dict.GetValue("spsums"));
                            cz_dobj_info.Set("jcsums", cz_dict.GetValue("jcsums"));
                            cz_dobj_info.Set("xpsums", cz_dict.GetValue("xpsums"));
                            cz_dobj_info.Set("jpsums", cz_dict.GetValue("jpsums"));
                            da.UpdateMoveSummany(db, cz_dobj_info, cz_id);
                            #endregion

                            #region 审核调拨确认
                            // The price refresh runs on the complete transfer before it is
                            // confirmed, passing 1022003, the same menu id the barcode section
                            // uses for transfers.
                            BLStylePriceRefreshPublic bllr = new BLStylePriceRefreshPublic(self.Params);
                            bllr.RefreshPricePublic(db, cz_id, 1022003);

                            //生成调拨单
                            CloudParamEntity cedomin = new CloudParamEntity();
                            cedomin.UserId = userid;
                            cedomin.UserName = username;
                            cedomin.Set("id", cz_id, CloudDataType.StringType);
                            BLFormSureDomain bldomain = new BLFormSureDomain(cedomin, db);

                            bldomain.ChkSureMove(EnumFormSureType.完成待审核, cz_id, DateTime.Now, gsell_cz_info);
                            bldomain = new BLFormSureDomain(cedomin, db);
                            bldomain.ChkSureMove(EnumFormSureType.完成已审核, cz_id, DateTime.Now, gsell_cz_info);
                            bldomain = new BLFormSureDomain(cedomin, db);
                            bldomain.ChkSureMove(EnumFormSureType.生成收货单, cz_id, DateTime.Now, gsell_cz_info);
                            bldomain = new BLFormSureDomain(cedomin, db);
                            bldomain.ChkSureMove(EnumFormSureType.生成待入库收货单, cz_id, DateTime.Now, gsell_cz_info);
                            #endregion
                        }
                        else
                        {
                            ismove = -1;
                        }
                    }
                }
                #endregion

                #region 审核登帐
                // Posting parameters carry the sell id and the source row's user.
                CloudParamEntity cedom = new CloudParamEntity();
                cedom.UserId = userid;
                cedom.UserName = username;
                cedom.Set("id", gsell_id, CloudDataType.StringType);

                BLFormCheckCommon cc = new BLFormCheckCommon(cedom);
                // The lock-date check for setdepot_id at set_date runs before the sell is posted.
                cc.CheckLockzmDate(db, setdepot_id, set_date);

                // The comment and cz_code are written only when a transfer was built or was needed
                // but could not be built; in the -1 case cz_code is empty.
                if (ismove != 0)
                {
                    DbObject upobj = new DbObject();
                    upobj.Set("id", gsell_id);
                    upobj.Set("cz_code", cz_code);
                    if (ismove == 1)
                        upobj.Set("comment", " 库存不足,自动产生调拨单[" + cz_code + "]至此仓");
                    else
                        upobj.Set("comment", " 库存不足,但发货仓店对应的调拨仓未设置,不生成成品仓库至此仓的自动调拨单!");
                    da.EditSell_CZ(db, upobj);
                }

                //单据状态置发货待审核状态
                BLFormSureDomain bldomainl = new BLFormSureDomain(cedom, db);
                bldomainl.ChkSureSell(EnumFormSureType.完成待审核, gsell_id, set_date, "管易发货单自动审核");
                bldomainl = new BLFormSureDomain(cedom, db);
                bldomainl.ChkSureSell(EnumFormSureType.完成已审核, gsell_id, set_date, "管易发货单自动登帐");
                bldomainl = new BLFormSureDomain(cedom, db);
                bldomainl.ChkSureSellGet(EnumFormSureType.生成收货单, gsell_id, set_date, "管易发货收货单自动审核");
                bldomainl = new BLFormSureDomain(cedom, db);
                bldomainl.ChkSureSellGet(EnumFormSureType.生成待入库收货单, gsell_id, set_date, "管易发货收货单自动登帐");
                #endregion


                #region 更新是否生成状态

                //发货仓用
                DbObject dobj_error = new DbObject();
                // The source row gets ISSell "1" with the sell code in sellid; ismove is "1" when
                // a transfer code exists and "-2" otherwise, so both ismove 0 and -1 end as "-2".
                dobj_error.Set("order_key", order_key);
                dobj_error.Set("gy_code", gy_code);
                dobj_error.Set("sellid", code);
                dobj_error.Set("ISSell", "1");
                dobj_error.Set("moveid", cz_code);
                dobj_error.Set("ismove", string.IsNullOrEmpty(cz_code) ? "-2" : "1");
                da.EditGyMoveSellState(db,dobj_error);


                #endregion

                #region 订单条码标志
                //订单条码标志
                DbArray _array_u = da.GetGySellSubUnique(db, order_key);
                if (_array_u != null && _array_u.Count > 0)
                {
                    // Barcode rows go through dbLabel, a connection separate from db, and are
                    // written only after the steps that can fail, just before the commit.
                    using (DbLabel dbLabel = self.GetDbLabel())
                    {
                        //1021002发货单 1021010店发货单 1022003调拨单 1022004单品调拨确认
                        List<DbArray> farray = new List<DbArray>();
                        // Each farray entry is a two-element DbArray with menuid at index 0 and
                        // code at index 1; the loop below reads them by those positions, so the
                        // order of the Add calls matters.
                        DbArray farray_dobj = new DbArray();
                        farray_dobj.Add(new DbObject("menuid", "1021002"));
                        farray_dobj.Add(new DbObject("code", gsell_id));
                        farray.Add(farray_dobj);
                        farray_dobj = new DbArray();
                        farray_dobj.Add(new DbObject("menuid", "1021010"));
                        farray_dobj.Add(new DbObject("code", gsell_id));
                        farray.Add(farray_dobj);
                        // The two transfer menu ids are added only when a transfer was built.
                        if (!string.IsNullOrEmpty(cz_code))
                        {
                            farray_dobj = new DbArray();
                            farray_dobj.Add(new DbObject("menuid", "1022003"));
                            farray_dobj.Add(new DbObject("code", cz_id));
                            farray.Add(farray_dobj);
                            farray_dobj = new DbArray();
                            farray_dobj.Add(new DbObject("menuid", "1022004"));
                            farray_dobj.Add(new DbObject("code", cz_id));
                            farray.Add(farray_dobj);
                        }
                        // One row is written per menu id per barcode: 3 barcodes give 6 rows
                        // without a transfer and 12 with one.
                        for (int i = 0; i < farray.Count; i++)
                        {
                            foreach (DbObject _obj in _array_u)
                            {
                                DbObject uniquedobj = new DbObject();
                                uniquedobj.Set("id", self.NewId);
                                uniquedobj.Set("BillID", farray[i][0]["menuid"].ToString());
                                uniquedobj.Set("BillCode", farray[i][1]["code"].ToString());
                                uniquedobj.Set("UniqueCode", _obj.GetValue("tmid"));
                                uniquedobj.Set("ClothingID", _obj.GetValue("clothingid"));
                                uniquedobj.Set("ClothingCode", _obj.GetValue("clothing_id"));
                                uniquedobj.Set("Nums", _obj.GetValue("nums"));
                                uniquedobj.Set("CrUser", username);
                                uniquedobj.Set("CrTime", self.GetDate);
                                uniquedobj.Set("StockState", 0);
                                da.AddGySellSubFormlist(dbLabel, uniquedobj);
                            }
                        }
                    }
                }
                #endregion

                // Data is the document code that the caller shows as ZhxOrder.
                entry.Data = code;
                entry.MessageInfo = "发货单生成成功!";
                entry.Success = true;
                // Commit comes last; every error path above leaves without reaching it.
                db.Commit();
            }
            return entry;
        }
        /// <summary>
        /// 生成一条发货信息
        /// </summary>
        /// <param name="dobj">单据主键和管易表状态</param>
        private CloudDataEntity OneAdd_GyMSell(DbObject dobj, string SellDepot)
        {
            // Mirrors OneAdd_GySell with the inter-HQ sell tables and their field names. It adds a
            // logistics row, has no transfer or barcode step, and marks the source row
            // differently.
            CloudDataEntity entry = new CloudDataEntity();
            DAGySell_CYMELIN da = new DAGySell_CYMELIN();
            using (DbBase db = self.GetDbBase())
            {
                // The transaction starts before the checks, so every early return below rolls back
                // first.
                db.BeginTransaction();

                #region 生成发货单
                //参数检查
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = Convert.ToInt32(dobj.GetString("issell"));
                self.CheckStringParams("管易单据order_key", order_key);
                self.CheckStringParams("管易单据gy_code", gy_code);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate);
                //单据信息
                DbObject mobj = da.GetGyMSell(db, order_key, gy_code, issell);
                if (mobj == null || mobj.Count == 0)
                {
                    entry.Success = false;
                    entry.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return entry;
                }
                if (mobj.GetValue("cr_user") == null || string.IsNullOrEmpty(mobj.GetValue("cr_user").ToString()))
                {
                    entry.Success = false;
                    entry.MessageInfo = "星河用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return entry;
                }
                DASystemFormBill dabill = new DASystemFormBill();
                string userid = mobj.GetValue("cr_user").ToString();
                string username = mobj.GetValue("cr_name").ToString();
                string gsell_id = self.NewId;
                // The code comes from the 总部间发货单 form type instead of 发货单.
                string code = dabill.GetID(db, EnumFormType.总部间发货单, userid, gsell_id);
                DateTime set_date = Convert.ToDateTime(mobj.GetValue("set_date"));
                string setdepot_id = mobj.GetString("setdepot_id");
                string depot_id = mobj.GetString("depot_id");

                // The header starts with zero totals; comment goes into addmemo, cr_date into
                // time_stamp, and movetype copies selltype.
                DbObject gs_dobj = new DbObject();
                gs_dobj.Set("id", gsell_id);
                gs_dobj.Set("stype", 0); //单据类型(0发货,1退货,2订货)
                gs_dobj.Set("code", code);
                gs_dobj.Set("bill", mobj.GetValue("bill"));
                gs_dobj.Set("selltype", mobj.GetValue("selltype"));
                gs_dobj.Set("movetype", mobj.GetValue("selltype"));
                gs_dobj.Set("salestype", mobj.GetValue("salestype"));
                gs_dobj.Set("bstype", enum_u_msell_d_type.总部调拨发货);
                gs_dobj.Set("setmerchant_id", mobj.GetString("setmerchant_id"));
                gs_dobj.Set("setdepot_id", mobj.GetString("setdepot_id"));
                gs_dobj.Set("depot_id", mobj.GetString("depot_id"));
                gs_dobj.Set("merchant_id", mobj.GetString("merchant_id"));
                gs_dobj.Set("set_date", mobj.GetValue("set_date"));
                gs_dobj.Set("get_date", mobj.GetValue("get_date"));
                gs_dobj.Set("crtime", self.GetDate);
                gs_dobj.Set("addmemo", mobj.GetValue("comment"));
                gs_dobj.Set("backdate", mobj.GetValue("backdate"));
                gs_dobj.Set("znums", 0);
                gs_dobj.Set("spsums", 0);
                gs_dobj.Set("jcsums", 0);
                gs_dobj.Set("jpsums", 0);
                gs_dobj.Set("xpsums", 0);
                gs_dobj.Set("cost_sum", 0);
                gs_dobj.Set("stax_sum", 0);
                gs_dobj.Set("stock_num", 0);
                gs_dobj.Set("stock_costsum", 0);
                gs_dobj.Set("time_stamp", mobj.GetValue("cr_date"));
                gs_dobj.Set("cr_user", userid);
                gs_dobj.Set("cr_name", username);
                da.AddGyMSell(db, gs_dobj);
                //款式明细
                DbArray _array = da.GetGyMSellStyle(db, order_key, gy_code, Post_feeCheck);
                if (_array == null || _array.Count == 0)
                {
                    entry.Success = false;
                    entry.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return entry;
                }
                //款式列表
                DbObject _dict = new DbObject();
                // As in OneAdd_GySell, _dict maps style_id to the new style row id, and a later
                // duplicate style_id overwrites the earlier one.
                foreach (DbObject _obj in _array)
                {
                    string gsellsku_id = self.NewId;
                    _dict.Set(_obj.GetString("style_id"), gsellsku_id);
                    DbObject sku_dobj = new DbObject();
                    sku_dobj.Set("id", gsellsku_id);
                    sku_dobj.Set("sell_id", gsell_id);
                    sku_dobj.Set("ph_id", "L" + _obj.GetString("boxid").PadLeft(5, '0'));
                    sku_dobj.Set("style_id", _obj.GetValue("style_id"));
                    // The quantity goes into bqty_1; x_price and discount fill both
                    // xprice/discount and wsprice/wsdiscount, and s_price fills both pfprice and
                    // ppprice.
                    sku_dobj.Set("bqty_1", _obj.GetValue("nums"));
                    sku_dobj.Set("cost", _obj.GetValue("j_cost"));
                    sku_dobj.Set("price", _obj.GetValue("j_price"));
                    sku_dobj.Set("xprice", _obj.GetValue("x_price"));
                    sku_dobj.Set("discount", _obj.GetValue("discount"));
                    sku_dobj.Set("pfprice", _obj.GetValue("s_price"));
                    sku_dobj.Set("wsprice", _obj.GetValue("x_price"));
                    sku_dobj.Set("wsdiscount", _obj.GetValue("discount"));
                    sku_dobj.Set("ppprice", _obj.GetValue("s_price"));
                    sku_dobj.Set("addmemo", _obj.GetValue("comment"));
                    da.AddGyMSellStyle(db, sku_dobj);
                }
                //sku明细
                DbArray array_sku = da.GetGyMSellSku(db, order_key, gy_code, Post_feeCheck);
                if (array_sku == null || array_sku.Count == 0)
                {
                    entry.Success = false;
                    entry.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return entry;
                }
                foreach (DbObject _obj in array_sku)
                {
                    //明细表
                    DbObject sku_dobj = new DbObject();
                    sku_dobj.Set("id", self.NewId);
                    sku_dobj.Set("sell_id", gsell_id);
                    // SKU rows link to their style row through _dict by style_id.
                    sku_dobj.Set("sellsku_id", _dict.GetValue(_obj.GetString("style_id")));
                    sku_dobj.Set("clothing_id", _obj.GetValue("clothing_id"));
                    sku_dobj.Set("nums", _obj.GetValue("nums"));
                    sku_dobj.Set("cost", _obj.GetValue("j_cost"));
                    sku_dobj.Set("price", _obj.GetValue("j_price"));
                    sku_dobj.Set("xprice", _obj.GetValue("x_price"));
                    sku_dobj.Set("discount", _obj.GetValue("discount"));
                    sku_dobj.Set("pfprice", _obj.GetValue("s_price"));
                    sku_dobj.Set("wsprice", _obj.GetValue("x_price"));
                    sku_dobj.Set("wsdiscount", _obj.GetValue("discount"));
                    sku_dobj.Set("ppprice", _obj.GetValue("s_price"));
                    sku_dobj.Set("addmemo", _obj.GetValue("comment"));
                    da.AddGyMSellSub(db, sku_dobj);
                }
                //更新主表合计
                DbObject dict = da.GetGyMSellSummany(db, gsell_id);
                DbObject summany_dobj = new DbObject();
                summany_dobj.Set("znums", dict.GetValue("znums"));
                summany_dobj.Set("spsums", dict.GetValue("spsums"));
                summany_dobj.Set("jcsums", dict.GetValue("jcsums"));
                summany_dobj.Set("xpsums", dict.GetValue("xpsums"));
                summany_dobj.Set("jpsums", dict.GetValue("jpsums"));
                // xpsums2 and ppsums reuse the xpsums and spsums totals read back just above.
                summany_dobj.Set("xpsums2", dict.GetValue("xpsums"));
                summany_dobj.Set("ppsums", dict.GetValue("spsums"));
                da.UpdateGyMSellSummany(db, summany_dobj, gsell_id);

                //总部间物流
                if (!da.existsItem(db, gsell_id))
                {
                    // The logistics row is added only when existsItem finds none for the new sell.
                    // Receiver and carrier fields come from the source row, the sender is
                    // self.UserName, and send_date is self.GetDate.
                    DbObject logobj = new DbObject();
                    logobj.Set("id", self.NewId);
                    logobj.Set("parid", gsell_id);
                    logobj.Set("crtime", self.GetDate);
                    logobj.Set("get_fname", mobj.GetString("get_company")); //物流公司
                    logobj.Set("get_person", mobj.GetString("get_name")); //收货人
                    logobj.Set("get_tel", mobj.GetString("get_phone")); //联系电话
                    logobj.Set("get_address", mobj.GetString("get_address")); //收货地址
                    logobj.Set("send_fname", mobj.GetString("exp_name")); //物流公司
                    logobj.Set("send_number", mobj.GetString("exp_number")); //快递单号
                    logobj.Set("send_date", self.GetDate); //发货日期
                    logobj.Set("send_peison", self.UserName); //发货人
                    da.addLogistics(db, logobj);
                }

                #region 审核更新库存
                CloudParamEntity cedom = new CloudParamEntity();
                cedom.UserId = userid;
                cedom.UserName = username;
                cedom.Set("id", gsell_id, CloudDataType.StringType);

                BLFormCheckCommon cc = new BLFormCheckCommon(cedom);
                // The lock-date check runs before the four move-sell confirmation steps, which are
                // dated set_date and use the same order as the other generator.
                cc.CheckLockzmDate(db, setdepot_id, set_date);
                //单据状态置发货待审核状态
                BLFormSureDomain bldomainl = new BLFormSureDomain(cedom, db);
                bldomainl.ChkSureMoveSell(EnumFormSureType.完成待审核, gsell_id, set_date, "管易调拨发货单自动审核");
                bldomainl = new BLFormSureDomain(cedom, db);
                bldomainl.ChkSureMoveSell(EnumFormSureType.完成已审核, gsell_id, set_date, "管易调拨发货单自动登帐");
                bldomainl = new BLFormSureDomain(cedom, db);
                bldomainl.ChkSureMoveSellGet(EnumFormSureType.生成收货单, gsell_id, set_date, "管易调拨收货单自动审核");
                bldomainl = new BLFormSureDomain(cedom, db);
                bldomainl.ChkSureMoveSellGet(EnumFormSureType.生成待入库收货单, gsell_id, set_date, "管易调拨收货单自动登帐");
                #endregion
                #region 更新是否生成状态

                //店铺发货用
                DbObject dobj_error = new DbObject();
                // The source row gets sellid "", ISSell "-2", moveid holding the new code and
                // ismove "1", whereas OneAdd_GySell puts its code in sellid with ISSell "1".
                dobj_error.Set("order_key", order_key);
                dobj_error.Set("gy_code", gy_code);
                dobj_error.Set("sellid", "");
                dobj_error.Set("ISSell", "-2");
                dobj_error.Set("moveid", code);
                dobj_error.Set("ismove", "1");
                da.EditGyMSellState(db, dobj_error);

                #endregion

                // Data carries the code back to the caller, and the Commit after it makes all
                // inserts and confirmations of this row final together.
                entry.Data = code;
                entry.MessageInfo = "跨区发货单生成成功!";
                entry.Success = true;
                db.Commit();
                #endregion
            }
            return entry;
        }

    }
}
