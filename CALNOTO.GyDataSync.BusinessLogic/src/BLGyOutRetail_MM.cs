/*
 * Turns pending return records into negative retail sales documents, one per record, and logs
 * progress and a final summary. GYOutRetailSource lists the records on one connection and passes
 * each to OneAdd_GYOutRetail. That method opens its own connection and transaction, writes a
 * retail header with style and SKU lines, then either approves and posts it or leaves it as a
 * draft, and marks the source record with the result. When a record fails, the loop calls
 * BackGYRetailState and clears the record's state on the listing connection.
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
    [ApiAttr("摩米定制-管易退货单门店生成负销售单业务处理")]
    public class BLGyOutRetail_MM : BaseBusiness
    {

        #region 管易数据到原始表 GYOutRetailSource
        /// <summary>
        /// Handles every row from Sel_GYOutRetailSource in order and always returns Success true.
        /// Row failures appear only in the progress log, in Value, and in RecordCount, which holds
        /// the failure count, not the total. With no rows, the first progress object is reused to
        /// report that nothing was found.
        /// </summary>
        public CloudDataEntity GYOutRetailSource()
        {
            CloudDataEntity resp = new CloudDataEntity();
            DAGyOutRetail_MM Dac = new DAGyOutRetail_MM();
            DALog dlog = new DALog();
            using (DbBase dbb = self.GetDbBase())
            {
                DbLog dblog = self.GetDbLog();
                // The module name doubles as the log ID, while ProgressID comes from the request
                // parameters.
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
                // dbb stays open for the whole loop and is also used for the failure resets; each
                // document is built on a separate connection inside OneAdd_GYOutRetail.
                DataTable dt = Dac.Sel_GYOutRetailSource(dbb);
                if (dt != null && dt.Rows.Count > 0)
                {
                    gitotalcount = dt.Rows.Count;
                    progress = new en_Progress(progressID, moduleName, "获取数据开始", gitotalcount, 1, 1, "已获取:" + gitotalcount.ToString() + "条数据,批量处理中...");
                    dlog.SetProgressState(dblog, progress);

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // index is 1-based for display: row i = 2 is reported as 3 of
                        // gitotalcount.
                        index = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string gycode = dt.Rows[i]["code"].ToString();
                        try
                        {
                            progress = new en_Progress(progressID, moduleName, "正在生成", gitotalcount, index, 0, "", "", gycode, "");
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gycode);
                            // Both settings are read and parsed again for every row; a non-numeric
                            // value throws here, and the catch below counts that row as a failure.
                            dobj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            dobj.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            dobj.Set("isretail", 10);

                            // The whole object, including isretail 10 and both settings, goes to
                            // the source lookup in OneAdd_GYOutRetail.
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
                                // BackGYRetailState runs only when OneAdd_GYOutRetail returns a
                                // failure; a thrown exception skips it and relies on the reset
                                // below.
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
                        // Any row not marked 1, whether it returned a failure or threw, gets
                        // retailid cleared and isretail written as 0 on the listing connection.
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

                    // Starts a fresh progress object for the end of the run; its WorkInfo is
                    // filled in below.
                    progress = new en_Progress(progressID, moduleName, "同步结束", 1, 1, 1, "", "", "", "");
                }

                if (gitotalcount == 0)
                {
                    progress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // For example, 10 rows with 8 successes and 2 failures give the counts 10, 8
                    // and 2.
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
            // Writes on dbb run in one transaction. Each early exit rolls back and returns Success
            // false, Commit comes only at the end, and an exception leaves the method without
            // Commit and reaches the caller's catch.
            CloudDataEntity resp = new CloudDataEntity();
            DAGyOutRetail_MM dac = new DAGyOutRetail_MM();
            DAGySell dacgp = new DAGySell();

            using (DbBase dbb = self.GetDbBase())
            {
                dbb.BeginTransaction();

                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");

                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                DbObject dTicket = dac.Get_GY_RetSell(dbb, dobj);
                if (dTicket == null || dTicket.Count == 0)
                {
                    resp.Success = false;
                    resp.MessageInfo = "单据不存在!";
                    dbb.Rollback();
                    return resp;
                }
                string cr_user = dTicket.GetValue("cr_user").ToString();
                string cr_name = dTicket.GetValue("cr_name").ToString();
                string shop_name = dTicket.GetValue("shop_name").ToString();
                // set_date must convert to a DateTime; it feeds the lock-date check and both
                // approval steps.
                DateTime setdate = Convert.ToDateTime(dTicket.GetValue("set_date"));
                string depot_id = dTicket.GetString("depot_id");
                DASystemFormBill ibill = new DASystemFormBill();
                string id = self.NewId;
                // The document number comes from the retail bill sequence for the creating user
                // and is tied to the new id; it is stored back as retailid and returned in Data.
                string code = ibill.GetID(dbb, EnumFormType.BillType_u_retail, cr_user, id);

                // The header copies type, depot, date, comment and creator from the source, is
                // typed Outset, keeps gy_code as its reference and uses the current time for both
                // time fields.
                en_u_retail retail = new en_u_retail(id, 0, code, gy_code, dTicket.GetValue("selltype"), dTicket.GetValue("salestype"),
                  enum_u_retail_d_type.Outset, dTicket.GetString("depot_id"), dTicket.GetValue("set_date"), self.GetDate, dTicket.GetValue("comment"),
                  0, 0, self.GetDate, dTicket.GetValue("cr_user"), dTicket.GetValue("cr_name"));
                dac.AddSellRetail(dbb, retail);
                DbObject dChange = new DbObject();
                dChange.Set("order_key", order_key);
                dChange.Set("gy_code", gy_code);
                dChange.Set("retailid", code);
                DbArray gySellSub = null;
                // If the style list is empty, no lines, summary update or barcode links are
                // written, and the header is still saved as a draft with isretail 2.
                DbArray stylelist = dac.Get_GY_RetSellStyle(dbb, dobj);
                if (stylelist != null && stylelist.Count > 0)
                {
                    // obstyle maps each source style_id to the id of its new style line, so SKU
                    // lines below can point at their parent.
                    DbObject obstyle = new DbObject();
                    foreach (DbObject dbstyle in stylelist)
                    {
                        string sid = self.NewId;
                        obstyle.Set(dbstyle.GetString("style_id"), sid);
                        // The box number is zero-padded to five digits after an L: boxid 12 gives
                        // L00012, while longer values are left as they are.
                        en_u_retailstyle rstyle = new en_u_retailstyle(sid, id, "L" + dbstyle.GetString("boxid").PadLeft(5, '0'),
                        dbstyle.GetValue("style_id"), dbstyle.GetValue("nums"), dbstyle.GetValue("j_cost"), dbstyle.GetValue("j_price"),
                        dbstyle.GetValue("x_price"), dbstyle.GetValue("discount"), dbstyle.GetValue("s_price"), shop_name);
                        dac.Add_u_retailstyle(dbb, rstyle);
                    }

                    DbArray skulist = dac.Get_GY_RetSellSku(dbb, dobj);
                    if (skulist == null || skulist.Count == 0)
                    {
                        resp.Success = false;
                        resp.MessageInfo = "单据SKU明细不存在!";
                        dbb.Rollback();
                        return resp;
                    }

                    foreach (DbObject dbsku in skulist)
                    {
                        // Each SKU line amount is nums times s_price, for example 3 × 99.50 =
                        // 298.50; a null or non-numeric value throws and fails the whole record.
                        en_u_retailsub rsku = new en_u_retailsub(self.NewId, id, obstyle.GetValue(dbsku.GetString("style_id")), dbsku.GetValue("clothing_id"),
                        dbsku.GetValue("nums"), dbsku.GetValue("j_cost"), dbsku.GetValue("j_price"), dbsku.GetValue("x_price"), dbsku.GetValue("discount"),
                         dbsku.GetValue("s_price"), dbsku.GetValue("s_price"), Convert.ToDecimal(dbsku.GetValue("nums")) * Convert.ToDecimal(dbsku.GetValue("s_price")), shop_name, -2);
                        dac.Add_u_retailsub(dbb, rsku);
                    }
                    // Runs once all SKU lines are written and before the approval branch.
                    dac.Update_u_retail_Summany(dbb, id);
                    //关联条码池
                    gySellSub = dacgp.GetGySellSubUniqueNew(dbb, order_key);

                    //验证是否为有权限登帐仓库
                    if (!dac.ChkSubSku(dbb, dChange))
                    {
                        // When ChkSubSku returns false, the document is checked against the
                        // depot's locked period for setdate, then approved and posted as its
                        // creator on the same dbb transaction, and the record gets isretail 1.
                        CloudParamEntity ps = new CloudParamEntity();
                        ps.UserId = cr_user;
                        ps.UserName = cr_name;
                        ps.Set("id", id, CloudDataType.TypeStringPK);
                        BLFormCheckCommon chksurevalidata = new BLFormCheckCommon(ps);
                        chksurevalidata.CheckLockzmDate(dbb, depot_id, setdate);
                        var csc = new BLFormSureDomain(ps, dbb);
                        csc.ChkSureRetail(EnumFormSureType.Sure, id, setdate, "管易退货销售单自动审核");
                        // Posting uses a new BLFormSureDomain instance, separate from the one used
                        // for approval.
                        csc = new BLFormSureDomain(ps, dbb);
                        csc.ChkSureRetail(EnumFormSureType.Post, id, setdate, "管易退货销售单自动登帐");
                        dChange.Set("isretail", "1");
                        resp.MessageInfo = "退货销售单生成成功!";
                    }
                    else
                    {
                        dChange.Set("isretail", "2");
                        resp.MessageInfo = "草稿退货销售单生成成功!";
                    }
                }
                else
                {
                    dChange.Set("isretail", "2");
                    resp.MessageInfo = "草稿退货销售单生成成功!";
                }
                // The source record gets the new document number and isretail 1 or 2 before the
                // barcode links are written.
                dac.EditGYOutRetailState(dbb, dChange);
                if (gySellSub != null && gySellSub.Count > 0)
                {
                    // Barcode links are written through a separate label connection, outside
                    // the transaction on dbb, after the lock-date check, approval and posting.
                    // A later rollback does not remove them.
                    using (DbLabel dll = self.GetDbLabel())
                    {
                        foreach (DbObject skubar in gySellSub)
                        {
                            // Each barcode row becomes a link from the new retail id to its tmid
                            // and clothing ids, stamped with the creator name and the current
                            // time.
                            en_w_Gy_UniqueFormlist enity = new en_w_Gy_UniqueFormlist(self.NewId, 2001001, id,
                         skubar.GetValue("tmid"), skubar.GetValue("clothingid"), skubar.GetValue("clothing_id"), skubar.GetValue("nums"), cr_name, self.GetDate, 0);
                            dacgp.AddGySellSubFormlist(dll, enity);
                        }
                    }
                }
                resp.Data = code;
                resp.Success = true;
                // Commit is the final step, after the source state update and the barcode links.
                dbb.Commit();
            }
            return resp;
        }

        /// <summary>
        /// Called only after OneAdd_GYOutRetail has returned a failure; it opens its own connection
        /// and passes the two keys to DAGyOutRetail.BackGYRetailState.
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
