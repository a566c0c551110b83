/*
 * Turns pending return records into negative sales documents in batch. GYOutRetailSource loads
 * candidate rows and passes each row's order_key, code and outsetid to OneAdd_GYOutRetail. It
 * writes per-row progress and a closing summary through DALog. OneAdd_GYOutRetail builds, audits
 * and posts one document in its own transaction, then marks the source record with the new
 * document code. When a row comes back unsuccessful, the loop resets the source record twice:
 * through BackGYRetailState on a separate connection, and through EditGYOutRetailState on the
 * batch connection. An exception triggers only the second reset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Cloud.Public.DataAccess;
using Cloud.Public;
using Cloud.Public.Entity;
using CALNOTO.GyDataSync.DataAccess;

using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public.DataAccess.system;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// veldaren-生成 负销售单 
    /// </summary>
    [ApiAttr("管易退货单门店生成负销售单业务处理")]
    public class BLGyOutRetail_CYMELIN : BaseBusiness
    {
        /// <summary>
        /// Runs one batch pass. The returned entity has Success true whenever the pass finishes,
        /// even if rows failed. RecordCount carries the failure count and Value the summary text,
        /// so a caller must read RecordCount to notice row failures.
        /// </summary>
        public CloudDataEntity GYOutRetailSource()
        {
            CloudDataEntity res = new CloudDataEntity();
            #region === 检查处理 ===
            // == 数据访问 ==
            DAGyOutRetail_CYMELIN da = new DAGyOutRetail_CYMELIN();
            DALog dalog = new DALog();
            // This connection only reads candidates and resets failed rows. Each row's document is
            // written in a transaction that OneAdd_GYOutRetail begins and ends on the connection
            // from its own GetDbBase call.
            using (DbBase dbBase = self.GetDbBase())
            {
                DbLog bLog = self.GetDbLog();
                string workname = "206负销售单生成-veldaren";
                // ProgressID from the request keys every progress and log entry written during
                // this pass.
                string progid = self.Get("ProgressID").Value;//"progress003"
                string logid = workname;
                en_LogMessage logmessage = new en_LogMessage(logid, progid, workname, 1, "开始处理");
                en_Progress progressclass = new en_Progress(progid, workname, "获取检查开始", 1, 0, 1, "获取检查开始");
                dalog.SetLogMessage(bLog, logmessage);
                dalog.SetProgressState(bLog, progressclass);

                #region 【1】获取管易退货单 处理
                int DataCountMax = 0;//数据总数量
                int succNum = 0;//成功数量
                int failNum = 0;//失败数量
                int nowNum = 0;//当前操作记录条数
                // Each row needs order_key, code and outsetid columns. code becomes gy_code, and
                // outsetid is passed on as u_outset_code.
                DataTable dt = da.Sel_GYOutRetailSource(dbBase);

                // A null or empty table skips the loop and leaves DataCountMax at 0, which selects
                // the no-data message below.
                if (dt != null && dt.Rows.Count > 0)
                {
                    DataCountMax = dt.Rows.Count;
                    progressclass = new en_Progress(progid, workname, "获取数据开始", DataCountMax, 1, 1,
                        "已获取:" + DataCountMax.ToString() + "条数据,批量处理中...");
                    dalog.SetProgressState(bLog, progressclass);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // nowNum is 1-based for display: the third row (i = 2) reports 3 of
                        // DataCountMax.
                        nowNum = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string gy_code = dt.Rows[i]["code"].ToString();
                        string outsetid = dt.Rows[i]["outsetid"].ToString();
                        try
                        {
                            // A fresh progress entry per row starts at status 0. It becomes 1 on
                            // success and -1 on an unsuccessful result or an exception.
                            progressclass = new en_Progress(progid, workname, "正在生成", DataCountMax, nowNum, 0,
                                "", "", gy_code, "");

                            DbObject param = new DbObject();
                            param.Set("order_key", order_key);
                            param.Set("gy_code", gy_code);
                            param.Set("u_outset_code", outsetid);

                            CloudDataEntity tmpcl = OneAdd_GYOutRetail(param);
                            progressclass.WorkInfo = tmpcl.MessageInfo;
                            progressclass.ZhxOrder = tmpcl.Data;
                            progressclass.NowStatus = tmpcl.Success ? 1 : -1;
                            if (tmpcl.Success)
                            {
                                ++succNum;
                            }
                            else
                            {
                                // BackGYRetailState runs only for an unsuccessful result, not for
                                // an exception. It opens its own connection, so its write does not
                                // go through the batch connection.
                                ++failNum;
                                //全部回写为处理失败,GYICTFlagCode 0未传接口 -2已经接口
                                BackGYRetailState(order_key, gy_code);
                            }
                        }
                        catch (Exception exProduct)
                        {
                            // An exception from this row is counted as a failure and its message
                            // becomes the row's work info. BackGYRetailState is skipped; only the
                            // reset below runs.
                            progressclass.NowStatus = -1;
                            progressclass.WorkInfo = "生成出错:" + exProduct.Message;
                            ++failNum;
                        }
                        dalog.SetProgressState(bLog, progressclass);
                        // Any status other than 1 clears the link on the source record (empty
                        // retailid, isretail 0). This write uses the batch connection, outside any
                        // transaction begun in this method.
                        if (progressclass.NowStatus != 1)
                        {
                            //这里还回状态为-1
                            DbObject paramEP = new DbObject();
                            paramEP.Set("order_key", order_key);
                            paramEP.Set("gy_code", gy_code);
                            paramEP.Set("retailid", "");
                            paramEP.Set("isretail", "0");
                            da.EditGYOutRetailState(dbBase, paramEP);
                        }
                    }
                    // After the loop, the last per-row entry is replaced by a closing entry
                    // reporting 1 of 1. Its WorkInfo is filled in just below.
                    progressclass = new en_Progress(progid, workname, "同步结束", 1, 1, 1, "", "", "", "");
                }
                // Example: 10 rows with 8 successes and 2 failures give 处理完成,本次共获取10,成功8,失败2. The
                // same text goes to both the log message and the progress entry.
                if (DataCountMax == 0)
                {
                    progressclass.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    progressclass.WorkInfo = "处理完成,本次共获取" + DataCountMax.ToString() + ",成功" + succNum.ToString() + ",失败" + failNum.ToString();
                }
                logmessage.workState = 1;
                logmessage.workMessage = progressclass.WorkInfo;
                dalog.SetLogMessage(bLog, logmessage);
                dalog.SetProgressState(bLog, progressclass);
                #endregion 【1】获取管易退货单 处理

                res.Success = true;
                res.MessageInfo = "处理完成!";
                res.RecordCount = failNum;
                res.Value = progressclass.WorkInfo;

            }
            #endregion
            return res;
        }


        #region =======函数=========

        /// <summary>
        /// Builds one negative sales document from a return record inside a single transaction. The
        /// steps are header, style lines, item lines, summary, lock-date check, audit, posting, status
        /// write-back, and barcode log. Commit happens only at the end, so any earlier return or
        /// exception leaves no partial document on this connection.
        /// </summary>
        private CloudDataEntity OneAdd_GYOutRetail(DbObject dobj)
        {
            CloudDataEntity res = new CloudDataEntity();

            DAGyOutRetail_CYMELIN daout = new DAGyOutRetail_CYMELIN();
            DAGySell_HR dagysell = new DAGySell_HR();

            using (DbBase dbBase = self.GetDbBase())
            {
                // The transaction is open from here on, so every early return below calls Rollback
                // before leaving.
                dbBase.BeginTransaction();

                //==获取传入参数==
                string sorder_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_sell_code = dobj.GetString("u_outset_code");

                self.CheckStringParams("管易单据order_key", sorder_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckStringParams("志华退货单u_outset_code", u_sell_code, true, 301);


                //获取当前业务单据 
                #region === 处理销售主表 ===
                //5、获取志华原始单据
                DbObject dbsell = daout.Get_u_outindentset(dbBase, dobj);
                // The whole dobj goes to Get_u_outindentset, so the lookup receives order_key,
                // gy_code and u_outset_code together. A missing header returns before anything is
                // written.
                if (dbsell == null || dbsell.Count <= 0)
                {
                    res.Success = false; res.MessageInfo = "单据不存在!";
                    dbBase.Rollback();
                    return res;
                }
                // The source creator's id and name become the operator for numbering, lock-date
                // check, audit, posting and barcode logs. set_date drives the lock-date check and
                // the audit and posting dates.
                string ocr_user = dbsell.GetValue("cr_user").ToString();
                string ocr_name = dbsell.GetValue("cr_name").ToString();
                string osellid = dbsell.GetValue("u_outset_id").ToString();
                DateTime set_date = Convert.ToDateTime(dbsell.GetValue("set_date"));
                string depot_id = dbsell.GetString("depot_id");

                //2、获取志华单据号
                DASystemFormBill cen = new DASystemFormBill();
                // retailid is the internal key that links header, style and SKU rows. zhxcode is
                // the document number generated for it under the sales-document form type. zhxcode
                // is what gets written back to the source record and returned as Data.
                string retailid = self.NewId;

                string zhxcode = cen.GetID(dbBase, EnumFormType.销售单, ocr_user, retailid);
                //写ecm_u_sell表 
                var param = new
                {
                    id = retailid,
                    state = 0,
                    code = zhxcode,
                    u_sell_code = u_sell_code,
                    selltype = dbsell.GetValue("selltype"),
                    salestype = dbsell.GetValue("salestype"),
                    sclass = enum_u_retail_d_type.无联数,
                    depot_id = dbsell.GetString("depot_id"),
                    set_date = dbsell.GetValue("set_date"),
                    dj_date = self.GetDate,
                    comment = dbsell.GetValue("comment"),
                    istime = 0,
                    ischeck = 0,
                    cr_date = dbsell.GetValue("cr_date"),
                    cr_user = dbsell.GetValue("cr_user"),
                    cr_name = dbsell.GetValue("cr_name")
                };
                // The header is inserted with state 0 and ischeck 0, and selltype and salestype
                // are copied from the source record. Update_u_retail_Summany fills in the
                // remaining display data after all lines are written.
                daout.AddSellRetail(dbBase, param);
                #endregion

                //写ecm_u_sellstyle款式
                //款式主体,Dictionary<u_outsetstyle_id,u_sellstyle_id>
                DbObject olistCur = new DbObject();

                #region === 销售单款式写入记录 ===
                // Style rows are read by the source header id u_outset_id, not by the external
                // order keys.
                DbObject dbolw = new DbObject();
                dbolw.Set("u_outset_id", osellid);
                DbArray dt1 = daout.Get_u_outindentset_style(dbBase, dbolw);
                if (dt1 == null || dt1.Count <= 0)
                {
                    res.Success = false; res.MessageInfo = "单据款式明细不存在!";
                    dbBase.Rollback();
                    return res;
                }
                //循环处理保存,同时保存到 olistCur
                foreach (DbObject dm1 in dt1)
                {
                    string retailstyleid = self.NewId;
                    // olistCur maps source style_id to the new style row id. SKU lines below look
                    // up their parent through it, so the style rows must be written first. Style
                    // rows sharing a style_id share one key, and the last one written is what the
                    // lines see.
                    olistCur.Set(dm1.GetString("style_id"), retailstyleid);
                    //写入记录
                    var paramdc = new
                    {
                        id = retailstyleid,
                        retailid = retailid,
                        boxbarcode = "L" + dm1.GetString("boxid").PadLeft(5, '0'),
                        style_id = dm1.GetValue("style_id"),
                        nums = dm1.GetValue("nums"),
                        j_cost = dm1.GetValue("j_cost"),
                        j_price = dm1.GetValue("j_price"),
                        x_price = dm1.GetValue("x_price"),
                        discount = dm1.GetValue("discount"),
                        s_price = dm1.GetValue("s_price"),
                        comment = dm1.GetValue("comment")
                    };
                    // boxbarcode is L plus boxid left-padded with zeros to five characters: boxid
                    // 37 gives L00037. PadLeft never truncates, so boxid 123456 gives L123456.
                    daout.Add_u_retailstyle(dbBase, paramdc);
                }
                #endregion
                //写ecm_u_sellstyle款式

                #region === 销售单sku写入记录 ===
                DbObject dbolwstyle = new DbObject();
                dbolwstyle.Set("u_outset_id", osellid);
                // An empty SKU list rolls back everything inserted so far, including the header
                // and the style rows.
                DbArray dt2 = daout.Get_u_outindentset_sub(dbBase, dbolwstyle);
                if (dt2 == null || dt2.Count <= 0)
                {
                    res.Success = false; res.MessageInfo = "单据SKU明细不存在!";
                    dbBase.Rollback();
                    return res;
                }
                //循环处理保存
                foreach (DbObject dm1 in dt2)
                {
                    //写入记录
                    var paramdc = new
                    {
                        id = self.NewId,
                        code = retailid,
                        b_u_retailstyle_id = olistCur.GetValue(dm1.GetString("style_id")),
                        clothing_id = dm1.GetValue("clothing_id"),
                        nums = dm1.GetValue("nums"),
                        j_cost = dm1.GetValue("j_cost"),
                        j_price = dm1.GetValue("j_price"),
                        x_price = dm1.GetValue("x_price"),
                        discount = dm1.GetValue("discount"),
                        s_price = dm1.GetValue("s_price"),

                        ps_price = dm1.GetValue("s_price"),
                        all_price = Convert.ToDecimal(dm1.GetValue("nums")) * Convert.ToDecimal(dm1.GetValue("s_price")),

                        comment = dm1.GetValue("comment"),

                        ecsorderid = -2
                    };
                    // Each SKU line stores retailid in code and finds its style row through
                    // olistCur by style_id. all_price is nums times s_price: nums 3 and s_price
                    // 59.90 give 179.70. ps_price repeats s_price, and ecsorderid is -2, where the
                    // normal-sale variant in BLGyRetail writes 0 and no all_price.
                    daout.Add_u_retailsub(dbBase, paramdc);
                }

                #endregion
                //写入销售单列表展示数据
                daout.Update_u_retail_Summany(dbBase, retailid);

                #region === 单据锁定=审核=入账 ===

                // The lock-date check, audit and posting run as the source creator. The lock date
                // is checked against the source depot and set_date before audit, and audit
                // precedes posting. Each step uses a new BLFormSureDomain given dbBase, where the
                // just-inserted rows are still uncommitted.
                CloudParamEntity reqentity = new CloudParamEntity();
                reqentity.UserId = ocr_user;
                reqentity.UserName = ocr_name;
                reqentity.Set("id", retailid, CloudDataType.STRING);
                BLFormCheckCommon blformcommon = new BLFormCheckCommon(reqentity);
                blformcommon.CheckLockzmDate(dbBase, depot_id, set_date);
                BLFormSureDomain bls = new BLFormSureDomain(reqentity, dbBase);
                bls.ChkSureRetail(EnumFormSureType.审核, retailid, set_date, "管易退货销售单自动审核");
                bls = new BLFormSureDomain(reqentity, dbBase);
                bls.ChkSureRetail(EnumFormSureType.登帐, retailid, set_date, "管易退货销售单自动登帐");

                #endregion

                #region === 回写管易订单入库标记,GYICTFlagCode 0未传接口 -2已经接口 ===
                //最后处理结果 管易退货单 回写处理结果
                DbObject param2 = new DbObject();
                // The success mark (isretail 1 with the visible code zhxcode) is written inside
                // the transaction, so it is committed together with the document.
                param2.Set("order_key", sorder_key);
                param2.Set("gy_code", gy_code);
                param2.Set("retailid", zhxcode);
                param2.Set("isretail", "1");
                daout.EditGYOutRetailState(dbBase, param2);

                #endregion 

                #region === u_tm 写条码日志记录 ===
                //更新u_tm条码记录变动,异常金额忽略
                DbArray dttmstate = dagysell.GetGySellSubUnique(dbBase, sorder_key);
                // Barcode rows are looked up by order_key. Each log row's sourceid is the internal
                // retailid, not zhxcode. When no barcode rows are found, the label connection is
                // never opened.
                if (dttmstate != null && dttmstate.Count > 0)
                {
                    // Barcode rows go through a separate label connection that is not part of
                    // dbBase's transaction, so they are written only after the steps that can fail.
                    using (DbLabel dbLabel = self.GetDbLabel())
                    {
                        foreach (DbObject dm1 in dttmstate)
                        {
                            var param1 = new
                            {
                                id = self.NewId,
                                labelsourcestyle = 2001001, //正常销售出库记录
                                sourceid = retailid, //销售单号
                                tmid = dm1.GetValue("tmid"), //xth_u_tm表条码记录
                                clothingid = dm1.GetValue("clothingid"),
                                clothing_id = dm1.GetValue("clothing_id"),
                                nums = dm1.GetValue("nums"),
                                @operator = ocr_name,
                                cr_date = self.GetDate,
                                chk = 0
                            };
                            dagysell.AddGySellSubFormlist(dbLabel, param1);
                        }
                    }

                }
                #endregion
                // Data returns zhxcode, which the batch loop shows as the row's document number.
                // Commit is the last step, after the barcode writes.
                res.Data = zhxcode;
                res.MessageInfo = "退货销售单生成成功!";
                res.Success = true;
                dbBase.Commit();
            }
            return res;
        }

        //全部回写为处理失败,GYICTFlagCode 0未传接口 -2已经接口
        private void BackGYRetailState(string order_key, string gy_code)
        {
            // Opens its own connection without a transaction and passes only order_key and
            // gy_code. Its reset therefore does not depend on the batch connection or on a
            // rolled-back document transaction.
            DAGyOutRetail_CYMELIN da = new DAGyOutRetail_CYMELIN();
            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject model = new DbObject();
                model.Set("order_key", order_key);
                model.Set("gy_code", gy_code);
                da.BackGYRetailState(dbBase, model);
            }

        }
        #endregion
    }
}
