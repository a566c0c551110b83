/*
 * Turns pending return slips, listed by Sel_GYOutRetailSource, into negative store sales slips
 * that are then audited and posted. Here the detail lines are filtered by the Post_feeCheck batch
 * parameter. GYOutRetailSource reads ProgressID and Post_feeCheck, logs the start and finish, and
 * passes each row's order_key, code, outsetid and Post_feeCheck to OneAdd_GYOutRetail. That method
 * works in its own transaction: it copies the header, then the style lines and SKU lines chosen by
 * order_key, gy_code and Post_feeCheck. It then audits and posts the slip, marks the source row
 * and commits. Failed rows are reset through BackGYRetailState and EditGYOutRetailState, and the
 * batch moves on.
 */
using System;
using System.Text;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using System.Data;


namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// The class has no fields, and each method creates its own data-access objects and
    /// connections, so its methods share state only through the database.
    /// </summary>
    [ApiAttr("管易退货单门店生成负销售单业务处理")]
    public class BLGyOutRetail_HR : BaseBusiness
    {
        #region 退货单业务
        /// <summary>
        /// Returns Success true whatever happens to the rows. The number of failed rows is in
        /// RecordCount, and the summary text is in Value. Example: 4 rows with 4 converted give
        /// "处理完成,本次共获取4,成功4,失败0" and RecordCount 0.
        /// </summary>
        public CloudDataEntity GYOutRetailSource()
        {
            CloudDataEntity CldEnt = new CloudDataEntity();
            DAGyOutRetail dagyOutRetail = new DAGyOutRetail();
            DALog daLog = new DALog();

            // This connection only reads the source list and resets failed rows. Each conversion
            // uses its own connection, so a row's rollback leaves these writes alone.
            using (DbBase dbb = self.GetDbBase())
            {
                DbLog dbLog = self.GetDbLog();

                string progName = "206负销售单生成-启明";
                string progressID = self.Get("ProgressID").Value;

                string workMessage = progName;
                en_LogMessage enLogMsg = new en_LogMessage(workMessage, progressID, progName, 1, "开始处理");
                // When no rows come back, this first progress object is finished below with only
                // its WorkInfo replaced.
                en_Progress enProg = new en_Progress(progressID, progName, "获取检查开始", 1, 0, 1, "获取检查开始");

                daLog.SetLogMessage(dbLog, enLogMsg);
                daLog.SetProgressState(dbLog, enProg);

                int allCount = 0;
                int successCount = 0;
                int errorCount = 0;
                int nextCount = 0;

                DataTable dtOut = dagyOutRetail.Sel_GYOutRetailSource(dbb);

                if (dtOut != null && dtOut.Rows.Count > 0)
                {
                    allCount = dtOut.Rows.Count;
                    enProg = new en_Progress(progressID, progName, "获取数据开始", allCount, 1, 1, "已获取:" + allCount.ToString() + "条数据,批量处理中...");
                    daLog.SetProgressState(dbLog, enProg);
                    for (int i = 0; i < dtOut.Rows.Count; i++)
                    {
                        // nextCount is one-based, so the row at index 0 reports as 1 of allCount.
                        nextCount = i + 1;
                        string order_key = dtOut.Rows[i]["order_key"].ToString();
                        string gy_code = dtOut.Rows[i]["code"].ToString();
                        string zhx_shop_id = dtOut.Rows[i]["outsetid"].ToString();

                        try
                        {
                            // This is the first statement in the try, so later exceptions,
                            // including a bad Post_feeCheck, are recorded on this row's progress
                            // object.
                            enProg = new en_Progress(progressID, progName, "正在生成", allCount, nextCount, 0, "", "", gy_code, "");

                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gy_code);
                            dobj.Set("u_outset_code", zhx_shop_id);
                            // Post_feeCheck is read from the batch parameters again for every row.
                            // A non-numeric value makes Convert.ToInt32 throw inside the try,
                            // which counts that row as an error.
                            dobj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));

                            CloudDataEntity returnEnt = OneAdd_GYOutRetail(dobj);
                            enProg.WorkInfo = returnEnt.MessageInfo;
                            enProg.ZhxOrder = returnEnt.Data;
                            // The row status becomes 1 on success and -1 otherwise, and Data, the
                            // new form code, becomes ZhxOrder.
                            enProg.NowStatus = returnEnt.Success ? 1 : -1;

                            if (returnEnt.Success)
                            {
                                successCount++;
                            }
                            else
                            {
                                errorCount++;
                                // Runs only for a failure result. A thrown exception goes to the
                                // catch and skips this call, though both cases reach the reset
                                // below.
                                BackGYRetailState(order_key,gy_code);
                            }

                        }
                        catch (Exception ex)
                        {
                            // Catching here keeps the batch going after a failing row, and the
                            // exception message becomes the row's progress text.
                            enProg.NowStatus = -1;
                            enProg.WorkInfo = "生成出错:" + ex.Message;
                            errorCount++;//统计错误计数
                        }

                        daLog.SetProgressState(dbLog, enProg);
                        // Any status other than 1 clears retailid and sets isretail back to "0" on
                        // the batch connection, outside the rolled-back row transaction.
                        if (enProg.NowStatus != 1)
                        {
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gy_code);
                            dobj.Set("retailid", "");
                            dobj.Set("isretail", "0");
                            dagyOutRetail.EditGYOutRetailState(dbb, dobj); 
                        }
                    }
                    // Replaces the last row's progress object, so the final progress write is a
                    // finished state.
                    enProg = new en_Progress(progressID, progName, "同步结束", 1, 1, 1, "", "", "", "");
                }

                // allCount stays 0 both when the query returns null and when it returns no rows.
                if (allCount == 0)
                {
                    enProg.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    enProg.WorkInfo = "处理完成,本次共获取" + allCount.ToString()
                        + ",成功" + successCount.ToString()
                        + ",失败" + errorCount.ToString();
                }

                enLogMsg.workState = 1;
                enLogMsg.workMessage = enProg.WorkInfo;

                daLog.SetLogMessage(dbLog, enLogMsg);
                daLog.SetProgressState(dbLog, enProg);

                CldEnt.Success = true;
                CldEnt.MessageInfo = "处理完成!";
                CldEnt.RecordCount = errorCount;
                CldEnt.Value = enProg.WorkInfo;

            }
            return CldEnt;
        }
        /// <summary>
        /// Builds and books one negative sales slip from one source slip in a single transaction on
        /// dbb. A missing header, missing style lines or missing SKU lines each roll back and
        /// return Success false with a message. Nothing lasts until the final Commit. An exception
        /// leaves without a Rollback or Commit call here and reaches the batch loop's catch.
        /// </summary>
        private CloudDataEntity OneAdd_GYOutRetail(DbObject dobj)
        {
            CloudDataEntity CldEnt = new CloudDataEntity();
            DAGyOutRetail dagyOutRetail = new DAGyOutRetail();
            DAGySell_HR daGySell_HR = new DAGySell_HR();
            using (DbBase dbb = self.GetDbBase())
            {
                dbb.BeginTransaction();
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_outset_code = dobj.GetString("u_outset_code");
                // The value was stored as an int, is read back as a string and is parsed again. It
                // decides which detail lines the two GetGYOutindent queries return.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                
                

                // Validates the three keys before any database read. Whatever CheckStringParams
                // raises passes to the catch in GYOutRetailSource.
                self.CheckStringParams("管易单据order_key", order_key, true, ExceptionNumber.提示代码301_信息提示消息内部消化不向前台传递);
                self.CheckStringParams("管易单据gy_code", gy_code, true, ExceptionNumber.提示代码301_信息提示消息内部消化不向前台传递);
                self.CheckStringParams("启明退货单u_outset_code", u_outset_code, true, ExceptionNumber.提示代码301_信息提示消息内部消化不向前台传递);

                // The source header is looked up from dobj's keys. An empty result aborts before
                // anything is inserted.
                DbObject dob = dagyOutRetail.Get_u_outindentset(dbb, dobj);
                if (dob == null || dob.Count <= 0)
                {
                    CldEnt.Success = false;
                    CldEnt.MessageInfo = "单据不存在!";
                    dbb.Rollback();
                    return CldEnt;
                }
                // The creator user and name of the source slip become the acting user for the
                // audit and posting, and cr_name is also stamped on the barcode rows.
                // Convert.ToDateTime throws on a DBNull set_date.
                string sys_user = dob.GetValue("cr_user").ToString();
                string sys_username = dob.GetValue("cr_name").ToString();
                string u_outset_id = dob.GetValue("u_outset_id").ToString();
                DateTime setDate = Convert.ToDateTime(dob.GetValue("set_date"));
                string depotID = dob.GetString("depot_id");

                DASystemFormBill sfb = new DASystemFormBill();
                // retailID links the header, style lines and SKU lines. formCode is the numbered
                // slip code, stored as scode and returned as Data.
                string retailID = self.NewId;
                string formCode = sfb.GetID(dbb, EnumFormType.门店生成负销售单, sys_user, retailID);

                // The header copies the source header, with d_type set to the return-generated
                // negative type and zm_date set to the current system date. u_outset_id takes the
                // caller's u_outset_code.
                var dtSell = new
                                    {
                                        id = retailID,
                                        file_status = 0,
                                        scode = formCode,
                                        u_outset_id = u_outset_code,
                                        u_selltype_id = dob.GetValue("selltype"),
                                        u_sales_type_id = dob.GetValue("salestype"),
                                        d_type = enum_u_retail_d_type.管易退货负销售单,
                                        depot_id = dob.GetString("depot_id"),
                                        set_date = dob.GetValue("set_date"),
                                        zm_date = self.GetDate,
                                        comment = dob.GetValue("comment"),
                                        is_virtual_retail = 0,
                                        integral = 0,
                                        cr_date = dob.GetValue("cr_date"),
                                        cr_user = dob.GetValue("cr_user"),
                                        cr_name = dob.GetValue("cr_name")
                                      }; 
                dagyOutRetail.AddSellRetail(dbb, dtSell);

                DbObject dstyle = new DbObject();
                //单据款式
                dstyle.Set("u_outset_id", u_outset_id);
                // Style lines are chosen by order_key, gy_code and Post_feeCheck, not by the
                // header's u_outset_id. Getting none rolls back the header insert.
                DbArray orderstyle = dagyOutRetail.GetGYOutindentStyle(dbb, order_key, gy_code, Post_feeCheck);
                if (orderstyle == null || orderstyle.Count <= 0)
                {
                    CldEnt.Success = false;
                    CldEnt.MessageInfo = "单据款式明细不存在!";
                    dbb.Rollback();
                    return CldEnt;
                }

                // Maps each source style_id to its new style line id, so each SKU line can point
                // at its parent style line.
                DbObject dbobj = new DbObject();
                foreach (DbObject item in orderstyle)
                {
                    string retailstyleId = self.NewId;
                    dbobj.Set(item.GetString("style_id"), retailstyleId);

                    var dbItem = new
                    {
                        id = retailstyleId,
                        u_retail_id = retailID,
                        box_id = "L" + item.GetString("boxid").PadLeft(5, '0'),
                        clothing_style_id = item.GetValue("style_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    };
                    dagyOutRetail.Add_u_retailstyle(dbb, dbItem);
                }

                //单据sku规格
                DbArray orderskus = dagyOutRetail.GetGYOutindentSku(dbb, order_key, gy_code, Post_feeCheck);
                // Checked after the style lines are inserted, so an empty result rolls back the
                // header and the style lines together.
                if (orderskus == null || orderskus.Count <= 0)
                {
                    CldEnt.Success = false;
                    CldEnt.MessageInfo = "单据SKU明细不存在!";
                    dbb.Rollback();
                    return CldEnt;
                }

                foreach (DbObject item in orderskus)
                {
                    // u_retailstyle_id comes from the dbobj map, and r_s_price repeats s_price.
                    // total_money is nums times s_price, so nums 2 and s_price 150 give 300. A
                    // DBNull in either value makes Convert.ToDecimal throw and aborts the slip.
                    var dbItem = new
                    {
                        id = self.NewId,
                        code = retailID,
                        u_retailstyle_id = dbobj.GetValue(item.GetString("style_id")),
                        clothing_id = item.GetValue("clothing_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        r_s_price = item.GetValue("s_price"),
                        total_money = Convert.ToDecimal(item.GetValue("nums")) * Convert.ToDecimal(item.GetValue("s_price")),
                        comment = item.GetValue("comment"),
                        is_virtual_retail = -2
                    };
                    dagyOutRetail.Add_u_retailsub(dbb, dbItem);
                    
                }
                // Runs after every SKU line is inserted, so the header update sees all of them.
                dagyOutRetail.Update_u_retail_Summany(dbb, retailID);

                #region 单据审核与登账
                //以下是审核及登账
                CloudParamEntity pmEnt = new CloudParamEntity();

                pmEnt.UserId = sys_user;
                pmEnt.UserName = sys_username;
                pmEnt.Set("id", retailID, CloudDataType.String);

                BLFormCheckCommon blCmChk = new BLFormCheckCommon(pmEnt);
                // The lock-date check on depotID and setDate runs before the audit, inside the
                // same transaction.
                blCmChk.CheckLockzmDate(dbb, depotID, setDate);
                BLFormSureDomain sureFormDomain = new BLFormSureDomain(pmEnt, dbb);
                // The audit comes before the posting. Both BLFormSureDomain instances share dbb,
                // so both steps belong to the open transaction.
                sureFormDomain.ChkSureRetail(EnumFormSureType.门店零售单审核, retailID, setDate, "管易退货销售单自动审核");

                sureFormDomain = new BLFormSureDomain(pmEnt, dbb);
                sureFormDomain.ChkSureRetail(EnumFormSureType.门店零售单登帐, retailID, setDate, "管易退货销售单自动登帐");

                #endregion 单据审核与登账

                DbObject UpString = new DbObject();
                UpString.Set("order_key", order_key);
                UpString.Set("gy_code", gy_code);
                UpString.Set("retailid", formCode);
                UpString.Set("isretail", "1");

                // Marks the source slip with isretail "1" and the new form code. This change lasts
                // only if the Commit below runs.
                dagyOutRetail.EditGYOutRetailState(dbb, UpString);

                // Barcode rows for the order come from DAGySell_HR on the slip connection.
                DbArray gySellSub = daGySell_HR.GetGySellSubUnique(dbb,order_key);

                if (gySellSub != null && gySellSub.Count > 0)
                {
                    // Barcode rows go through a separate label connection outside the slip
                    // transaction, so they are written only after the steps that can fail.
                    using (DbLabel dbL = self.GetDbLabel())
                    {
                        foreach (DbObject item in gySellSub)
                        {
                            // The barcode rows carry scode as retailID, the internal id, and not
                            // formCode. cr_user takes the creator's name.
                            var dbItem = new
                            {
                                id = self.NewId,
                                type = 2001001,
                                scode = retailID,
                                tmid = item.GetValue("tmid"),
                                clothingid = item.GetValue("clothingid"),
                                clothing_id = item.GetValue("clothing_id"),
                                nums = item.GetValue("nums"),
                                cr_user = sys_username,
                                cr_date = self.GetDate,
                                isdelete = 0
                            };
                            daGySell_HR.AddGySellSubFormlist(dbL, dbItem);
                        }
                    }
                }

                CldEnt.Data = formCode;
                CldEnt.MessageInfo = "退货销售单生成成功!";
                CldEnt.Success = true;
                // Commit is the last step, after the result fields are filled.
                dbb.Commit();



            }
            return CldEnt;
        }

        /// <summary>
        /// Resets the source row on a fresh connection with no transaction, so the reset survives
        /// the row's rollback. It is called only when OneAdd_GYOutRetail returns a failure result.
        /// </summary>
        private void BackGYRetailState(string order_key,string gy_code)
        {
            DAGyOutRetail dagyOutRetail = new DAGyOutRetail();
            using (DbBase dbb = self.GetDbBase())
            {
                var dp = new DbObject();
                dp.Set("order_key",order_key);
                dp.Set("gy_code",gy_code);
                dagyOutRetail.BackGYRetailState(dbb,dp);
            }
        }
        #endregion

    }
}
