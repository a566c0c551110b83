/*
 * Converts pending source rows from the data layer into negative sales (return) bills, one bill
 * per row, and writes progress and a final summary to the log database. LMOutRetailSource reads
 * the candidate rows and calls OneAdd_GYOutRetail for each one. That method copies the referenced
 * return document's header, style lines and SKU lines into a new return bill on its own connection
 * and transaction, records a payment entry, runs audit and posting, and marks the source row as
 * processed. A row that fails has its state reset to isretail "0" with an empty retailid. Counters
 * for total, success and failure feed the progress records and the returned result.
 */
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using CALNOTO.GyDataSync.DataAccess;
using System;
using System.Data;
using System.Text;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    #region 【业务类】能猫退货单门店生成负销售单业务处理
    /// <summary>
    /// 能猫退货单门店生成负销售单业务处理
    /// </summary>
    [ApiAttr("能猫退货单门店生成负销售单业务处理")]
    public class BLLmOutRetail_HS : BaseBusiness
    {
        /// <summary>
        /// 能猫退回信息
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity LMOutRetailSource()
        {
            //创建处理结果
            CloudDataEntity result = new CloudDataEntity();

            // The source-row query and the state reset at the end of each failed row both go
            // through da on the outer dbBase connection.
            DALmOutRetail_HS da = new DALmOutRetail_HS();
            DALog dalog = new DALog();
            using (DbBase dbBase = self.GetDbBase())
            {
                DbLog dbLog = self.GetDbLog();
                // sourceid is used as the log key, the source name and the log text prefix;
                // progressID comes from the request parameter "ProgressID" and ties every progress
                // record of this run together.
                string sourceid = "206负销售单生成-veldaren", progressID = self.Get("ProgressID").Value;

                string techKey = sourceid;

                //workState,1完成,-1失败
                en_LogMessage lm = new en_LogMessage(techKey, progressID, sourceid, 1, "开始处理");

                //记录进度，从1开始
                en_Progress pro = new en_Progress(progressID, sourceid, "获取检查开始", 1, 0, 1, "获取检查开始");
                // The same lm object is updated and written again at the end with the summary
                // text.
                dalog.SetLogMessage(dbLog, lm);
                dalog.SetProgressState(dbLog, pro);

                // Eum_All stays 0 when the query returns null or no rows, and that picks the "no
                // valid data" message below.
                int Eum_All = 0;
                int Eum_OK = 0;
                int Eum_Err = 0;
                int Exec_Count = 0;

                DataTable dtTable = da.Sel_GYOutRetailSource(dbBase);

                if (dtTable != null && dtTable.Rows.Count > 0)
                {
                    //总计可进行同步的数量
                    Eum_All = dtTable.Rows.Count;

                    // The progress total is the row count, so later per-row records can show
                    // position against it.
                    pro = new en_Progress(progressID, sourceid, "获取数据开始", Eum_All, 1, 1, "已获取:" + Eum_All.ToString() + "条数据,批量处理中...");
                    dalog.SetProgressState(dbLog, pro);

                    for (int i = 0; i < dtTable.Rows.Count; i++)
                    {

                        // Exec_Count is the 1-based position: the third row reports 3 of Eum_All.
                        Exec_Count = i + 1;

                        string order_key = dtTable.Rows[i]["order_key"].ToString();
                        string gy_code = dtTable.Rows[i]["code"].ToString();
                        string outsetid = dtTable.Rows[i]["outsetid"].ToString();


                        try
                        {
                            // pro is created before the call so the catch block below always has
                            // this row's progress object to mark as failed.
                            pro = new en_Progress(progressID, sourceid, "正在生成", Eum_All, Exec_Count, 0, "", "", gy_code, "");



                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gy_code);
                            dobj.Set("u_outset_code", outsetid);
                            //生成负销售单
                            CloudDataEntity oneSaveR = OneAdd_GYOutRetail(dobj);


                            // On success Data holds the new bill's fill-in code, which is kept as
                            // the progress record's order.
                            pro.WorkInfo = oneSaveR.MessageInfo;
                            pro.ZhxOrder = oneSaveR.Data;
                            pro.NowStatus = oneSaveR.Success ? 1 : (-1);


                            //成功计数传输的,-1失败,1成功
                            if (oneSaveR.Success)
                            {
                                Eum_OK++;
                            }
                            else
                            {
                                // A reported failure also resets the row through
                                // BackGYRetailState, which opens its own connection and uses a
                                // different data class from the reset further down.
                                Eum_Err++;
                                //失败则把单据状态还原,方便下次处理
                                BackGYRetailState(order_key, gy_code);
                            }

                        }
                        catch (Exception ex)
                        {
                            // Exceptions from OneAdd_GYOutRetail are caught here so one bad row
                            // does not stop the loop; they count as failures but skip
                            // BackGYRetailState.
                            pro.NowStatus = (-1);
                            pro.WorkInfo = "生成出错:" + ex.Message;
                            Eum_Err++;
                        }

                        // Progress is written once per row, after its outcome is known.
                        dalog.SetProgressState(dbLog, pro);

                        //生成失败则把单据状态还原,方便下次处理
                        if (!(pro.NowStatus == 1))
                        {
                            // This runs for both reported failures and caught exceptions, clearing
                            // retailid and setting isretail back to "0" on the outer connection.
                            DbObject dob = new DbObject();
                            dob.Set("order_key", order_key);
                            dob.Set("gy_code", gy_code);
                            dob.Set("retailid", "");
                            dob.Set("isretail", "0");

                            da.EditGYOutRetailState(dbBase, dob);
                        }

                    }

                    // A fresh end-of-run progress object replaces the last per-row one; when no
                    // rows were found, pro is still the initial "check start" object.
                    pro = new en_Progress(progressID, sourceid, "同步结束", 1, 1, 1, "", "", "", "");




                }


                if (Eum_All == 0)
                {
                    pro.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 10 rows with 8 successes and 2 failures gives
                    // "处理完成,本次共获取10,成功8,失败2".
                    pro.WorkInfo = "处理完成,本次共获取" + Eum_All.ToString() + ",成功" + Eum_OK.ToString() + ",失败" + Eum_Err.ToString();
                }

                lm.workState = 1;
                lm.workMessage = pro.WorkInfo;
                dalog.SetLogMessage(dbLog, lm);
                dalog.SetProgressState(dbLog, pro);


                // Success is true even when rows failed; RecordCount carries the failure count and
                // Value the summary text.
                result.Success = true;
                result.MessageInfo = "处理完成!";
                result.RecordCount = Eum_Err;
                result.Value = pro.WorkInfo;
            }

            return result;
        }

        /// <summary>
        /// 生成单个销售退单
        /// </summary>
        /// <param name="dobj">必要的其他参数参数:u_outset_code 退货单号</param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYOutRetail(DbObject dobj)
        {
            // Builds one return bill in a single transaction. Each early exit rolls back and
            // returns Success false; Commit is reached only after the inserts, audit, posting and
            // source-state update have all run.
            CloudDataEntity result = new CloudDataEntity();

            DALmOutRetail_HS da = new DALmOutRetail_HS();
            DALmSell_HS dasell = new DALmSell_HS();
            using (DbBase dbBase = self.GetDbBase())
            {
                // Validation and lookups run inside the transaction, so every failure path below
                // must call Rollback before returning.
                dbBase.BeginTransaction();

                #region 数据准备验证

                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string otheroutset_id = dobj.GetString("u_outset_code");

                // All three keys are required; 301 is passed as the check's code.
                base.self.CheckStringParams("能猫单据order_key", order_key, true, 301);
                base.self.CheckStringParams("能猫单据gy_code", gy_code, true, 301);
                base.self.CheckStringParams("志华退货单u_outset_code", otheroutset_id, true, 301);

                //获取退货单信息
                DbObject p_set = da.Get_u_outindentset(dbBase, dobj);

                // A missing header ends the row with "单据不存在!" before any insert.
                if (p_set == null || p_set.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在!";
                    dbBase.Rollback();
                    return result;
                }

                string cr_user = p_set.GetValue("cr_user").ToString();
                string cr_name = p_set.GetValue("cr_name").ToString();
                // The header's u_outset_id, not the outset code passed in, is the key for the
                // style and SKU lookups.
                string sourceId = p_set.GetValue("u_outset_id").ToString();
                // set_date drives both the date-lock check and the audit and posting calls below.
                DateTime set_date = Convert.ToDateTime(p_set.GetValue("set_date"));
                string depot_id = p_set.GetString("depot_id");

                #endregion


                #region 新建退货单

                // The new bill gets its id from self.NewId and its fill-in code from form
                // numbering for the sales-return type under the header's creator.
                DASystemFormBill formBill = new DASystemFormBill();
                //退货的id
                string report_set_id = self.NewId;

                // report_set_id links the style and SKU rows to the bill; report_set_code is what
                // is written back to the source row and returned.
                string report_set_code = formBill.GetID(dbBase, EnumFormType.Style销售退货单, cr_user, report_set_id);

                #region 添加退货单

                //生成新的退货单并退货退货
                da.AddSellRetail(
                    dbBase,
                    new
                    {
                        //退货单主键
                        id = report_set_id,
                        //退货单编号
                        set_no = 0,
                        //填单号
                        fillin_code = report_set_code,
                        //出库单号
                        out_code = otheroutset_id,
                        //销售类型
                        selltype = p_set.GetValue("selltype"),
                        //od_销售类别1
                        salestype = p_set.GetValue("salestype"),
                        //od_类型(销售/退货)
                        d_type = p_set.GetValue("d_type"),
                        //od_主仓库
                        depot_id = p_set.GetString("depot_id"),
                        //od_初始单据日期
                        set_date = p_set.GetValue("set_date"),
                        //od_修改单据的日期
                        up_date = self.GetDate,
                        //od_备注
                        comment = p_set.GetValue("comment"),
                        //od_状态
                        state = 0,
                        //od_审核处理进度
                        check_step = 0,
                        //od_填单时间
                        cr_date = p_set.GetValue("cr_date"),
                        //od_填单人ID
                        cr_user = p_set.GetValue("cr_user"),
                        //od_填单人姓名
                        cr_name = p_set.GetValue("cr_name")
                    });

                #endregion

                #region 处理款式
                //获取退货单款式信息
                DbObject contain = new DbObject();
                // One filter object keyed on the header id serves both the style and the SKU
                // queries.
                contain.Set("u_outset_id", sourceId);
                DbArray p_outStyle =
                     da.Get_u_outindentset_style(dbBase, contain);

                // A header with no style lines rolls back the bill insert already made in this
                // transaction.
                if (p_outStyle == null || p_outStyle.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    dbBase.Rollback();
                    return result;
                }

                // styleDic maps each source style_id to the id of its new retail style row, so SKU
                // rows can point at their parent style row.
                DbObject styleDic = new DbObject();

                foreach (DbObject p_s in p_outStyle)
                {
                    string sourcestyle = self.NewId;

                    // If a style_id appears twice, the later row's id replaces the earlier one,
                    // and SKUs of that style link to the later row.
                    styleDic.Set(p_s.GetString("style_id"), sourcestyle);

                    // boxid becomes "L" plus the source value left-padded with zeros to 5
                    // characters, e.g. "12" gives "L00012"; longer values are kept whole.
                    da.Add_u_retailstyle(dbBase,
                        new
                        {
                            //主键
                            id = sourcestyle,
                            //od_退货单号
                            retail_id = report_set_id,
                            //ou_箱头
                            boxid = "L" + p_s.GetString("boxid").PadLeft(5, '0'),
                            //ou_款号
                            style_id = p_s.GetValue("style_id"),
                            //OS_订货数量
                            nums = p_s.GetValue("nums"),
                            //OS_平均成本价
                            j_cost = p_s.GetValue("j_cost"),
                            //OS_吊牌价
                            j_price = p_s.GetValue("j_price"),
                            //OS_消售价(降价后的价格)
                            x_price = p_s.GetValue("x_price"),
                            //  OS_平均折扣 (s_price/x_price)
                            discount = p_s.GetValue("discount"),

                            //OS_结算价(实际销售价格)
                            s_price = p_s.GetValue("s_price"),
                            //--od_备注
                            comment = p_s.GetValue("comment")
                        });
                }

                #endregion

                #region 处理sku
                //获取退货单sku信息
                DbArray p_outSku =
                     da.Get_u_outindentset_sub(dbBase, contain);

                // A bill with styles but no SKU lines is rolled back as well.
                if (p_outSku == null || p_outSku.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    dbBase.Rollback();
                    return result;
                }
                // Per SKU, sums and g_sums are nums × s_price, e.g. 3 × 99.5 = 298.5; discount1 is
                // s_price / x_price, e.g. 80 / 100 = 0.8, and is 0 when x_price is 0 so the
                // division never runs.
                foreach (DbObject p_sku in p_outSku)
                {
                    // retailstyle_id is looked up in styleDic by the SKU's style_id, so the style
                    // loop above must finish first.
                    da.Add_u_retailsub(dbBase,
                        new
                        {
                            //主键
                            id = self.NewId,
                            //od_退货单号
                            code = report_set_id,
                            //ou_款号
                            retailstyle_id = styleDic.GetValue(p_sku.GetString("style_id")),
                            //os_服饰ID
                            clothing_id = p_sku.GetValue("clothing_id"),
                            //OS_订货数量
                            nums = p_sku.GetValue("nums"),
                            //OS_平均成本价
                            j_cost = p_sku.GetValue("j_cost"),
                            //OS_吊牌价
                            j_price = p_sku.GetValue("j_price"),
                            //OS_消售价(降价后的价格)
                            x_price = p_sku.GetValue("x_price"),
                            //  OS_平均折扣 (s_price/x_price)
                            discount = p_sku.GetValue("discount"),

                            //OS_结算价(实际销售价格)
                            s_price = p_sku.GetValue("s_price"),

                            //OS_供货价(销售总金额)
                            g_price = p_sku.GetValue("s_price"),

                            //OS_商品金额
                            sums = Convert.ToDecimal(p_sku.GetValue("nums")) * Convert.ToDecimal(p_sku.GetValue("s_price")),

                            //OS_备注
                            remark = p_sku.GetValue("s_price"),

                            //OS_供货总额
                            g_sums = Convert.ToDecimal(p_sku.GetValue("nums")) * Convert.ToDecimal(p_sku.GetValue("s_price")),

                            //OS1_折扣 (s_price/x_price)
                            discount1 = p_sku.GetDecimal("x_price") == 0 ? 0 : p_sku.GetDecimal("s_price") / p_sku.GetDecimal("x_price"),
                            //--od_备注
                            comment = p_sku.GetValue("comment")
                        });
                }
                #endregion

                #region 统计熔单金额
                //统计熔单金额
                da.Update_u_retail_Summany(dbBase, report_set_id);

                //获取单据金额
                DbObject row = da.GetRetailSummany(dbBase, report_set_id);

                //获取发生额类型.选择心降价退款
                DbObject rowxj = da.GetXjSkfs(dbBase);

                //获取退货单的其他费用
                DbObject skfsOtherSum = da.GetSkfsOtherSums(dbBase, report_set_id, rowxj.GetString("id"));

                //发生额录入
                da.UpdateSkfs(dbBase, new
                {
                    id = self.NewId, //主键
                    code = report_set_id, //填单号 code
                    skfs_id = rowxj.GetString("id"), //付款方式ID skfs_id
                    sums = row.GetDecimal("spsums") - skfsOtherSum.GetDecimal("sums"), //客供发生额 sums
                    byfcalc = rowxj.GetValue("byfcalc"), //拔零方式
                    cr_name = cr_name,
                    cr_date = self.GetDate,
                    comment = "能猫接口自动默认生成"
                });
                #endregion


                #region 账户金额变动
                // prm acts as the header's creator and carries the new bill id for the date-lock
                // check and the audit and posting components.
                CloudParamEntity prm = new CloudParamEntity();
                prm.UserId = cr_user;
                prm.UserName = cr_name;

                prm.Set("id", report_set_id);
                // The date-lock check for the depot and set_date runs before audit and posting.
                BLFormCheckCommon formCheck = new BLFormCheckCommon(prm);
                //检查单据日期是否符合日期锁定
                formCheck.CheckLockzmDate(dbBase, depot_id, set_date);


                // Audit runs first, then a new BLFormSureDomain on the same dbBase performs
                // posting for the same bill and date.
                BLFormSureDomain ctlForm = new BLFormSureDomain(prm, dbBase);
                //单据审核
                ctlForm.ChkSureRetail(EnumFormSureType.审核, report_set_id, set_date, "能猫退货销售单自动审核");
                //重新新建并释放锁
                ctlForm = new BLFormSureDomain(prm, dbBase);
                //单据登账
                ctlForm.ChkSureRetail(EnumFormSureType.帐户, report_set_id, set_date, "能猫退货销售单自动登帐");

                #endregion

                //更新记录
                DbObject dobout = new DbObject();
                // The source row is marked processed with the bill's fill-in code and isretail "1"
                // inside this transaction, so it commits together with the bill.
                dobout.Set("order_key", order_key);
                dobout.Set("gy_code", gy_code);
                dobout.Set("retailid", report_set_code);
                dobout.Set("isretail", "1");

                da.EditGYOutRetailState(dbBase, dobout);

                #endregion

                // Data returns the fill-in code; the caller copies it into the progress record.
                result.Data = report_set_code;
                result.MessageInfo = "退货销售单生成成功!";
                result.Success = true;
                dbBase.Commit();
            }
            return result;
        }


        /// <summary>
        /// 如果生成失败则把单据状态还原
        /// </summary>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        private void BackGYRetailState(string order_key, string gy_code)
        {
            // Uses its own connection with no transaction here; what the reset writes is decided
            // by DAGyOutRetail.BackGYRetailState.
            DAGyOutRetail da = new DAGyOutRetail();

            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject dob = new DbObject();
                dob.Set("order_key", order_key);
                dob.Set("gy_code", gy_code);

                da.BackGYRetailState(dbBase, dob);
            }
        }
    }

    #endregion
}
