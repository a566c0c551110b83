/*
 * Turns pending shipment records into sales documents in batch. GYRetailSource loads candidate
 * rows and passes each row's order_key, code, u_sell_code, warehouse_code and selltype to
 * OneAdd_GYRetail. It writes per-row progress and a closing summary through DALog. OneAdd_GYRetail
 * builds, audits and posts one document in its own transaction and marks the source record with
 * the new document code. Failed rows are reset through BackGYRetailState on a separate connection
 * and through EditGYRetailState on the batch connection; an exception triggers only the latter.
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
    /// veldaren-生成销售单
    /// </summary>
    [ApiAttr("管易发货收货门店生成销售单业务处理")]
    public class BLGyRetail : BaseBusiness
    {
        /// <summary>
        /// Runs one batch pass and always returns Success true once the pass completes. RecordCount
        /// holds the number of failed rows and Value the summary text, so row failures show only
        /// there.
        /// </summary>
        public CloudDataEntity GYRetailSource()
        {
            CloudDataEntity res = new CloudDataEntity();
            #region === 检查处理 ===
            // == 数据访问 ==
            DAGyRetail da = new DAGyRetail();
            DALog dalog = new DALog();
            // This connection reads candidates and resets failed rows. Each document is written in
            // a transaction that OneAdd_GYRetail begins and ends on the connection from its own
            // GetDbBase call.
            using (DbBase dbBase = self.GetDbBase())
            {
                DbLog bLog = self.GetDbLog();
                string workname = "204销售单生成-veldaren";
                // ProgressID from the request keys every progress and log entry of this pass.
                string progid = self.Get("ProgressID").Value;//"progress003"
                string logid = workname;
                en_LogMessage logmessage = new en_LogMessage(logid, progid, workname, 1, "开始处理");
                en_Progress progressclass = new en_Progress(progid, workname, "获取检查开始", 1, 0, 1, "获取检查开始");
                dalog.SetLogMessage(bLog, logmessage);
                dalog.SetProgressState(bLog, progressclass);

                #region 【1】获取管易配货单 处理
                int DataCountMax = 0;//数据总数量
                int succNum = 0;//成功数量
                int failNum = 0;//失败数量
                int nowNum = 0;//当前操作记录条数
                // Each row needs order_key, code, u_sell_code, warehouse_code and selltype
                // columns. code is renamed gy_code when passed on.
                DataTable dt = da.Sel_GYRetailSource(dbBase);

                // A null or empty table leaves DataCountMax at 0, which selects the no-data
                // message after the loop.
                if (dt != null && dt.Rows.Count > 0)
                {
                    DataCountMax = dt.Rows.Count;
                    progressclass = new en_Progress(progid, workname, "获取数据开始", DataCountMax, 1, 1,
                        "已获取:" + DataCountMax.ToString() + "条数据,批量处理中...");
                    dalog.SetProgressState(bLog, progressclass);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // nowNum is 1-based for display: the first row (i = 0) reports 1 of
                        // DataCountMax.
                        nowNum = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string gy_code = dt.Rows[i]["code"].ToString();
                        string u_sell_code = dt.Rows[i]["u_sell_code"].ToString();
                        string warehouse_code = dt.Rows[i]["warehouse_code"].ToString();
                        string selltype = dt.Rows[i]["selltype"].ToString();
                        try
                        {
                            // The per-row entry starts at status 0. It becomes 1 on success and -1
                            // on an unsuccessful result or an exception.
                            progressclass = new en_Progress(progid, workname, "正在生成", DataCountMax, nowNum, 0,
                                "", "", gy_code, "");

                            DbObject param = new DbObject();
                            param.Set("order_key", order_key);
                            param.Set("gy_code", gy_code);
                            param.Set("u_sell_code", u_sell_code);
                            param.Set("warehouse_code", warehouse_code);
                            param.Set("selltype", selltype);

                            // All five values travel in one DbObject. OneAdd_GYRetail hands it
                            // whole to Get_u_sell.
                            CloudDataEntity tmpcl = this.OneAdd_GYRetail(param);
                            progressclass.WorkInfo = tmpcl.MessageInfo;
                            progressclass.ZhxOrder = tmpcl.Data;
                            progressclass.NowStatus = tmpcl.Success ? 1 : -1;
                            if (tmpcl.Success)
                            {
                                ++succNum;
                            }
                            else
                            {
                                // When the header was missing, OneAdd_GYRetail has already called
                                // BackGYRetailState itself, so this call repeats that reset for
                                // the same keys.
                                ++failNum;
                                //全部回写为处理失败,GYICTFlagCode 0未传接口 -2已经接口
                                this.BackGYRetailState(order_key, gy_code);
                            }
                        }
                        catch (Exception exProduct)
                        {
                            // An exception counts as a failure and its message becomes the work
                            // info. Only the reset below runs, not BackGYRetailState.
                            progressclass.NowStatus = -1;
                            progressclass.WorkInfo = "生成出错:" + exProduct.Message;
                            ++failNum;
                        }
                        dalog.SetProgressState(bLog, progressclass);
                        // Any status other than 1 clears the link on the source record (empty
                        // retailid, isretail 0) on the batch connection.
                        if (progressclass.NowStatus != 1)
                        {
                            //这里还回状态为-1
                            DbObject paramEP = new DbObject();
                            paramEP.Set("order_key", order_key);
                            paramEP.Set("gy_code", gy_code);
                            paramEP.Set("retailid", "");
                            paramEP.Set("isretail", "0");
                            da.EditGYRetailState(dbBase, paramEP);
                        }
                    }
                    // A closing entry reporting 1 of 1 replaces the last per-row entry; its
                    // WorkInfo is set just below.
                    progressclass = new en_Progress(progid, workname, "同步结束", 1, 1, 1, "", "", "", "");
                }
                // Example: 5 rows with 4 successes and 1 failure give 处理完成,本次共获取5,成功4,失败1. This
                // text is written to both the log and the progress entry.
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
                #endregion 【1】获取管易配货单 处理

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
        /// 单个生成
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYRetail(DbObject dobj)
        {
            // Builds, audits and posts one sales document in a single transaction. Every early
            // return rolls back first, and Commit is reached only after the barcode log, so a
            // returned failure leaves no new rows from this transaction.
            CloudDataEntity res = new CloudDataEntity();
            //获取DAL处理方法
            DAGyRetail da = new DAGyRetail();
            DAGySell dagy = new DAGySell();

            using (DbBase dbBase = self.GetDbBase())
            {
                // The transaction is open before the parameter checks, so each later exit must
                // pass through Rollback or Commit.
                dbBase.BeginTransaction();

                //==获取传入参数==
                string sorder_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_sell_code = dobj.GetString("u_sell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");
                // warehouse_code and selltype are not checked here. They reach the data layer only
                // inside dobj.
                self.CheckStringParams("管易单据order_key", sorder_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckStringParams("志华发货单u_sell_code", u_sell_code, true, 301);

                //获取当前业务单据 

                #region === 处理销售主表 ===
                //5、获取志华原始单据
                DbObject dbsell = da.Get_u_sell(dbBase, dobj);
                // A missing header is the one early return that also resets the source record
                // here, after the rollback and on a separate connection.
                if (dbsell == null || dbsell.Count <= 0)
                {
                    res.Success = false; res.MessageInfo = "单据不存在!";
                    dbBase.Rollback();
                    this.BackGYRetailState(sorder_key, gy_code);
                    return res;
                }

                // The source creator becomes the operator for numbering, lock-date check, audit,
                // posting and barcode logs. set_date is the date used for the lock-date check,
                // audit and posting.
                string ocr_user = dbsell.GetValue("cr_user").ToString();
                string ocr_name = dbsell.GetValue("cr_name").ToString();
                string osellid = dbsell.GetValue("u_sell_id").ToString();
                DateTime set_date = Convert.ToDateTime(dbsell.GetValue("set_date"));
                string depot_id = dbsell.GetString("depot_id");

                //2、获取志华单据号
                DASystemFormBill cen = new DASystemFormBill();
                // retailid is the internal key tying header, style and SKU rows together. zhxcode
                // is the generated document number written back to the source record and returned
                // as Data.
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
                // The header's selltype comes from the source record, not from the selltype passed
                // in dobj. Update_u_retail_Summany fills the display data only after the lines
                // exist.
                da.AddSellRetail(dbBase, param);
                #endregion

                //写ecm_u_sellstyle款式

                //款式主体,Dictionary<u_sellstyle_id,u_retailstyle_id>
                DbObject olistCur = new DbObject();

                #region === 销售单款式写入记录 ===
                DbObject dbolw = new DbObject();
                // Style and SKU rows are read by the source header id u_sell_id.
                dbolw.Set("u_sell_id", osellid);
                DbArray dt1 = da.Get_u_sellstyle(dbBase, dbolw);
                if (dt1 == null || dt1.Count <= 0)
                {
                    res.Success = false; res.MessageInfo = "单据款式明细不存在!";
                    dbBase.Rollback();
                    return res;
                }
                //循环处理保存,同时保存到 olistCur
                foreach (DbObject dm in dt1)
                {
                    string retailstyleid = self.NewId;
                    // olistCur maps source style_id to the new style row id, which SKU lines use
                    // as their parent link. Style rows therefore have to be written before SKU
                    // rows.
                    olistCur.Set(dm.GetString("style_id"), retailstyleid);
                    //写入记录
                    var paramdc = new
                    {
                        id = retailstyleid,
                        retailid = retailid,
                        boxbarcode = "L" + dm.GetString("boxid").PadLeft(5, '0'),
                        style_id = dm.GetValue("style_id"),
                        nums = dm.GetValue("nums"),
                        j_cost = dm.GetValue("j_cost"),
                        j_price = dm.GetValue("j_price"),
                        x_price = dm.GetValue("x_price"),
                        discount = dm.GetValue("discount"),
                        s_price = dm.GetValue("s_price"),
                        comment = dm.GetValue("comment")
                    };
                    // boxbarcode is L plus boxid zero-padded on the left to five characters: boxid
                    // 7 gives L00007. Longer ids are kept whole.
                    da.Add_u_retailstyle(dbBase, paramdc);
                }
                #endregion
                //写ecm_u_sellstyle款式

                #region === 销售单sku写入记录 ===
                DbObject dbolwstyle = new DbObject();
                dbolwstyle.Set("u_sell_id", osellid);
                DbArray dt2 = da.Get_u_sellsub(dbBase, dbolwstyle);
                // An empty SKU list rolls back the header and style rows already inserted.
                if (dt2 == null || dt2.Count <= 0)
                {
                    res.Success = false; res.MessageInfo = "单据SKU明细不存在!";
                    dbBase.Rollback();
                    return res;
                }
                //循环处理保存
                foreach (DbObject dm in dt2)
                {
                    //写入记录
                    var paramdc = new
                    {
                        id = self.NewId,
                        code = retailid,
                        b_u_retailstyle_id = olistCur.GetValue(dm.GetString("style_id")),
                        clothing_id = dm.GetValue("clothing_id"),
                        nums = dm.GetValue("nums"),
                        j_cost = dm.GetValue("j_cost"),
                        j_price = dm.GetValue("j_price"),
                        x_price = dm.GetValue("x_price"),
                        discount = dm.GetValue("discount"),
                        s_price = dm.GetValue("s_price"),
                        ps_price = dm.GetValue("s_price"),
                        comment = dm.GetValue("comment"),
                        ecsorderid = 0
                    };
                    // Each SKU line stores retailid in code and its parent style id from olistCur.
                    // ps_price repeats s_price and ecsorderid is 0. Unlike the return variant in
                    // BLGyOutRetail_CYMELIN, no all_price is set.
                    da.Add_u_retailsub(dbBase, paramdc);
                }

                #endregion
                //写入销售单列表展示数据
                da.Update_u_retail_Summany(dbBase, retailid);

                #region === 单据锁定=审核=入账 ===

                // Steps run as the source creator. The lock date for the source depot and set_date
                // is checked before audit, and audit comes before posting. Each step uses a new
                // BLFormSureDomain on dbBase, where the inserted rows are not yet committed.
                CloudParamEntity reqentity = new CloudParamEntity();
                reqentity.UserId = ocr_user;
                reqentity.UserName = ocr_name;
                reqentity.Set("id", retailid, CloudDataType.STRING);
                BLFormCheckCommon blformcommon = new BLFormCheckCommon(reqentity);
                blformcommon.CheckLockzmDate(dbBase, depot_id, set_date);
                BLFormSureDomain bls = new BLFormSureDomain(reqentity, dbBase);
                bls.ChkSureRetail(EnumFormSureType.审核, retailid, set_date, "管易正常销售单自动审核");
                bls = new BLFormSureDomain(reqentity, dbBase);
                bls.ChkSureRetail(EnumFormSureType.登帐, retailid, set_date, "管易正常销售单自动登帐");

                #endregion

                #region === 回写管易订单入库标记,GYICTFlagCode 0未传接口 -2已经接口 ===
                //最后处理结果 管易订单 回写处理结果
                DbObject param2 = new DbObject();
                // The success mark (isretail 1 with zhxcode) is written inside the transaction and
                // commits together with the document.
                param2.Set("order_key", sorder_key);
                param2.Set("gy_code", gy_code);
                param2.Set("retailid", zhxcode);
                param2.Set("isretail", "1");
                da.EditGYRetailState(dbBase, param2);

                #endregion
                #region === u_tm 写条码日志记录 ===
                //更新u_tm条码记录变动,异常金额忽略
                DbArray dttmstate = dagy.GetGySellSubUniqueOld(dbBase, sorder_key);
                // Barcode rows are looked up by order_key through GetGySellSubUniqueOld. Each log
                // row's sourceid is retailid, not zhxcode. No rows means the label connection is
                // never opened.
                if (dttmstate != null && dttmstate.Count > 0)
                {
                    // Barcode rows use a separate label connection outside dbBase's transaction,
                    // so they are written only after the steps that can fail.
                    using (DbLabel dbLabel = self.GetDbLabel())
                    {
                        foreach (DbObject dm in dttmstate)
                        {
                            var param1 = new
                            {
                                id = self.NewId,
                                labelsourcestyle = 2001001, //正常销售出库记录
                                sourceid = retailid, //销售单号
                                tmid = dm.GetValue("tmid"), //xth_u_tm表条码记录
                                clothingid = dm.GetValue("clothingid"),
                                clothing_id = dm.GetValue("clothing_id"),
                                nums = dm.GetValue("nums"),
                                @operator = ocr_name,
                                cr_date = self.GetDate,
                                chk = 0
                            };
                            dagy.AddGySellSubFormlist(dbLabel, param1);
                        }
                    }

                }
                #endregion

                // The batch loop shows Data as the row's document number. Commit comes only after
                // everything above has run.
                res.Data = zhxcode;
                res.MessageInfo = "正常销售单生成成功!";
                res.Success = true;
                dbBase.Commit();
            }

            return res;
        }

        //全部回写为处理失败,GYICTFlagCode 0未传接口 -2已经接口
        private void BackGYRetailState(string order_key, string gy_code)
        {
            // Opens its own connection without a transaction and passes only order_key and
            // gy_code. The reset therefore stands even when the document transaction was rolled
            // back.
            DAGyRetail da = new DAGyRetail();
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
