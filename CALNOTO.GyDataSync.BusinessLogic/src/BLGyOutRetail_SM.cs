/*
 * Turns pending return records, each tied to an existing outbound return document, into negative
 * retail sales documents that are always approved and posted. GYOutRetailSource lists the records
 * and passes the order key, code and return document code of each to OneAdd_GYOutRetail. That
 * method copies the return document's header, style and SKU lines into a new retail document
 * inside one transaction, runs the lock-date check, approval and posting, and marks the source
 * record. Barcode links are then written on a label connection before the commit. When a record
 * fails, the loop calls BackGYRetailState and clears the record's state.
 */
using System;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Domain.BusinessLogic;
using CALNOTO.GyDataSync.Entity;
using Cloud.Public.EntityExtend;
using Cloud.Public.DataAccess.system;
using System.Data;
using System.Data.SqlClient;
using Cloud.Cache;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// Exposed as a business API; settings, ids, dates and connections all come through self.
    /// </summary>
    [ApiAttr("管易退货单门店生成负销售单业务处理")]
    public class BLGyOutRetail_SM : BaseBusiness
    {

        #region 管易数据到原始表 GYOutRetailSource
        /// <summary>
        /// Always returns Success true after the loop; RecordCount carries the number of failed
        /// rows and Value the summary text. With no rows, the first progress object is reused to
        /// report that nothing was found.
        /// </summary>
        public CloudDataEntity GYOutRetailSource()
        {
            CloudDataEntity resp = new CloudDataEntity();
            DAGyOutRetail Dac = new DAGyOutRetail();
            DALog dlog = new DALog();
            using (DbBase dbb = self.GetDbBase())
            {
                DbLog dblog = self.GetDbLog();
                // Uses the same module name, and so the same log ID, as BLGyOutRetail_MM.
                string moduleName = "206负销售单生成-veldaren";
                string progressID = self.Get("ProgressID").Value;
                string autoLogID = moduleName;
                en_LogMessage logMessage = new en_LogMessage(autoLogID, progressID, moduleName, 1, "开始处理");
                en_Progress progress = new en_Progress(progressID, moduleName, "获取检查开始", 1, 0, 1, "获取检查开始");
                dlog.SetLogMessage(dblog, logMessage);
                dlog.SetProgressState(dblog, progress);
                int gitotalcount = 0; //总记录数
                int successCount = 0; //成功数量
                int errorCount = 0; //失败数量
                int index = 0;
                // The listing connection stays open across the loop and handles the failure
                // resets, while each document is built on its own connection.
                DataTable dt = Dac.Sel_GYOutRetailSource(dbb);
                if (dt != null && dt.Rows.Count > 0)
                {
                    gitotalcount = dt.Rows.Count;
                    progress = new en_Progress(progressID, moduleName, "获取数据开始", gitotalcount, 1, 1, "已获取:" + gitotalcount.ToString() + "条数据,批量处理中...");
                    dlog.SetProgressState(dblog, progress);

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        index = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string gycode = dt.Rows[i]["code"].ToString();
                        // outsetid names the return document to copy; OneAdd_GYOutRetail checks it
                        // together with the other two keys.
                        string outsetid=dt.Rows[i]["outsetid"].ToString();
                        try
                        {
                            progress = new en_Progress(progressID, moduleName, "正在生成", gitotalcount, index, 0, "", "", gycode, "");
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gycode);
                            dobj.Set("u_outset_code", outsetid);
                            CloudDataEntity enity = OneAdd_GYOutRetail(dobj);
                            progress.WorkInfo = enity.MessageInfo;
                            progress.ZhxOrder = enity.Data;
                            if (enity.Success)
                            {
                                progress.NowStatus = 1;
                                successCount++;
                            }
                            else
                            {
                                progress.NowStatus = -1;
                                errorCount++;
                                // Only a returned failure calls BackGYRetailState; an exception
                                // goes straight to the catch and then to the reset below.
                                BackGYRetailState(order_key, gycode);
                            }
                        }
                        catch (Exception em)
                        {
                            progress.NowStatus = -1;
                            progress.WorkInfo = "生成出错:" + em.Message;
                            errorCount++;
                        }
                        dlog.SetProgressState(dblog, progress);
                        // Every row not marked 1 gets retailid cleared and isretail written as 0,
                        // whether it failed by result or by exception.
                        if (progress.NowStatus != 1)
                        {
                            DbObject dobges = new DbObject();
                            dobges.Set("order_key", order_key);
                            dobges.Set("gy_code", gycode);
                            dobges.Set("retailid", "");
                            dobges.Set("isretail", "0");
                            Dac.EditGYOutRetailState(dbb, dobges);
                        }
                    }

                    // Creates a new progress object for the end of the run; the summary text is
                    // added below.
                    progress = new en_Progress(progressID, moduleName, "同步结束", 1, 1, 1, "", "", "", "");
                }

                if (gitotalcount == 0)
                {
                    progress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // With 5 rows, 4 successes and 1 failure, the message carries 5, 4 and 1.
                    progress.WorkInfo = "处理完成,本次共获取" + gitotalcount.ToString() + ",成功" + successCount.ToString() + ",失败" + errorCount.ToString();
                }
                logMessage.workState = 1;
                logMessage.workMessage = progress.WorkInfo;
                dlog.SetLogMessage(dblog, logMessage);
                dlog.SetProgressState(dblog, progress);
                resp.Success = true;
                resp.MessageInfo = "处理完成!";
                resp.RecordCount = errorCount;
                resp.Value = progress.WorkInfo;
            }
            return resp;
        }
        #endregion

        /// <summary>
        /// 生成负销售单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYOutRetail(DbObject dobj)
        {
            CloudDataEntity resp = new CloudDataEntity();
            DAGyOutRetail dac = new DAGyOutRetail();
            DAGySell_HR dacgh = new DAGySell_HR();


            using (DbBase dbb = self.GetDbBase())
            {
                // Writes on dbb share one transaction. Missing data rolls back and returns Success
                // false, an exception leaves without Commit, and Commit is the last step.
                dbb.BeginTransaction();

                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_outset_code=dobj.GetString("u_outset_code");

                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                // All three keys are checked after the transaction has started.
                self.CheckStringParams("志华退货单u_outset_code", u_outset_code, true, 301);

                // The header is read from the return document selected by u_outset_code.
                DbObject dTicket = dac.Get_u_outindentset(dbb, dobj);
                if (dTicket == null || dTicket.Count == 0)
                {
                    resp.Success = false;
                    resp.MessageInfo = "单据不存在!";
                    dbb.Rollback();
                    return resp;
                }
                string cr_user = dTicket.GetValue("cr_user").ToString();
                string cr_name = dTicket.GetValue("cr_name").ToString();
                // The internal u_outset_id from the found document, not the code passed in,
                // selects the style and SKU lines.
                string u_outset_id = dTicket.GetValue("u_outset_id").ToString();
                DateTime setdate = Convert.ToDateTime(dTicket.GetValue("set_date"));
                string depot_id = dTicket.GetString("depot_id");
                DASystemFormBill ibill = new DASystemFormBill();
                string id = self.NewId;
                string code = ibill.GetID(dbb, EnumFormType.BillType_u_retail, cr_user, id);

                // The header keeps u_outset_code as its reference and takes the creation time from
                // the source cr_date; the other time field is the current time.
                en_u_retail retail = new en_u_retail(id, 0, code, u_outset_code, dTicket.GetValue("selltype"), dTicket.GetValue("salestype"),
                  enum_u_retail_d_type.Outset, dTicket.GetString("depot_id"), dTicket.GetValue("set_date"), self.GetDate, dTicket.GetValue("comment"),
                  0, 0, dTicket.GetValue("cr_date"), dTicket.GetValue("cr_user"), dTicket.GetValue("cr_name"));
                dac.AddSellRetail(dbb, retail);

                DbObject dsstyle = new DbObject();
                dsstyle.Set("u_outset_id", u_outset_id);
                DbArray stylelist = dac.Get_u_outindentset_style(dbb, dsstyle);
                // An empty style list fails the record here, so no header-only document is kept.
                if (stylelist == null || stylelist.Count == 0)
                {
                    resp.Success = false;
                    resp.MessageInfo = "单据款式明细不存在!";
                    dbb.Rollback();
                    return resp;
                }
                // obstyle maps each source style_id to the id of its new style line, so each SKU
                // line finds its parent.
                DbObject obstyle = new DbObject();
                foreach (DbObject dbstyle in stylelist)
                {
                    string sid = self.NewId;
                    obstyle.Set(dbstyle.GetString("style_id"), sid);
                    // Box numbers get an L and five-digit zero padding: boxid 7 gives L00007.
                    en_u_retailstyle rstyle = new en_u_retailstyle(sid, id, "L" + dbstyle.GetString("boxid").PadLeft(5, '0'),
                    dbstyle.GetValue("style_id"), dbstyle.GetValue("nums"), dbstyle.GetValue("j_cost"), dbstyle.GetValue("j_price"),
                    dbstyle.GetValue("x_price"), dbstyle.GetValue("discount"), dbstyle.GetValue("s_price"), dbstyle.GetValue("comment"));
                    dac.Add_u_retailstyle(dbb, rstyle);
                }
                DbArray skulist = dac.Get_u_outindentset_sub(dbb, dsstyle);
                // SKU lines are read with the same u_outset_id filter as the styles.
                if (skulist == null || skulist.Count == 0)
                {
                    resp.Success = false;
                    resp.MessageInfo = "单据SKU明细不存在!";
                    dbb.Rollback();
                    return resp;
                }
                foreach (DbObject dbsku in skulist)
                {
                    // The line amount is nums times s_price, for example 2 × 150 = 300; a null or
                    // non-numeric value throws and fails the record.
                    en_u_retailsub rsku = new en_u_retailsub(self.NewId, id, obstyle.GetValue(dbsku.GetString("style_id")), dbsku.GetValue("clothing_id"),
                    dbsku.GetValue("nums"), dbsku.GetValue("j_cost"), dbsku.GetValue("j_price"), dbsku.GetValue("x_price"), dbsku.GetValue("discount"),
                     dbsku.GetValue("s_price"), dbsku.GetValue("s_price"), Convert.ToDecimal(dbsku.GetValue("nums")) * Convert.ToDecimal(dbsku.GetValue("s_price")),
                     dbsku.GetValue("comment"), -2);
                    dac.Add_u_retailsub(dbb, rsku);
                }
                // Runs only after every SKU line is written and before approval.
                dac.Update_u_retail_Summany(dbb, id);

                // Approval and posting run for every document that gets this far, acting as the
                // source creator, after the depot's lock-date check for setdate.
                CloudParamEntity ps = new CloudParamEntity();
                ps.UserId = cr_user;
                ps.UserName = cr_name;
                ps.Set("id", id, CloudDataType.TypeStringPK);
                BLFormCheckCommon chksurevalidata = new BLFormCheckCommon(ps);
                chksurevalidata.CheckLockzmDate(dbb, depot_id, setdate);
                var csc = new BLFormSureDomain(ps, dbb);
                csc.ChkSureRetail(EnumFormSureType.Sure, id, setdate, "管易退货销售单自动审核");
                // Posting uses a new BLFormSureDomain on the same dbb, separate from the approval
                // instance.
                csc = new BLFormSureDomain(ps, dbb);
                csc.ChkSureRetail(EnumFormSureType.Post, id, setdate, "管易退货销售单自动登帐");

                DbObject dChange = new DbObject();
                dChange.Set("order_key", order_key);
                dChange.Set("gy_code", gy_code);
                dChange.Set("retailid", code);
                // isretail 1 is the only success state written here, since this path has no draft
                // outcome.
                dChange.Set("isretail", "1");
                dac.EditGYOutRetailState(dbb, dChange);
                //关联条码池
                DbArray gySellSub = dacgh.GetGySellSubUnique(dbb, order_key);
                if (gySellSub != null && gySellSub.Count > 0)
                {
                    // The label connection is separate from dbb, so these links are written only
                    // after the steps that can fail.
                    using (DbLabel dll = self.GetDbLabel())
                    {
                        foreach (DbObject skubar in gySellSub)
                        {
                            // Each barcode row links the new retail id to its tmid and clothing
                            // ids, stamped with the creator name and the current time.
                            en_w_Gy_UniqueFormlist enity = new en_w_Gy_UniqueFormlist(self.NewId, 2001001, id,
                         skubar.GetValue("tmid"), skubar.GetValue("clothingid"), skubar.GetValue("clothing_id"), skubar.GetValue("nums"), cr_name, self.GetDate, 0);
                            dacgh.AddGySellSubFormlist(dll, enity);
                        }
                    }
                }
                resp.Data = code;
                resp.MessageInfo = "退货销售单生成成功!";
                resp.Success = true;
                // Commit follows the state update and the label writes.
                dbb.Commit();
            }
            return resp;
        }

        /// <summary>
        /// Used only after a returned failure; it opens its own connection and passes the two keys
        /// to DAGyOutRetail.BackGYRetailState.
        /// </summary>
        private void BackGYRetailState(string order_key, string gy_code)
        {
            DAGyOutRetail dac = new DAGyOutRetail();
            using (DbBase dbb = self.GetDbBase())
            {
                DbObject dobj = new DbObject();
                dobj.Set("order_key", order_key);
                dobj.Set("gy_code", gy_code);
                dac.BackGYRetailState(dbb, dobj);
            }
        }
    }
}
