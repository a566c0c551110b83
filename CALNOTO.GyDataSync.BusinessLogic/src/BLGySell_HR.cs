/*
 * Turns pending source order rows into confirmed documents: either a shipping document or a
 * cross-region transfer shipping document, each built, totalled, confirmed and marked in its own
 * database transaction. GYSellSource reads the pending rows. For each row it calls OneAdd_GyMSell
 * when SellDepot is "店铺发货" and OneAdd_GySell for any other value, and it records per-row progress
 * and a final count through DALog. Each builder loads the order header, then inserts the header,
 * style rows and SKU rows and writes the totals back. It then runs the four confirmation steps,
 * marks the source row and writes per-SKU log rows through a DbLabel handle. Before confirming,
 * OneAdd_GySell can also create and confirm a central-warehouse transfer document when SellDepot
 * is "总仓发货" and the data-access checks call for one. Builders report failure through Success and
 * MessageInfo, and GYSellSource then resets the failed source row so a later run retries it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic.system;
using System.Data;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// GYSellSource is the only public method. The two builders are private, and each opens its own
    /// DbBase through self, separate from the handle GYSellSource holds.
    /// </summary>
    [ApiAttr("管易发货单生成F100发货单业务处理")]
    public class BLGySell_HR : Cloud.Public.Entity.BaseBusiness
    {
        /// <summary>
        /// Runs one batch: it logs the start, reads the pending rows, handles them one by one and
        /// writes a closing log and progress record. It returns Success true even when rows fail.
        /// RecordCount carries the failure count and Value carries the summary text. For example, 5
        /// rows with 3 successes give "处理完成,本次共获取5,成功3,失败2" and RecordCount 2.
        /// </summary>
        public CloudDataEntity GYSellSource()
        {
            CloudDataEntity o_CE = new CloudDataEntity();
            DAGySell_HR o_DA = new DAGySell_HR();
            DALog o_DL = new DALog();
            // This outer handle is used only to read the batch and to reset failed rows. Each
            // order is written through the builder's own handle and transaction.
            using (DbBase db = self.GetDbBase())
            {
                DbLog log = self.GetDbLog();
                //操作类型
                string op_type = "203发货单生成-veldaren";
                //操作标识
                string op_Id = self.Get("ProgressID").Value;
                en_LogMessage o_LE = new en_LogMessage(op_type, op_Id, op_type, 1, "开始处理");
                en_Progress o_PE = new en_Progress(op_Id, op_type, "获取检查开始", 1, 0, 1, "获取检查开始");

                //日誌記錄開始-Message
                o_DL.SetLogMessage(log, o_LE);

                //进度记录开始
                o_DL.SetProgressState(log, o_PE);

                //成功次数
                int i_Succ = 0;
                //失败次数
                int i_Error = 0;
                //全部次数
                int i_Count = 0;
                //未能提交的
                int i_NoSubmit = 0;

                //区分跨区发货后，进行获取
                DataTable dt = o_DA.Sel_GYSellSource(db);
                // When the query returns null or no rows, the loop is skipped and i_Count stays 0.
                // The summary then reports that no valid data was found and is attached to the
                // initial progress object created above.
                if (dt != null && dt.Rows.Count > 0)
                {
                    i_Count = dt.Rows.Count;
                    // The progress text embeds the row count, for example "已获取:12条数据,批量处理中..." for
                    // 12 rows.
                    o_PE = new en_Progress(op_Id, op_type, "获取数据开始", i_Count, 1, 1, "已获取:" + i_Count.ToString() + "条数据,批量处理中...");
                    o_DL.SetProgressState(log, o_PE);
                    string JsonStr = "";
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Holds the 1-based position of the current row and is passed as the
                        // progress position. After the loop it equals the row count.
                        i_NoSubmit = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string gy_code = dt.Rows[i]["code"].ToString();
                        string SellDepot = dt.Rows[i]["SellDepot"].ToString().Trim();//发货机构
                        string MoveType = dt.Rows[i]["MoveType"].ToString().Trim();
                        // Rebuilt for every row so OpJson describes only the current order. For
                        // shop-shipped rows the MoveType is appended below.
                        JsonStr = "发货机构：" + SellDepot;
                        // The row's d_type is passed to the builders as get_d_type, and they
                        // refresh prices only when it is 80 or more.
                        int get_d_type = Convert.ToInt32(dt.Rows[i]["d_type"]);
                        try
                        {
                            // A fresh progress object is created at the start of the try block, so
                            // the catch block below fills in this row's record. gy_code identifies
                            // the order in it.
                            o_PE = new en_Progress(op_Id, op_type, "正在生成", i_Count, i_NoSubmit, 0, "", "", gy_code, "");
                            DbObject data = new DbObject();
                            data.Set("order_key", order_key);
                            data.Set("gy_code", gy_code);
                            // Both run-level settings are read from self parameters for every row
                            // and passed on as integers, and the builders validate them before
                            // loading data. issell is fixed at 10 and is used only as a filter
                            // when the builder loads the order header.
                            data.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            data.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            data.Set("issell", 10);
                            data.Set("get_d_type", get_d_type);
                            CloudDataEntity dataEntity = new CloudDataEntity();
                            // This is an exact match on the trimmed value. Only "店铺发货" goes to the
                            // cross-region builder. Every other value, including an empty one and
                            // "总仓发货", goes to OneAdd_GySell, which tests for "总仓发货" itself.
                            if (SellDepot == "店铺发货")
                            {
                                JsonStr = JsonStr + "，生成：" + MoveType;
                                dataEntity = this.OneAdd_GyMSell(data, SellDepot);
                            }
                            else
                            {
                                dataEntity = this.OneAdd_GySell(data, SellDepot);
                            }

                            // Copies the builder's message, its Data (the new document code on
                            // success) and its outcome into the progress record. NowStatus is 1 on
                            // success and -1 otherwise, and the reset test below relies on that.
                            o_PE.WorkInfo = dataEntity.MessageInfo;
                            o_PE.ZhxOrder = dataEntity.Data;
                            o_PE.OpJson = JsonStr;
                            o_PE.NowStatus = dataEntity.Success ? 1 : -1;
                            if (dataEntity.Success)
                            {
                                i_Succ++;
                            }
                            else
                            {
                                i_Error++;
                            }
                        }
                        catch (Exception ex)
                        {
                            //失敗計數加1
                            o_PE.NowStatus = -1;
                            // An exception thrown inside a builder, including from its parameter
                            // checks or confirmation steps, is counted as a failure and its
                            // message is stored. The reset below then treats the row like any
                            // other failure.
                            o_PE.WorkInfo = "生成出错:" + ex.Message;
                            i_Error++;
                        }
                        // The row's progress is written whether it succeeded or failed, and before
                        // any reset of the source row.
                        o_DL.SetProgressState(log, o_PE);
                        // A failed order, whether it returned Success = false or threw, is reset, unless it was not found or already generated,
                        // to sellid "" and ISSell "0" so the next run picks it up again. This
                        // write goes through the outer db handle, not the per-order transaction,
                        // which has already rolled back by this point.
                        if (o_PE.NowStatus != 1 && o_PE.WorkInfo != "单据不存在或已生成!")
                        {
                            //数据回滚
                            DbObject dataobj = new DbObject();
                            // The reset is keyed on the same order_key and gy_code pair the
                            // builders use to load the order.
                            dataobj.Set("order_key", order_key);
                            dataobj.Set("gy_code", gy_code);
                            dataobj.Set("sellid", "");
                            dataobj.Set("ISSell", "0");
                            o_DA.EditGySellState(db, dataobj);
                        }
                    }//for



                    // A closing progress record replaces the last row's record, and the summary
                    // text below is attached to it.
                    o_PE = new en_Progress(op_Id, op_type, "同步结束", 1, 1, 1, "", "", "", "");
                }

                if (i_Count == 0)
                {
                    o_PE.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    o_PE.WorkInfo = "处理完成,本次共获取" + i_Count.ToString() + ",成功" + i_Succ.ToString() + ",失败" + i_Error.ToString();
                }

                // The start-of-run log message is reused and marked finished with the same summary
                // text that goes into the final progress record.
                o_LE.workState = 1;
                o_LE.workMessage = o_PE.WorkInfo;

                o_DL.SetLogMessage(log, o_LE);
                o_DL.SetProgressState(log, o_PE);
                // Success for the whole batch is true regardless of row failures, so callers have
                // to read RecordCount or Value to see failures.
                o_CE.Success = true;
                o_CE.MessageInfo = "处理完成!";
                o_CE.RecordCount = i_Error;
                o_CE.Value = o_PE.WorkInfo;
            }//using

            return o_CE;
        }
        /// <summary>
        /// 发货单生成
        /// </summary>
        /// <param name="dobj">管易单据参数</param>
        /// <param name="SellDepot">发货机构</param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GySell(DbObject dobj, string SellDepot)
        {
            // Builds one shipping document: it validates the parameters, loads the header and
            // inserts the header, style rows and SKU rows, then writes the totals. It then handles
            // the optional central-warehouse transfer, refreshes prices, confirms, marks the
            // source row, writes log rows and commits. Every early return sets Success false and
            // rolls back first, and Commit is reached only at the end.
            CloudDataEntity o_CE = new CloudDataEntity();
            DAGySell_HR o_DA = new DAGySell_HR();
            using (DbBase db = self.GetDbBase())
            {
                // The transaction starts before any check, so the Rollback on each early-return
                // path also undoes rows already inserted, such as the header.
                db.BeginTransaction();
                #region "参数"
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                //是否参与物流费
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                // issell arrives as the fixed 10 set by GYSellSource. Like the other values, it is
                // read back as a string and converted, so a non-numeric value makes
                // Convert.ToInt32 throw, which the caller counts as a failure.
                int issell = Convert.ToInt32(dobj.GetString("issell"));
                //管易订单类型
                int get_d_type = dobj.GetInt32("get_d_type");
                //检验开始
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);
                #endregion
                //读取发货单数据
                DbObject SellMain = o_DA.GetGySell(db, order_key, gy_code, issell);//发货单数据结构
                // This message text must stay identical to the one GYSellSource compares against.
                // On a match the caller skips resetting the source row.
                if (SellMain == null || SellMain.Count <= 0)
                {
                    o_CE.Success = false;
                    o_CE.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return o_CE;
                }
                // A header without cr_user is rejected. cr_user becomes the creator of the
                // document, the user for its numbering and the user for its confirmation steps.
                if (SellMain.GetValue("cr_user") == null || string.IsNullOrEmpty(SellMain.GetValue("cr_user").ToString()))
                {
                    o_CE.Success = false;
                    o_CE.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return o_CE;
                }
                //生成发货单主单
                DASystemFormBill o_DA2 = new DASystemFormBill();
                string crUser = SellMain.GetValue("cr_user").ToString();
                string crName = SellMain.GetValue("cr_name").ToString();
                //发货单唯一标识
                string Sellid = self.NewId;
                string CodeSell = o_DA2.GetID(db, EnumFormType.发货单, crUser, Sellid);
                DateTime setdate = Convert.ToDateTime(SellMain.GetValue("set_date"));
                string setdepotid = SellMain.GetString("setdepot_id");
                string depotid = SellMain.GetString("depot_id");
                // The header is inserted with every quantity and amount total at 0 and every
                // confirmation flag at 0. UpdateGySummany fills the totals once the details exist,
                // and the confirmation steps further down then act on the document.
                var SellMainData = new
                {
                    id = Sellid,
                    status = 0,
                    code = CodeSell,
                    bill = SellMain.GetValue("bill"),
                    selltype = SellMain.GetValue("selltype"),
                    salestype = SellMain.GetValue("salestype"),
                    d_type = SellMain.GetValue("d_type"),
                    setmerchant_id = SellMain.GetString("setmerchant_id"),
                    setdepot_id = SellMain.GetString("setdepot_id"),
                    depot_id = SellMain.GetString("depot_id"),
                    merchant_id = SellMain.GetString("merchant_id")
                    , set_date = SellMain.GetValue("set_date")
                    , get_date = SellMain.GetValue("get_date")
                    , lastchanged = self.GetDate
                    , comment = SellMain.GetValue("comment")
                    , backdate = SellMain.GetValue("backdate")
                    , nums = 0
                    , s_sums = 0
                    , j_sums = 0
                    , x_sums = 0
                    , p_sums = 0
                    , sure = 0
                    , chk_sure = 0
                    , get_sure = 0
                    , getchk_sure = 0
                    , cr_date = SellMain.GetValue("cr_date")
                    , cr_user = crUser
                    , cr_name = crName
                };

                //写入数据表
                o_DA.AddGySell(db, SellMainData);

                //处理发货单明细

                DbArray styles = o_DA.GetGySellStyle(db, order_key, gy_code, Post_feeCheck);//发货单明细
                // A document without style rows, or later without SKU rows, is rejected, and the
                // header already inserted is rolled back with it.
                if (styles == null || styles.Count <= 0)
                {
                    o_CE.Success = false;
                    o_CE.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return o_CE;
                }
                // Maps each source style_id to its new style row id, and each SKU row finds its
                // parent row through this map. If a style_id repeats, the later Set overwrites the
                // earlier one, so SKUs link to the last row inserted for it.
                DbObject styleids = new DbObject();
                foreach (DbObject item in styles)
                {
                    string rowidMain = self.NewId;
                    styleids.Set(item.GetString("style_id"), rowidMain);
                    var stylesData = new
                    {
                        id = rowidMain,
                        code = Sellid,
                        boxid = "L" + item.GetString("boxid").PadLeft(5, '0'),
                        style_id = item.GetValue("style_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    };
                    //写入数据表
                    o_DA.AddGySellStyle(db, stylesData);
                }

                // SKU rows are read with the same order_key, gy_code and Post_feeCheck filters as
                // the style rows.
                DbArray skuls = o_DA.GetGySellSku(db, order_key, gy_code, Post_feeCheck);//发货单明细SKU

                if (skuls == null || skuls.Count <= 0)
                {
                    o_CE.Success = false;
                    o_CE.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return o_CE;
                }
                foreach (DbObject item in skuls)
                {
                    var skusData = new
                    {
                        id = self.NewId,
                        code = Sellid,
                        styleid = styleids.GetValue(item.GetString("style_id")),
                        clothing_id = item.GetValue("clothing_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    };
                    //写入数据表
                    o_DA.AddGySellSub(db, skusData);
                }
                //统计款式金额
                DbObject acs = o_DA.GetGySellSummany(db, Sellid);
                // Totals are read back by Sellid only after both detail loops have inserted their
                // rows, and are then written onto the header.
                var SellSummany = new
                {
                    znums = acs.GetValue("znums"),
                    spsums = acs.GetValue("spsums"),
                    jcsums = acs.GetValue("jcsums"),
                    xpsums = acs.GetValue("xpsums"),
                    jpsums = acs.GetValue("jpsums")
                };
                o_DA.UpdateGySummany(db, SellSummany, Sellid);

                //总仓调拨
                //调拨数据序列
                string SellCz = "";//总仓调拨单单据编号
                // SellCz and SellCzid stay empty unless the transfer is actually created. Later
                // code tests SellCz to choose ismove and to decide whether to add the transfer log
                // entries.
                string SellCzid = "";//总仓调拨单唯一编号
                // IsCreatDB is 0 when no transfer is needed or the order does not ship from the
                // central warehouse, 1 when a transfer document was created, and -1 when stock is
                // short but the sending depot has no transfer warehouse configured.
                int IsCreatDB = 0;
                // A transfer needs SellDepot to be exactly "总仓发货", ExistsMove to be true for the
                // new Sellid and ExistsSetdepotBankName to be true for the sending depot.
                if (SellDepot == "总仓发货")
                {
                    // ExistsMove is queried with the new Sellid after the shipping rows were
                    // inserted in this same transaction.
                    if (o_DA.ExistsMove(db, Sellid))
                    {
                        if (o_DA.ExistsSetdepotBankName(db, setdepotid))
                        {
                            IsCreatDB = 1;
                            #region "总仓调拨"
                            SellCzid = self.NewId;
                            // The transfer number is generated under self.UserId. The transfer
                            // rows still carry crUser as creator, and its confirmation also runs
                            // as crUser.
                            SellCz = o_DA2.GetID(db, EnumFormType.仓间调拨单, self.UserId, SellCzid);
                            string remarks4 = "发货单[" + CodeSell + "]库存不足,自动生成仓间调拨单";
                            //读取总仓库存类型主表数据
                            DbObject MoveSellMainMain = o_DA.GetMoveSellMain(db, Sellid);//调拨仓单
                            // The transfer header, styles and SKUs are read back by Sellid. If any
                            // of them is missing, the whole shipping document is rolled back, not
                            // only the transfer. The header copies selltype into movetype and
                            // set_date into get_date, and its d_type is fixed to 通知单.
                            if (MoveSellMainMain == null || MoveSellMainMain.Count <= 0)
                            {
                                o_CE.Success = false;
                                o_CE.MessageInfo = "发货单需要生成总仓调拨单主表数据获取失败!";
                                db.Rollback();
                                return o_CE;
                            }
                            //插入主仓库存数据
                            var MoveSellMain = new
                            {
                                id = SellCzid,//主键
                                status = 0,//状态
                                code = SellCz,//编码
                                sellcode = CodeSell,
                                bill = MoveSellMainMain.GetValue("bill"),
                                selltype = MoveSellMainMain.GetValue("selltype"),
                                salestype = MoveSellMainMain.GetValue("salestype"),
                                movetype = MoveSellMainMain.GetValue("selltype"),
                                d_type = enum_u_move_d_type.通知单,
                                setmerchant_id = MoveSellMainMain.GetValue("setmerchant_id"),
                                setdepot_id = MoveSellMainMain.GetValue("setdepot_id"),
                                merchant_id = MoveSellMainMain.GetString("merchant_id"),
                                depot_id = MoveSellMainMain.GetValue("depot_id"),
                                set_date = MoveSellMainMain.GetValue("set_date"),
                                get_date = MoveSellMainMain.GetValue("set_date"),
                                lastchanged = self.GetDate,
                                comment = remarks4,
                                nums = 0,
                                s_sums = 0,
                                j_sums = 0,
                                x_sums = 0,
                                p_sums = 0,
                                cr_date = self.GetDate,
                                cr_user = crUser,
                                cr_name = crName
                            };
                            //写入数据表
                            self.TableInsert(db, "u_move", MoveSellMain);

                            //处理仓间调拨发货单款式明细

                            //读取发货单款式明细
                            DbArray MoveSellMainMainStyles = o_DA.GetMoveSellStyle(db, Sellid);
                            DbObject MoveSellMainMainStyleids = new DbObject();
                            // rownum numbers the transfer style rows from 1, so their box numbers
                            // are L00001, L00002 and so on, whatever the source boxid was.
                            int rownum = 1;
                            if (MoveSellMainMainStyles == null || MoveSellMainMainStyles.Count <= 0)
                            {
                                o_CE.Success = false;
                                o_CE.MessageInfo = "发货单需要生成总仓调拨单款式数据获取失败!";
                                db.Rollback();
                                return o_CE;
                            }
                            //插入款式数据
                            foreach (DbObject item in MoveSellMainMainStyles)
                            {
                                string rowidMain = self.NewId;
                                MoveSellMainMainStyleids.Set(item.GetString("style_id"), rowidMain);
                                // Each style row takes dbnum as its quantity. Its comment records
                                // the three source figures in the form
                                // "需要发货数量:10,当前库存数量:4,需要调拨数量:6".
                                self.TableInsert(db, "u_movestyle", new
                                {
                                    id = rowidMain,
                                    mainid = SellCzid,
                                    boxid = "L" + rownum.ToString().PadLeft(5, '0'),
                                    style_id = item.GetString("style_id"),
                                    nums = item.GetInt32("dbnum"),
                                    j_cost = item.GetValue("j_cost"),
                                    j_price = item.GetValue("j_price"),
                                    x_price = item.GetValue("x_price"),
                                    s_price = item.GetValue("s_price"),
                                    discount = item.GetValue("discount"),
                                    comment = "需要发货数量:" + item.GetString("sell_nums") + ",当前库存数量:" + item.GetString("stock_nums") + ",需要调拨数量:" + item.GetString("dbnum")
                                }
                                );
                                rownum++;
                            }

                            // SKU quantities also come from dbnum. Each SKU row links to its
                            // transfer style row through MoveSellMainMainStyleids and carries
                            // SellCzid in its code column.
                            DbArray MoveSellMainMainSkus = o_DA.GetMoveSellSku(db, Sellid);
                            if (MoveSellMainMainSkus == null || MoveSellMainMainSkus.Count <= 0)
                            {
                                o_CE.Success = false;
                                o_CE.MessageInfo = "发货单需要生成总仓调拨单SKU数据获取失败!";
                                db.Rollback();
                                return o_CE;
                            }
                            foreach (DbObject item in MoveSellMainMainSkus)
                            {
                                //插入SKU数据
                                self.TableInsert(db, "u_movesub", new
                                {
                                    id = self.NewId,
                                    code = SellCzid,
                                    styleid = MoveSellMainMainStyleids.GetValue(item.GetString("style_id")),
                                    clothing_id = item.GetString("clothing_id"),
                                    nums = item.GetInt32("dbnum"),
                                    j_cost = item.GetValue("j_cost"),
                                    j_price = item.GetValue("j_price"),
                                    x_price = item.GetValue("x_price"),
                                    s_price = item.GetValue("s_price"),
                                    discount = item.GetValue("discount"),
                                    comment = "需要发货数量:" + item.GetString("sell_nums") + ",当前库存数量:" + item.GetString("stock_nums") + ",需要调拨数量:" + item.GetString("dbnum")
                                }
                                );
                            }
                            //统计款式金额
                            DbObject ac = o_DA.GetMoveSummany(db, SellCzid);
                            var MoveSellMainSummany = new
                            {
                                znums = ac.GetValue("znums"),
                                spsums = ac.GetValue("spsums"),
                                jcsums = ac.GetValue("jcsums"),
                                xpsums = ac.GetValue("xpsums"),
                                jpsums = ac.GetValue("jpsums")
                            };
                            // The transfer totals are written only after both transfer detail
                            // loops have inserted their rows.
                            o_DA.UpdateMoveSummany(db, MoveSellMainSummany, SellCzid);


                            //刷新进货价
                            BLStylePriceRefreshPublic sp = new BLStylePriceRefreshPublic(self.Params);
                            // Prices on the transfer are refreshed before it is confirmed. 1022003
                            // is the same value the log list below uses as the transfer document's
                            // menu id.
                            sp.RefreshPricePublic(db, SellCzid, 1022003);
                            #region "确认"
                            // The transfer is confirmed as crUser in the order Check, Write,
                            // CheckGet, WriteGet. Each step uses a new BLFormSureDomain on the
                            // same db, dated DateTime.Now, with remarks4 as the remark. All of
                            // this happens inside this transaction and before the shipping
                            // document is confirmed.
                            CloudParamEntity cloudParamEntity = new CloudParamEntity();
                            cloudParamEntity.UserId = crUser;
                            cloudParamEntity.UserName = crName;
                            cloudParamEntity.Set("id", SellCzid, CloudDataType.String);
                            BLFormSureDomain blFormSureDomain;

                            //1=>审核
                            blFormSureDomain = new BLFormSureDomain(cloudParamEntity, db);
                            blFormSureDomain.ChkSureMove(EnumFormSureType.Check, SellCzid, System.DateTime.Now, remarks4);
                            //2=>登帐
                            blFormSureDomain = new BLFormSureDomain(cloudParamEntity, db);
                            blFormSureDomain.ChkSureMove(EnumFormSureType.Write, SellCzid, System.DateTime.Now, remarks4);
                            //5=>审核收货
                            blFormSureDomain = new BLFormSureDomain(cloudParamEntity, db);
                            blFormSureDomain.ChkSureMove(EnumFormSureType.CheckGet, SellCzid, System.DateTime.Now, remarks4);
                            //6=>登帐收货
                            blFormSureDomain = new BLFormSureDomain(cloudParamEntity, db);
                            blFormSureDomain.ChkSureMove(EnumFormSureType.WriteGet, SellCzid, System.DateTime.Now, remarks4);
                            #endregion
                            #endregion
                        }
                        else
                        {
                            IsCreatDB = -1;
                        }
                    }
                }

                // The price refresh runs only when get_d_type is 80 or more: 80 refreshes, 79 does
                // not. 1021002 matches the shipping document's menu id in the log list, and the
                // refresh runs before confirmation.
                if (get_d_type >= 80)
                {
                    //执行刷新进销价
                    BLStylePriceRefreshPublic sp = new BLStylePriceRefreshPublic(self.Params);
                    sp.RefreshPricePublic(db, Sellid, 1021002);
                }

                //确认执行组
                CloudParamEntity cloudParamEntity1 = new CloudParamEntity();
                // The confirmation context runs as the header's creator and targets the new
                // document by Sellid.
                cloudParamEntity1.UserId = crUser;
                cloudParamEntity1.UserName = crName;
                cloudParamEntity1.Set("id", Sellid, CloudDataType.String);

                //锁定日期
                BLFormCheckCommon blCheckSell = new BLFormCheckCommon(cloudParamEntity1);
                // Called with the sending depot and set_date before any confirmation of the
                // shipping document, and after the transfer, if any, has been confirmed.
                blCheckSell.CheckLockzmDate(db, setdepotid, setdate);

                BLFormSureDomain blFormSureDomain1;

                // A non-zero IsCreatDB means stock was short. The shortage note and transfer code
                // are stamped on the shipping document before it is confirmed below.
                if (IsCreatDB != 0)
                {
                    //执行调拨自动生成
                    DbObject cz_CE = new DbObject();
                    cz_CE.Set("id", Sellid);
                    cz_CE.Set("cz_code", SellCz);
                    if (IsCreatDB == 1)
                    {
                        cz_CE.Set("comment", " 库存不足,自动产生调拨单[" + SellCz + "]至此仓");
                    }
                    else
                    {
                        cz_CE.Set("comment", " 库存不足,但发货仓店对应的调拨仓未设置,不生成成品仓库至此仓的自动调拨单!");
                    }
                    // Writes cz_code and the shortage note onto the shipping document identified
                    // by Sellid. When IsCreatDB is -1, cz_code is empty. Both note texts begin
                    // with a space.
                    o_DA.EditSell_CZ(db, cz_CE);
                }
                #region "确认"

                //1=>审核
                blFormSureDomain1 = new BLFormSureDomain(cloudParamEntity1, db);
                // The shipping document is confirmed in the order Check, Write, CheckGet, WriteGet
                // and dated set_date, not the current time. Check and Write use ChkSureSell, and
                // the two receipt steps use ChkSureSellGet.
                blFormSureDomain1.ChkSureSell(EnumFormSureType.Check, Sellid, setdate, "管易发货单自动审核");
                //2=>登帐
                blFormSureDomain1 = new BLFormSureDomain(cloudParamEntity1, db);
                blFormSureDomain1.ChkSureSell(EnumFormSureType.Write, Sellid, setdate, "管易发货单自动登帐");
                //5=>审核收货
                blFormSureDomain1 = new BLFormSureDomain(cloudParamEntity1, db);
                blFormSureDomain1.ChkSureSellGet(EnumFormSureType.CheckGet, Sellid, setdate, "管易发货收货单自动审核");
                //6=>登帐收货
                blFormSureDomain1 = new BLFormSureDomain(cloudParamEntity1, db);
                blFormSureDomain1.ChkSureSellGet(EnumFormSureType.WriteGet, Sellid, setdate, "管易发货收货单自动登帐");
                #endregion
                //写入管易单据表
                DbObject datagy = new DbObject();
                datagy.Set("order_key", order_key);
                datagy.Set("gy_code", gy_code);
                datagy.Set("sellid", CodeSell);
                datagy.Set("ISSell", "1");
                datagy.Set("moveid", SellCz);
                datagy.Set("ismove", string.IsNullOrEmpty(SellCz) ? "-2" : "1");
                // Marks the source row with sellid CodeSell and ISSell "1". moveid gets SellCz,
                // and ismove is "1" with a transfer and "-2" without one; for example, IsCreatDB
                // -1 leaves SellCz empty, so ismove is "-2". This write goes through db and is
                // committed together with the document.
                o_DA.EditGyMoveSellState(db, datagy);
                //发货单款式SKU执行日志记录
                DbArray dataSellSub = o_DA.GetGySellSubUnique(db, order_key);
                if (dataSellSub != null && dataSellSub.Count > 0)
                {
                    // Log rows are written through a DbLabel handle rather than db, and before
                    // db.Commit is called.
                    using (DbLabel labs = self.GetDbLabel())
                    {
                        // Each entry is a two-item DbArray of menuid then code. The loop below
                        // reads item 0 for menuid and item 1 for code, so the order of Add calls
                        // matters.
                        List<DbArray> oplist = new List<DbArray>();
                        DbArray o_list = new DbArray();
                        o_list.Add(new DbObject("menuid", "1021002"));//发货单
                        o_list.Add(new DbObject("code", Sellid));
                        oplist.Add(o_list);

                        o_list = new DbArray();
                        o_list.Add(new DbObject("menuid", "1021010"
                        ));//运费
                        o_list.Add(new DbObject("code", Sellid));
                        oplist.Add(o_list);

                        // SellCz is only non-empty when the central-warehouse transfer was
                        // actually created (IsCreatDB == 1), so the two transfer menu entries are
                        // added only then.
                        if (!string.IsNullOrEmpty(SellCz))
                        {
                            o_list = new DbArray();
                            o_list.Add(new DbObject("menuid", "1022003"
                            ));//仓间调拨单
                            o_list.Add(new DbObject("code", SellCzid));
                            oplist.Add(o_list);

                            o_list = new DbArray();
                            o_list.Add(new DbObject("menuid", "1022004"
                            ));//仓间调拨收货单
                            o_list.Add(new DbObject("code", SellCzid));
                            oplist.Add(o_list);
                        }


                        // One log row is written per menu entry per SKU source row. With a
                        // transfer that is 4 entries × 3 rows = 12 log rows; without one, 2 × 3 =
                        // 6.
                        for (int j = 0; j < oplist.Count; j++)
                        {
                            foreach (DbObject item in dataSellSub)
                            {
                                var obj = new
                                {
                                    id = self.NewId,
                                    menuid = ((DbObject)oplist[j][0])["menuid"].ToString(),
                                    code = ((DbObject)oplist[j][1])["code"].ToString(),
                                    tmid = item.GetValue("tmid"),
                                    clothingid = item.GetValue("clothingid"),
                                    clothing_id = item.GetValue("clothing_id"),
                                    nums = item.GetValue("nums"),
                                    cr_name = crName,
                                    cr_date = self.GetDate,
                                    status = 0
                                };
                                o_DA.AddGySellSubFormlist(labs, obj);
                            }
                        }
                    }
                }
                // Data returns the document number CodeSell, which GYSellSource stores as
                // ZhxOrder. Commit is the last step.
                o_CE.Data = CodeSell;
                o_CE.MessageInfo = "发货单生成成功!";
                o_CE.Success = true;
                db.Commit();
            }
            return o_CE;
        }

        /// <summary>
        /// 跨区发货单生成
        /// </summary>
        /// <param name="dobj">管易单据参数</param>
        /// <param name="SellDepot">发货机构</param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GyMSell(DbObject dobj, string SellDepot)
        {
            // Builds one cross-region transfer shipping document in its own transaction. The order
            // of steps is the same as in OneAdd_GySell, but it uses the GyMSell data methods and
            // has no central-warehouse transfer or EditSell_CZ step. Early returns roll back, and
            // Commit is reached only at the end.
            CloudDataEntity o_CE = new CloudDataEntity();
            DAGySell_HR o_DA = new DAGySell_HR();
            using (DbBase db = self.GetDbBase())
            {
                db.BeginTransaction();
                #region "参数"
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                //是否参与物流费
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = Convert.ToInt32(dobj.GetString("issell"));
                //管易订单类型
                int get_d_type = dobj.GetInt32("get_d_type");
                //检验开始
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);
                #endregion
                //读取调拨发货单数据
                DbObject MoveSellMainMain = o_DA.GetGyMSell(db, order_key, gy_code, issell);//调拨发货单数据结构
                // This message must match the text GYSellSource compares against, so the source
                // row is not reset when no header is found.
                if (MoveSellMainMain == null || MoveSellMainMain.Count <= 0)
                {
                    o_CE.Success = false;
                    o_CE.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return o_CE;
                }
                if (MoveSellMainMain.GetValue("cr_user") == null || string.IsNullOrEmpty(MoveSellMainMain.GetValue("cr_user").ToString()))
                {
                    o_CE.Success = false;
                    o_CE.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return o_CE;
                }
                //生成发货单主单
                DASystemFormBill o_DA2 = new DASystemFormBill();
                string crUser = MoveSellMainMain.GetValue("cr_user").ToString();
                string crName = MoveSellMainMain.GetValue("cr_name").ToString();
                //调拨发货单唯一标识
                string MoveId = self.NewId;
                // MoveId is the internal key for all rows. CodeMove is the number from GetID for
                // the 调拨发货单 type under crUser, and the source table later receives CodeMove as
                // moveid.
                string CodeMove = o_DA2.GetID(db, EnumFormType.调拨发货单, crUser, MoveId);
                DateTime setdate = Convert.ToDateTime(MoveSellMainMain.GetValue("set_date"));
                string setdepotid = MoveSellMainMain.GetString("setdepot_id");
                string depotid = MoveSellMainMain.GetString("depot_id");
                // The header starts with all totals and confirmation flags at 0.
                // UpdateGyMSellSummany fills the totals after the detail rows exist.
                var MoveSellMainData = new
                {
                    id = MoveId,
                    status = 0,
                    code = CodeMove,
                    bill = MoveSellMainMain.GetValue("bill"),
                    selltype = MoveSellMainMain.GetValue("selltype"),
                    salestype = MoveSellMainMain.GetValue("salestype"),
                    d_type = MoveSellMainMain.GetValue("d_type"),
                    setmerchant_id = MoveSellMainMain.GetString("setmerchant_id"),
                    setdepot_id = MoveSellMainMain.GetString("setdepot_id"),
                    depot_id = MoveSellMainMain.GetString("depot_id"),
                    merchant_id = MoveSellMainMain.GetString("merchant_id")
                    , set_date = MoveSellMainMain.GetValue("set_date")
                    , get_date = MoveSellMainMain.GetValue("get_date")
                    , lastchanged = self.GetDate
                    , comment = MoveSellMainMain.GetValue("comment")
                    , backdate = MoveSellMainMain.GetValue("backdate")
                    , nums = 0
                    , s_sums = 0
                    , j_sums = 0
                    , x_sums = 0
                    , p_sums = 0
                    , sure = 0
                    , chk_sure = 0
                    , get_sure = 0
                    , getchk_sure = 0
                    , cr_date = MoveSellMainMain.GetValue("cr_date")
                    , cr_user = crUser
                    , cr_name = crName
                };
                //写入数据表
                o_DA.AddGyMSell(db, MoveSellMainData);

                //处理调拨发货单明细

                DbArray styles = o_DA.GetGyMSellStyle(db, order_key, gy_code, Post_feeCheck);//发货单明细
                if (styles == null || styles.Count <= 0)
                {
                    o_CE.Success = false;
                    o_CE.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();

                    return o_CE;
                }
                // Maps source style_id to the new style row id, so each SKU row can link to its
                // parent. A repeated style_id keeps the last row id.
                DbObject styleids = new DbObject();


                foreach (DbObject item in styles)
                {
                    string rowidMain = self.NewId;
                    styleids.Set(item.GetString("style_id"), rowidMain);
                    // The receiving-side get_x_price, get_discount and get_s_price are copied from
                    // the sending-side x_price, discount and s_price, so both sides start out
                    // equal. The box number follows the same "L" plus five-digit padding as
                    // OneAdd_GySell.
                    var MoveSellMain = new
                    {
                        id = rowidMain,
                        code = MoveId,
                        boxid = "L" + item.GetString("boxid").PadLeft(5, '0'),
                        style_id = item.GetValue("style_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        get_x_price = item.GetValue("x_price"),
                        get_discount = item.GetValue("discount"),
                        get_s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    };
                    //写入数据表
                    o_DA.AddGyMSellStyle(db, MoveSellMain);
                }
                // SKU rows are read with the same three filters as the style rows, and an empty
                // result rolls back the header and styles.
                DbArray skuls = o_DA.GetGyMSellSku(db, order_key, gy_code, Post_feeCheck);//发货单明细SKU

                if (skuls == null || skuls.Count <= 0)
                {
                    o_CE.Success = false;
                    o_CE.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return o_CE;
                }
                foreach (DbObject item in skuls)
                {
                    // SKU rows carry MoveId in their code column and, like the styles, copy the
                    // sending prices into the receiving-side price fields.
                    var MoveSellsub = new
                    {
                        id = self.NewId,
                        code = MoveId,
                        styleid = styleids.GetValue(item.GetString("style_id")),
                        clothing_id = item.GetValue("clothing_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        get_x_price = item.GetValue("x_price"),
                        get_discount = item.GetValue("discount"),
                        get_s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    };
                    //写入数据表
                    o_DA.AddGyMSellSub(db, MoveSellsub);
                }

                //统计款式金额
                DbObject ac = o_DA.GetGyMSellSummany(db, MoveId);
                // The receiving totals get_xpsums and get_spsums copy xpsums and spsums, which
                // matches the copied prices on the detail rows.
                var MoveSellsummany = new
                {
                    znums = ac.GetValue("znums"),
                    spsums = ac.GetValue("spsums"),
                    jcsums = ac.GetValue("jcsums"),
                    xpsums = ac.GetValue("xpsums"),
                    jpsums = ac.GetValue("jpsums"),
                    get_xpsums = ac.GetValue("xpsums"),
                    get_spsums = ac.GetValue("spsums")
                };
                // This must follow both detail loops, since the totals are read from the rows
                // inserted under MoveId.
                o_DA.UpdateGyMSellSummany(db, MoveSellsummany, MoveId);

                // The refresh runs only when get_d_type is 80 or more. 1022005 is the same value
                // the log list uses for this document type.
                if (get_d_type >= 80)
                {
                    //执行刷新进销价
                    BLStylePriceRefreshPublic sp = new BLStylePriceRefreshPublic(self.Params);
                    sp.RefreshPricePublic(db, MoveId, 1022005);
                }

                //确认执行组
                CloudParamEntity cloudParamEntity1 = new CloudParamEntity();
                cloudParamEntity1.UserId = crUser;
                cloudParamEntity1.UserName = crName;
                cloudParamEntity1.Set("id", MoveId, CloudDataType.String);

                //锁定日期
                BLFormCheckCommon blCheckSell = new BLFormCheckCommon(cloudParamEntity1);
                // Called with the sending depot and set_date before any of the four confirmation
                // steps.
                blCheckSell.CheckLockzmDate(db, setdepotid, setdate);

                BLFormSureDomain blFormSureDomain1;
                #region "确认"
                //1=>审核
                blFormSureDomain1 = new BLFormSureDomain(cloudParamEntity1, db);
                // Confirmation runs as crUser in the order Check, Write, CheckGet, WriteGet, all
                // dated set_date. ChkSureMoveSell handles the first two steps and
                // ChkSureMoveSellGet the receipt steps.
                blFormSureDomain1.ChkSureMoveSell(EnumFormSureType.Check, MoveId, setdate, "管易调拨发货单自动审核");
                //2=>登帐
                blFormSureDomain1 = new BLFormSureDomain(cloudParamEntity1, db);
                blFormSureDomain1.ChkSureMoveSell(EnumFormSureType.Write, MoveId, setdate, "管易调拨发货单自动登帐");
                //5=>审核收货
                blFormSureDomain1 = new BLFormSureDomain(cloudParamEntity1, db);
                blFormSureDomain1.ChkSureMoveSellGet(EnumFormSureType.CheckGet, MoveId, setdate, "管易调拨收货单自动审核");
                //6=>登帐收货
                blFormSureDomain1 = new BLFormSureDomain(cloudParamEntity1, db);
                blFormSureDomain1.ChkSureMoveSellGet(EnumFormSureType.WriteGet, MoveId, setdate, "管易调拨收货单自动登帐");
                #endregion

                //写入管易单据表
                DbObject datagy = new DbObject();
                datagy.Set("order_key", order_key);
                datagy.Set("gy_code", gy_code);
                datagy.Set("sellid", "");
                datagy.Set("ISSell", "-2");
                datagy.Set("moveid", CodeMove);
                datagy.Set("ismove", "1");

                // Marks the source row with an empty sellid, ISSell "-2", moveid CodeMove and
                // ismove "1". In this file ISSell is written as "1" after a shipping document,
                // "-2" after a cross-region document and "0" on a reset.
                o_DA.EditGyMSellState(db, datagy);
                //发货单款式SKU执行日志记录
                DbArray dataMoveSellSub = o_DA.GetGySellSubUnique(db, order_key);


                // Only two menu entries are built here, both with MoveId, so each SKU source row
                // gets two log rows.
                if (dataMoveSellSub != null && dataMoveSellSub.Count > 0)
                {

                    using (DbLabel labs = self.GetDbLabel())
                    {
                        List<DbArray> oplist = new List<DbArray>();
                        DbArray o_list = new DbArray();
                        o_list.Add(new DbObject("menuid", "1022005"
                        ));//发货调拨单
                        o_list.Add(new DbObject("code", MoveId));
                        oplist.Add(o_list);


                        o_list = new DbArray();
                        o_list.Add(new DbObject("menuid", "1022006"
                        ));//登帐调拨单
                        o_list.Add(new DbObject("code", MoveId));
                        oplist.Add(o_list);

                        for (int j = 0; j < oplist.Count; j++)
                        {
                            foreach (DbObject item in dataMoveSellSub)
                            {
                                var obj = new
                                {
                                    id = self.NewId,
                                    menuid = ((DbObject)oplist[j][0])["menuid"].ToString(),
                                    code = ((DbObject)oplist[j][1])["code"].ToString(),
                                    tmid = item.GetValue("tmid"),
                                    clothingid = item.GetValue("clothingid"),
                                    clothing_id = item.GetValue("clothing_id"),
                                    nums = item.GetValue("nums"),
                                    cr_name = crName,
                                    cr_date = self.GetDate,
                                    status = 0
                                };
                                o_DA.AddGySellSubFormlist(labs, obj);
                            }
                        }
                    }
                }
                // Data returns the document number CodeMove for the caller's progress record, and
                // Commit follows as the last step.
                o_CE.Data = CodeMove;
                o_CE.MessageInfo = "跨区发货单生成成功!";
                o_CE.Success = true;
                db.Commit();
            }
            return o_CE;
        }

    }
}
