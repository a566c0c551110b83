/*
 * Turns pending source orders into sales bills, one order at a time, and records progress and a
 * log entry for the run. LMRetailSource reads the pending rows through Sel_GYRetailSource and
 * hands each row's keys to OneAdd_GYRetail. It counts successes and failures and writes a progress
 * state after every row. OneAdd_GYRetail works in one transaction on its own connection. It copies
 * the matching u_sell header, style lines and SKU lines into a new bill, recomputes totals and the
 * cash settlement, runs the lock-date check, audit and posting, then marks the source order with
 * the bill number and commits. Rows that do not end with status 1 are reset through
 * EditGYRetailState on the batch connection.
 */
#region 命名空间

using System;
using System.Data;
using Cloud.Domain;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic.business;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Domain.BusinessLogic;

#endregion

namespace CALNOTO.GyDataSync.BusinessLogic
{
    [ApiAttr("能猫发货收货门店生成销售单业务处理")]
    public class BLLmRetail_HS : BaseBusiness
    {
        /// <summary>
        /// Batch entry point. Success is set to true whenever it returns, and MessageInfo is a
        /// fixed completion text, so a caller has to read RecordCount (the failure count) to learn
        /// whether any order failed; Value carries the summary text.
        /// </summary>
        public CloudDataEntity LMRetailSource()
        {
            CloudDataEntity model = new CloudDataEntity();
            DALmRetail dalinfo = new DALmRetail();
            DALog  dalogic = new DALog();
            #region 获取上下文

            // This connection is used only to read the pending rows and reset failed ones. Each
            // order is built on a separate connection inside OneAdd_GYRetail, so a reset made here
            // is not part of that order's transaction.
            using (DbBase dbService = self.GetDbBase())
            {

                DbLog log = self.GetDbLog();
                string pword = "204销售单生成-veldaren";
                // ProgressID comes from the request context and keys every progress state written
                // during the run; pword names both the log entry and the progress entries.
                string pkey = self.Get("ProgressID").Value;
                string lkey = pword;
                string workName = pword;
                workName += "";
                string workInfo = "开始处理";

                // The log message object is written once at the start and reused at the end with
                // its state and text changed.
                en_LogMessage nowmessage = new en_LogMessage(lkey, pkey, workName, 1, workInfo);
                en_Progress nowstate = new en_Progress(pkey, pword, "获取检查开始", 1, 0, 1, "获取检查开始");

                dalogic.SetLogMessage(log, nowmessage);
                dalogic.SetProgressState(log, nowstate);

                // countnew stays 0 when nothing is fetched, and that selects the no-data text at
                // the end.
                int successnums = 0;
                int errornums = 0;
                int countnew = 0;
                int i = 0;

                // A null table and an empty table are handled the same way: the loop is skipped
                // and countnew stays 0.
                DataTable sellTable = dalinfo.Sel_GYRetailSource(dbService);//获取需要同步的数据
                if (sellTable != null && sellTable.Rows.Count > 0)
                {
                    countnew = sellTable.Rows.Count;
                    nowstate = new en_Progress(pkey, pword, "获取数据开始", countnew, 1, 1,
                                               "已获取:" + countnew.ToString() + "条数据,批量处理中...");

                    dalogic.SetProgressState(log, nowstate);
                    // Rows are processed in sequence; a failure on one row is counted and the loop
                    // goes on to the next.
                    for (int key = 0; key < sellTable.Rows.Count; key++)
                    {
                        // i is the 1-based position shown in progress, e.g. the row at key 2
                        // reports 3 of countnew.
                        i = key + 1;
                        // The source column code is carried forward under the name gy_code. Each
                        // value is read with ToString, so a DBNull becomes an empty string.
                        string order_key = sellTable.Rows[key]["order_key"].ToString();
                        string gy_code = sellTable.Rows[key]["code"].ToString();
                        string u_sell_code = sellTable.Rows[key]["u_sell_code"].ToString();
                        string warehouse_code = sellTable.Rows[key]["warehouse_code"].ToString();
                        string selltype = sellTable.Rows[key]["selltype"].ToString();
                        try
                        {
                            // A fresh progress state per row, tagged with gy_code; its status and
                            // text are filled from the result or from the exception below.
                            nowstate = new en_Progress(pkey, pword, "正在生成", countnew, i,
                                                       0, "", "", gy_code, "");

                            // The values are packed into a DbObject because OneAdd_GYRetail reads
                            // them back by these exact key names.
                            DbObject otherdata = new DbObject();
                            otherdata.Set("order_key", order_key);
                            otherdata.Set("gy_code", gy_code);
                            otherdata.Set("u_sell_code", u_sell_code);
                            otherdata.Set("warehouse_code", warehouse_code);
                            otherdata.Set("selltype", selltype);

                            // OneAdd_GYRetail commits or rolls back its own transaction; on
                            // success its Data holds the new bill number.
                            CloudDataEntity onemodel = OneAdd_GYRetail(otherdata);
                            nowstate.WorkInfo = onemodel.MessageInfo;
                            nowstate.ZhxOrder = onemodel.Data;
                            // NowStatus 1 marks success and -1 failure; the reset below tests for
                            // 1.
                            nowstate.NowStatus = onemodel.Success ? 1 : -1;
                            if (onemodel.Success)
                            {
                                successnums++;
                            }
                            else
                            {
                                errornums++;
                                //不成功，尝试更改状态
                                BackGYRetailState(order_key, gy_code);
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception thrown while building the bill lands here. The row is
                            // counted as failed, and BackGYRetailState is not called on this path.
                            nowstate.NowStatus = -1;
                            nowstate.WorkInfo = "生成出错:" + e.Message;
                            errornums++;
                        }
                        // The per-row progress is written whether the row succeeded or failed.
                        dalogic.SetProgressState(log, nowstate);
                        //如果不成功,尝试状态还原
                        if (!(nowstate.NowStatus == 1))
                        {
                            // Any row not marked 1 gets its source order reset: retailid is
                            // cleared and isretail is set to "0". These are the same two fields a
                            // successful build sets to the bill number and "1".
                            DbObject newobj = new DbObject();
                            newobj.Set("order_key", order_key);
                            newobj.Set("gy_code", gy_code);
                            newobj.Set("retailid", "");
                            newobj.Set("isretail", "0");
                            dalinfo.EditGYRetailState(dbService, newobj);
                        }
                    }

                    // After the loop the last per-row state is replaced by a closing state, whose
                    // WorkInfo is filled just below.
                    nowstate = new en_Progress(pkey, pword, "同步结束", 1, 1, 1, "", "", "", "");
                }
                // When no rows were fetched, nowstate is still the initial check-start state, and
                // only its text is changed.
                if (countnew == 0)
                {
                    nowstate.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 10 rows fetched with 8 built and 2 failed puts 10, 8 and 2 into the
                    // summary text.
                    nowstate.WorkInfo = "处理完成,本次共获取" + countnew.ToString() + ",成功" + successnums.ToString() + ",失败" + errornums.ToString();
                }

                // workState 1 is written at the end whatever the failure count, so the log entry
                // reports completion, not success.
                nowmessage.workState = 1;
                nowmessage.workMessage = nowstate.WorkInfo;
                dalogic.SetLogMessage(log, nowmessage);
                dalogic.SetProgressState(log, nowstate);
                model.Success = true;
                model.MessageInfo = "处理完成!";
                model.RecordCount = errornums;
                model.Value = nowstate.WorkInfo;
            }

            #endregion

            return model;

        }
        /// <summary>
        /// 生成销售单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYRetail(DbObject dobj)
        {
            // Everything below runs in one transaction on this method's own connection. Each early
            // return rolls back before returning, and only the final path commits, after the
            // source order is marked.
            CloudDataEntity model = new CloudDataEntity();
            DALmRetail dalinfo = new DALmRetail();
            DAGySell dalgysell = new DAGySell();
            #region 获取上下文

            using (DbBase dbService = self.GetDbBase())
            {
                // The transaction starts before the checks, so every early return below has to
                // call Rollback.
                dbService.BeginTransaction();
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_sell_code = dobj.GetString("u_sell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");
                //------------------------check ----
                self.CheckStringParams("能猫单据order_key", order_key, true, 301);
                // order_key, gy_code and u_sell_code are checked with the flag true and code 301;
                // warehouse_code and selltype are passed on without a check here.
                self.CheckStringParams("能猫单据gy_code", gy_code, true, 301);
                self.CheckStringParams("志华发货单u_sell_code", u_sell_code, true, 301);
                //--------------------欺诈检查------------

                DbObject cdobj = dalinfo.Get_u_sell(dbService, dobj);
                // Get_u_sell receives the whole input object with all five keys. If no row
                // matches, the order stops here, and the source state is also reset through
                // BackGYRetailState on a separate connection.
                if (cdobj == null || cdobj.Count <= 0)
                {
                    model.Success = false;
                    model.MessageInfo = "单据不存在!";
                    dbService.Rollback();
                    BackGYRetailState(order_key, gy_code);
                    return model;
                }
                // cr_user and cr_name from the u_sell row become the bill's creator and the acting
                // user for numbering, the lock-date check and posting.
                string cr_user = cdobj.GetValue("cr_user").ToString();
                string cr_name = cdobj.GetValue("cr_name").ToString();

                string u_sell_id = cdobj.GetValue("u_sell_id").ToString();
                // set_date is the date used for the lock-date check and both posting steps. A
                // value Convert.ToDateTime cannot convert throws, and the batch loop records that
                // as a failure.
                DateTime set_date = Convert.ToDateTime(cdobj.GetValue("set_date"));
                // setdepot_id holds the u_sell row's depot_id and is the depot passed to the
                // lock-date check.
                string setdepot_id = cdobj.GetString("depot_id");

                //--------------------执行添加---------

                DASystemFormBill dsfbill = new DASystemFormBill();
                // IDRetail is the internal row id of the new bill. retailid_cc is the bill number
                // that GetID produces for the normal sales bill form type; it is the value written
                // back to the source order and returned in Data.
                string IDRetail = self.NewId;
                string retailid_cc = dsfbill.GetID(dbService, EnumFormType.正常销售单, cr_user, IDRetail);

                // Header fields are copied from the u_sell row, except id, the bill number,
                // up_date and the flags isdel, ischeck and issure, which start at 0 before the
                // audit and posting steps below.
                var addretail = new
                {
                    id = IDRetail,
                    isdel = 0, //--删除标识
                    retailid = retailid_cc,
                    u_sell_code,
                    selltype = cdobj.GetValue("selltype"),
                    salestype = cdobj.GetValue("salestype"),
                    d_type = cdobj.GetValue("d_type"),
                    depot_id = cdobj.GetString("depot_id"),
                    set_date = cdobj.GetValue("set_date"),
                    up_date = self.GetDate,
                    comment = cdobj.GetValue("comment"),
                    ischeck = 0,
                    issure = 0,
                    cr_date = cdobj.GetValue("cr_date"),
                    cr_user = cdobj.GetValue("cr_user"),
                    cr_name = cdobj.GetValue("cr_name")
                };
                // The header is inserted before any lines, because the style lines point to it
                // through pid and the sub lines through code = IDRetail.
                dalinfo.AddSellRetail(dbService, addretail);
                //--添加款式详情
                //--获取u_sellstyle
                DbObject sellstylesearch = new DbObject();
                // Both detail queries use this same u_sell_id filter object.
                sellstylesearch.Set("u_sell_id", u_sell_id);
                // Without style lines the order is abandoned and rolled back, so the header
                // inserted above is discarded too.
                DbArray ubj = dalinfo.Get_u_sellstyle(dbService, sellstylesearch);
                if (ubj == null || ubj.Count <= 0)
                {
                    model.Success = false;
                    model.MessageInfo = "单据款式明细不存在!";
                    dbService.Rollback();
                    return model;
                }
                // rstyles maps each source style_id to the id of its new style line, so the SKU
                // lines below can point to the right style line through retailstyle_id.
                DbObject rstyles = new DbObject();//款式
                foreach (DbObject r in ubj)
                {
                    string u_retailstyle_id = self.NewId;
                    rstyles.Set(r.GetString("style_id"), u_retailstyle_id);//发货款式-零售款式
                    // boxid is prefixed with L and left-padded with zeros to five characters, e.g.
                    // 42 becomes L00042; longer values are kept whole.
                    var addr_style = new
                    {
                        id = u_retailstyle_id,
                        pid = IDRetail,
                        boxid = "L" + r.GetString("boxid").PadLeft(5,'0'),
                        style_id = r.GetValue("style_id"),
                        nums = r.GetValue("nums"),
                        j_cost = r.GetValue("j_cost"),
                        j_price = r.GetValue("j_price"),
                        x_price = r.GetValue("x_price"),
                        discount = r.GetValue("discount"),
                        s_price = r.GetValue("s_price"),
                        comment = r.GetValue("comment")
                    };
                    dalinfo.Add_u_retailstyle(dbService, addr_style);
                }
                //--获取u_sellsub
                DbArray subobj = dalinfo.Get_u_sellsub(dbService, sellstylesearch);
                // SKU lines are read after the style lines were inserted, so a missing SKU set
                // rolls back the header and the style lines together.
                if (subobj == null || subobj.Count <= 0)
                {
                    model.Success = false;
                    model.MessageInfo = "单据SKU明细不存在!";
                    dbService.Rollback();
                    return model;
                }
                foreach (DbObject r in subobj)
                {
                    // Each SKU line takes s_price as b_price and f_price, and nums × s_price as
                    // both s_sums and f_sums, e.g. 3 × 120 = 360. f_discount is s_price / x_price,
                    // e.g. 120 / 200 = 0.6. It is 0 when x_price is 0, so no division by zero is
                    // attempted.
                    var addrsub = new
                    {
                        id = self.NewId,
                        code = IDRetail,
                        retailstyle_id = rstyles.GetValue(r.GetString("style_id")),
                        clothing_id = r.GetValue("clothing_id"),
                        nums = r.GetValue("nums"),
                        j_cost = r.GetValue("j_cost"),
                        j_price = r.GetValue("j_price"),
                        x_price = r.GetValue("x_price"),
                        discount = r.GetValue("discount"),
                        s_price = r.GetValue("s_price"),
                        b_price = r.GetValue("s_price"),
                        s_sums = Convert.ToDecimal(r.GetValue("nums")) * Convert.ToDecimal( r.GetValue("s_price")),
                        f_price = r.GetValue("s_price"),
                        f_sums = Convert.ToDecimal(r.GetValue("nums")) * Convert.ToDecimal( r.GetValue("s_price")),
                        f_discount = r.GetDecimal("x_price")==0?0 : r.GetDecimal("s_price")/r.GetDecimal("x_price"),
                        comment = r.GetValue("comment")
                    };
                    dalinfo.Add_u_retailsub(dbService, addrsub);
                }
                // Totals are recomputed from the inserted lines before GetRetailSummany reads
                // spsums for the settlement.
                dalinfo.Update_u_retail_Summany(dbService, IDRetail);
                //更新款式合计
                DbObject zzUnit = dalinfo.GetRetailSummany(dbService, IDRetail);
                //--更新结算方式
                DbObject xjskfs = dalinfo.GetXjSkfs(dbService);
                // The cash settlement amount is the bill's spsums minus the sums returned by
                // GetSkfsOtherSums for this bill and the cash method id, e.g. 1000 − 200 gives a
                // cash line of 800.
                DbObject skfsothersums = dalinfo.GetSkfsOtherSums(dbService, IDRetail, xjskfs.GetString("id"));
                dalinfo.UpdateSkfs(dbService, new { id = self.NewId, code = IDRetail, skfs_id = xjskfs.GetString("id"), sums = zzUnit.GetDecimal("spsums") - skfsothersums.GetDecimal("sums"), byfcalc = xjskfs.GetValue("byfcalc"), cr_name, cr_date = self.GetDate, comment = "能猫接口自动默认生成" });
                //--------------------单据登帐处理---------

                //----------获取锁帐检查
                CloudParamEntity publicentity = new CloudParamEntity();
                // The parameter entity carries the bill's creator and id into the check and
                // posting services below.
                publicentity.UserId = cr_user;
                publicentity.UserName = cr_name;
                publicentity.Set("id", IDRetail);

                BLFormCheckCommon formService = new BLFormCheckCommon(publicentity);
                // The lock-date check runs before audit and posting, with the u_sell depot and
                // set_date.
                formService.CheckLockzmDate(dbService, setdepot_id, set_date);
                //-----------正常销售单审核
                BLFormSureDomain formDomain = new BLFormSureDomain(publicentity, dbService);
                // Audit comes before posting. Each step gets a fresh BLFormSureDomain built on
                // this same dbService.
                formDomain.ChkSureRetail(EnumFormSureType.审核, IDRetail, set_date, "能猫正常销售单自动审核");
                //-----------正常销售单登帐
                formDomain = new BLFormSureDomain(publicentity, dbService);
                formDomain.ChkSureRetail(EnumFormSureType.登帐, IDRetail, set_date, "能猫正常销售单自动登帐");
                
                // The source order is marked with the bill number and isretail "1" inside the same
                // transaction, so the mark and the bill commit together.
                DbObject gysellset = new DbObject();
                gysellset.Set("order_key", order_key);
                gysellset.Set("gy_code", gy_code);
                gysellset.Set("retailid", retailid_cc);
                gysellset.Set("isretail", "1");
                dalinfo.EditGYRetailState(dbService, gysellset);
                model.Data = retailid_cc;
                model.MessageInfo = "正常销售单生成成功!";
                model.Success = true;
                // Commit is reached only when every step above finished without an early return or
                // exception.
                dbService.Commit();
                                       
            }

            #endregion


            return model;
        }
        /// <summary>
        /// Resets the source order, found by order_key and gy_code, on its own connection, separate
        /// from the transaction in OneAdd_GYRetail.
        /// </summary>
        private void BackGYRetailState(string order_key, string gy_code)
        {
            DALmRetail dalinfo = new DALmRetail();
            using (DbBase dbService = self.GetDbBase())
            {
                DbObject gysellset = new DbObject();
                gysellset.Set("order_key", order_key);
                gysellset.Set("gy_code", gy_code);
                dalinfo.BackGYRetailState(dbService, gysellset);

            }
        }
    }
}
