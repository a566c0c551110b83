/*
 * Turns pending source orders into audited and posted retail sales documents, one order at a time,
 * and reports progress and a summary through a separate log connection. GYRetailSource reads the
 * pending rows and dispatches on the trimmed SellDepot value. Store-shipped rows go to
 * OneAdd_GYMSellRetail, which builds from a transfer document; warehouse-shipped rows go to
 * OneAdd_GYSellRetail, which builds from a shipment document; every other row is only marked with
 * isretail -2. Each builder opens its own connection and transaction, copies header, style and SKU
 * rows into new retail rows, totals them, runs the lock-date check, audit and posting, writes
 * isretail 1 with the new form code, and commits. A row that returns failure goes through
 * BackGYRetailState, and any row whose status is not 1, including one that threw, is reset to
 * isretail 0.
 */
using System;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Domain.BusinessLogic;
using CALNOTO.GyDataSync.DataAccess;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// 管易发货收货门店生成销售单业务处理
    /// </summary>
    [ApiAttr("管易发货收货门店生成销售单业务处理")]
    public class BLGyRetail_SM : Cloud.Public.Entity.BaseBusiness
    {
        /// <summary>
        /// 管易发货收货门店生成销售单业务处理
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYRetailSource()
        {
            // result is filled only after the loop, and its Success is set to true even when rows
            // fail, so callers must read RecordCount or Value to see failures.
            CloudDataEntity result = new CloudDataEntity();
            DAGyRetail_SM da = new DAGyRetail_SM();
            DALog dalog = new DALog();
            // idb reads the pending rows and carries the state writes made in this method; the
            // builders open their own connections, so their transactions do not include these
            // writes. idbLog carries the progress and log entries.
            using (DbBase idb = self.GetDbBase())
            {
                DbLog idbLog = self.GetDbLog();
                #region 取得进度编号生成业务关键词业务日志信息,重置进度日志
                string logKey = "204销售单生成-志华";
                // The progress id comes from the caller's ProgressID parameter and ties every
                // progress and log entry of this run together; logKey also serves as the work id.
                string progressid = self.Get("ProgressID").Value;
                string logWorkID = logKey;
                en_LogMessage loginfo = new en_LogMessage(logWorkID, progressid, logKey, 1, "开始处理");
                en_Progress progress = new en_Progress(progressid, logKey, "获取检查开始", 1, 0, 1, "获取检查开始");
                // The start log and the first progress entry are written before any data is read,
                // so even a run with no rows leaves both a start entry and an end entry.
                dalog.SetLogMessage(idbLog, loginfo);
                dalog.SetProgressState(idbLog, progress);
                #endregion

                int allCount = 0;
                int swCount = 0;
                int lostCount = 0;
                int rindex = 0;
                DataTable dt = da.Sel_GYRetailSource(idb);
                if (dt != null && dt.Rows.Count > 0)
                {
                    allCount = dt.Rows.Count;
                    progress = new en_Progress(progressid, logKey, "获取数据开始", allCount, 1, 1, "已获取:" + allCount + "条数据,批量处理中...");
                    dalog.SetProgressState(idbLog, progress);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        rindex = i + 1;
                        // These reads sit outside the try block, so a missing column throws out of
                        // the whole method and ends the loop; a DBNull value becomes an empty
                        // string through ToString.
                        var order_key = dt.Rows[i]["order_key"].ToString();
                        var code = dt.Rows[i]["code"].ToString();
                        var u_sell_code = dt.Rows[i]["u_sell_code"].ToString();
                        var u_msell_code = dt.Rows[i]["u_msell_code"].ToString();
                        var warehouse_code = dt.Rows[i]["warehouse_code"].ToString();
                        var selltype = dt.Rows[i]["selltype"].ToString();
                        // SellDepot and MoveType are trimmed because the dispatch below compares
                        // by exact string equality; any other text, including an empty value,
                        // falls to the final branch.
                        var SellDepot = dt.Rows[i]["SellDepot"].ToString().Trim();
                        var MoveType = dt.Rows[i]["MoveType"].ToString().Trim();

                        // opInfo starts with the shipping depot and, for store-shipped rows, gets
                        // MoveType appended; it ends up in progress.OpJson.
                        string opInfo = "发货机构：" + SellDepot;
                        try
                        {
                            #region 添加生成进度日志
                            // A fresh progress entry is made for each row with rindex as its
                            // position, so row 3 of 10 reports 3 of 10; its status and messages
                            // are filled in after the builder returns.
                            progress = new en_Progress(progressid, logKey, "正在生成", allCount, rindex, 0, "", "", code, "");
                            #endregion

                            // dobj carries the row keys into the builders; code travels as
                            // gy_code, which is the key name the builders and the state updates
                            // read.
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", code);
                            dobj.Set("u_sell_code", u_sell_code);
                            dobj.Set("u_msell_code", u_msell_code);
                            dobj.Set("warehouse_code", warehouse_code);
                            dobj.Set("selltype", selltype);

                            CloudDataEntity cde = new CloudDataEntity();
                            // Example: a row with SellDepot "店铺发货" builds from its transfer code
                            // u_msell_code, a row with "总仓发货" builds from its shipment code
                            // u_sell_code, and any other value is only marked.
                            if (SellDepot == "店铺发货")
                            {
                                opInfo = opInfo + "，生成：" + MoveType;
                                //店铺发货生成志华调拨单,并生成正常销售单
                                cde = OneAdd_GYMSellRetail(dobj);
                            }
                            else if (SellDepot == "总仓发货")
                            {
                                //总仓发货生成志华发货单,并生成正常销售单
                                cde = OneAdd_GYSellRetail(dobj);
                            }
                            else
                            {
                                //唯品会仓订单,不处理
                                DbObject dset0 = new DbObject();
                                // Marked rows get isretail -2 with an empty retailid and count as
                                // successes, so the reset to isretail 0 below leaves them alone.
                                dset0.Set("order_key", order_key);
                                dset0.Set("gy_code", code);
                                dset0.Set("retailid", "");
                                dset0.Set("isretail", "-2");
                                da.EditGYRetailState(idb, dset0);
                                cde.Data = "";
                                cde.MessageInfo = "唯品会仓订单不生成销售单标记成功!";
                                cde.Success = true;
                            }

                            // cde.Data holds the new form code on success and becomes ZhxOrder;
                            // NowStatus of 1 or -1 drives both the counters and the reset below.
                            progress.WorkInfo = cde.MessageInfo;
                            progress.ZhxOrder = cde.Data;
                            progress.OpJson = opInfo;
                            progress.NowStatus = cde.Success ? 1 : -1;

                            if (cde.Success)
                                swCount++;
                            else
                            {
                                lostCount++;
                                // A failed builder result writes state back through
                                // BackGYRetailState on its own connection, and because its status
                                // is -1 the same row also gets isretail 0 below.
                                BackGYRetailState(order_key, code);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception from a builder lands here with status -1 on the row's
                            // entry from the top of the try; unlike a returned failure, it skips
                            // BackGYRetailState and relies only on the isretail 0 reset below.
                            progress.NowStatus = -1;
                            progress.WorkInfo = "生成出错:" + ex.Message;
                            lostCount++;
                        }
                        // Each row's progress is written whatever the outcome, before any reset.
                        dalog.SetProgressState(idbLog, progress);
                        // Any row not at status 1, whether it failed or threw, is reset to
                        // isretail 0 with an empty retailid through idb.
                        if (progress.NowStatus != 1)
                        {
                            DbObject dset = new DbObject();
                            dset.Set("order_key", order_key);
                            dset.Set("gy_code", code);
                            dset.Set("retailid", "");
                            dset.Set("isretail", "0");
                            da.EditGYRetailState(idb, dset);
                        }
                    }
                    // Replaces the last row's progress with a closing entry; its WorkInfo is set
                    // just below.
                    progress = new en_Progress(progressid, logKey, "同步结束", 1, 1, 1);
                }
                // With no rows, progress is still the start entry from the top, and only its
                // WorkInfo changes.
                if (allCount == 0)
                {
                    progress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 10 rows with 8 successes and 2 failures give
                    // "处理完成,本次共获取10,成功8,失败2"; marked rows count among the successes. string.Format
                    // receives already joined text with no placeholders.
                    progress.WorkInfo = string.Format("处理完成,本次共获取" + allCount + ",成功" + swCount + ",失败" + lostCount);
                }

                // The start log entry is reused and overwritten with the summary, so the run's log
                // key ends with the final message.
                loginfo.workState = 1;
                loginfo.workMessage = progress.WorkInfo;
                dalog.SetLogMessage(idbLog, loginfo);
                dalog.SetProgressState(idbLog, progress);

                result.Success = true;
                result.MessageInfo = "处理完成!";
                // RecordCount is the number of failed rows, not the number read, and Value repeats
                // the summary text.
                result.RecordCount = lostCount;
                result.Value = progress.WorkInfo;
            }
            return result;
        }

        /// <summary>
        /// 根据志华发货单生成正常销售单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYSellRetail(DbObject dobj)
        {
            // Builds one sale from a shipment document inside a single transaction on its own
            // connection and returns the new form code in Data; every early failure return first
            // rolls back the retail rows already inserted.
            CloudDataEntity result = new CloudDataEntity();
            DAGyRetail_SM da = new DAGyRetail_SM();
            DAGySell_SM dalSell = new DAGySell_SM();
            using (DbBase dbase = self.GetDbBase())
            {
                // The transaction starts before validation, so the numbering call, every insert
                // and the audit steps all share it.
                dbase.BeginTransaction();
                #region 参数验证
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_sell_code = dobj.GetString("u_sell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");

                // Only order_key, gy_code and u_sell_code are checked here, all with the same flag
                // and code.
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckStringParams("志华发货单u_sell_code", u_sell_code, true, 301);
                #endregion;

                // Get_u_sell looks up the shipment header from dobj; a null or empty result ends
                // the build.
                DbObject hdobj = da.Get_u_sell(dbase, dobj);
                if (hdobj == null || hdobj.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在!";
                    // Rollback comes before BackGYRetailState, which writes through its own
                    // connection, so that write is kept; the caller calls it again when it sees
                    // the failure.
                    dbase.Rollback();
                    BackGYRetailState(order_key, gy_code);
                    return result;
                }

                // The header's creator becomes the user for numbering, the audit context and the
                // label rows, so the sale is credited to whoever made the shipment document.
                var formUser = hdobj.GetValue("cr_user").ToString();
                var formUserName = hdobj.GetValue("cr_name").ToString();

                var u_sell_id = hdobj.GetValue("u_sell_id").ToString();
                // set_date is the business date for the lock-date check, the audit and the
                // posting, while u_sure_date below takes the current system date; a DBNull
                // set_date would make Convert.ToDateTime throw.
                DateTime today = Convert.ToDateTime(hdobj.GetValue("set_date"));
                string depotid = hdobj.GetString("depot_id");

                #region 生成正常销售单
                Cloud.Public.DataAccess.system.DASystemFormBill daFormBill = new Cloud.Public.DataAccess.system.DASystemFormBill();
                // retailid is the internal key that links the style, SKU and label rows, while
                // formcode is the numbered code from GetID that is written back to the source row
                // and returned.
                string retailid = self.NewId;
                string formcode = daFormBill.GetID(dbase, Cloud.Public.Entity.EnumFormType.正常销售单, formUser, retailid);
                DbObject m = new DbObject();
                m.Set("id", retailid);
                m.Set("idtype", 0);
                m.Set("idcode", formcode);
                // c_order_code keeps the shipment code so the sale can be traced back to its
                // source document.
                m.Set("c_order_code", u_sell_code);
                m.Set("selltype", hdobj.GetValue("selltype"));
                m.Set("salestype", hdobj.GetValue("salestype"));
                // This builder fixes d_type to the customer value, whereas the transfer builder
                // copies d_type from its header.
                m.Set("d_type", enum_u_retail_d_type.客户);
                m.Set("depot_id", hdobj.GetString("depot_id"));
                m.Set("set_date", hdobj.GetValue("set_date"));
                m.Set("u_sure_date", self.GetDate);
                m.Set("comment", hdobj.GetValue("comment"));
                // The sale is inserted unaudited and unposted; the audit and posting steps below
                // change that.
                m.Set("u_sure", 0);
                m.Set("u_tally", 0);
                m.Set("cr_date", hdobj.GetValue("cr_date"));
                m.Set("cr_user", hdobj.GetValue("cr_user"));
                m.Set("cr_name", hdobj.GetValue("cr_name"));
                da.AddSellRetail(dbase, m);
                #endregion

                #region 生成正常销售单款式明细
                DbObject dobj_id = new DbObject();
                dobj_id.Set("u_sell_id", u_sell_id);
                // Style rows are read by the shipment id taken from the header, not by the code
                // passed in.
                DbArray dbar = da.Get_u_sellstyle(dbase, dobj_id);
                if (dbar == null || dbar.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    dbase.Rollback();
                    return result;
                }
                // dobj_style maps each source style_id to its new style row id so the SKU loop can
                // link each SKU to its style row; if two style rows share a style_id, the later id
                // wins.
                DbObject dobj_style = new DbObject();
                foreach (DbObject item in dbar)
                {
                    var tmp_guid = self.NewId;
                    dobj_style.Set(item.GetString("style_id"), tmp_guid);
                    DbObject m_u_retailstyle = new DbObject();
                    m_u_retailstyle.Set("id", tmp_guid);
                    m_u_retailstyle.Set("retail_id", retailid);
                    // Example: boxid "12" becomes "L00012"; PadLeft never truncates, so "123456"
                    // becomes "L123456".
                    m_u_retailstyle.Set("boxid", "L" + item.GetString("boxid").PadLeft(5, '0'));
                    m_u_retailstyle.Set("style_id", item.GetValue("style_id"));
                    m_u_retailstyle.Set("nums", item.GetValue("nums"));
                    m_u_retailstyle.Set("j_cost", item.GetValue("j_cost"));
                    m_u_retailstyle.Set("j_price", item.GetValue("j_price"));
                    m_u_retailstyle.Set("x_price", item.GetValue("x_price"));
                    m_u_retailstyle.Set("discount", item.GetValue("discount"));
                    m_u_retailstyle.Set("s_price", item.GetValue("s_price"));
                    m_u_retailstyle.Set("comment", item.GetValue("comment"));
                    da.Add_u_retailstyle(dbase, m_u_retailstyle);
                }
                #endregion

                #region 生成正常销售单SKU明细
                DbArray dbarsub = da.Get_u_sellsub(dbase, dobj_id);
                // An empty SKU list rolls back the header and style rows already inserted in this
                // transaction.
                if (dbarsub == null || dbarsub.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    dbase.Rollback();
                    return result;
                }
                foreach (DbObject item in dbarsub)
                {
                    DbObject m_u_retailsub = new DbObject();
                    m_u_retailsub.Set("id", self.NewId);
                    m_u_retailsub.Set("code", retailid);
                    // Each SKU row finds its style row through dobj_style by style_id, which is
                    // why the style rows are inserted first.
                    m_u_retailsub.Set("retailstyle_id", dobj_style.GetValue(item.GetString("style_id")));
                    m_u_retailsub.Set("clothing_id", item.GetValue("clothing_id"));
                    m_u_retailsub.Set("nums", item.GetValue("nums"));
                    m_u_retailsub.Set("j_cost", item.GetValue("j_cost"));
                    m_u_retailsub.Set("j_price", item.GetValue("j_price"));
                    m_u_retailsub.Set("x_price", item.GetValue("x_price"));
                    m_u_retailsub.Set("discount", item.GetValue("discount"));
                    m_u_retailsub.Set("s_price", item.GetValue("s_price"));
                    // o_real_price keeps the unit selling price, while real_price holds the line
                    // amount.
                    m_u_retailsub.Set("o_real_price", item.GetValue("s_price"));
                    // Example: nums 3 and s_price 59.90 give real_price 179.70, computed in
                    // decimal.
                    m_u_retailsub.Set("real_price", Convert.ToDecimal(item.GetValue("nums")) * Convert.ToDecimal(item.GetValue("s_price")));
                    m_u_retailsub.Set("comment", item.GetValue("comment"));
                    m_u_retailsub.Set("o_bc_price", 0);
                    da.Add_u_retailsub(dbase, m_u_retailsub);
                }
                #endregion

                #region 正常销售单款式汇总SKU数量，金额
                // Totals are computed from the inserted style and SKU rows, so this must run after
                // both loops and before the audit.
                da.Update_u_retail_Summany(dbase, retailid);
                #endregion

                #region 审核正常销售单
                CloudParamEntity cpeUser = new CloudParamEntity();
                cpeUser.UserId = formUser;
                cpeUser.UserName = formUserName;
                // cpeUser acts as the caller for the lock check and the audit, carrying the
                // creator as the user and the sale's internal id.
                cpeUser.Set("id", retailid, CloudDataType.string32);
                BLFormCheckCommon formCheckCommon = new BLFormCheckCommon(cpeUser);
                // The lock-date check gets the depot and the document date and runs before the
                // audit and posting, on the same connection.
                formCheckCommon.CheckLockzmDate(dbase, depotid, today);
                #endregion

                #region 实体零售单据,自动审核
                BLFormSureDomain formSureDomain = new BLFormSureDomain(cpeUser, dbase);
                // Audit runs before posting; each step gets its own BLFormSureDomain over the same
                // dbase, so both run inside the transaction.
                formSureDomain.ChkSureRetail(EnumFormSureType.实体零售单_审核, retailid, today, "管易正常销售单自动审核");
                #endregion

                #region 实体零售单据,自动登帐
                formSureDomain = new BLFormSureDomain(cpeUser, dbase);
                formSureDomain.ChkSureRetail(EnumFormSureType.实体零售登帐, retailid, today, "管易正常销售单自动登帐");
                #endregion

                #region 回写处理状态
                DbObject dset = new DbObject();
                dset.Set("order_key", order_key);
                dset.Set("gy_code", gy_code);
                // The written-back retailid is the form code, not the internal id.
                dset.Set("retailid", formcode);
                dset.Set("isretail", "1");
                da.EditGYRetailState(dbase, dset);
                #endregion

                // Scanned label rows are read by order_key through dbase, and each one becomes one
                // label-list row tied to the internal retailid with type 2001001.
                DbArray scanDt = dalSell.GetGySellSubUnique(dbase, order_key);
                if (scanDt != null && scanDt.Count > 0)
                {
                    // Scanned labels are written through a separate label connection, not through
                    // the dbase transaction, so they are written only after the steps that can fail.
                    using (DbLabel dbLabel = self.GetDbLabel())
                    {
                        foreach (DbObject drow in scanDt)
                        {
                            DbObject dobj_u_formlist = new DbObject();
                            dobj_u_formlist.Set("id", self.NewId);
                            dobj_u_formlist.Set("type", 2001001);
                            dobj_u_formlist.Set("FormID", retailid);
                            dobj_u_formlist.Set("labelid", drow.GetValue("tmid"));
                            dobj_u_formlist.Set("styleid", drow.GetValue("clothingid"));
                            dobj_u_formlist.Set("clothingid", drow.GetValue("clothing_id"));
                            dobj_u_formlist.Set("nums", drow.GetValue("nums"));
                            dobj_u_formlist.Set("user", formUserName);
                            dobj_u_formlist.Set("date", self.GetDate);
                            dobj_u_formlist.Set("_system", 0);
                            dalSell.AddGySellSubFormlist(dbLabel, dobj_u_formlist);
                        }
                    }
                }

                result.Data = formcode;
                result.MessageInfo = "正常销售单生成成功!";
                result.Success = true;
                // Commit is the last step, after the label writes, so the sale becomes permanent
                // only once every label row has been written.
                dbase.Commit();
            }
            return result;
        }

        /// <summary>
        /// 回写管易状态
        /// </summary>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        private void BackGYRetailState(string order_key, string gy_code)
        {
            // Opens its own connection without a transaction, so its write stays separate from any
            // builder transaction; what it changes is decided by DAGyRetail_SM.BackGYRetailState.
            DAGyRetail_SM da = new DAGyRetail_SM();
            using (DbBase dbase = self.GetDbBase())
            {
                DbObject dset = new DbObject();
                dset.Set("order_key", order_key);
                dset.Set("gy_code", gy_code);
                da.BackGYRetailState(dbase, dset);
            }
        }

        /// <summary>
        /// 根据志华调拨单生成正常销售单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYMSellRetail(DbObject dobj)
        {
            // Builds one sale from a transfer document with the same steps as OneAdd_GYSellRetail,
            // except that it reads the u_msell header, style and SKU rows, copies d_type from the
            // header and uses its own audit messages.
            CloudDataEntity result = new CloudDataEntity();
            DAGyRetail_SM da = new DAGyRetail_SM();
            DAGySell_SM dalSell = new DAGySell_SM();
            using (DbBase dbase = self.GetDbBase())
            {
                dbase.BeginTransaction();
                #region 参数验证
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_msell_code = dobj.GetString("u_msell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");

                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                // Here the value checked is the transfer code u_msell_code.
                self.CheckStringParams("志华调拨单u_sell_code", u_msell_code, true, 301);
                #endregion;

                // Get_u_msell looks up the transfer header; if it is missing, the build rolls
                // back, writes state back on a separate connection and returns failure.
                DbObject hdobj = da.Get_u_msell(dbase, dobj);
                if (hdobj == null || hdobj.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在!";
                    dbase.Rollback();
                    BackGYRetailState(order_key, gy_code);
                    return result;
                }

                var formUser = hdobj.GetValue("cr_user").ToString();
                var formUserName = hdobj.GetValue("cr_name").ToString();
                // u_msell_id keys the style and SKU reads below.
                var u_msell_id = hdobj.GetValue("u_msell_id").ToString();
                DateTime today = Convert.ToDateTime(hdobj.GetValue("set_date"));
                string depotid = hdobj.GetString("depot_id");

                #region 生成正常销售单
                Cloud.Public.DataAccess.system.DASystemFormBill daFormBill = new Cloud.Public.DataAccess.system.DASystemFormBill();
                string retailid = self.NewId;
                string formcode = daFormBill.GetID(dbase, Cloud.Public.Entity.EnumFormType.正常销售单, formUser, retailid);
                DbObject m = new DbObject();
                m.Set("id", retailid);
                m.Set("idtype", 0);
                m.Set("idcode", formcode);
                // c_order_code keeps the transfer code here.
                m.Set("c_order_code", u_msell_code);
                m.Set("selltype", hdobj.GetValue("selltype"));
                m.Set("salestype", hdobj.GetValue("salestype"));
                // d_type is copied from the transfer header instead of being fixed.
                m.Set("d_type", hdobj.GetValue("d_type"));
                m.Set("depot_id", hdobj.GetString("depot_id"));
                m.Set("set_date", hdobj.GetValue("set_date"));
                m.Set("u_sure_date", self.GetDate);
                m.Set("comment", hdobj.GetValue("comment"));
                m.Set("u_sure", 0);
                m.Set("u_tally", 0);
                m.Set("cr_date", hdobj.GetValue("cr_date"));
                m.Set("cr_user", hdobj.GetValue("cr_user"));
                m.Set("cr_name", hdobj.GetValue("cr_name"));
                da.AddSellRetail(dbase, m);
                #endregion


                #region 生成正常销售单款式明细
                DbObject dobj_id = new DbObject();
                dobj_id.Set("u_msell_id", u_msell_id);
                // If the transfer has no style rows, the build rolls back and returns failure
                // without calling BackGYRetailState; the caller does that.
                DbArray dbar = da.Get_u_msellstyle(dbase, dobj_id);
                if (dbar == null || dbar.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    dbase.Rollback();
                    return result;
                }
                DbObject dobj_style = new DbObject();
                foreach (DbObject item in dbar)
                {
                    var tmp_guid = self.NewId;
                    // As in the shipment builder, a repeated style_id keeps only the last new id.
                    dobj_style.Set(item.GetString("style_id"), tmp_guid);
                    DbObject m_u_retailstyle = new DbObject();
                    m_u_retailstyle.Set("id", tmp_guid);
                    m_u_retailstyle.Set("retail_id", retailid);
                    // Box codes get an "L" followed by the value padded to five digits, as in the
                    // shipment builder.
                    m_u_retailstyle.Set("boxid", "L" + item.GetString("boxid").PadLeft(5, '0'));
                    m_u_retailstyle.Set("style_id", item.GetValue("style_id"));
                    m_u_retailstyle.Set("nums", item.GetValue("nums"));
                    m_u_retailstyle.Set("j_cost", item.GetValue("j_cost"));
                    m_u_retailstyle.Set("j_price", item.GetValue("j_price"));
                    m_u_retailstyle.Set("x_price", item.GetValue("x_price"));
                    m_u_retailstyle.Set("discount", item.GetValue("discount"));
                    m_u_retailstyle.Set("s_price", item.GetValue("s_price"));
                    m_u_retailstyle.Set("comment", item.GetValue("comment"));
                    da.Add_u_retailstyle(dbase, m_u_retailstyle);
                }
                #endregion


                #region 生成正常销售单SKU明细
                // SKU rows are read by the transfer id; an empty result rolls back the header and
                // style rows.
                DbArray dbarsub = da.Get_u_msellsub(dbase, dobj_id);
                if (dbarsub == null || dbarsub.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    dbase.Rollback();
                    return result;
                }
                foreach (DbObject item in dbarsub)
                {
                    DbObject m_u_retailsub = new DbObject();
                    m_u_retailsub.Set("id", self.NewId);
                    m_u_retailsub.Set("code", retailid);
                    m_u_retailsub.Set("retailstyle_id", dobj_style.GetValue(item.GetString("style_id")));
                    m_u_retailsub.Set("clothing_id", item.GetValue("clothing_id"));
                    m_u_retailsub.Set("nums", item.GetValue("nums"));
                    m_u_retailsub.Set("j_cost", item.GetValue("j_cost"));
                    m_u_retailsub.Set("j_price", item.GetValue("j_price"));
                    m_u_retailsub.Set("x_price", item.GetValue("x_price"));
                    m_u_retailsub.Set("discount", item.GetValue("discount"));
                    m_u_retailsub.Set("s_price", item.GetValue("s_price"));
                    m_u_retailsub.Set("o_real_price", item.GetValue("s_price"));
                    // The line amount is nums times s_price, so 2 × 80 gives 160.
                    m_u_retailsub.Set("real_price", Convert.ToDecimal(item.GetValue("nums")) * Convert.ToDecimal(item.GetValue("s_price")));
                    m_u_retailsub.Set("comment", item.GetValue("comment"));
                    m_u_retailsub.Set("o_bc_price", 0);
                    da.Add_u_retailsub(dbase, m_u_retailsub);
                }
                #endregion


                #region 正常销售单款式汇总SKU数量，金额
                // Totals run after both detail loops and before the lock check.
                da.Update_u_retail_Summany(dbase, retailid);
                #endregion

                #region 审核正常销售单
                CloudParamEntity cpeUser = new CloudParamEntity();
                cpeUser.UserId = formUser;
                cpeUser.UserName = formUserName;
                cpeUser.Set("id", retailid, CloudDataType.string32);
                BLFormCheckCommon formCheckCommon = new BLFormCheckCommon(cpeUser);
                // The lock-date check uses the transfer's depot and set_date.
                formCheckCommon.CheckLockzmDate(dbase, depotid, today);
                #endregion

                #region 实体零售单据,自动审核
                BLFormSureDomain formSureDomain = new BLFormSureDomain(cpeUser, dbase);
                // Audit and then posting, in that order, both on dbase inside the transaction.
                formSureDomain.ChkSureRetail(EnumFormSureType.实体零售单_审核, retailid, today, "管易调拨销售单自动审核");
                #endregion

                #region 实体零售单据,自动登帐
                formSureDomain = new BLFormSureDomain(cpeUser, dbase);
                formSureDomain.ChkSureRetail(EnumFormSureType.实体零售登帐, retailid, today, "管易调拨销售单自动登帐");

                #endregion

                #region 回写处理状态
                DbObject dset = new DbObject();
                dset.Set("order_key", order_key);
                dset.Set("gy_code", gy_code);
                dset.Set("retailid", formcode);
                dset.Set("isretail", "1");
                // The state row gets isretail 1 and the form code before the label rows are
                // written and before the commit.
                da.EditGYRetailState(dbase, dset);
                #endregion

                // Label rows go through the separate label connection, as in the shipment builder,
                // and point to the internal retailid.
                DbArray scanDt = dalSell.GetGySellSubUnique(dbase, order_key);
                if (scanDt != null && scanDt.Count > 0)
                {
                    using (DbLabel dbLabel = self.GetDbLabel())
                    {
                        foreach (DbObject drow in scanDt)
                        {
                            DbObject dobj_u_formlist = new DbObject();
                            dobj_u_formlist.Set("id", self.NewId);
                            dobj_u_formlist.Set("type", 2001001);
                            dobj_u_formlist.Set("FormID", retailid);
                            dobj_u_formlist.Set("labelid", drow.GetValue("tmid"));
                            dobj_u_formlist.Set("styleid", drow.GetValue("clothingid"));
                            dobj_u_formlist.Set("clothingid", drow.GetValue("clothing_id"));
                            dobj_u_formlist.Set("nums", drow.GetValue("nums"));
                            dobj_u_formlist.Set("user", formUserName);
                            dobj_u_formlist.Set("date", self.GetDate);
                            dobj_u_formlist.Set("_system", 0);
                            dalSell.AddGySellSubFormlist(dbLabel, dobj_u_formlist);
                        }
                    }
                }

                result.Data = formcode;
                result.MessageInfo = "调拨销售单生成成功!";
                result.Success = true;
                // Commit follows the label writes; result.Data carries the form code back to the
                // loop.
                dbase.Commit();
            }
            return result;
        }
    }
}
