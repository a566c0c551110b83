/*
 * Turns the source rows returned by Sel_GYRetailSource into retail bills, one row at a time, and
 * writes each outcome back onto its source order. GYRetailSource reads the batch and chooses a
 * builder from the trimmed SellDepot value. It also writes a start and end log message and one
 * progress entry per row through DALog. OneAdd_GYSellRetail and OneAdd_GYMSellRetail run the same
 * steps against different source tables: copy header, style lines and SKU lines into new retail
 * rows inside one transaction, refresh totals, check the lock date, audit, post, set isretail to 1
 * and commit. A row that fails has its state set back to isretail 0.
 */
using System;
using System.Data;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public.BusinessLogic;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// Batch job that creates retail bills from queued source orders; GYRetailSource is its only
    /// public method.
    /// </summary>
    [ApiAttr("管易发货收货门店生成销售单业务处理")]
    public class BLGyRetail_LORMEDEX : BaseBusiness
    {
        /// <summary>
        /// Runs one batch and returns a summary; per-row failures are counted, not rethrown, so the
        /// returned entity reports Success even when rows failed.
        /// </summary>
        public CloudDataEntity GYRetailSource()
        {
            CloudDataEntity cer = new CloudDataEntity();
            DataAccess.DAGyRetail_LORMEDEX da = new DataAccess.DAGyRetail_LORMEDEX();
            DataAccess.DALog dalog = new DataAccess.DALog();
            
            // This connection is used for reading the batch and for state updates; the builders
            // open their own DbBase and transaction for the bill rows.
            using (DbBase db = self.GetDbBase())
            {
                DbLog logdb = self.GetDbLog();
                string ProgressName = "204销售单生成-志华";
                // ProgressID comes from the call's parameters and ties every progress entry of
                // this run together.
                string ProgressID = self.Get("ProgressID").Value;

                string logMesId = ProgressName;
                //写入日志信息
                DataAccess.en_LogMessage logEn = new DataAccess.en_LogMessage(logMesId, ProgressID, ProgressName, 1, "开始处理");
                // Initial progress entry; if the batch turns out empty, this same object receives
                // the final message.
                DataAccess.en_Progress prEn = new DataAccess.en_Progress(ProgressID, ProgressName, "获取检查开始", 1, 0, 1, "获取检查开始");
                dalog.SetLogMessage(logdb, logEn);
                dalog.SetProgressState(logdb, prEn);
                // dcount is the batch size, xcount the successes, ycount the failures, and nowline
                // the 1-based position of the current row.
                int dcount = 0, xcount = 0, ycount = 0,nowline=0;
                DataTable dt = da.Sel_GYRetailSource(db);
                // A null or empty table skips the loop, leaving dcount at 0, which selects the
                // "nothing found" message further down.
                if (dt != null && dt.Rows.Count > 0)
                {
                    dcount = dt.Rows.Count;
                    prEn = new DataAccess.en_Progress(ProgressID, ProgressName, "获取数据开始", dcount, 1, 1, "已获取:" + dcount + "条数据,批量处理中...");
                    dalog.SetProgressState(logdb, prEn);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        nowline = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string gy_code = dt.Rows[i]["code"].ToString();
                        string u_sell_code = dt.Rows[i]["u_sell_code"].ToString();
                        string u_msell_code = dt.Rows[i]["u_msell_code"].ToString();
                        string warehouse_code = dt.Rows[i]["warehouse_code"].ToString();
                        string selltype = dt.Rows[i]["selltype"].ToString();
                        // SellDepot and MoveType are trimmed because they are compared with exact
                        // literals; a trailing space would otherwise send the row to the final
                        // else branch.
                        string sellDepot = dt.Rows[i]["SellDepot"].ToString().Trim();
                        string MoveType = dt.Rows[i]["MoveType"].ToString().Trim();
                        // batchWhind ends up in the progress entry's OpJson and records which
                        // branch handled the row.
                        string batchWhind = "发货机构：" + sellDepot;
                        try
                        {

                            //更新前台进度
                            prEn = new DataAccess.en_Progress(ProgressID, ProgressName, "正在生成"
                                , dcount
                                , nowline
                                , 0, "", "", gy_code, "");
                            // uobj carries only the keys the builders read; each builder re-reads
                            // the full source data itself.
                            DbObject uobj = new DbObject();
                            uobj.Set("order_key", order_key);
                            uobj.Set("gy_code", gy_code);
                            uobj.Set("u_sell_code", u_sell_code);
                            uobj.Set("u_msell_code", u_msell_code);
                            uobj.Set("warehouse_code", warehouse_code);
                            uobj.Set("selltype", selltype);

                            CloudDataEntity createState = new CloudDataEntity();
                            // Store dispatch goes to the transfer builder, central-warehouse
                            // dispatch to the normal builder, and any other value (including
                            // empty) creates no bill.
                            if (sellDepot == "店铺发货")
                            {
                                batchWhind += "，生成：" + MoveType;
                                createState = OneAdd_GYMSellRetail(uobj);
                            }
                            else if (sellDepot == "总仓发货")
                            {
                                createState = OneAdd_GYSellRetail(uobj);
                            }
                            else
                            {
                                // Rows with any other SellDepot are only marked isretail -2, on
                                // the outer connection with no bill created, and are counted as
                                // successes.
                                DbObject doj = new DbObject();
                                doj.Set("order_key", order_key);
                                doj.Set("gy_code", gy_code);
                                doj.Set("retailid", "");
                                doj.Set("isretail", "-2");
                                da.EditGYRetailState(db, doj);
                                createState.Data = "";
                                createState.MessageInfo = "唯品会仓订单不生成销售单标记成功!";
                                createState.Success = true;
                            }
                            // Copies the builder's outcome into this row's progress entry; Data
                            // holds the new bill code on success.
                            prEn.WorkInfo = createState.MessageInfo;
                            prEn.ZhxOrder = createState.Data;
                            prEn.OpJson = batchWhind;
                            // NowStatus 1 means success and -1 failure; the check after the catch
                            // relies on this value.
                            prEn.NowStatus = createState.Success ? 1 : -1;
                            if (createState.Success)
                            {
                                xcount++;
                            }
                            else
                            {
                                // A returned failure resets state through BackGYRetailState and
                                // again through the isretail 0 update below.
                                ycount++;
                                //生成单据失败，变更回状态0
                                BackGYRetailState(order_key, gy_code);
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions thrown by a builder, such as a failed date conversion or
                            // a rejected lock-date, audit or post step, land here. The row still
                            // gets a progress entry and the state reset below.
                            prEn.NowStatus = -1;
                            prEn.WorkInfo = "生成出错:" + e.Message;
                            ycount++;
                        }
                        // One progress entry per row, written whether the row succeeded, returned
                        // a failure or threw.
                        dalog.SetProgressState(logdb, prEn);
                        // Any non-success, whether returned or thrown, clears retailid and sets
                        // isretail back to 0 on the outer connection.
                        if (prEn.NowStatus != 1)
                        {
                            //更改状态为获取失败
                            DbObject doj = new DbObject();
                            doj.Set("order_key", order_key);
                            doj.Set("gy_code", gy_code);
                            doj.Set("retailid", "");
                            doj.Set("isretail", "0");
                            da.EditGYRetailState(db, doj);
                        }
                    }
                    // Replaces the last per-row entry with the closing entry that receives the
                    // summary text.
                    prEn = new DataAccess.en_Progress(ProgressID, ProgressName, "同步结束", 1, 1, 1, "", "", "", "");
                }
                // dcount is still 0 when the table was null or empty.
                if (dcount == 0)
                {
                    prEn.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 10 rows with 8 successes and 2 failures produce
                    // "处理完成,本次共获取10,成功8,失败2".
                    prEn.WorkInfo = "处理完成,本次共获取" + dcount + ",成功" + xcount + ",失败" + ycount;
                }
                logEn.workState = 1;
                logEn.workMessage = prEn.WorkInfo;
                dalog.SetLogMessage(logdb, logEn);
                dalog.SetProgressState(logdb, prEn);
                // Success is always true here; RecordCount carries the failure count and Value the
                // same summary text that was logged.
                cer.Success = true;
                cer.MessageInfo = "处理完成!";
                cer.RecordCount = ycount;
                cer.Value = prEn.WorkInfo;
            }

            // Returns the summary built inside the using block.
            return cer;
        }

        /// <summary>
        /// 生成单张正常销售单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYSellRetail(DbObject dobj)
        {
            // Builds one normal retail bill from the source record identified by dobj and returns
            // Success, a message, and the new bill code in Data.
            CloudDataEntity eg = new CloudDataEntity();
            DataAccess.DAGyRetail_LORMEDEX da = new DataAccess.DAGyRetail_LORMEDEX();
            DataAccess.DAGySell dasell = new DataAccess.DAGySell();


            using (DbBase db = self.GetDbBase())
            {
                // All bill inserts, the audit, the post and the isretail 1 update share this
                // transaction; every early return rolls back first, and Commit is reached only at
                // the end.
                db.BeginTransaction();
                //单据效验
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_sell_code = dobj.GetString("u_sell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");
                self.CheckStringParams("管易单据order_key", order_key, true);
                self.CheckStringParams("管易单据gy_code", gy_code, true);
                self.CheckStringParams("志华发货单u_sell_code", u_sell_code, true);
                //1.读取管易导入表，并判断是否存在，如果没有则进行返回
                DbObject obj = da.Get_u_sell(db, dobj);
                if (obj == null || obj.Count <= 0)
                {
                    eg.Success = false;
                    eg.MessageInfo = "单据不存在!";
                    //回滚，改状态
                    db.Rollback();
                    // BackGYRetailState opens its own DbBase, so this reset runs after the
                    // rollback and outside it.
                    BackGYRetailState(order_key, gy_code);
                    return eg;
                }
                //2.获取基础跟踪参数信息
                string d_userid = obj.GetValue("cr_user").ToString();
                string d_username = obj.GetValue("cr_name").ToString();
                string oldBillID = obj.GetValue("u_sell_id").ToString();
                // A set_date that cannot be converted throws here; the exception propagates to
                // GYRetailSource, which records the row as failed.
                DateTime setdate = Convert.ToDateTime(obj.GetValue("set_date"));
                string depcode = obj.GetString("depot_id");

                //3.生成头表信息
                Cloud.Public.DataAccess.system.DASystemFormBill dafb = new Cloud.Public.DataAccess.system.DASystemFormBill();
                // The new id is generated before the bill number because GetID is given that id.
                string u_retail_id = self.NewId;
                string billCode = dafb.GetID(db, EnumFormType.零售单, d_userid, u_retail_id);
                // Header starts with status 0 and both flags 0; d_type is fixed to 消耗 here,
                // whereas the transfer builder copies it from its source.
                da.AddSellRetail(db, new
                {
                    u_retail_id = u_retail_id,
                    status = 0,
                    u_retail_code = billCode,
                    sales_id = u_sell_code,
                    selltype = obj.GetValue("selltype"),
                    salestype = obj.GetValue("salestype"),
                    d_type = enum_u_retail_d_type.消耗,
                    depot_id = obj.GetString("depot_id"),
                    set_date = obj.GetValue("set_date"),
                    up_date = self.GetDate,
                    comment = obj.GetValue("comment"),
                    cw_flag = 0,
                    creg_flag = 0,
                    cr_date = obj.GetValue("cr_date"),
                    cr_user = obj.GetValue("cr_user"),
                    cr_name = obj.GetValue("cr_name")
                });

                //4.生成款式明细
                DbObject paramObj = new DbObject();
                // paramObj is reused for both the style-line and SKU-line queries.
                paramObj.Set("u_sell_id", oldBillID);
                DbArray styleArr = da.Get_u_sellstyle(db, paramObj);
                // This return does not call BackGYRetailState; the rollback removes the header,
                // and the caller resets the state because Success is false.
                if (styleArr == null || styleArr.Count <= 0)
                {
                    eg.Success = false;
                    eg.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();//回滚，改状态
                    return eg;
                }
                // rdj maps each source style_id to the id of its new style line, so SKU lines can
                // be linked to it in step 5.
                DbObject rdj = new DbObject();
                foreach (DbObject sdj in styleArr)
                {
                    string st_l_id = self.NewId;
                    rdj.Set(sdj.GetString("style_id"), st_l_id);
                    // boxid is left-padded to five digits behind an "L": "12" becomes "L00012",
                    // while "123456" is not shortened and becomes "L123456".
                    da.Add_u_retailstyle(db, new
                    {
                        u_retail_style_l_id = st_l_id,
                        u_retail_id = u_retail_id,
                        boxid = "L" + sdj.GetString("boxid").PadLeft(5, '0'),
                        style_id = sdj.GetValue("style_id"),
                        nums = sdj.GetValue("nums"),
                        j_cost = sdj.GetValue("j_cost"),
                        j_price = sdj.GetValue("j_price"),
                        x_price = sdj.GetValue("x_price"),
                        discount = sdj.GetValue("discount"),
                        s_price = sdj.GetValue("s_price"),
                        comment = sdj.GetValue("comment"),
                    });
                }
                //5.生成SKU下明细
                DbArray skuArr = da.Get_u_sellsub(db, paramObj);
                // A bill with style lines but no SKU lines is rolled back the same way as a
                // missing style list.
                if (skuArr == null || skuArr.Count <= 0)
                {
                    eg.Success = false;
                    eg.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();//回滚，改状态
                    return eg;
                }
                foreach (DbObject sdj in skuArr)
                {
                    string u_retail_sub_id = self.NewId;
                    // Each SKU line links to its style line through rdj and takes real_price from
                    // s_price. total_amount is nums times s_price, for example 3 × 19.90 = 59.70.
                    da.Add_u_retailsub(db, new
                    {
                        u_retail_sub_id = u_retail_sub_id,
                        code = u_retail_id,
                        u_retail_style_l_id = rdj.GetValue(sdj.GetString("style_id")),
                        clothing_id = sdj.GetValue("clothing_id"),
                        nums = sdj.GetValue("nums"),
                        j_cost = sdj.GetValue("j_cost"),
                        j_price = sdj.GetValue("j_price"),
                        x_price = sdj.GetValue("x_price"),
                        discount = sdj.GetValue("discount"),
                        s_price = sdj.GetValue("s_price"),
                        real_price = sdj.GetValue("s_price"),
                        total_amount = Convert.ToDecimal(sdj.GetValue("nums")) * Convert.ToDecimal(sdj.GetValue("s_price")),
                        comment = sdj.GetValue("comment"),
                        isover = 0
                    });
                }
                //6.汇总信息补充
                da.Update_u_retail_Summany(db, u_retail_id);

                //7.对单据进行审核、登账，如有问题再出来进行处理
                CloudParamEntity para = new CloudParamEntity();
                // The audit and post run as the source creator, not as the caller of this job.
                para.UserId = d_userid;
                para.UserName = d_username;
                para.Set("id", u_retail_id, CloudDataType.文本型);
                //检查门店是否锁定销终日期
                BLFormCheckCommon blcheck = new BLFormCheckCommon(para);
                // The store's lock date is checked against set_date on the transactional
                // connection before the audit runs.
                blcheck.CheckLockzmDate(db, depcode, setdate);
                BLFormSureDomain formsure = new BLFormSureDomain(para, db);
                // Audit must come before posting; each step gets a new BLFormSureDomain sharing
                // the same para and db.
                formsure.ChkSureRetail(EnumFormSureType.审核, u_retail_id, setdate, "管易正常销售单自动审核");

                formsure = new BLFormSureDomain(para, db);
                formsure.ChkSureRetail(EnumFormSureType.登帐, u_retail_id, setdate, "管易正常销售单自动登帐");

                DbObject ufddobj = new DbObject();
                ufddobj.Set("order_key", order_key);
                ufddobj.Set("gy_code", gy_code);
                ufddobj.Set("retailid", billCode);
                ufddobj.Set("isretail", "1");
                // Marks the source order as done with isretail 1 and the new bill code, inside the
                // transaction, so the state and the bill are committed together.
                da.EditGYRetailState(db, ufddobj);
                eg.Data = billCode;
                eg.MessageInfo = "正常销售单生成成功!";
                eg.Success = true;
                // Commit is the last step; anything thrown earlier leaves the transaction
                // uncommitted.
                db.Commit();
            }
            return eg;
        }
        /// <summary>
        /// 修改管易单据状态
        /// </summary>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        private void BackGYRetailState(string order_key, string gy_code)
        {
            // Resets the state of one source order on a fresh connection with no transaction, so
            // it can be called after a rollback.
            DataAccess.DAGyRetail_LORMEDEX da = new DataAccess.DAGyRetail_LORMEDEX();
            using (DbBase db = self.GetDbBase())
            {
                DbObject fdj = new DbObject();
                fdj.Set("order_key", order_key);
                fdj.Set("gy_code", gy_code);
                // Only the two keys are passed; the state values written are decided inside the
                // data-access call.
                da.BackGYRetailState(db, fdj);

            }
        }

        /// <summary>
        /// 生成调拨销售单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYMSellRetail(DbObject dobj)
        {
            // Same flow as OneAdd_GYSellRetail, but it reads the transfer tables through
            // Get_u_msell, Get_u_msellstyle and Get_u_msellsub. It is keyed by u_msell_code and
            // u_msell_id.
            CloudDataEntity eg = new CloudDataEntity();
            DataAccess.DAGyRetail_LORMEDEX da = new DataAccess.DAGyRetail_LORMEDEX();
            DataAccess.DAGySell dasell = new DataAccess.DAGySell();


            using (DbBase db = self.GetDbBase())
            {
                // Same transaction rules as the normal builder: roll back on every early return,
                // commit only at the end.
                db.BeginTransaction();
                //单据效验
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_msell_code = dobj.GetString("u_msell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");
                self.CheckStringParams("管易单据order_key", order_key, true);
                self.CheckStringParams("管易单据gy_code", gy_code, true);
                self.CheckStringParams("志华调拨单u_sell_code", u_msell_code, true);
                //1.读取管易导入表，并判断是否存在，如果没有则进行返回
                DbObject obj = da.Get_u_msell(db, dobj);
                if (obj == null || obj.Count <= 0)
                {
                    eg.Success = false;
                    eg.MessageInfo = "单据不存在!";
                    //回滚，改状态
                    db.Rollback();
                    // Runs on its own connection after the rollback, so the reset is not undone by
                    // it.
                    BackGYRetailState(order_key, gy_code);
                    return eg;
                }
                //2.获取基础跟踪参数信息
                string d_userid = obj.GetValue("cr_user").ToString();
                string d_username = obj.GetValue("cr_name").ToString();
                // u_msell_id is the key for the style and SKU queries below.
                string oldBillID = obj.GetValue("u_msell_id").ToString();
                DateTime setdate = Convert.ToDateTime(obj.GetValue("set_date"));
                string depcode = obj.GetString("depot_id");

                //3.生成头表信息
                Cloud.Public.DataAccess.system.DASystemFormBill dafb = new Cloud.Public.DataAccess.system.DASystemFormBill();
                string u_retail_id = self.NewId;
                string billCode = dafb.GetID(db, EnumFormType.零售单, d_userid, u_retail_id);
                // Unlike the normal builder, d_type is copied from the source header instead of
                // being fixed.
                da.AddSellRetail(db, new
                {
                    u_retail_id = u_retail_id,
                    status = 0,
                    u_retail_code = billCode,
                    sales_id = u_msell_code,
                    selltype = obj.GetValue("selltype"),
                    salestype = obj.GetValue("salestype"),
                    d_type = obj.GetValue("d_type"),
                    depot_id = obj.GetString("depot_id"),
                    set_date = obj.GetValue("set_date"),
                    up_date = self.GetDate,
                    comment = obj.GetValue("comment"),
                    cw_flag = 0,
                    creg_flag = 0,
                    cr_date = obj.GetValue("cr_date"),
                    cr_user = obj.GetValue("cr_user"),
                    cr_name = obj.GetValue("cr_name")
                });

                //4.生成款式明细
                DbObject paramObj = new DbObject();
                paramObj.Set("u_msell_id", oldBillID);
                // Style lines come from the transfer style table, keyed by u_msell_id.
                DbArray styleArr = da.Get_u_msellstyle(db, paramObj);
                // An empty style list rolls back the header, and the caller resets the state.
                if (styleArr == null || styleArr.Count <= 0)
                {
                    eg.Success = false;
                    eg.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();//回滚，改状态
                    return eg;
                }
                // Maps source style_id to the new style line id, used by the SKU loop.
                DbObject rdj = new DbObject();
                foreach (DbObject sdj in styleArr)
                {
                    string st_l_id = self.NewId;
                    rdj.Set(sdj.GetString("style_id"), st_l_id);
                    // boxid formatting matches the normal builder, for example "7" becomes
                    // "L00007".
                    da.Add_u_retailstyle(db, new
                    {
                        u_retail_style_l_id = st_l_id,
                        u_retail_id = u_retail_id,
                        boxid = "L" + sdj.GetString("boxid").PadLeft(5, '0'),
                        style_id = sdj.GetValue("style_id"),
                        nums = sdj.GetValue("nums"),
                        j_cost = sdj.GetValue("j_cost"),
                        j_price = sdj.GetValue("j_price"),
                        x_price = sdj.GetValue("x_price"),
                        discount = sdj.GetValue("discount"),
                        s_price = sdj.GetValue("s_price"),
                        comment = sdj.GetValue("comment"),
                    });
                }
                //5.生成SKU下明细
                DbArray skuArr = da.Get_u_msellsub(db, paramObj);
                // Missing SKU lines roll back the header and style lines together.
                if (skuArr == null || skuArr.Count <= 0)
                {
                    eg.Success = false;
                    eg.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();//回滚，改状态
                    return eg;
                }
                foreach (DbObject sdj in skuArr)
                {
                    string u_retail_sub_id = self.NewId;
                    // Same SKU mapping and nums × s_price total as the normal builder.
                    da.Add_u_retailsub(db, new
                    {
                        u_retail_sub_id = u_retail_sub_id,
                        code = u_retail_id,
                        u_retail_style_l_id = rdj.GetValue(sdj.GetString("style_id")),
                        clothing_id = sdj.GetValue("clothing_id"),
                        nums = sdj.GetValue("nums"),
                        j_cost = sdj.GetValue("j_cost"),
                        j_price = sdj.GetValue("j_price"),
                        x_price = sdj.GetValue("x_price"),
                        discount = sdj.GetValue("discount"),
                        s_price = sdj.GetValue("s_price"),
                        real_price = sdj.GetValue("s_price"),
                        total_amount = Convert.ToDecimal(sdj.GetValue("nums")) * Convert.ToDecimal(sdj.GetValue("s_price")),
                        comment = sdj.GetValue("comment"),
                        isover = 0
                    });
                }
                //6.汇总信息补充
                da.Update_u_retail_Summany(db, u_retail_id);

                //7.对单据进行审核、登账，如有问题再出来进行处理
                CloudParamEntity para = new CloudParamEntity();
                para.UserId = d_userid;
                para.UserName = d_username;
                para.Set("id", u_retail_id, CloudDataType.文本型);
                //检查门店是否锁定销终日期
                BLFormCheckCommon blcheck = new BLFormCheckCommon(para);
                // The lock-date check must pass before the audit and post below run.
                blcheck.CheckLockzmDate(db, depcode, setdate);
                BLFormSureDomain formsure = new BLFormSureDomain(para, db);
                // Audit first, then post, with texts that mark this as a transfer bill.
                formsure.ChkSureRetail(EnumFormSureType.审核, u_retail_id, setdate, "管易调拨销售单自动审核");

                formsure = new BLFormSureDomain(para, db);
                formsure.ChkSureRetail(EnumFormSureType.登帐, u_retail_id, setdate, "管易调拨销售单自动登帐");

                DbObject ufddobj = new DbObject();
                ufddobj.Set("order_key", order_key);
                ufddobj.Set("gy_code", gy_code);
                ufddobj.Set("retailid", billCode);
                ufddobj.Set("isretail", "1");
                // Marks the source order done with the new bill code inside the same transaction.
                da.EditGYRetailState(db, ufddobj);
                eg.Data = billCode;
                eg.MessageInfo = "调拨销售单生成成功!";
                eg.Success = true;
                // Commit makes the bill, its audit and post, and isretail 1 visible together.
                db.Commit();
            }
            return eg;
        }
    }
}
