/*
 * Turns pending upstream shipping orders into internal shipping documents, giving each order its
 * own transaction. The public entry method reads the pending rows and logs progress. It sends each
 * row, by its SellDepot value, either to the store-shipping path or to the path that may also
 * create and post a warehouse transfer. Both paths check their inputs, copy the header, style rows
 * and SKU rows, read the totals back, run the approval and posting steps that SellSureDate
 * selects, mark the source row as generated and commit, rolling back when data is missing. The
 * entry method resets most failed rows and returns the number of failures.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.system;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using CALNOTO.GyDataSync.DataAccess;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// Business class for the order sync: GYSellSource is the public entry point, and it calls one
    /// of the two private OneAdd methods once per pending row. Each OneAdd call opens its own
    /// DbBase from self.GetDbBase() and its own transaction. The outcome of a row therefore does
    /// not depend on the rows processed before it.
    /// </summary>
    [ApiAttr("管易发货单生成F100发货单业务处理")]
    public class BLGySell_LORRATEC : BaseBusiness
    {
        #region ==========发货单处理============

        #region 获取发货单并处理

        /// <summary>
        /// 获取管易发货单并处理(获据获取的源发货单选择性处理先用总仓还是仓库发货)
        /// </summary>
        public CloudDataEntity GYSellSource()
        {
            // Entry point: on return, Success is always true and MessageInfo is fixed. The real
            // outcome is in RecordCount, which holds the number of failed rows, and in Value,
            // which holds the summary text built further down.
            CloudDataEntity rst = new CloudDataEntity(); // 返回值
            // This data-access instance is used for the initial fetch and for the status resets
            // after failures. Both go through the outer db opened below, not through the
            // connections the OneAdd methods open.
            DAGySell_LORRATEC da = new DAGySell_LORRATEC();      // DA数据库访问
            DALog daLog = new DALog();                  // 日志DA

            // No BeginTransaction is called on this outer DbBase. The fetch and each
            // EditGySellState reset run on it directly, apart from the per-order transactions.
            using (DbBase db = self.GetDbBase())       // 事务处理用DBbase
            {
                // 日志
                DbLog log = self.GetDbLog();       // 日志
                // The same text serves as the function ID and as the function name in every log
                // and progress record this run writes.
                string functionName = "203发货单生成-veldaren";
                // ProgressID comes from the caller's parameters. Every progress record in this run
                // carries it, so that one run can be followed as a group.
                string wp_progressID = self.Get("ProgressID").Value;
                string functionID = functionName;
                en_LogMessage logModel = new en_LogMessage(functionID, wp_progressID, functionName, 1, "开始处理");
                // If no rows are found, this initial progress model is the one that receives the
                // "no valid data" message at the end.
                en_Progress progressModel = new en_Progress(wp_progressID, functionName, "获取检查开始", 1, 0, 1, "获取检查开始");

                daLog.SetLogMessage(log, logModel);
                daLog.SetProgressState(log, progressModel);

                // Counters for the final summary. After the loop, successNum plus failedNum equals
                // P_allNum, because each row increments exactly one of them, either in the try
                // block or in the catch block.
                int P_allNum = 0;       // 总行数
                int successNum = 0;     // 成功
                int failedNum = 0;      // 失败
                int pitNumber = 0;      // 当前行数

                // 单据获取并处理
                DataTable dtrst = da.Sel_GYSellSource(db); // 获取
                // A null result and an empty table are handled the same way: the loop is skipped,
                // and P_allNum stays 0.
                if (dtrst != null && dtrst.Rows.Count > 0)
                {
                    P_allNum = dtrst.Rows.Count;     //总记录数
                    progressModel = new en_Progress(wp_progressID, functionName, "获取数据开始", P_allNum, 1, 1, "已获取:" + P_allNum.ToString() + "条数据,批量处理中...");
                    daLog.SetProgressState(log, progressModel);

                    // Each row is processed independently. An exception in one row is caught
                    // inside the loop, so the remaining rows still run.
                    for (int i = 0; i < dtrst.Rows.Count; i++)
                    {
                        // The position is 1-based for progress display. The third row of five
                        // reports 3 of 5.
                        pitNumber = i + 1;
                        // order_key and gy_code together identify the source row. Both are passed
                        // to the OneAdd methods and to the status reset.
                        string order_key = dtrst.Rows[i]["order_key"].ToString();     // 管易原单号
                        string gy_code = dtrst.Rows[i]["code"].ToString();            // 管易原发货单号 2017年12月27日 18:17:57
                        // Both values are trimmed, so trailing spaces from the source do not break
                        // the exact string comparison that selects the generation path.
                        string SellDepot = dtrst.Rows[i]["SellDepot"].ToString().Trim();  // 发货机构
                        string MoveType = dtrst.Rows[i]["MoveType"].ToString().Trim();    // 发货单类型
                        string wp_log = "发货机构：" + SellDepot; // 日志说明

                        try
                        {
                            // The progress model for this row is created first in the try block.
                            // The catch block and the status check after it can therefore read and
                            // update it.
                            progressModel = new en_Progress(wp_progressID, functionName, "正在生成", P_allNum, pitNumber, 0, "", "", gy_code, "");

                            // 单次生成
                            var dobObj = new DbObject();
                            dobObj.Set("order_key", order_key);
                            dobObj.Set("gy_code", gy_code);
                            // These flags are read from the run's parameters on every row and
                            // parsed with Convert.ToInt32. A non-numeric value throws
                            // FormatException inside the try block, so every row fails with that
                            // message.
                            dobObj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            dobObj.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            // issell is fixed at 10 here. The OneAdd methods pass it into their
                            // header lookup as a query condition.
                            dobObj.Set("issell", 10);// 2017年12月27日 19:05:07 单条生成不限状态

                            CloudDataEntity cUrst = new CloudDataEntity();             // 单据生成返回值
                            // 选择总仓或发货
                            if (SellDepot == "店铺发货") // 发货机构是门店的
                            {
                                wp_log = wp_log + "，生成：" + MoveType; // 日志说明
                                // 生成发货单
                                cUrst = OneAdd_GyMSell(dobObj, SellDepot);
                            }
                            else
                            {
                                cUrst = OneAdd_GySell(dobObj, SellDepot);
                            }

                            // 判断返回值
                            progressModel.WorkInfo = cUrst.MessageInfo;
                            // Data holds the generated document number on success. On the
                            // early-return failure paths it is never assigned.
                            progressModel.ZhxOrder = cUrst.Data;
                            progressModel.OpJson = wp_log;
                            // NowStatus encodes the outcome as 1 for success and -1 for failure.
                            // The reset check below reads it, together with WorkInfo.
                            progressModel.NowStatus = cUrst.Success ? 1 : -1;

                            if (cUrst.Success)
                            {
                                successNum++;
                            }
                            else
                            {
                                failedNum++;
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions from the OneAdd methods, for example from the approval
                            // steps, end up here. The message is kept in WorkInfo, and the row
                            // counts as failed.
                            progressModel.NowStatus = -1;
                            progressModel.WorkInfo = "生成出错:" + e.Message;
                            failedNum++;
                        }
                        // Exactly one progress record is written per row, after the outcome is
                        // known, whether the row succeeded, failed or threw.
                        daLog.SetProgressState(log, progressModel);

                        // 单据生成完成修改状态
                        if (progressModel.NowStatus != 1 && progressModel.WorkInfo != "单据不存在或已生成!")
                        {
                            // 非成功都置状态
                            var dboj = new DbObject();
                            dboj.Set("order_key", order_key);
                            dboj.Set("gy_code", gy_code);
                            // The reset clears the link to the generated document and sets ISSell
                            // back to "0", so a later run can fetch the row again.
                            dboj.Set("sellid", "");
                            dboj.Set("ISSell", "0");
                            da.EditGySellState(db, dboj);
                        }
                    }
                    // This closing progress model replaces the per-row one. The summary text is
                    // assigned to it below.
                    progressModel = new en_Progress(wp_progressID, functionName, "同步结束", 1, 1, 1, "", "", "", "");
                }

                if (P_allNum == 0)
                {
                    progressModel.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 5 rows, 3 succeeded and 2 failed give "处理完成,本次共获取5,成功3,失败2", and
                    // RecordCount becomes 2.
                    progressModel.WorkInfo = "处理完成,本次共获取" + P_allNum.ToString() + ",成功" + successNum.ToString() + ",失败" + failedNum.ToString();
                }
                logModel.workState = 1;
                logModel.workMessage = progressModel.WorkInfo;

                // The log entry and the final progress record both carry the same summary text
                // taken from progressModel.WorkInfo.
                daLog.SetLogMessage(log, logModel);
                daLog.SetProgressState(log, progressModel);

                rst.Success = true;
                rst.MessageInfo = "处理完成!";
                // Callers must check RecordCount, not Success, to detect failed rows. Success is
                // set to true even when every row failed.
                rst.RecordCount = failedNum;
                rst.Value = progressModel.WorkInfo;

            }

            return rst;
        }

        #endregion

        #region 发货单生成调拨单模式(单个生成)

        /// <summary>
        /// 单个生成 发货单(生成调拨单模式)
        /// </summary>
        /// <param name="dobj">包含order_key、gy_code、Post_feeCheck、SellSureDate</param>
        /// <returns>返回结果集 Data:真实单号  Success:成功否  MessageInfo:错误消息</returns>
        private CloudDataEntity OneAdd_GySell(DbObject dobj, string SellDepot)
        {
            // Central-warehouse path. It builds the shipping document and, when needed, an
            // internal transfer with its approvals. Everything runs in one transaction that
            // commits only at the very end, and every early return rolls back first.
            CloudDataEntity rst = new CloudDataEntity();      // 返回值
            DAGySell_LORRATEC da = new DAGySell_LORRATEC();             // DA数据库访问

            using (DbBase db = self.GetDbBase())              // 事务处理用
            {
                // The transaction starts before validation, so every later insert, update and
                // approval step shares it.
                db.BeginTransaction();                        // 开始事务

                #region 变量

                string order_key = dobj.GetString("order_key"); // 管易原单号
                string gy_code = dobj.GetString("gy_code");     // 管易原发货单号 2017年12月27日 18:17:57
                // The values arrive as ints set by GYSellSource and are read back through
                // GetString, so they round-trip through text before Convert.ToInt32.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));   // 运费是否参与计算,1：参与；0:不参与
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));     // 单据登帐日期类型,0为不自动登帐;1:发货日期;2:当前系统日期
                int issell = Convert.ToInt32(dobj.GetString("issell")); // 生成单据时带入查询条件，避免生成过程中，原始单据标志发生改变

                // All four inputs are checked before any lookup. What happens when a check fails
                // is decided inside self.
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                #endregion

                // 获取发货单基础数据
                DbObject c_main = da.GetGySell(db, order_key, gy_code, issell); // add issell;
                if (c_main == null || c_main.Count <= 0)
                {
                    rst.Success = false;
                    rst.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return rst;
                }

                // 志华用户检查
                if (c_main.GetValue("cr_user") == null || string.IsNullOrEmpty(c_main.GetValue("cr_user").ToString()))
                {
                    rst.Success = false;
                    rst.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return rst;
                }

                // 获取新单号(发货单)
                DASystemFormBill daFormBill = new DASystemFormBill();
                string c_user = c_main.GetValue("cr_user").ToString();
                string c_name = c_main.GetValue("cr_name").ToString();
                // m_id is the internal record key used by every detail row and by the later
                // lookups. IDNo_sell is the bill number issued for it. The bill number is returned
                // in Data and written back as sellid.
                string m_id = this.self.NewId;
                string IDNo_sell = daFormBill.GetID(db, EnumFormType.ft1013, c_user, m_id);

                // 生成发货单
                DateTime sellDate = Convert.ToDateTime(c_main.GetValue("set_date"));
                string m_setdepot_id = c_main.GetString("setdepot_id");       // 发货方根机构编号
                string m_depot_id = c_main.GetString("depot_id");             // 接收方根机构编号

                // Header columns are mapped by name as they stand. The source bill column goes
                // into selltype, and the source selltype column goes into sizetype. The totals
                // start at zero and are filled in from the summary query after the details are
                // inserted.
                var sellAdd = new
                {
                    id = m_id,                                      // 发货单id
                    isstate = 0,                                    // 发货单状态
                    bill = IDNo_sell,                               // 发货单号
                    selltype = c_main.GetValue("bill"),             // 发货类型[未使用]
                    sizetype = c_main.GetValue("selltype"),         // 尺码类型
                    salestype = c_main.GetValue("salestype"),       // 销售类型
                    u_sell_d_type = enum_u_sell_d_type.stye15,      // 发货单类型-自动生成(发货单)
                    setmerchant_id = c_main.GetString("setmerchant_id"),// 发货商家机构
                    setdepot_id = c_main.GetString("setdepot_id"),  // 发货店铺机构
                    depot_id = c_main.GetString("depot_id"),        // 接收店铺机构
                    merchant_id = c_main.GetString("merchant_id"),   // 接收商家机构
                    set_date = c_main.GetValue("set_date"),         // 发货日期
                    get_date = c_main.GetValue("get_date"),         // 到货日期
                    datemade = self.GetDate,                        // 下单日
                    comment = c_main.GetValue("comment"),           // 订单留言
                    backdate = c_main.GetValue("backdate"),         // 发货订单时间
                    finance_check = 0,
                    s_nums = 0,                                     // 总数
                    s_costs = 0,                                    // 吊牌金额
                    s_prices = 0,                                   // 标准金额
                    x_prices = 0,                                   // 批发金额
                    j_prices = 0,                                   // 实际发货金额
                    send_check_nums = 0,                            // 对账状态
                    sendaddr_date = 0,                              // 发货地上传志华日期
                    finance_date = 0,
                    cr_date = c_main.GetValue("cr_date"),            // 创建时间
                    cr_user = c_user,                               // 创建用户编号
                    cr_name = c_name                                // 创建用户姓名
                };

                da.AddGySell(db, sellAdd);         // 发货单基础

                #region 款式插入更改

                // 获取款式数据
                DbArray c_style = da.GetGySellStyle(db, order_key, gy_code, Post_feeCheck);   // 获取款式数量明细
                if (c_style == null || c_style.Count <= 0)
                {
                    rst.Success = false;
                    rst.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return rst;
                }
                // Maps each style_id to the new style detail key. The SKU loop below uses it to
                // attach each SKU row to its style row, so the style rows must be inserted first.
                DbObject taoban_style = new DbObject();            // 套板
                foreach (DbObject itemStyle in c_style)
                {
                    string u_g_size_dno_taoban = this.self.NewId;      // 中间变量:用于明细
                    taoban_style.Set(itemStyle.GetString("style_id"), u_g_size_dno_taoban);

                    // 按套码插入款式明细
                    var styleAdd = new
                    {
                        style_dno = u_g_size_dno_taoban,                                    // 款式明细编号
                        u_g_size_d_id = m_id,                                               // 发货单ID
                        bill = "L" + itemStyle.GetString("boxid").PadLeft(5, '0'),          // 盒序号Bill
                        style_id = itemStyle.GetValue("style_id"),                          // 款式ID
                        nums = itemStyle.GetValue("nums"),                                  // 按套数量
                        j_cost = itemStyle.GetValue("j_cost"),                              // 吊牌价格
                        j_price = itemStyle.GetValue("j_price"),                            // 结算价格/标准价格(由管易的ERP是否启用外网标准价来确定)
                        x_price = itemStyle.GetValue("x_price") ,                           // 批发价格
                        discount = itemStyle.GetValue("discount"),                          // 折扣
                        s_price = itemStyle.GetValue("s_price"),                            // 折扣后价格
                        comment = itemStyle.GetValue("comment")                             // 备注
                    };
                    da.AddGySellStyle(db, styleAdd);
                }

                #endregion

                #region 款式明细SKU插入更改

                // 获取SKU数据
                DbArray c_sku = da.GetGySellSku(db, order_key, gy_code, Post_feeCheck);            // 发货单SKU明细检索
                if (c_sku == null || c_sku.Count <= 0)
                {
                    rst.Success = false;
                    rst.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return rst;
                }

                //对sku进行插入
                foreach (DbObject itemSku in c_sku)
                {
                    // 款式明细
                    var styleSkuAdd = new
                    {
                        sub_id = this.self.NewId,                                       // 明细SKUID
                        code = m_id,                                                    // 发货单ID
                        style_dno = taoban_style.GetValue(itemSku.GetString("style_id")),   // 款式明细ID
                        clothing_id = itemSku.GetValue("clothing_id"),                  // SKUID
                        nums = itemSku.GetValue("nums"),                                // 总数量
                        j_cost = itemSku.GetValue("j_cost"),                            // 吊牌价格
                        j_price = itemSku.GetValue("j_price"),                          // 结算价格/标准价格(由管易的ERP是否启用外网标准价来确定)
                        x_price = itemSku.GetValue("x_price"),                          // 批发价格
                        discount = itemSku.GetValue("discount"),                        // 折扣
                        s_price = itemSku.GetValue("s_price"),                          // 折扣后价格
                        comment = itemSku.GetValue("comment")                           // 备注
                    };
                    da.AddGySellSub(db, styleSkuAdd);
                }

                #endregion

                #region 更改单据的heji字段
                // The totals are read back by m_id after both detail loops, within the same
                // transaction. They then replace the zero totals written with the header.
                DbObject tempSummany = da.GetGySellSummany(db, m_id);
                var summanyUpdate = new
                {
                    s_nums = tempSummany.GetValue("znums"),         // 吊牌总价格
                    s_prices = tempSummany.GetValue("spsums"),      // 标准总价格
                    s_costs = tempSummany.GetValue("jcsums"),       // 进价总额(货价)
                    x_prices = tempSummany.GetValue("xpsums"),      // 批发总价格
                    j_prices = tempSummany.GetValue("jpsums")       // 结算总价格
                };
                da.UpdateGySummany(db, summanyUpdate, m_id);// 执行修改
                
                #endregion

                #region 自动生成仓库调拨单，适用于总仓发货类型

                // 中间计算变量
                string XinDing_Bill_dbno = "";// 新单号(发货单)[因需要两个单号，虽然只有此时有，但还是独立出来，防止串改假设]
                string XinDing_Bill_dbno_main = "";// 新单号(统计报表生成的调拨单) 
                int IsCreatDB = 0;// 是否生成调拨:0 不生成，1：生成，-1：异常情况不生成
                // Only this SellDepot value can create a transfer. Any other value skips the
                // block, which leaves IsCreatDB at 0, so the shipping document gets no transfer
                // note.
                if (SellDepot == "总仓发货")
                {
                    // 查询是否允许生成调拨单
                    if (da.ExistsMove(db, m_id))
                    {
                        // 通过发货机构编号查询发货机构的上级调拨仓(管易的数据需要允许发货机构上级调拨仓为空，不影响是否发货）
                        if (da.ExistsSetdepotBankName(db, m_setdepot_id))
                        {
                            IsCreatDB = 1;   //生成调拨
                            XinDing_Bill_dbno = this.self.NewId;
                            // 主表，子表
                            XinDing_Bill_dbno_main = daFormBill.GetID(db, EnumFormType.ft1016, this.self.UserId, XinDing_Bill_dbno);

                            // The same text is used as the transfer's comment and as the remark on
                            // each of its four approval steps.
                            string ms_comment = "发货单[" + IDNo_sell + "]库存不足,自动生成仓间调拨单";
                            DbObject c_table_main = da.GetMoveSellMain(db, m_id);// 主表查询

                            // The header for the transfer is read by the shipping document's key
                            // m_id. The shipping rows inserted above are therefore the source of
                            // the transfer.
                            DbObject itemMove = c_table_main;
                            if (itemMove == null || itemMove.Count <= 0)
                            {
                                rst.Success = false;
                                rst.MessageInfo = "发货单需要生成总仓调拨单主表数据获取失败!";
                                db.Rollback();
                                return rst;
                            }

                            var moveAdd = new
                            {
                                id = XinDing_Bill_dbno,                                                 // 调拨单ID
                                isstate = 0,                                                            // 调拨单状态
                                bill = XinDing_Bill_dbno_main,                                          // 调拨单号
                                sellbill = IDNo_sell,                                                   // 关联发货单号
                                selltype = itemMove.GetValue("bill"),                                   // 调拨类型:序码
                                sizetype = itemMove.GetValue("selltype"),                               // 尺码类型
                                salestype = itemMove.GetValue("salestype"),                             // 销售类型
                                setsizetype = itemMove.GetValue("selltype"),                            // 发货尺码类型
                                U_Move_d_type = enum_u_move_d_type.stye2,                               // 调拨类型:内部调拨(2)
                                setmerchant_id = itemMove.GetValue("setmerchant_id"),                   // 调出商家机构ID
                                setdepot_id = itemMove.GetValue("setdepot_id"),                         // 调出仓档案机构ID
                                merchant_id = itemMove.GetString("merchant_id"),                        // 调入商家机构ID
                                depot_id = itemMove.GetValue("depot_id"),                               // 调入仓档案机构ID
                                set_date = itemMove.GetValue("set_date"),                               // 调出日期
                                get_date = itemMove.GetValue("set_date"),                               // 调入日期
                                datemade = self.GetDate,                                                // 单据生成日期
                                comment = ms_comment,                                                   // 调拨理由
                                s_nums = 0,                                                             // 总数
                                s_costs = 0,                                                            // 总进价金额
                                s_prices = 0,                                                           // 总吊牌金额
                                x_prices = 0,                                                           // 总批发金额
                                j_prices = 0,                                                           // 总结算金额
                                cr_date = self.GetDate,                                                 // 创建日期
                                cr_user = c_user,                                                       // 创建用户
                                cr_name = c_name                                                        // 创建用户姓名
                            };
                            // Unlike the shipping document, the transfer rows are written with
                            // self.TableInsert directly into the named tables.
                            self.TableInsert(db, "u_move", moveAdd);

                            DbArray styleData = da.GetMoveSellStyle(db, m_id);
                            if (styleData == null || styleData.Count <= 0)
                            {
                                rst.Success = false;
                                rst.MessageInfo = "发货单需要生成总仓调拨单款式数据获取失败!";
                                db.Rollback();
                                return rst;
                            }

                            // 局部变量用于存储明细款式
                            DbObject st_style = new DbObject();

                            //------------------------------------------------------------
                            // 插入款式
                            int bill_style_index = 1;
                            foreach (DbObject itemStyle in styleData)
                            {
                                string c_d_no = this.self.NewId;     // 中间变量:用于明细
                                // Same mapping idea as taoban_style, but keyed to the transfer's
                                // style detail keys for the SKU loop below.
                                st_style.Set(itemStyle.GetString("style_id"), c_d_no);

                                // 插入
                                self.TableInsert(db, "u_movestyle", new
                                {
                                    style_dno = c_d_no,                         // 按套自动编号
                                    u_g_mov_d_id = XinDing_Bill_dbno,           // 调拨单ID
                                    bill = "L" + bill_style_index.ToString().PadLeft(5, '0'),// 盒序号Bill
                                    style_id = itemStyle.GetString("style_id"), // 款式ID
                                    nums = itemStyle.GetInt32("dbnum"),         // 按套数量
                                    j_cost = itemStyle.GetValue("j_cost"),      // 吊牌价格
                                    j_price = itemStyle.GetValue("j_price"),    // 批发价格
                                    x_price = itemStyle.GetValue("x_price"),    // 订货价格
                                    s_price = itemStyle.GetValue("s_price"),    // 结算价格
                                    discount = itemStyle.GetValue("discount"),  // 款式折扣
                                    comment = "需要发货数量:" + itemStyle.GetString("sell_nums") + ",当前库存数量:" + itemStyle.GetString("stock_nums") + ",需要调拨数量:" + itemStyle.GetString("dbnum")  // 备注
                                });
                                bill_style_index++;
                            }

                            //------------------------------------------------------------

                            // 获取款式SKU明细
                            DbArray styleSkuData = da.GetMoveSellSku(db, m_id); // 调拨单SKU明细检索
                            if (styleSkuData == null || styleSkuData.Count <= 0)
                            {
                                rst.Success = false;
                                rst.MessageInfo = "发货单需要生成总仓调拨单SKU数据获取失败!";
                                db.Rollback();
                                return rst;
                            }

                            // 插入款式SKU
                            foreach (DbObject itemSku in styleSkuData)
                            {
                                // The transfer SKU rows link to their header through
                                // XinDing_Bill_dbno and to their style rows through st_style.
                                self.TableInsert(db, "u_movesub", new
                                {
                                    sub_id = self.NewId,                                // 明细ID
                                    code = XinDing_Bill_dbno,                           // 调拨单ID
                                    style_dno = st_style.GetValue(itemSku.GetString("style_id")), // 款式明细ID
                                    s_clothing_id = itemSku.GetString("clothing_id"),   // SKUID
                                    nums = itemSku.GetInt32("dbnum"),                   // 数量
                                    j_cost = itemSku.GetValue("j_cost"),                // 吊牌价格
                                    j_price = itemSku.GetValue("j_price"),              // 批发价格
                                    x_price = itemSku.GetValue("x_price"),              // 订货价格
                                    s_price = itemSku.GetValue("s_price"),              // 结算价格
                                    discount = itemSku.GetValue("discount"),            // 款式折扣
                                    comment = "需要发货数量:" + itemSku.GetString("sell_nums") + ",当前库存数量:" + itemSku.GetString("stock_nums") + ",需要调拨数量:" + itemSku.GetString("dbnum")  // 备注
                                });
                            }


                            //------------------------------------------------------------
                            // 调拨单表头汇总数据
                            DbObject tempMoveSummany = da.GetMoveSummany(db, XinDing_Bill_dbno);

                            // 从DbObject[]中获取参数:按顺序执行
                            var moveSummanyUpdate = new
                            {
                                s_nums = tempMoveSummany.GetValue("znums"), // 吊牌总价格
                                s_prices = tempMoveSummany.GetValue("spsums"), // 标准总价格
                                s_costs = tempMoveSummany.GetValue("jcsums"), // 进价总额(货价)
                                x_prices = tempMoveSummany.GetValue("xpsums"), // 批发总价格
                                j_prices = tempMoveSummany.GetValue("jpsums") // 结算总价格
                            };

                            // 执行修改
                            da.UpdateMoveSummany(db, moveSummanyUpdate, XinDing_Bill_dbno);

                            //给直营 办事处 代理商 加盟商 ,型机构的调拨单如过没有价格则更改其价格
                            BLStylePriceRefreshPublic sp=new BLStylePriceRefreshPublic(self.Params);//价格公共类
                            // The price refresh runs after the transfer totals have been written,
                            // on the same transaction and keyed by the transfer's record ID.
                            sp.RefreshPricePublic(db, XinDing_Bill_dbno, 1022003);

                            #region 调拨单审核登账
                            // The transfer is approved and posted on the sending side, then
                            // approved and posted on the receiving side, in that order. Each step
                            // uses a new BLFormSureDomain on the same transaction, so a failing
                            // step aborts the whole order. These steps use DateTime.Now, while the
                            // shipping order below uses the date chosen by SellSureDate.
                            CloudParamEntity para_move = new CloudParamEntity();
                            // The approval parameters carry the user from the source row, not
                            // self's user, and name the transfer as the document to approve.
                            para_move.UserId = c_user;                  // 2017年12月27日 18:33:41
                            para_move.UserName = c_name;                // 2017年12月27日 18:33:49
                            para_move.Set("id", XinDing_Bill_dbno, CloudDataType.DtString);       // 指定单据ID
                            BLFormSureDomain blSum = new BLFormSureDomain(para_move, db);
                            blSum.ChkSureMove(EnumFormSureType.SureOrder, XinDing_Bill_dbno, DateTime.Now, ms_comment);
                            blSum = new BLFormSureDomain(para_move, db);
                            blSum.ChkSureMove(EnumFormSureType.SureAccount, XinDing_Bill_dbno, DateTime.Now, ms_comment);
                            blSum = new BLFormSureDomain(para_move, db);
                            blSum.ChkSureMove(EnumFormSureType.SureGetOrder, XinDing_Bill_dbno, DateTime.Now, ms_comment);
                            blSum = new BLFormSureDomain(para_move, db);
                            blSum.ChkSureMove(EnumFormSureType.SureGetAccount, XinDing_Bill_dbno, DateTime.Now, ms_comment);
                            #endregion
                        }
                        else
                        { 
                            //未检索到发货仓的上级调拨仓
                            IsCreatDB = -1;
                        }
                    }
                }
                #endregion

                #region 发货单审核登账

                // These shipping approval parameters mirror the transfer ones, but name the
                // shipping document m_id.
                CloudParamEntity para_sell = new CloudParamEntity();
                para_sell.UserId = c_user;                   // 2017年12月27日 18:33:41
                para_sell.UserName = c_name;                 // 2017年12月27日 18:33:49
                para_sell.Set("id", m_id, CloudDataType.DtString);       // 指定单据ID

                // 获取发货单检查对象
                BLFormCheckCommon checkSell = new BLFormCheckCommon(para_sell);
                // The lock-date check uses the sending organization and the ship date. An
                // exception here or in the steps below escapes before Commit, and GYSellSource's
                // catch counts the row as failed.
                checkSell.CheckLockzmDate(db, m_setdepot_id, sellDate);                 // 指定发货仓店机构

                // 调拨单生成情况回写发货单
                if (IsCreatDB != 0)
                {
                    DbObject sellCz = new DbObject();
                    sellCz.Set("id", m_id);
                    sellCz.Set("cz_code", XinDing_Bill_dbno_main);
                    if (IsCreatDB == 1)
                    {
                        sellCz.Set("comment", " 库存不足,自动产生调拨单[" + XinDing_Bill_dbno_main + "]至此仓");
                    }
                    else
                    {
                        sellCz.Set("comment", " 库存不足,但发货仓店对应的调拨仓未设置,不生成成品仓库至此仓的自动调拨单!");
                    }
                    da.EditSell_CZ(db, sellCz);
                }

                // Order of steps: approve, then post the shipping order, then approve, then post
                // its receipt. All are stamped with the SellSureDate date and share the open transaction.
                DateTime sureDate = SellSureDate == 2 ? self.GetDate : sellDate;
                BLFormSureDomain bl = new BLFormSureDomain(para_sell, db);
                bl.ChkSureSell(EnumFormSureType.SureOrder, m_id, sureDate, "管易发货单自动审核");
                // With SellSureDate 0, only the first approval runs, with no posting and no
                // receipt steps. With 1 or 2, all four steps run at sureDate.
                if (SellSureDate != 0)
                {
                    bl = new BLFormSureDomain(para_sell, db);
                    bl.ChkSureSell(EnumFormSureType.SureAccount, m_id, sureDate, "管易发货单自动登帐");

                    // 收货单审核登帐
                    bl = new BLFormSureDomain(para_sell, db);
                    bl.ChkSureSellGet(EnumFormSureType.SureGetOrder, m_id, sureDate, "管易发货收货单自动审核");
                    bl = new BLFormSureDomain(para_sell, db);
                    bl.ChkSureSellGet(EnumFormSureType.SureGetAccount, m_id, sureDate, "管易发货收货单自动登帐");
                }

                #endregion

                #region 更改管易单据

                // 更改管易状态->已生成	与	调拨主表
                var gyUpdate = new DbObject();
                gyUpdate.Set("order_key", order_key);                      // 管易原单order_key
                gyUpdate.Set("gy_code", gy_code);                          // 管易原发货单号 2017年12月27日 18:17:57
                gyUpdate.Set("sellid", IDNo_sell);                         // 相应志华发货单
                // The source row is marked as generated and linked to the shipping bill number,
                // not to the internal m_id.
                gyUpdate.Set("ISSell", "1");                               // 是否标志为已生成
                gyUpdate.Set("moveid", XinDing_Bill_dbno_main);            // 调拨单
                // ismove is "1" only when a transfer bill number exists. When the transfer was
                // skipped for either reason, it is "-2".
                gyUpdate.Set("ismove", !string.IsNullOrEmpty(XinDing_Bill_dbno_main) ? "1" : "-2");             // 是否标志调拨单已生成

                // 执行更改
                da.EditGyMoveSellState(db, gyUpdate);

                #endregion

                rst.Data = IDNo_sell;               // 生成发货单号
                rst.MessageInfo = "发货单生成成功!";
                rst.Success = true;
                // Commit is the last step. Every branch that returns earlier calls Rollback
                // instead, so a partial document is never committed.
                db.Commit();
            }

            return rst;
        }
        #endregion

        #region 发货单生成发货单模式(单个生成)

        /// <summary>
        /// 单个生成 跨区发货单(生成发货单模式)
        /// </summary>
        /// <param name="dobj">包含order_key、gy_code、Post_feeCheck、SellSureDate</param>
        /// <returns>返回结果集 Data:真实单号  Success:成功否  MessageInfo:错误消息</returns>
        private CloudDataEntity OneAdd_GyMSell(DbObject dobj, string SellDepot)
        {
            // Store-shipping path. It follows OneAdd_GySell's steps and checks but uses its own
            // tables and form type. It also mirrors the prices into set_ columns, adds a logistics
            // row and never builds a warehouse transfer.
            CloudDataEntity rst = new CloudDataEntity();      // 返回值
            DAGySell_LORRATEC da = new DAGySell_LORRATEC();              // DA数据库访问

            using (DbBase db = self.GetDbBase())               // 事务处理用
            {
                db.BeginTransaction();                        // 开始事务

                #region 变量

                string order_key = dobj.GetString("order_key"); // 管易原单号
                string gy_code = dobj.GetString("gy_code");     // 管易原发货单号 2017年12月27日 18:17:57
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));   // 运费是否参与计算,1：参与；0:不参与
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));     // 单据登帐日期类型,0为不自动登帐;1:发货日期;2:当前系统日期
                // issell has the same role as in OneAdd_GySell: it goes into the header lookup,
                // which decides between continuing and the "not found" return.
                int issell = Convert.ToInt32(dobj.GetString("issell")); // 生成单据时带入查询条件，避免生成过程中，原始单据标志发生改变

                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                #endregion

                // 获取发货单主表数据
                DbObject c_main = da.GetGyMSell(db, order_key, gy_code, issell);   //add issell
                if (c_main == null || c_main.Count <= 0)
                {
                    rst.Success = false;
                    rst.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return rst;
                }

                // 志华用户检查
                if (c_main.GetValue("cr_user") == null || string.IsNullOrEmpty(c_main.GetValue("cr_user").ToString()))
                {
                    rst.Success = false;
                    rst.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return rst;
                }

                // 获取新单号(发货单)
                DASystemFormBill daFormBill = new DASystemFormBill();
                string c_user = c_main.GetValue("cr_user").ToString();
                string c_name = c_main.GetValue("cr_name").ToString();
                string m_id = this.self.NewId;
                // A different form type is used than on the central-warehouse path, so the two
                // kinds of document draw their numbers from separate sequences.
                string IDNo_sell = daFormBill.GetID(db, EnumFormType.ft1017, c_user, m_id);

                DateTime sellDate = Convert.ToDateTime(c_main.GetValue("set_date"));
                string m_setdepot_id = c_main.GetString("setdepot_id");       // 发货方
                string m_depot_id = c_main.GetString("depot_id");             // 接收方
                // 生成发货单
                var sellAdd = new
                {
                    id = m_id,                                        // 发货单id
                    isstate = 0,                                      // 发货单状态
                    bill = IDNo_sell,                                 // 发货单号
                    selltype = c_main.GetValue("bill"),               // 发货类型[未使用]
                    sizetype = c_main.GetValue("selltype"),           // 尺码类型[未使用]
                    sell_sizetype = c_main.GetValue("selltype"),      // 发货尺码类型
                    salestype = c_main.GetValue("salestype"),         // 销售类型
                    U_MSell_d_type = enum_u_msell_d_type.stye15,       // 发货单类型-自动生成(发货单)
                    setmerchant_id = c_main.GetString("setmerchant_id"),// 发货商家机构
                    setdepot_id = c_main.GetString("setdepot_id"),    // 发货店铺机构
                    depot_id = c_main.GetString("depot_id"),          // 接收店铺机构
                    merchant_id = c_main.GetString("merchant_id"),     // 接收商家机构
                    set_date = c_main.GetValue("set_date"),           // 发货日期
                    get_date = c_main.GetValue("get_date"),           // 到货日期
                    datemade = self.GetDate,                          // 下单日
                    comment = c_main.GetValue("comment"),             // 订单留言
                    backdate = c_main.GetValue("backdate"),           // 发货订单时间
                    finance_check = 0,
                    s_nums = 0,                                       // 总数
                    s_costs = 0,                                      // 吊牌金额
                    s_prices = 0,                                     // 标准金额
                    x_prices = 0,                                     // 批发金额
                    j_prices = 0,                                     // 实际发货金额
                    send_check_nums = 0,                              // 对账状态
                    sendaddr_date = 0,                                // 发货地上传志华日期
                    finance_date = 0,
                    cr_date = c_main.GetValue("cr_date"),              // 创建时间
                    cr_user = c_user,                                 // 创建用户编号
                    cr_name = c_name                                  // 创建用户姓名
                };

                da.AddGyMSell(db, sellAdd);              // 发货单基础

                #region 款式插入更改

                // 获取款式数据
                DbArray c_style = da.GetGyMSellStyle(db, order_key, gy_code, Post_feeCheck);
                if (c_style == null || c_style.Count <= 0)
                {
                    rst.Success = false;
                    rst.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return rst;
                }

                DbObject taoban_style = new DbObject();             // 套板
                foreach (DbObject itemStyle in c_style)
                {
                    string u_g_size_dno_taoban = this.self.NewId;      // 中间变量:用于明细
                    // Each style row inserted below can be found through its style_id, so the SKU
                    // loop can attach its rows to the right style.
                    taoban_style.Set(itemStyle.GetString("style_id"), u_g_size_dno_taoban);//设置键值对(款式款号，明细生成的款式ID)

                    // 按套插入款式明细
                    var styleAdd = new
                    {
                        style_dno = u_g_size_dno_taoban,                                     // 款式明细编号
                        u_g_msizedetail_d_id = m_id,                                        // 发货单ID--(FKey)
                        bill = "L" + itemStyle.GetString("boxid").PadLeft(5, '0'),          // 盒序号Bill
                        style_id = itemStyle.GetValue("style_id"),                          // 款式ID
                        nums = itemStyle.GetValue("nums"),                                  // 按套数量
                        j_cost = itemStyle.GetValue("j_cost"),                              // 吊牌价格
                        j_price = itemStyle.GetValue("j_price"),                            // 标准价格(由管易的ERP是否启用外网标准价来确定)
                        x_price = itemStyle.GetValue("x_price"),                            // 批发价格
                        discount = itemStyle.GetValue("discount"),                          // 折扣
                        s_price = itemStyle.GetValue("s_price"),                            // 折扣后价格
                        set_x_price = itemStyle.GetValue("x_price"),                        // 发货-批发价格
                        set_discount = itemStyle.GetValue("discount"),                      // 发货-折扣
                        set_s_price = itemStyle.GetValue("s_price"),                        // 发货-折扣后价格
                        comment = itemStyle.GetValue("comment")                             // 备注
                    };
                    da.AddGyMSellStyle(db, styleAdd);
                }

                #endregion

                #region 款式明细SKU插入更改

                // 获取SKU数据
                DbArray c_sku = da.GetGyMSellSku(db, order_key, gy_code, Post_feeCheck);
                if (c_sku == null || c_sku.Count <= 0)
                {
                    rst.Success = false;
                    rst.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return rst;
                }

                //对sku进行插入
                foreach (DbObject itemSku in c_sku)
                {
                    // 按SKU插入款式SKU明细
                    var styleSkuAdd = new
                    {
                        sub_id = this.self.NewId,                                       // 明细SKUID
                        code = m_id,                                                    // 发货单ID
                        style_dno = taoban_style.GetValue(itemSku.GetString("style_id")),   // 款式明细ID
                        s_clothing_id = itemSku.GetValue("clothing_id"),                // SKUID
                        nums = itemSku.GetValue("nums"),                                // 总数量
                        j_cost = itemSku.GetValue("j_cost"),                            // 吊牌价格
                        j_price = itemSku.GetValue("j_price"),                          // 标准价格(由管易的ERP是否启用外网标准价来确定)
                        x_price = itemSku.GetValue("x_price"),                          // 批发价格
                        discount = itemSku.GetValue("discount"),                        // 折扣
                        s_price = itemSku.GetValue("s_price"),                          // 折扣后价格
                        set_x_price = itemSku.GetValue("x_price"),                      // 发货-批发价格
                        set_discount = itemSku.GetValue("discount"),                    // 发货-折扣
                        set_s_price = itemSku.GetValue("s_price"),                      // 发货-折扣后价格
                        comment = itemSku.GetValue("comment")                           // 备注
                    };

                    da.AddGyMSellSub(db, styleSkuAdd);
                }

                #endregion

                #region 更改单据的heji字段

                // The totals are read back by m_id once all detail rows exist. set_x_prices
                // repeats xpsums, and set_s_prices repeats spsums.
                var tempSummany = da.GetGyMSellSummany(db, m_id);

                // 从DbObject[]中获取参数:按顺序执行
                var summanyUpdate = new
                {
                    s_nums = tempSummany.GetValue("znums"),         // 吊牌总价格
                    s_prices = tempSummany.GetValue("spsums"),      // 标准总价格
                    s_costs = tempSummany.GetValue("jcsums"),       // 进价总额(货价)
                    x_prices = tempSummany.GetValue("xpsums"),      // 批发总价格
                    j_prices = tempSummany.GetValue("jpsums"),      // 结算总价格
                    set_x_prices = tempSummany.GetValue("xpsums"),      // 发货-批发总价格
                    set_s_prices = tempSummany.GetValue("spsums")       // 发货-结算总价格
                };

                da.UpdateGyMSellSummany(db, summanyUpdate, m_id);

                // 物流表插入
                if (!da.existsItem(db, m_id))
                {
                    // 物流数据表数据补实
                    da.addLogistics(
                        db,
                        new
                            {
                                id = self.NewId,                                            // ID
                                code = m_id,                                                // FID-发货单
                                datemade = self.GetDate,                                    // 生成日期
                                company = c_main.GetString("get_company"),                  // 物流公司
                                address_name = c_main.GetString("get_name"),                // 收货抬头
                                address_phone = c_main.GetString("get_phone"),              // 收货方电话
                                address_detail = c_main.GetString("get_address"),           // 收货地址
                                exp_name = c_main.GetString("exp_name"),                    // 物流快递名称
                                exp_number = c_main.GetString("exp_number"),                // 物流快递单号
                                outdate = self.GetDate,                                     // 数据同步日期
                                cr_user = self.UserName                                     // 创建用户
                            } );            // 物流单
                }
                #endregion

                #region 发货单审核登账

                CloudParamEntity para_sell = new CloudParamEntity();
                para_sell.UserId = c_user;                   // 2017年12月27日 18:33:41
                para_sell.UserName = c_name;                 // 2017年12月27日 18:33:49
                para_sell.Set("id", m_id, CloudDataType.DtString);       // 指定单据ID

                BLFormCheckCommon checkSell = new BLFormCheckCommon(para_sell);
                // Same lock-date check as on the other path. A failure here or in the approvals
                // escapes before Commit and is counted by the caller's catch.
                checkSell.CheckLockzmDate(db, m_setdepot_id, sellDate);                 // 指定发货仓店机构

                // Order of steps: approve, then post the sending side, then approve, then post the
                // receiving side, all at the SellSureDate date within the open transaction.
                DateTime sureDate = SellSureDate == 2 ? self.GetDate : sellDate;
                BLFormSureDomain bl = new BLFormSureDomain(para_sell, db);
                // 审核发货
                bl.ChkSureMoveSell(EnumFormSureType.SureOrder, m_id, sureDate, "管易调拨发货单自动审核");
                // With SellSureDate 0, only the sending approval runs. Otherwise the sending
                // posting and both receiving steps follow, in this order.
                if (SellSureDate != 0)
                {
                    // 审核登帐
                    bl = new BLFormSureDomain(para_sell, db);
                    bl.ChkSureMoveSell(EnumFormSureType.SureAccount, m_id, sureDate, "管易调拨发货单自动登帐");

                    // 收货单审核登帐
                    bl = new BLFormSureDomain(para_sell, db);
                    bl.ChkSureMoveSellGet(EnumFormSureType.SureGetOrder, m_id, sureDate, "管易调拨收货单自动审核");
                    bl = new BLFormSureDomain(para_sell, db);
                    bl.ChkSureMoveSellGet(EnumFormSureType.SureGetAccount, m_id, sureDate, "管易调拨收货单自动登帐");
                }

                #endregion

                #region 更改管易单据

                // 更改管易状态->已生成	与	与原始发货单关联
                var gyUpdate = new DbObject();
                gyUpdate.Set("order_key", order_key);                      // 管易原单order_key
                gyUpdate.Set("gy_code", gy_code);                          // 管易原发货单号 2017年12月27日 18:17:57
                // This path leaves sellid empty and stores its bill number as moveid instead, with
                // ISSell set to "-2" and ismove set to "1".
                gyUpdate.Set("sellid", "");                                // 相应志华发货单
                gyUpdate.Set("ISSell", "-2");                              // 是否标志为已生成，-2表示为生成调拨单
                gyUpdate.Set("moveid", IDNo_sell);                         // 调拨单
                gyUpdate.Set("ismove", "1");                               // 是否标志调拨单已生成

                // 执行更改
                da.EditGyMSellState(db, gyUpdate);

                #endregion

                rst.Data = IDNo_sell;
                rst.MessageInfo = "跨区发货单生成成功!";
                rst.Success = true;
                // Commit is reached only after the details, totals, logistics row, approvals and
                // source-status update have all succeeded.
                db.Commit();
            }

            return rst;
        }

        #endregion

        #endregion
    }
}
