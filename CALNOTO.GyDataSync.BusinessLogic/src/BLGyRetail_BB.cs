/*
 * Turns pending rows of a source shipment table into posted sales documents and writes each row's
 * outcome back to it. GYRetailSource reads the pending rows and handles each one in one of three
 * ways: OneAdd_GYSellRetail builds from a shipping order, OneAdd_GYMSellRetail builds from a
 * transfer order, and a mark-only branch makes no document. It writes per-row progress and a
 * closing log entry. Each builder opens its own DbBase and transaction, then copies header, style
 * and SKU lines into a new document. It audits and posts that document and stamps the source row
 * with isretail 1 and the new form code before committing. On failure the row's control state is
 * restored through BackGYRetailState and then reset to isretail 0 by the loop.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public.DataAccess.system;
using CALNOTO.GyDataSync.DataAccess;

namespace CALNOTO.GyDataSync.BusinessLogic {
    /// <summary>
    /// 管易发货单据生成销售单
    /// </summary>
    [ApiAttr("邦宝定制-管易发货收货门店生成销售单业务处理")]
    public class BLGyRetail_BB : BaseBusiness {

        /// <summary>
        /// 物理中间表源数据 转 销售单主档(对接用物理表)
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYRetailSource() {
            // Returned with Success true whenever the loop completes; RecordCount carries the
            // number of failed rows, not the number read.
            CloudDataEntity cloudData = new CloudDataEntity();
            DAGyRetail_BB daGyRetail = new DAGyRetail_BB();
            DALog daLog = new DALog();
            // This connection only serves the source query and the state edits; each builder opens
            // its own connection and transaction, so one row's rollback leaves the other rows'
            // documents alone.
            using (DbBase dbBase = self.GetDbBase()) {
                DbLog dbLogger = self.GetDbLog();
                string serialName = "204销售单生成-veldaren";
                string proId = self.Get("ProgressID").Value;
                // bathNo reuses the fixed serialName, so log messages from every run share one
                // batch label.
                string bathNo = serialName;
                en_LogMessage logMessage = new en_LogMessage(bathNo, proId, serialName, 1, "开始处理");
                en_Progress progress = new en_Progress(proId, serialName, "获取检查开始", 1, 0, 1, "获取检查开始");
                daLog.SetLogMessage(dbLogger, logMessage);
                daLog.SetProgressState(dbLogger, progress);
                // iLength is the row total, iOkNum and iErrNum count outcomes, and i is the
                // 1-based position reported in progress, e.g. k = 2 reports i = 3.
                int iLength = 0;
                int iOkNum = 0;
                int iErrNum = 0;
                int i = 0;
                // A null or empty result leaves iLength at 0, skips the loop, and ends with the
                // "no data" message on the initial progress object.
                DataTable dtAccount = daGyRetail.Sel_GYRetailSource(dbBase);
                if (dtAccount != null && dtAccount.Rows.Count > 0) {
                    iLength = dtAccount.Rows.Count;
                    progress = new en_Progress(proId, serialName, "获取数据开始", iLength, 1, 1, "已获取:" + iLength.ToString() + "条数据,批量处理中...");
                    daLog.SetProgressState(dbLogger, progress);
                    for (int k = 0; k < dtAccount.Rows.Count; k++) {
                        i = k + 1;
                        string order_key = dtAccount.Rows[k]["order_key"].ToString();
                        string gy_code = dtAccount.Rows[k]["code"].ToString();
                        string u_sell_code = dtAccount.Rows[k]["u_sell_code"].ToString();
                        string u_msell_code = dtAccount.Rows[k]["u_msell_code"].ToString();
                        string warehouse_code = dtAccount.Rows[k]["warehouse_code"].ToString();
                        string selltype = dtAccount.Rows[k]["selltype"].ToString();
                        // SellDepot is trimmed so that padding in the stored value cannot defeat
                        // the exact comparison below.
                        string SellDepot= dtAccount.Rows[k]["SellDepot"].ToString().Trim();
                        string MoveType = dtAccount.Rows[k]["MoveType"].ToString().Trim();
                        string opjson = "发货机构：" + SellDepot;
                        try {
                            // A fresh progress record per row, created first inside try, so both
                            // the success path and the catch block update this row's record.
                            progress = new en_Progress(proId, serialName, "正在生成", iLength, i, 0, "", "", gy_code, "");
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gy_code);
                            dobj.Set("u_sell_code", u_sell_code);
                            dobj.Set("u_msell_code", u_msell_code);
                            dobj.Set("warehouse_code", warehouse_code);
                            dobj.Set("selltype", selltype);
                            CloudDataEntity send_cloudData = new CloudDataEntity();
                            // Routing example: u_sell_code "" with u_msell_code "M1" goes to the
                            // transfer builder; both filled, or both empty, go to the normal
                            // builder, which then hands the empty code to CheckStringParams.
                            if (SellDepot != "唯品发货") {
                                send_cloudData = string.IsNullOrEmpty(u_sell_code) && !string.IsNullOrEmpty(u_msell_code) ? OneAdd_GYMSellRetail(dobj) : OneAdd_GYSellRetail(dobj);
                            }
                            else {
                                // Rows from this one depot value get no sales document: the row is
                                // marked isretail -2 on the loop's own connection and counted as a
                                // success.
                                DbObject dobj_t = new DbObject();
                                dobj_t.Set("order_key", order_key);
                                dobj_t.Set("gy_code", gy_code);
                                dobj_t.Set("retailid", "");
                                dobj_t.Set("isretail", "-2");
                                daGyRetail.EditGYRetailState(dbBase, dobj_t);
                                send_cloudData.Data = "";
                                send_cloudData.MessageInfo = "唯品会仓订单不生成销售单标记成功!";
                                send_cloudData.Success = true;
                            }
                            // On success ZhxOrder receives the new form code returned in Data; on
                            // failure it gets whatever Data the builder left.
                            progress.WorkInfo = send_cloudData.MessageInfo;
                            progress.ZhxOrder = send_cloudData.Data;
                            progress.OpJson = opjson;
                            progress.NowStatus = send_cloudData.Success ? 1 : -1;
                            if (send_cloudData.Success) {
                                iOkNum++;
                            }
                            else {
                                iErrNum++;
                                // Restores the row's control state on a separate connection; the
                                // block after the try then also resets isretail to 0.
                                BackGYRetailState(order_key, gy_code);
                            }
                        } catch (Exception ex) {
                            // Any exception from a builder, including parameter checks, audit or
                            // posting, lands here; BackGYRetailState is not called on this path,
                            // only the isretail 0 reset below.
                            progress.NowStatus = -1;
                            progress.WorkInfo = "生成出错:" + ex.Message;
                            iErrNum++;
                        }
                        // Written once per row, whatever the outcome.
                        daLog.SetProgressState(dbLogger, progress);
                        // Every non-success outcome (NowStatus -1) clears retailid and sets
                        // isretail back to 0 for the row.
                        if (progress.NowStatus != 1) {
                            DbObject dobj_1 = new DbObject();
                            dobj_1.Set("order_key", order_key);
                            dobj_1.Set("gy_code", gy_code);
                            dobj_1.Set("retailid", "");
                            dobj_1.Set("isretail", "0");
                            daGyRetail.EditGYRetailState(dbBase, dobj_1);
                        }
                    }
                    // Replaces the last row's record with a closing one, so the summary text below
                    // is written on it and not on a row.
                    progress = new en_Progress(proId, serialName, "同步结束", 1, 1, 1, "", "", "", "");
                }
                // With no rows, progress is still the object created before the query, so the
                // empty message goes on that record.
                if (iLength == 0) {
                    progress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else {
                    // Example: 10 rows with 8 successes and 2 failures yields a summary carrying
                    // 10, 8 and 2.
                    progress.WorkInfo = "处理完成,本次共获取" + iLength.ToString() + ",成功" + iOkNum.ToString() + ",失败" + iErrNum.ToString();
                }
                logMessage.workState = 1;
                logMessage.workMessage = progress.WorkInfo;
                daLog.SetLogMessage(dbLogger, logMessage);
                daLog.SetProgressState(dbLogger, progress);
                cloudData.Success = true;
                cloudData.MessageInfo = "处理完成!";
                cloudData.RecordCount = iErrNum;
                cloudData.Value = progress.WorkInfo;
            }
            return cloudData;
        }

        #region 正常销售单生成
        
        /// <summary>
        /// 正常销售单生成
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYSellRetail(DbObject dobj) {
            // Success is set only just before Commit; every early return leaves it false, which
            // makes the caller count a failure and restore state.
            CloudDataEntity cloudData = new CloudDataEntity();
            DAGyRetail_BB daGyRetail = new DAGyRetail_BB();
            DAGySell daGySell=new DAGySell();
            using (DbBase dbBase = self.GetDbBase()) {
                // Header, lines, totals, audit, posting and the source-row stamp all share this
                // transaction, so an early return rolls back a partly built document.
                dbBase.BeginTransaction();
                //获取管易传入的单据生成参数
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_sell_code = dobj.GetString("u_sell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");
                // Only these three values are checked; warehouse_code and selltype from dobj are
                // read but the header takes selltype from the shipping record instead.
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckStringParams("志华发货单u_sell_code", u_sell_code, true, 301);

                // Fetches the shipping order header matched by dobj's keys; null or an empty
                // object means it was not found.
                DbObject dobject = daGyRetail.Get_u_sell(dbBase, dobj);
                if (dobject == null || dobject.Count <= 0) {
                    cloudData.Success = false;
                    cloudData.MessageInfo = "单据不存在!";
                    dbBase.Rollback();
                    // A missing header resets the control state here on a separate connection; the
                    // caller does so again because Success is false.
                    BackGYRetailState(order_key, gy_code);
                    return cloudData;
                }

                string cr_user = dobject.GetValue("cr_user").ToString();
                string cr_name = dobject.GetValue("cr_name").ToString();
                string u_sell_id = dobject.GetValue("u_sell_id").ToString();
                // dateS drives the lock-date check and the audit and posting dates; a stored value
                // that is not a date makes Convert throw, which surfaces in the caller's catch.
                DateTime dateS = Convert.ToDateTime(dobject.GetValue("set_date"));
                string DepotId = dobject.GetString("depot_id");

                DASystemFormBill daFormBill = new DASystemFormBill();
                // formId is the new document's key; formCode is the document number that GetID
                // issues for the sales form type and the source creator.
                string formId = self.NewId;
                string formCode = daFormBill.GetID(dbBase, EnumFormType.Ft_u_sell, cr_user, formId);
                // Positional parameters for the header insert: status and isprint start at 0,
                // Datec is the current time, and set date, comment, creator and creation date come
                // from the shipping order.
                object[] para = new object[]{formId,//formId
							0,//dzgzid
                            formCode,
                            u_sell_code,
                            dobject.GetValue("selltype"),
                            dobject.GetValue("salestype"),
                            enum_u_retail_d_type.发货机构_收货机构,
                            dobject.GetString("depot_id"),
							dobject.GetValue("set_date"),//DateS
							self.GetDate,//Datec
							dobject.GetValue("comment"),
                            0,//status
                            0,//isprint
                            dobject.GetValue("cr_date"),//cr_date
                            dobject.GetValue("cr_user"),//cr_user
                            dobject.GetValue("cr_name")//cr_name
						};
                daGyRetail.AddSellRetail(dbBase, para);

                #region 款式明细

                // The same u_sell_id filter serves both the style query and the SKU query.
                DbObject dobj1 = new DbObject();
                dobj1.Set("u_sell_id", u_sell_id);
                DbArray dbArray = daGyRetail.Get_u_sellstyle(dbBase, dobj1);
                // No style lines rolls back the header insert; state restoration is left to the
                // caller here.
                if (dbArray == null || dbArray.Count <= 0) {
                    cloudData.Success = false;
                    cloudData.MessageInfo = "单据款式明细不存在!";
                    dbBase.Rollback();
                    return cloudData;
                }
                // Maps each source style_id to its newly created style row id, so that SKU lines
                // can point to their parent style row in this document.
                DbObject dobj_1 = new DbObject();
                foreach (DbObject dobj_s in dbArray) {
                    string id = self.NewId;
                    dobj_1.Set(dobj_s.GetString("style_id"), id);
                    // Box code is "L" plus boxid left-padded with zeros to 5 characters, e.g. "37"
                    // becomes "L00037"; ids of 5 or more characters are kept whole.
                    object[] para1 = new object[]{
							id,
							formId,
                            "L"+dobj_s.GetString("boxid").PadLeft(5,'0'),
							dobj_s.GetValue("style_id"),
							dobj_s.GetValue("nums"),
							dobj_s.GetValue("j_cost"),
							dobj_s.GetValue("j_price"),
							dobj_s.GetValue("x_price"),
							dobj_s.GetValue("discount"),
							dobj_s.GetValue("s_price"),
							dobj_s.GetValue("comment")
						};
                    daGyRetail.Add_u_retailstyle(dbBase, para1);
                }

                #endregion

                #region 明细

                DbArray dbArrays = daGyRetail.Get_u_sellsub(dbBase, dobj1);
                if (dbArrays == null || dbArrays.Count <= 0) {
                    cloudData.Success = false;
                    cloudData.MessageInfo = "单据SKU明细不存在!";
                    dbBase.Rollback();
                    return cloudData;
                }
                foreach (DbObject dobj_s in dbArrays) {
                    // Each SKU line gets a new id, the document id, and its parent style row id
                    // looked up through dobj_1.
                    object[] para2 = new object[]{
							self.NewId,
							formId,
							dobj_1.GetValue(dobj_s.GetString("style_id")),
							dobj_s.GetValue("clothing_id"),
							dobj_s.GetValue("nums"),
                            dobj_s.GetValue("j_cost"),
							dobj_s.GetValue("j_price"),
							dobj_s.GetValue("x_price"),
							dobj_s.GetValue("discount"),
							dobj_s.GetValue("s_price"),
							dobj_s.GetValue("s_price"),
							Convert.ToDecimal(dobj_s.GetValue("nums"))*Convert.ToDecimal(dobj_s.GetValue("s_price")),
							dobj_s.GetValue("comment"),
                            0
						};
                    daGyRetail.Add_u_retailsub(dbBase, para2);
                }
                // Recomputes the header totals from the inserted lines, so it must run after both
                // line loops.
                daGyRetail.Update_u_retail_Summany(dbBase, formId);
                #endregion


                // Audit and posting run under the source document's creator, not the caller of
                // this service.
                CloudParamEntity cloudparam = new CloudParamEntity();
                cloudparam.UserId = cr_user;
                cloudparam.UserName = cr_name;
                cloudparam.Set("id", formId, CloudDataType.单据id);

                BLFormCheckCommon blformCommon = new BLFormCheckCommon(cloudparam);
                // CheckLockzmDate runs with the depot and set date before the document is audited
                // or posted.
                blformCommon.CheckLockzmDate(dbBase, DepotId, dateS);

                BLFormSureDomain blformSure = new BLFormSureDomain(cloudparam, dbBase);
                // Audit comes before posting; each step uses a new BLFormSureDomain on the same
                // dbBase, so both stay inside this transaction.
                blformSure.ChkSureRetail(EnumFormSureType.审核, formId, dateS, "管易正常销售单自动审核");

                blformSure = new BLFormSureDomain(cloudparam, dbBase);
                blformSure.ChkSureRetail(EnumFormSureType.登帐, formId, dateS, "管易正常销售单自动登帐");

                DbObject dobj_sell = new DbObject();
                dobj_sell.Set("order_key", order_key);
                dobj_sell.Set("gy_code", gy_code);
                dobj_sell.Set("retailid", formCode);
                dobj_sell.Set("isretail", "1");
                // The source row is stamped isretail 1 with the document number inside the
                // transaction, so the stamp persists only if Commit runs.
                daGyRetail.EditGYRetailState(dbBase, dobj_sell);

                #region 管易扫码处理
                // Unique scan records for the order are copied as sales-document unit tags against
                // formId.
                DbArray dt = daGySell.GetGySellSubUniqueNew(dbBase, order_key);
                if (dt != null && dt.Count > 0) {
                    // These tag rows are written through the DbLabel handle, not dbBase, before
                    // Commit is reached.
                    using (DbLabel labeldb = self.GetDbLabel()) {
                        foreach (DbObject dt_dobj in dt) {
                            object[] para_unique = new object[]{
							self.NewId,
							(int)enm_u_unittag_d.销售单,
							formId,
							dt_dobj.GetValue("tmid"),
							dt_dobj.GetValue("clothingid"),
							dt_dobj.GetValue("clothing_id"),
							dt_dobj.GetValue("nums"),
							cr_name,
							self.GetDate,
							0
						};
                            daGySell.AddGySellSubFormlist(labeldb, para_unique);
                        }
                    }
                }
                #endregion

                // Data carries the document number that the caller records as ZhxOrder.
                cloudData.Data = formCode;
                cloudData.MessageInfo = "正常销售单生成成功!";
                cloudData.Success = true;
                dbBase.Commit();
            }
            return cloudData;
        }

        /// <summary>
        /// 回滚管易单据的控制状态
        /// </summary>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        private void BackGYRetailState(string order_key, string gy_code) {
            // Uses its own DbBase with no transaction, so the reset is not undone when a builder
            // rolls back its own connection.
            DAGyRetail_BB daGyRetail = new DAGyRetail_BB();
            using (DbBase dbBase = self.GetDbBase()) {
                DbObject dobj_sell = new DbObject();
                dobj_sell.Set("order_key", order_key);
                dobj_sell.Set("gy_code", gy_code);
                daGyRetail.BackGYRetailState(dbBase, dobj_sell);
            }
        }
        #endregion

        #region 调拨销售单生成
        /// <summary>
        /// 调拨销售单生成
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYMSellRetail(DbObject dobj) {
            // Follows the same steps as the normal builder but reads a transfer order: header from
            // Get_u_msell, lines from Get_u_msellstyle and Get_u_msellsub, keyed by u_msell_id.
            // There is no scan-tag step, and the document is still numbered with the sales form
            // type.
            CloudDataEntity cloudData = new CloudDataEntity();
            DAGyRetail_BB daGyRetail = new DAGyRetail_BB();
            DAGySell daGySell = new DAGySell();
            using (DbBase dbBase = self.GetDbBase()) {
                dbBase.BeginTransaction();
                //获取管易传入的单据生成参数
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_msell_code = dobj.GetString("u_msell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                // The parameter checked here is the transfer code u_msell_code.
                self.CheckStringParams("志华调拨单u_sell_code", u_msell_code, true, 301);

                // Null or an empty object means the transfer order was not found; the transaction
                // is rolled back and state is restored as in the normal builder.
                DbObject dobject = daGyRetail.Get_u_msell(dbBase, dobj);
                if (dobject == null || dobject.Count <= 0) {
                    cloudData.Success = false;
                    cloudData.MessageInfo = "单据不存在!";
                    dbBase.Rollback();
                    BackGYRetailState(order_key, gy_code);
                    return cloudData;
                }

                string cr_user = dobject.GetValue("cr_user").ToString();
                string cr_name = dobject.GetValue("cr_name").ToString();
                // The transfer order id is kept in u_sell_id and used to filter both line queries
                // below.
                string u_sell_id = dobject.GetValue("u_msell_id").ToString();
                DateTime dateS = Convert.ToDateTime(dobject.GetValue("set_date"));
                string DepotId = dobject.GetString("depot_id");

                DASystemFormBill daFormBill = new DASystemFormBill();
                string formId = self.NewId;
                string formCode = daFormBill.GetID(dbBase, EnumFormType.Ft_u_sell, cr_user, formId);
                object[] para = new object[]{formId,//formId
							0,//dzgzid
                            formCode,
                            u_msell_code,
                            dobject.GetValue("selltype"),
                            dobject.GetValue("salestype"),
                            enum_u_retail_d_type.发货机构_收货机构,
                            dobject.GetString("depot_id"),
							dobject.GetValue("set_date"),//DateS
							self.GetDate,//Datec
							dobject.GetValue("comment"),
                            0,//status
                            0,//isprint
                            dobject.GetValue("cr_date"),//cr_date
                            dobject.GetValue("cr_user"),//cr_user
                            dobject.GetValue("cr_name")//cr_name
						};
                daGyRetail.AddSellRetail(dbBase, para);

                #region 款式明细

                DbObject dobj1 = new DbObject();
                dobj1.Set("u_msell_id", u_sell_id);
                DbArray dbArray = daGyRetail.Get_u_msellstyle(dbBase, dobj1);
                // No style lines rolls back the header; the caller restores state because Success
                // stays false.
                if (dbArray == null || dbArray.Count <= 0) {
                    cloudData.Success = false;
                    cloudData.MessageInfo = "单据款式明细不存在!";
                    dbBase.Rollback();
                    return cloudData;
                }
                DbObject dobj_1 = new DbObject();
                foreach (DbObject dobj_s in dbArray) {
                    string id = self.NewId;
                    // Maps source style_id to the new style row id for the SKU lines, as in the
                    // normal builder.
                    dobj_1.Set(dobj_s.GetString("style_id"), id);
                    object[] para1 = new object[]{
							id,
							formId,
                            "L"+dobj_s.GetString("boxid").PadLeft(5,'0'),
							dobj_s.GetValue("style_id"),
							dobj_s.GetValue("nums"),
							dobj_s.GetValue("j_cost"),
							dobj_s.GetValue("j_price"),
							dobj_s.GetValue("x_price"),
							dobj_s.GetValue("discount"),
							dobj_s.GetValue("s_price"),
							dobj_s.GetValue("comment")
						};
                    daGyRetail.Add_u_retailstyle(dbBase, para1);
                }

                #endregion

                #region 明细

                DbArray dbArrays = daGyRetail.Get_u_msellsub(dbBase, dobj1);
                if (dbArrays == null || dbArrays.Count <= 0) {
                    cloudData.Success = false;
                    cloudData.MessageInfo = "单据SKU明细不存在!";
                    dbBase.Rollback();
                    return cloudData;
                }
                foreach (DbObject dobj_s in dbArrays) {
                    object[] para2 = new object[]{
							self.NewId,
							formId,
							dobj_1.GetValue(dobj_s.GetString("style_id")),
							dobj_s.GetValue("clothing_id"),
							dobj_s.GetValue("nums"),
                            dobj_s.GetValue("j_cost"),
							dobj_s.GetValue("j_price"),
							dobj_s.GetValue("x_price"),
							dobj_s.GetValue("discount"),
							dobj_s.GetValue("s_price"),
							dobj_s.GetValue("s_price"),
							Convert.ToDecimal(dobj_s.GetValue("nums"))*Convert.ToDecimal(dobj_s.GetValue("s_price")),
							dobj_s.GetValue("comment"),
                            0
						};
                    daGyRetail.Add_u_retailsub(dbBase, para2);
                }
                // Totals are recomputed after all lines exist, before the audit and posting steps.
                daGyRetail.Update_u_retail_Summany(dbBase, formId);
                #endregion

                CloudParamEntity cloudparam = new CloudParamEntity();
                cloudparam.UserId = cr_user;
                cloudparam.UserName = cr_name;
                cloudparam.Set("id", formId, CloudDataType.单据id);

                BLFormCheckCommon blformCommon = new BLFormCheckCommon(cloudparam);
                blformCommon.CheckLockzmDate(dbBase, DepotId, dateS);

                BLFormSureDomain blformSure = new BLFormSureDomain(cloudparam, dbBase);
                // Audit, then posting, on the same transaction and under the transfer order's
                // creator.
                blformSure.ChkSureRetail(EnumFormSureType.审核, formId, dateS, "管易调拨销售单自动审核");

                blformSure = new BLFormSureDomain(cloudparam, dbBase);
                blformSure.ChkSureRetail(EnumFormSureType.登帐, formId, dateS, "管易调拨销售单自动登帐");

                DbObject dobj_sell = new DbObject();
                dobj_sell.Set("order_key", order_key);
                dobj_sell.Set("gy_code", gy_code);
                dobj_sell.Set("retailid", formCode);
                dobj_sell.Set("isretail", "1");
                // Stamps the source row with isretail 1 and the document number; this is committed
                // together with the document.
                daGyRetail.EditGYRetailState(dbBase, dobj_sell);

                cloudData.Data = formCode;
                cloudData.MessageInfo = "调拨销售单生成成功!";
                cloudData.Success = true;
                dbBase.Commit();
            }
            return cloudData;
        }
        #endregion
    }
}
