/*
 * Turns pending source sales records into retail sales slips, one record at a time, and reports
 * progress and a final log entry. GYRetailSource loads the pending rows on one connection and
 * calls OneAdd_GYSellRetail for each row. That method opens its own connection and transaction, so
 * each slip commits or rolls back on its own. When a row fails, BackGYRetailState and
 * EditGYRetailState reset that source row's state so it can be picked up again.
 * OneAdd_GYMSellRetail builds a slip the same way from a u_msell record and always audits and
 * posts it.
 */
using System;
using System.Data;
using System.Text;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using CALNOTO.GyDataSync.DataAccess;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// Business object whose public GYRetailSource is the batch entry point; the private methods
    /// each handle one source record or reset one record's state.
    /// </summary>
    [ApiAttr("示例客户定制-管易门店生成销售单业务处理")]
    public class BLGyRetail_MM : BaseBusiness
    {
        /// <summary>
        /// Runs the whole batch and returns an entity whose Value holds the summary text and whose
        /// RecordCount holds the number of failed rows, not the total. Request parameters read here
        /// are ProgressID, Post_feeCheck and SellSureDate. One failing row does not stop the loop
        /// or undo slips already committed by earlier rows, because each row runs in its own
        /// transaction inside OneAdd_GYSellRetail.
        /// </summary>
        public CloudDataEntity GYRetailSource()
        {
            CloudDataEntity DE = new CloudDataEntity();
            DAGyRetail_MM DAGyRetail = new DAGyRetail_MM();
            DALog DALog = new DALog();
            // This connection is used only to read the pending rows and to reset failed rows; slip
            // writes go through the per-row connections opened by the helpers.
            using (DbBase DB = self.GetDbBase())
            {
                // Log and progress entries go through a separate log connection. They are written
                // whether or not the slips succeed.
                DbLog DBLog = self.GetDbLog();
                string ReName = "204销售单生成-星海";
                string ProgressID = self.Get("ProgressID").Value;
                // The same trLog object is written again at the end with workState 1 and the
                // summary text.
                en_LogMessage trLog = new en_LogMessage(ReName, ProgressID, ReName, 1, "开始处理");
                en_Progress trPro = new en_Progress(ProgressID, ReName, "获取检查开始", 1, 0, en_Progress.EnumStatus.Successed, "获取检查开始");
                DALog.SetLogMessage(DBLog, trLog);
                DALog.SetProgressState(DBLog, trPro);

                // Counters for the summary: W_count is total rows, W_SuccessCount and W_ErrorCount
                // are the outcomes, and pCount is the 1-based position shown in progress.
                int W_count = 0;
                int W_SuccessCount = 0;
                int W_ErrorCount = 0;
                int pCount = 0;



                #region 获取数据并生成单据

                // Each returned row must carry order_key and code columns. If nothing is returned,
                // the loop is skipped and the summary reports that no data was found.
                DataTable W_DT = DAGyRetail.Sel_GYRetailSource(DB);
                if (W_DT != null && W_DT.Rows.Count > 0)
                {
                    W_count = W_DT.Rows.Count;
                    trPro = new en_Progress(ProgressID, ReName, "获取数据开始", W_count, 1, en_Progress.EnumStatus.Successed, "已获取:" + W_count.ToString() + "条数据,批量处理中...");
                    DALog.SetProgressState(DBLog, trPro);

                    for (int i = 0; i < W_DT.Rows.Count; i++)
                    {
                        // pCount is 1-based, so with 4 rows the progress goes 1/4, 2/4, 3/4, 4/4.
                        pCount = i + 1;
                        string W_order_key = W_DT.Rows[i]["order_key"].ToString();
                        string W_gy_code = W_DT.Rows[i]["code"].ToString();
                        try
                        {
                            // 一条一条添加
                            trPro = new en_Progress(ProgressID, ReName, "正在生成", W_count, pCount, en_Progress.EnumStatus.NowRuning, "", "", W_gy_code, "");
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", W_order_key);
                            dobj.Set("gy_code", W_gy_code);
                            // Both values are converted from request parameters inside the try. A
                            // value that Convert.ToInt32 rejects therefore throws, and the row is
                            // counted as a failure instead of ending the batch.
                            dobj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            dobj.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));

                            // Passed along in dobj to the lookup in OneAdd_GYSellRetail; dobj is
                            // that method's only input.
                            dobj.Set("isretail", 10);

                            CloudDataEntity OneAddDE = new CloudDataEntity();
                            OneAddDE = OneAdd_GYSellRetail(dobj);
                            trPro.WorkInfo = OneAddDE.MessageInfo;
                            // On success, Data holds the new slip code generated by
                            // DASystemFormBill.GetID, so the progress entry records which slip
                            // this row produced.
                            trPro.ZhxOrder = OneAddDE.Data;
                            trPro.NowStatus = OneAddDE.Success ? (int)en_Progress.EnumStatus.Successed : (int)en_Progress.EnumStatus.Faled;

                            if (OneAddDE.Success)
                            {
                                W_SuccessCount++;
                            }
                            else
                            {
                                W_ErrorCount++;
                                // Resets the source row on a separate connection. The block below
                                // also resets it, through EditGYRetailState on the batch
                                // connection.
                                BackGYRetailState(W_order_key, W_gy_code);
                            }


                        }

                        catch (Exception ex)
                        {

                            trPro.NowStatus = (int)en_Progress.EnumStatus.Faled;
                            trPro.WorkInfo = "生成出错:" + ex.Message;
                            W_ErrorCount++;
                        }
                        DALog.SetProgressState(DBLog, trPro);

                        // This covers both a returned failure and a caught exception. The row gets
                        // isretail "0" and an empty retailid, so for example a row whose SKU
                        // lookup came back empty ends with no slip code attached.
                        if (trPro.NowStatus != (int)en_Progress.EnumStatus.Successed)
                        {
                            DbObject pDBobj = new DbObject();
                            pDBobj.Set("order_key", W_order_key);
                            pDBobj.Set("gy_code", W_gy_code);
                            pDBobj.Set("retailid", "");
                            pDBobj.Set("isretail", "0");

                            DAGyRetail.EditGYRetailState(DB, pDBobj);
                        }

                    }
                    // A fresh progress object for the finish marker; its WorkInfo is filled in by
                    // the summary block below.
                    trPro = new en_Progress(ProgressID, ReName, "同步结束", 1, 1, en_Progress.EnumStatus.Successed, "", "", "", "");
                }
                #endregion

                #region 更新进度信息

                // When no rows were found, trPro is still the initial "check started" object from
                // the top, and only its text is replaced here.
                if (W_count == 0)
                {
                    trPro.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 10 rows with 8 successes give the text "处理完成,本次共获取10,成功8,失败2".
                    trPro.WorkInfo = "处理完成,本次共获取" + W_count.ToString() + ",成功" + W_SuccessCount.ToString() + ",失败" + W_ErrorCount.ToString();
                }
                trLog.workState = 1;
                trLog.workMessage = trPro.WorkInfo;
                DALog.SetLogMessage(DBLog, trLog);
                DALog.SetProgressState(DBLog, trPro);
                #endregion

                // Success is true even when every row failed; callers must read RecordCount or
                // Value to see failures.
                DE.Success = true;
                DE.MessageInfo = "处理完成!";
                DE.RecordCount = W_ErrorCount;
                DE.Value = trPro.WorkInfo;


            }
            return DE;
        }

        /// <summary>
        /// Builds one retail slip from a source sale inside a single transaction. It writes the
        /// header, then style rows, then SKU rows, then updates the summary. If the check passes,
        /// the slip is audited and posted; otherwise it stays a draft. It then records the outcome
        /// on the source row and writes form-list rows on a label connection. On success, Data
        /// holds the slip code. Early exits return Success false after rolling back.
        /// </summary>
        private CloudDataEntity OneAdd_GYSellRetail(DbObject dobj)
        {
            CloudDataEntity DE = new CloudDataEntity();
            DAGyRetail_MM DAGyRetail = new DAGyRetail_MM();

            DAGySell pDAGySell = new DAGySell();

            using (DbBase DB = self.GetDbBase())
            {

                // The transaction is opened before the parameter checks, so every early return
                // below calls Rollback explicitly before leaving.
                DB.BeginTransaction();
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string W_selltype = dobj.GetString("selltype");

                // Both order_key and gy_code are required; the flag true and code 301 are passed
                // straight through to the check.
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);

                DbObject W_GYSellObj = DAGyRetail.Get_GY_sell(DB, dobj);
                // A missing source sale rolls back and resets the source row state on a separate
                // connection before returning failure.
                if (W_GYSellObj == null || W_GYSellObj.Count <= 0)
                {
                    DE.Success = false;
                    DE.MessageInfo = "单据不存在!";
                    DB.Rollback();
                    this.BackGYRetailState(order_key, gy_code);
                    return DE;
                }
                string cr_user = W_GYSellObj.GetValue("cr_user").ToString();
                string cr_name = W_GYSellObj.GetValue("cr_name").ToString();
                string shop_name = W_GYSellObj.GetValue("shop_name").ToString();
                // set_date must convert to a DateTime here; it is used later for the lock-date
                // check and for audit and posting.
                DateTime set_date = Convert.ToDateTime(W_GYSellObj.GetValue("set_date"));
                string depot_code = W_GYSellObj.GetString("depot_id");

                DASystemFormBill DASystemFormBill = new DASystemFormBill();
                // W_FormID is the internal slip id used as the key for the header and detail rows.
                // W_Code is the readable code from GetID, and that code is what gets stored back
                // on the source row and returned.
                string W_FormID = self.NewId;

                string W_Code = DASystemFormBill.GetID(DB, EnumFormType.EnuSellRetail, cr_user, W_FormID);
                //生成销售单头信息
                var u_RetailObj = new
                {
                    retailid = W_FormID,
                    isover = 0,
                    code = W_Code,
                    originalorderinfo_code = gy_code,
                    selltype = W_GYSellObj.GetValue("selltype"),
                    salestype = W_GYSellObj.GetValue("salestype"),
                    d_type = enum_u_retail_d_type.EnuMReportStore,
                    depot_id = W_GYSellObj.GetString("depot_id"),
                    set_date = W_GYSellObj.GetValue("set_date"),
                    accounting_date = this.self.GetDate,
                    comment = W_GYSellObj.GetValue("comment"),
                    ischecked = 0,
                    isshadow = 0,
                    cr_date = this.self.GetDate,
                    cr_user = W_GYSellObj.GetValue("cr_user"),
                    cr_name = W_GYSellObj.GetValue("cr_name")
                };
                DAGyRetail.AddSellRetail(DB, u_RetailObj);

                // This object records the outcome on the source row. It stores the slip code, not
                // the internal id, in the retailid column.
                DbObject W_GY103Obj = new DbObject();
                W_GY103Obj.Set("order_key", order_key);
                W_GY103Obj.Set("gy_code", gy_code);
                W_GY103Obj.Set("retailid", W_Code);
                // Stays null unless style and SKU rows both exist, so form-list rows are written
                // only for slips that got SKU details.
                DbArray pgYGSellSubDBArray = null;

                //生成销售单款式明细
                DbArray W_GYSellStyle = DAGyRetail.GetGySellStyle(DB, dobj);
                // With no style rows the slip keeps just its header and is marked a draft with
                // isretail "2". This still counts as success.
                if (W_GYSellStyle != null && W_GYSellStyle.Count > 0)
                {
                    // Maps each style_id to the new style row id so that SKU rows can link to
                    // their parent. If two style rows share a style_id, the later id overwrites
                    // the earlier one.
                    DbObject U_retailstyleKeys = new DbObject();
                    foreach (DbObject rt in W_GYSellStyle)
                    {
                        string u_retailstyleid = self.NewId;
                        U_retailstyleKeys.Set(rt.GetString("style_id"), u_retailstyleid);
                        DAGyRetail.Add_u_retailstyle(DB, new
                        {
                            u_retailstyleid = u_retailstyleid,
                            retailid = W_FormID,
                            boxid = "L" + rt.GetString("boxid").PadLeft(5, '0'),
                            style_id = rt.GetValue("style_id"),
                            nums = rt.GetValue("nums"),
                            j_cost = rt.GetValue("j_cost"),
                            j_price = rt.GetValue("j_price"),
                            x_price = rt.GetValue("x_price"),
                            discount = rt.GetValue("discount"),
                            s_price = rt.GetValue("s_price"),
                            ticket_code = shop_name
                        });

                    }

                    //生成销售单sku明细
                    DbArray W_GYSellSku = DAGyRetail.GetGySellSku(DB, dobj);
                    // Style rows with no SKU rows count as a failure. Everything written so far,
                    // including the header and style rows, is rolled back.
                    if (W_GYSellSku == null || W_GYSellSku.Count <= 0)
                    {
                        DE.Success = false;
                        DE.MessageInfo = "单据SKU明细不存在!";
                        DB.Rollback();
                        return DE;
                    }
                    else
                    {
                        foreach (DbObject rt in W_GYSellSku)
                        {
                            DAGyRetail.Add_u_retailsub(DB, new
                            {
                                u_retailsubid = self.NewId,
                                code = W_FormID,
                                u_retailstyleid = U_retailstyleKeys.GetValue(rt.GetString("style_id")),
                                clothing_id = rt.GetValue("clothing_id"),
                                nums = rt.GetValue("nums"),
                                j_cost = rt.GetValue("j_cost"),
                                j_price = rt.GetValue("j_price"),
                                x_price = rt.GetValue("x_price"),
                                discount = rt.GetValue("discount"),
                                s_price = rt.GetValue("s_price"),
                                realprice = rt.GetValue("s_price"),
                                realprice_sum = Convert.ToDecimal(rt.GetValue("nums")) * Convert.ToDecimal(rt.GetValue("s_price")),
                                ticket_code = shop_name,
                                batchcode = 0
                            });
                        }
                        // Runs once for this slip id, after every SKU row has been added.
                        DAGyRetail.Update_u_retail_Summany(DB, W_FormID);


                        // Fetched for both outcomes of the ChkSubSku check, so form-list rows are
                        // written for draft slips as well as posted ones.
                        pgYGSellSubDBArray = pDAGySell.GetGySellSubUniqueNew(DB, order_key);


                        // Only when ChkSubSku returns false is the slip audited and posted, and
                        // marked isretail "1". When it returns true, the slip is left as a draft
                        // with isretail "2".
                        if (!DAGyRetail.ChkSubSku(DB, W_GY103Obj))
                        {
                            CloudParamEntity rbp = new CloudParamEntity();
                            rbp.UserId = cr_user;
                            rbp.UserName = cr_name;
                            rbp.Set("id", W_FormID, CloudDataType.P_char);
                            BLFormCheckCommon bc = new BLFormCheckCommon(rbp);
                            // The lock-date check and both audit and posting steps receive the
                            // same DB connection, so their work belongs to this method's
                            // transaction.
                            bc.CheckLockzmDate(DB, depot_code, set_date);
                            BLFormSureDomain bfs = new BLFormSureDomain(rbp, DB);

                            // Audit must come before posting. Each step uses a fresh
                            // BLFormSureDomain built from the same parameters and connection.
                            bfs.ChkSureRetail(EnumFormSureType.F_CheckToSure, W_FormID, set_date, "管易正常销售单自动审核");
                            bfs = new BLFormSureDomain(rbp, DB);

                            bfs.ChkSureRetail(EnumFormSureType.F_CheckToLedger, W_FormID, set_date, "管易正常销售单自动登帐");
                            //正常销售单
                            W_GY103Obj.Set("isretail", "1");
                            DE.MessageInfo = "正常销售单生成成功!";
                        }
                        else
                        {
                            //草稿销售单
                            W_GY103Obj.Set("isretail", "2");
                            DE.MessageInfo = "草稿销售单生成成功!";
                        }
                    }
                }
                else
                {
                    //草稿销售单
                    W_GY103Obj.Set("isretail", "2");
                    DE.MessageInfo = "草稿销售单生成成功!";
                }
                // Reached on both the normal and draft paths, so the source row always gets the
                // slip code and an isretail of "1" or "2" before commit.
                DAGyRetail.EditGYRetailState(DB, W_GY103Obj);

                if (pgYGSellSubDBArray != null && pgYGSellSubDBArray.Count > 0)
                {
                    // These form-list rows go through a separate label connection, not
                    // through the DB transaction begun above, so they are written only after
                    // the slip steps that can fail have run.
                    using (var dbLabel = self.GetDbLabel())
                    {
                        foreach (DbObject item in pgYGSellSubDBArray)
                        {
                            var formlistDBObj = new
                            {
                                u_formlistid = this.self.NewId,
                                formtype = 2001001,
                                formid = W_FormID,
                                tmid = item.GetValue("tmid"),
                                clothingid = item.GetValue("clothingid"),
                                clothing_id = item.GetValue("clothing_id"),
                                nums = item.GetValue("nums"),
                                formproperty = cr_name,
                                cr_date = this.self.GetDate,
                                deletetag = 0
                            };

                            pDAGySell.AddGySellSubFormlist(dbLabel, formlistDBObj);
                        }
                    }
                }

                DE.Data = W_Code;
                DE.Success = true;
                // Commit happens only after the state update and form-list writes; an exception
                // before this point leaves the transaction uncommitted.
                DB.Commit();
            }
            return DE;
        }




        /// <summary>
        /// Resets one source row through DAGyRetail_MM.BackGYRetailState, using its own short-lived
        /// connection. It is called after a rollback or outside any slip transaction, so the reset
        /// does not depend on that transaction.
        /// </summary>
        private void BackGYRetailState(string order_key, string gy_code)
        {
            DAGyRetail_MM DAGyRetail = new DAGyRetail_MM();
            using (DbBase DB = self.GetDbBase())
            {
                DbObject u_RetailObj = new DbObject()
               .Set("order_key", order_key)
               .Set("gy_code", gy_code);

                DAGyRetail.BackGYRetailState(DB, u_RetailObj);

            }
        }

        /// <summary>
        /// Builds a retail slip from a u_msell record keyed by u_msell_code. It follows the same
        /// header, style, SKU and summary sequence as OneAdd_GYSellRetail, but it always audits and
        /// posts the slip and marks the source row isretail "1". Missing style rows are a failure
        /// here rather than a draft. The creation date comes from the source record, and each
        /// detail row's ticket_code comes from that row's comment instead of a shop name.
        /// </summary>
        private CloudDataEntity OneAdd_GYMSellRetail(DbObject dobj)
        {
            CloudDataEntity DE = new CloudDataEntity();
            DAGyRetail_MM DAGyRetail = new DAGyRetail_MM();

            DAGySell pDAGySell = new DAGySell();
            using (DbBase DB = self.GetDbBase())
            {

                DB.BeginTransaction();
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_msell_code = dobj.GetString("u_msell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string W_selltype = dobj.GetString("selltype");

                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                // The third required key; a missing u_msell_code is checked the same way as
                // order_key and gy_code.
                self.CheckStringParams("星海调拨单u_sell_code", u_msell_code, true, 301);



                DbObject W_MSellObj = DAGyRetail.Get_u_msell(DB, dobj);
                if (W_MSellObj == null || W_MSellObj.Count <= 0)
                {
                    DE.Success = false;
                    DE.MessageInfo = "单据不存在!";
                    DB.Rollback();
                    this.BackGYRetailState(order_key, gy_code);
                    return DE;
                }
                string cr_user = W_MSellObj.GetValue("cr_user").ToString();
                string cr_name = W_MSellObj.GetValue("cr_name").ToString();
                // u_msell_id, read from the header record, is the key used to fetch the style and
                // SKU rows below.
                string u_msell_id = W_MSellObj.GetValue("u_msell_id").ToString();
                DateTime set_date = Convert.ToDateTime(W_MSellObj.GetValue("set_date"));
                string depot_code = W_MSellObj.GetString("depot_id");

                DASystemFormBill DASystemFormBill = new DASystemFormBill();
                string W_FormID = self.NewId;

                string W_Code = DASystemFormBill.GetID(DB, EnumFormType.EnuSellRetail, cr_user, W_FormID);
                //生成销售单头信息
                var u_RetailObj = new
                {
                    retailid = W_FormID,
                    isover = 0,
                    code = W_Code,
                    originalorderinfo_code = u_msell_code,
                    selltype = W_MSellObj.GetValue("selltype"),
                    salestype = W_MSellObj.GetValue("salestype"),
                    d_type = enum_u_retail_d_type.EnuMReportStore,
                    depot_id = W_MSellObj.GetString("depot_id"),
                    set_date = W_MSellObj.GetValue("set_date"),
                    accounting_date = this.self.GetDate,
                    comment = W_MSellObj.GetValue("comment"),
                    ischecked = 0,
                    isshadow = 0,
                    cr_date = W_MSellObj.GetValue("cr_date"),
                    cr_user = W_MSellObj.GetValue("cr_user"),
                    cr_name = W_MSellObj.GetValue("cr_name")
                };
                DAGyRetail.AddSellRetail(DB, u_RetailObj);

                //生成销售单款式明细
                DbObject pCs = new DbObject();
                pCs.Set("u_msell_id", u_msell_id);

                DbArray W_u_msellsub = DAGyRetail.Get_u_msellstyle(DB, pCs);
                // No style rows means failure with a full rollback, unlike the draft outcome in
                // OneAdd_GYSellRetail.
                if (W_u_msellsub == null || W_u_msellsub.Count <= 0)
                {
                    DE.Success = false;
                    DE.MessageInfo = "单据款式明细不存在!";
                    DB.Rollback();
                    return DE;
                }
                else
                {
                    // Same style_id-to-row-id map as in OneAdd_GYSellRetail; SKU rows look up
                    // their parent style row through it.
                    DbObject U_retailstyleKeys = new DbObject();
                    foreach (DbObject rt in W_u_msellsub)
                    {
                        string u_retailstyleid = self.NewId;
                        U_retailstyleKeys.Set(rt.GetString("style_id"), u_retailstyleid);
                        var U_retailstyleObj = new
                        {
                            u_retailstyleid = u_retailstyleid,
                            retailid = W_FormID,
                            boxid = "L" + rt.GetString("boxid").PadLeft(5, '0'),
                            style_id = rt.GetValue("style_id"),
                            nums = rt.GetValue("nums"),
                            j_cost = rt.GetValue("j_cost"),
                            j_price = rt.GetValue("j_price"),
                            x_price = rt.GetValue("x_price"),
                            discount = rt.GetValue("discount"),
                            s_price = rt.GetValue("s_price"),
                            ticket_code = rt.GetValue("comment")
                        };
                        DAGyRetail.Add_u_retailstyle(DB, U_retailstyleObj);

                    }

                    DbArray W_GYSellSku = DAGyRetail.Get_u_msellsub(DB, pCs);
                    if (W_GYSellSku == null || W_GYSellSku.Count <= 0)
                    {
                        DE.Success = false;
                        DE.MessageInfo = "单据SKU明细不存在!";
                        DB.Rollback();
                        return DE;
                    }
                    else
                    {
                        foreach (DbObject rt in W_GYSellSku)
                        {
                            var U_retailsubObj = new
                            {
                                u_retailsubid = self.NewId,
                                code = W_FormID,
                                u_retailstyleid = U_retailstyleKeys.GetValue(rt.GetString("style_id")),
                                clothing_id = rt.GetValue("clothing_id"),
                                nums = rt.GetValue("nums"),
                                j_cost = rt.GetValue("j_cost"),
                                j_price = rt.GetValue("j_price"),
                                x_price = rt.GetValue("x_price"),
                                discount = rt.GetValue("discount"),
                                s_price = rt.GetValue("s_price"),
                                realprice = rt.GetValue("s_price"),
                                realprice_sum = Convert.ToDecimal(rt.GetValue("nums")) * Convert.ToDecimal(rt.GetValue("s_price")),
                                ticket_code = rt.GetValue("comment"),
                                batchcode = 0
                            };
                            DAGyRetail.Add_u_retailsub(DB, U_retailsubObj);
                        }
                        DAGyRetail.Update_u_retail_Summany(DB, W_FormID);

                        CloudParamEntity rbp = new CloudParamEntity();
                        rbp.UserId = cr_user;
                        rbp.UserName = cr_name;
                        rbp.Set("id", W_FormID, CloudDataType.P_char);
                        BLFormCheckCommon bc = new BLFormCheckCommon(rbp);
                        // No check decides between draft and normal here; once the SKU rows exist,
                        // the slip goes straight to the lock-date check, audit and posting.
                        bc.CheckLockzmDate(DB, depot_code, set_date);
                        BLFormSureDomain bfs = new BLFormSureDomain(rbp, DB);

                        bfs.ChkSureRetail(EnumFormSureType.F_CheckToSure, W_FormID, set_date, "管易调拨销售单自动审核");
                        bfs = new BLFormSureDomain(rbp, DB);

                        bfs.ChkSureRetail(EnumFormSureType.F_CheckToLedger, W_FormID, set_date, "管易调拨销售单自动登帐");
                        //正常销售单
                        DbObject W_103Obj = new DbObject();
                        W_103Obj.Set("order_key", order_key);
                        W_103Obj.Set("gy_code", gy_code);
                        W_103Obj.Set("retailid", W_Code);
                        W_103Obj.Set("isretail", "1");
                        // The source row is updated only on this fully successful path, inside the
                        // transaction, with the slip code as retailid.
                        DAGyRetail.EditGYRetailState(DB, W_103Obj);

                        DE.Data = W_Code;
                        DE.MessageInfo = "调拨销售单生成成功!";
                    }

                }

                // Reached only after the posted path, since every other branch has already
                // returned.
                DE.Success = true;
                DB.Commit();
            }
            return DE;
        }




    }
}
