/*
 * Turns pending source return orders into pairs of internal return bills: an outgoing return bill
 * and a linked receiving bill, each audited and then booked. GYOutindentSource reads the pending
 * rows on one connection and calls OneAdd_GyOutindent once per row, writing a progress entry after
 * each. When a row fails for any reason other than not being found, it resets that source row.
 * OneAdd_GyOutindent works on its own connection inside one transaction. It builds the first bill
 * with its style and SKU lines, totals it and confirms it, then builds, links and confirms the
 * second bill. Finally it marks the source row, writes serial-code records and commits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Domain.BusinessLogic.businessinterface;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Domain.BusinessLogic;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// 邦宝定制-管易退货单生成F100退货单业务处理
    /// </summary>
    [ApiAttr("邦宝定制-管易退货单生成F100退货单业务处理")]
    public class BLGyOutindent_BB : BaseBusiness
    {
        #region GYSource (2018-08-30 邦宝定制-退货管易退货单生成F100退货单)
        /// <summary>
        /// 邦宝定制-退货管易退货单生成F100退货单
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYOutindentSource()
        {
            // Returned to the caller. Success ends up true whenever the loop runs to the end, and
            // the number of failed rows is carried in RecordCount.
            CloudDataEntity objresult = new CloudDataEntity();

            DAGyOutindent dagyout = new DAGyOutindent();

            DALog dalog = new DALog();

            // This outer connection only reads the pending list and resets failed rows; every
            // order is written on a separate connection opened inside OneAdd_GyOutindent, so a
            // rollback there does not touch this one.
            using (DbBase dbase = self.GetDbBase())
            {
                DbLog dblog = self.GetDbLog();
                string workName = "205退货单生成-veldaren";
                // ProgressID comes from the caller's parameters and ties all log and progress
                // entries of this run together.
                string pid = self.Get("ProgressID").Value;
                en_LogMessage msgobj = new en_LogMessage(workName, pid, workName, 1, "开始处理");
                en_Progress progress = new en_Progress(pid, workName, "获取检查开始", 1, 0, 1, "获取检查开始");
                // A start log entry and a start progress entry are written before any data is
                // read, so a run that finds nothing still leaves a trace.
                dalog.SetLogMessage(dblog, msgobj);
                dalog.SetProgressState(dblog, progress);

                int countall = 0;           //数据总量
                int success = 0;
                int fail = 0;
                int now = 0;                //当前已处理量
                //数据检查
                DataTable dt = dagyout.Sel_GYOutindentSource(dbase);
                // A null or empty table skips the loop entirely; countall then stays 0 and the
                // final message reports that no data was found.
                if (dt != null && dt.Rows.Count > 0)
                {
                    countall = dt.Rows.Count;
                    progress = new en_Progress(pid, workName, "获取数据开始", countall, 1, 1, "已获取:" + countall.ToString() + "条数据,批量处理中...");
                    dalog.SetProgressState(dblog, progress);

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // now is 1-based for progress display: the third row, i = 2, reports now =
                        // 3 of countall.
                        now = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string code = dt.Rows[i]["code"].ToString();

                        try
                        {
                            //记录进度：正在生成
                            progress = new en_Progress(pid, workName, "正在生成", countall, now, 0, "", "", code, "");

                            DbObject gydo = new DbObject();
                            gydo.Set("order_key", order_key);
                            gydo.Set("gy_code", code);
                            // Both settings are read again from the caller's parameters for every
                            // row; a conversion error here is caught below and counted as a
                            // failure for that row.
                            gydo.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            gydo.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));

                            // Passed through to OneAdd_GyOutindent, which uses it as the state
                            // value when looking up the source order.
                            gydo.Set("isout", 10);

                            // On success, Data holds the new outgoing bill's code and MessageInfo
                            // the success text; on failure, MessageInfo says which check stopped
                            // it.
                            CloudDataEntity msg = OneAdd_GyOutindent(gydo);
                            // 记录详细
                            progress.WorkInfo = msg.MessageInfo;
                            progress.ZhxOrder = msg.Data;
                            // 1 marks success and -1 failure; the reset check below keys on this
                            // value.
                            progress.NowStatus = msg.Success ? 1 : -1;

                            if (msg.Success)
                                success++;
                            else
                                fail++;
                        }
                        catch (Exception ex)
                        {
                            // An exception takes the same reset path below, because its message
                            // never equals the not-found text.
                            progress.NowStatus = -1;
                            progress.WorkInfo = "生成出错:" + ex.Message;
                            fail++;
                        }
                        // Exactly one progress entry is written per row, whatever the outcome.
                        dalog.SetProgressState(dblog, progress);

                        // Any row whose outcome is not 1 (failed result or exception), other than one
                        // not found or already generated, has its source order reset: both bill links
                        // cleared and isout set back to 0, so
                        // the order is picked up again on the next run. This reset runs on the
                        // outer connection, after the per-order transaction has already rolled
                        // back or never committed.
                        if (progress.NowStatus != 1 && progress.WorkInfo != "单据不存在或已生成!")
                        {
                            //重置gyout的收退货单的状态值
                            DbObject gyoutobj = new DbObject();
                            gyoutobj.Set("order_key", order_key);
                            gyoutobj.Set("gy_code", code);
                            gyoutobj.Set("outsetid", "");
                            gyoutobj.Set("outgetid", "");
                            gyoutobj.Set("isout", "0");
                            dagyout.EditGYOutindentState(dbase, gyoutobj);

                            continue;
                        }
                    }

                    //完成
                    progress = new en_Progress(pid, workName, "同步结束", 1, 1, 1, "", "", "", "");
                }
                // countall is 0 only when the query returned nothing; in that case progress is
                // still the start entry, and only its message is replaced.
                if (countall == 0)
                {
                    progress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 10 rows with 7 successes and 3 failures give
                    // "处理完成,本次共获取10,成功7,失败3"; not-found rows are counted as failures too.
                    progress.WorkInfo = "处理完成,本次共获取" + countall.ToString() + ",成功" + success.ToString() + ",失败" + fail.ToString();
                }

                // The closing log entry is written with state 1 even when some or all rows failed.
                msgobj.workState = 1;
                msgobj.workMessage = progress.WorkInfo;
                dalog.SetLogMessage(dblog, msgobj);
                dalog.SetProgressState(dblog, progress);

                objresult.Success = true;
                objresult.MessageInfo = "处理完成!";
                // Callers learn about failures only through this count; Success and MessageInfo
                // are the same for a clean run and for one where every row failed.
                objresult.RecordCount = fail;
                objresult.Value = progress.WorkInfo;
            }

            return objresult;
        }
        #endregion

        #region 生成退货单
        /// <summary>
        /// 邦宝定制-管易退货单生成F100退货单
        /// </summary>
        /// <param name="gydo">gyout对象</param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GyOutindent(DbObject gydo)
        {
            // Success is set to true only at the very end, just before Commit, so every early
            // return reports failure.
            CloudDataEntity objresult = new CloudDataEntity();

            DAGyOutindent dagyout = new DAGyOutindent();

            DAGySell dagysell = new DAGySell();

            // A fresh connection per order, so one order's rollback or commit is independent of
            // every other row.
            using (DbBase dbase = self.GetDbBase())
            {
                
                // Everything below, from both bills to the state change and the serial-code
                // records, is meant to commit together; each early exit rolls back before
                // returning.
                dbase.BeginTransaction();


                string order_key = gydo.GetString("order_key");
                string gy_code = gydo.GetString("gy_code");
                // The caller stores these as ints; they are read back as strings and converted
                // again.
                int Post_feeCheck = Convert.ToInt32(gydo.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(gydo.GetString("SellSureDate"));

                int isout = Convert.ToInt32(gydo.GetString("isout"));

                #region 参数检查
                //管易退货单order_key
                self.CheckStringParams("管易单据order_key",order_key,true,301);
                //管易单据gy_code
                self.CheckStringParams("管易单据gy_code", gy_code, true,301);
                //管易运费是否参与计算, 公式：计算应付金额-运费：0-本单应付不扣运费(默认),1-本单应付扣除运费
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true,301);
                //管易单据登帐日期类型
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true,301);
                #endregion

                #region 数据处理
                //退货单主体
                DbObject gyout = dagyout.GetGYOutindent(dbase, order_key, gy_code, isout);
                // The caller compares this exact message text to decide whether to skip resetting
                // the source row, so changing the wording changes that behaviour.
                if (gyout == null || gyout.Count <= 0)
                {
                    objresult.Success = false;
                    objresult.MessageInfo = "单据不存在或已生成!";
                    dbase.Rollback();
                    return objresult;
                }

                // cr_user is required because it becomes the creator of both bills, the user for
                // bill numbering, and the user under which both bills are audited and booked.
                if (gyout.GetValue("cr_user") == null || string.IsNullOrEmpty(gyout.GetValue("cr_user").ToString()))
                {
                    objresult.Success = false;
                    objresult.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    dbase.Rollback();
                    return objresult;
                }

                //F120厂家退货出库单
                string crid = gyout.GetValue("cr_user").ToString();
                string crname = gyout.GetValue("cr_name").ToString();
                DASystemFormBill dafb = new DASystemFormBill();
                // The new id is generated first and passed to GetID, which returns the
                // human-readable bill number for this form type and user.
                string fbid120 = self.NewId;
                string bill120 = dafb.GetID(dbase, EnumFormType.u_ousetindent, crid, fbid120);

                //需要登账用的球日期
                DateTime setdate = Convert.ToDateTime(gyout.GetValue("set_date"));
                string setdepot_id = gyout.GetString("setdepot_id");
                string depot_id = gyout.GetString("depot_id");

                // The header starts with state 0 and zero totals; the real totals are written by
                // UpdateGySummany once all lines exist.
                var declare120 = new
                {
                    id = fbid120,
                    state = 0,
                    code = bill120,
                    bill = gyout.GetValue("bill"),
                    selltype = gyout.GetValue("selltype"),
                    salestype = gyout.GetValue("salestype"),
                    d_type = enum_u_outindentset_d_type.g_return_outdepot,
                    setmerchant_id = gyout.GetString("setmerchant_id"),
                    setdepot_id = gyout.GetString("setdepot_id"),
                    depot_id = gyout.GetString("depot_id"),
                    merchant_id = gyout.GetString("merchant_id"),
                    set_date = gyout.GetValue("set_date"),
                    get_date = gyout.GetValue("get_date"),
                    bill_date = self.GetDate,
                    comment = gyout.GetValue("comment"),
                    znums = 0,
                    spsums = 0,
                    isvat = 0,
                    cr_date = gyout.GetValue("cr_date"),
                    cr_user = crid,
                    cr_name = crname
                };

                dagyout.AddGYOutindent(dbase, declare120);

                //退货单款式数据
                DbArray stylearr = dagyout.GetGYOutindentStyle(dbase, order_key, gy_code, Post_feeCheck);
                if (stylearr == null || stylearr.Count <= 0)
                {
                    objresult.Success = false;
                    objresult.MessageInfo = "单据款式明细不存在!";
                    dbase.Rollback();
                    return objresult;
                }
                // Maps each source style_id to the id of its newly inserted style line, so the SKU
                // lines below can point at their parent style line.
                DbObject styleids = new DbObject();
                foreach (DbObject stylerow in stylearr)
                {
                    string styleid = self.NewId;
                    // Example of the boxid built below: boxid "12" becomes "L00012". A boxid
                    // longer than five characters is not cut.
                    styleids.Set(stylerow.GetString(EnumField.style_id.ToString()), styleid);

                    var drowconnect120 = new
                    {
                        id = styleid,
                        code = fbid120,
                        boxid = "L" + stylerow.GetString("boxid").PadLeft(5, '0'),
                        style_id = stylerow.GetValue(EnumField.style_id.ToString()),
                        nums = stylerow.GetValue(EnumField.nums.ToString()),
                        j_cost = stylerow.GetValue(EnumField.j_cost.ToString()),
                        j_price = stylerow.GetValue(EnumField.j_price.ToString()),
                        x_price = stylerow.GetValue(EnumField.x_price.ToString()),
                        discount = stylerow.GetValue(EnumField.discount.ToString()),
                        s_price = stylerow.GetValue(EnumField.s_price.ToString()),
                        comment = stylerow.GetValue(EnumField.comment.ToString())
                    };

                    dagyout.AddGYOutindentStyle(dbase, drowconnect120);
                }

                //退货料数据生成
                DbArray skuarr = dagyout.GetGYOutindentSku(dbase, order_key, gy_code, Post_feeCheck);
                if (skuarr == null || skuarr.Count <= 0)
                {
                    objresult.Success = false;
                    objresult.MessageInfo = "单据SKU明细不存在!";
                    dbase.Rollback();
                    return objresult;
                }

                foreach (DbObject skurow in skuarr)
                {
                    var drowconnect120 = new
                    {
                        id = self.NewId,
                        code = fbid120,
                        style_id = styleids.GetValue(skurow.GetString(EnumField.style_id.ToString())),
                        clothing_id = skurow.GetValue(EnumField.clothing_id.ToString()),
                        nums = skurow.GetValue(EnumField.nums.ToString()),
                        j_cost = skurow.GetValue(EnumField.j_cost.ToString()),
                        j_price = skurow.GetValue(EnumField.j_price.ToString()),
                        x_price = skurow.GetValue(EnumField.x_price.ToString()),
                        discount = skurow.GetValue(EnumField.discount.ToString()),
                        s_price = skurow.GetValue(EnumField.s_price.ToString()),
                        comment = skurow.GetValue(EnumField.comment.ToString())
                    };

                    dagyout.AddGYOutindentSub(dbase, drowconnect120);
                }

                //根据款式更新款
                DbObject gysummany = dagyout.GetGYOutindentSummany(dbase, fbid120);
                var filter_summany = new
                {
                    znums = gysummany.GetValue(EnumField.znums.ToString()),
                    spsums = gysummany.GetValue(EnumField.spsums.ToString()),
                    jcsums = gysummany.GetValue(EnumField.jcsums.ToString()),
                    xpsums = gysummany.GetValue(EnumField.xpsums.ToString()),
                    jpsums = gysummany.GetValue(EnumField.jpsums.ToString())
                };

                dagyout.UpdateGySummany(dbase, filter_summany, fbid120);


                CloudParamEntity cpEntity = new CloudParamEntity();
                cpEntity.UserId = crid;
                cpEntity.UserName = crname;

                // cpEntity carries the bill id and acting user that the check and confirmation
                // classes read.
                cpEntity.Set(EnumField.id.ToString(), fbid120, CloudDataType.otString);
                BLFormCheckCommon blfcc = new BLFormCheckCommon(cpEntity);
                // The lock-date check for the first bill uses setdepot_id together with the
                // booking date.
                blfcc.CheckLockzmDate(dbase, setdepot_id, setdate);

                
                BLFormSureDomain blform = new BLFormSureDomain(cpEntity, dbase);
                // A new BLFormSureDomain is built for each step; the audit runs before the
                // booking, both inside this transaction.
                blform.ChkSureOutIndentSet(EnumFormSureType.ChkSure, fbid120, setdate, "管易退货发货单自动审核");
                
                blform = new BLFormSureDomain(cpEntity, dbase);
                blform.ChkSureOutIndentSet(EnumFormSureType.SureBook, fbid120, setdate, "管易退货发货单自动登帐");



                //管易收退登帐记录
                DbObject outsetobj = dagyout.getOutindentset(dbase, fbid120);
                string fbid121 = self.NewId;
                // Same numbering pattern as the first bill, but with the receiving form type.
                string bill121 = dafb.GetID(dbase, EnumFormType.u_ousetMerch, crid, fbid121);

                // The field names differ from the source: jcsums, xpsums and jpsums are stored as
                // j_cost, x_price and j_price.
                var declare121 = new
                {
                    id = fbid121,
                    state = 0,
                    bill = bill121,
                    ousetperson_bill = outsetobj.GetValue("bill"),
                    ousetperson_id = outsetobj.GetValue(EnumField.id.ToString()),
                    ousetperson_code = outsetobj.GetValue(EnumField.code.ToString()),
                    d_type = enum_u_outindent_d_type.RG__Merch_return_indepot,
                    setmerchant_id = outsetobj.GetString("setmerchant_id"),
                    setdepot_id = outsetobj.GetString("setdepot_id"),
                    merchant_id = outsetobj.GetString("merchant_id"),
                    depot_id = outsetobj.GetString("depot_id"),
                    set_date = outsetobj.GetValue("set_date"),
                    get_date = outsetobj.GetValue("get_date"),
                    bill_date = self.GetDate,
                    bill_comment = outsetobj.GetValue("comment"),
                    selltype = outsetobj.GetValue("selltype"),
                    salestype = outsetobj.GetValue("salestype"),
                    isvat = 0,
                    isfactory = 0,
                    cr_date = self.GetDate,
                    cr_user = crid,
                    cr_name = crname,
                    znums = outsetobj.GetValue(EnumField.znums.ToString()),
                    spsums = outsetobj.GetValue(EnumField.spsums.ToString()),
                    j_cost = outsetobj.GetValue(EnumField.jcsums.ToString()),
                    x_price = outsetobj.GetValue(EnumField.xpsums.ToString()),
                    j_price = outsetobj.GetValue(EnumField.jpsums.ToString())
                };

                self.TableInsert(dbase, "u_outindent", declare121);

                // Links the outgoing bill to the new receiving bill.
                dagyout.SetOutindentsetSub(dbase, fbid120, fbid121);

                //管易收退登帐审核登帐
                cpEntity = new CloudParamEntity();
                cpEntity.UserId = crid;
                cpEntity.UserName = crname;

                cpEntity.Set(EnumField.id.ToString(), fbid121, CloudDataType.otString);
                blfcc = new BLFormCheckCommon(cpEntity);
                // Uses depot_id taken from the source order, not from outsetobj.
                blfcc.CheckLockzmDate(dbase, depot_id, setdate);

                blform = new BLFormSureDomain(cpEntity, dbase);
                // The same audit-then-book sequence as the first bill, this time using the
                // receiving-bill method.
                blform.ChkSureOutIndent(EnumFormSureType.ChkSure, fbid121, setdate, "管易退货收货单自动审核");

                blform = new BLFormSureDomain(cpEntity, dbase);
                blform.ChkSureOutIndent(EnumFormSureType.SureBook, fbid121, setdate, "管易退货收货单自动登帐");

                //记录gyout与收退货单的关联
                DbObject gyoutobj = new DbObject();
                gyoutobj.Set("order_key", order_key);
                gyoutobj.Set("gy_code", gy_code);
                gyoutobj.Set("outsetid", bill120);
                gyoutobj.Set("outgetid", bill121);
                gyoutobj.Set("isout", "1");
                dagyout.EditGYOutindentState(dbase, gyoutobj); 

                //序列码登帐记录
                DbArray skusubArr = dagysell.GetGySellSubUniqueNew(dbase, order_key);

                if (skusubArr != null && skusubArr.Count > 0)
                {
                    // These records go through a separate label connection, not dbase, so they are
                    // not part of the transaction and are written only after the steps that can fail.
                    using (DbLabel dblabel = self.GetDbLabel())
                    {
                        // Two menu-and-code pairs, one for each bill; each serial row is written
                        // once per pair.
                        List<DbArray> listarr = new List<DbArray>();
                        DbArray arr = new DbArray();
                        arr.Add(new DbObject("menuid", "1023004"));
                        arr.Add(new DbObject("code", fbid120));
                        listarr.Add(arr);

                        arr = new DbArray();
                        arr.Add(new DbObject("menuid", "1023005"));
                        arr.Add(new DbObject("code", fbid121));
                        listarr.Add(arr);

                        // Example: 3 serial rows produce 6 records, three tagged with the first
                        // bill's id and three with the second's.
                        for (int y = 0; y < listarr.Count; y++)
                        {
                            foreach (DbObject dobj in skusubArr)
                            {
                                var dbro = new
                                {
                                    id = self.NewId,
                                    menuid = listarr[y][0]["menuid"].ToString(),
                                    code = listarr[y][1]["code"].ToString(),
                                    tmid = dobj.GetValue("tmid"),
                                    clothingid = dobj.GetValue("clothingid"),
                                    clothing_id = dobj.GetValue("clothing_id"),
                                    nums = dobj.GetValue("nums"),
                                    cr_name = crname,
                                    cr_date = self.GetDate,
                                    istmexchange = (int)enum_u_sell_tmrecord_istmexchange.Normal
                                };

                                dagysell.AddGySellSubFormlist(dblabel, dbro);
                            }
                        }
                    }
                }
                #endregion

                // The caller copies this first-bill code into the progress entry's ZhxOrder.
                objresult.Data = bill120;
                objresult.MessageInfo = "退货单生成成功!";                
                objresult.Success = true;
                // Commit runs last; an exception thrown anywhere above leaves without reaching it,
                // and the caller counts that row as a failure.
                dbase.Commit();
            }

            return objresult;
        }
        #endregion
    }
}
