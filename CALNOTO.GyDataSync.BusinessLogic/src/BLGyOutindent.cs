/*
 * Turns pending return orders into a pair of linked documents: a return shipping document and a
 * return receiving document built from it, each checked and booked. GYOutindentSource loads the
 * pending list and passes each row's order_key and code, plus the Post_feeCheck and SellSureDate
 * settings, to OneAdd_GyOutindent. It counts successes and failures and writes one progress entry
 * per order. OneAdd_GyOutindent does one order's work on its own connection and transaction, so an
 * order that fails with an early return rolls back alone while the loop goes on. After any failure
 * except the "not found or already generated" message, the caller resets that order's flags on its
 * outer connection.
 */
using CALNOTO.GyDataSync.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;

using System.Linq;
using System.Text;
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic.business;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// 管易数据执行同步到线上
    /// 1020发货单
    /// </summary>
    [ApiAttr("管易退货单生成F100退货单业务处理")]
    public class BLGyOutindent : BaseBusiness
    {
        /// <summary>
        /// 激活发货单
        /// </summary>
        public CloudDataEntity GYOutindentSource()
        {
            CloudDataEntity dataentity = new CloudDataEntity();
            DAGyOutindent daGy = new DAGyOutindent();

            DALog dalog = new DALog();

            using (DbBase dbbase = self.GetDbBase())
            {
                DbLog dblog = self.GetDbLog();

                string moduleid = "205退货单生成-veldaren";
                string batch = self.Get("ProgressID").Value;

                en_LogMessage logmess = new en_LogMessage(moduleid, batch, moduleid, 1, "开始处理");
                en_Progress progress = new en_Progress(batch, moduleid, "获取检查开始", 1, 0, 1, "获取检查开始");
                dalog.SetLogMessage(dblog, logmess);
                dalog.SetProgressState(dblog, progress);

                // getnums is the row count of the pending list; once the loop completes, okNums
                // plus failNums equals it, since each row lands in exactly one branch or in the
                // catch.
                int getnums = 0;
                int okNums = 0;
                int failNums = 0;
                // orderid is the 1-based position shown in progress, so the third row is reported
                // as 3 of getnums.
                int orderid = 0;

                DataTable dtOrder = daGy.Sel_GYOutindentSource(dbbase);
                if (dtOrder != null && dtOrder.Rows.Count > 0)
                {
                    getnums = dtOrder.Rows.Count;
                    // Progress is recreated with the total so the log shows how many orders this
                    // batch will work through.
                    progress = new en_Progress(batch, moduleid, "获取数据开始", getnums, 1, 1, "已获取:" + getnums + "条数据,批量处理中...");
                    dalog.SetProgressState(dblog, progress);

                    for (int i = 0; i < dtOrder.Rows.Count; i++)
                    {
                        orderid = i + 1;
                        string ordercode = dtOrder.Rows[i]["order_key"].ToString();
                        string gycode = dtOrder.Rows[i]["code"].ToString();
                        try
                        {

                            // A new progress object per order carries that order's code, so each
                            // per-order entry is separate; if OneAdd_GyOutindent throws, this
                            // object still exists and takes the error in the catch block.
                            progress = new en_Progress(batch, moduleid, "正在生成", getnums, orderid, 0, "", "", gycode, "");


                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", ordercode);
                            dobj.Set("gy_code", gycode);
                            // Both settings are read and converted once per order inside the try,
                            // so a non-numeric value makes every order fail and be reset instead
                            // of stopping the whole run.
                            dobj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            dobj.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            // 10 is passed through to GetGYOutindent as the isout filter that
                            // selects the source record.
                            dobj.Set("isout", 10);
                            var result = OneAdd_GyOutindent(dobj);
                            progress.WorkInfo = result.MessageInfo;
                            progress.ZhxOrder = result.Data;
                            progress.NowStatus = result.Success == true ? 1 : -1;

                            if (result.Success)
                            {
                                okNums++;
                            }
                            else
                            {
                                failNums++;
                            }

                        }
                        catch (Exception e)
                        {
                            // An exception marks the order failed with the exception text, and
                            // that failed status is what triggers the state reset below.
                            progress.NowStatus = -1;
                            progress.WorkInfo = "生成出错:" + e.Message;
                            failNums++;
                        }

                        #region 日志记录和导入进度
                        // One progress entry is written per order, success or failure, before any
                        // state reset runs.
                        dalog.SetProgressState(dblog, progress);
                        #endregion

                        #region 错误的订单状态还原
                        // Any non-success, other than an order not found or already generated, resets the order's document ids and sets isout to "0",
                        // so the order can be picked up again in a later run. This reset runs on
                        // the outer connection, outside the rolled-back transaction of the failed
                        // order.
                        if (progress.NowStatus != 1 && progress.WorkInfo != "单据不存在或已生成!")
                        {
                            /*
                             * 取消导入还原单据发货进度
                             */
                            DbObject dobjpatam = new DbObject();
                            dobjpatam.Set("order_key", ordercode);
                            dobjpatam.Set("gy_code", gycode);
                            dobjpatam.Set("outsetid","");
                            dobjpatam.Set("outgetid", "");
                            dobjpatam.Set("isout", "0");
                            daGy.EditGYOutindentState(dbbase, dobjpatam);

                        }
                        #endregion
                    }

                    // After the loop a fresh progress object replaces the last per-order one, so
                    // the final summary is not written onto the last order's entry; when nothing
                    // was pending, the start object is reused instead.
                    progress = new en_Progress(batch, moduleid, "同步结束", 1, 1, 1, "", "", "", "");

                }

                if (getnums == 0)
                {
                    progress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // For 5 fetched, 4 succeeded and 1 failed, the text reads
                    // "处理完成,本次共获取5,成功4,失败1".
                    progress.WorkInfo = "处理完成," + "本次共获取" + getnums + ",成功" + okNums + ",失败" + failNums;
                }

                #region 日志记录和导入进度
                logmess.workState = 1;
                logmess.workMessage = progress.WorkInfo;
                dalog.SetLogMessage(dblog, logmess);
                dalog.SetProgressState(dblog, progress);
                #endregion

                // Success is true even when every order failed; callers read the failure count
                // from RecordCount and the summary text from Value.
                dataentity.Success = true;
                dataentity.MessageInfo = "处理完成!";
                dataentity.RecordCount = failNums;
                dataentity.Value = progress.WorkInfo;
            }

            return dataentity;
        }

        /// <summary>
        /// Creates, checks and books one return shipping document (1020), then one return receiving
        /// document (1021) based on it. It then marks the source order as generated and queues
        /// isolation records. Any early return rolls back everything inserted for this order.
        /// </summary>
        private CloudDataEntity OneAdd_GyOutindent(DbObject dobj)
        {
            CloudDataEntity dataentity = new CloudDataEntity();
            DAGyOutindent daGy = new DAGyOutindent();
            DAGySell daGySell = new DAGySell();
            using (DbBase dbbase = self.GetDbBase())
            {
                dbbase.BeginTransaction();
                //管易参数
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                // The settings were stored as ints and are read back as strings here, so
                // Convert.ToInt32 restores the numbers; isout carries the 10 set by the caller.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int isout = Convert.ToInt32(dobj.GetString("isout"));

                // Parameters are checked before any lookup or insert takes place.
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);

                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);
                // The caller compares against this exact message text to skip the state reset, so
                // changing the wording changes which orders get reset.
                var modeset = daGy.GetGYOutindent(dbbase, order_key, gy_code, isout);
                if (modeset == null || modeset.Count <= 0)
                {
                    dataentity.Success = false;
                    dataentity.MessageInfo = "单据不存在或已生成!";
                    dbbase.Rollback();
                    return dataentity;
                }

                // GetValue is tested for null before ToString is called, so a missing creator
                // returns this message instead of throwing.
                if (modeset.GetValue("cr_user") == null || string.IsNullOrEmpty(modeset.GetValue("cr_user").ToString()))
                {
                    dataentity.Success = false;
                    dataentity.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    dbbase.Rollback();
                    return dataentity;
                }


                var set = new DASystemFormBill();
                string userid = modeset.GetValue("cr_user").ToString();
                string username = modeset.GetValue("cr_name").ToString();



                string set_id = self.NewId;
                string set_code = set.GetID(dbbase, EnumFormType.enum_form1020, userid, set_id);
                // cr_date holds the source's set_date, not its cr_date; it is the date used for
                // both lock-date checks and all four confirmations.
                DateTime cr_date = Convert.ToDateTime(modeset.GetValue("set_date"));

                // The shipping depot and the receiving depot are kept for the two lock-date
                // checks, one per document.
                string set_depot_id = modeset.GetString("setdepot_id");
                string get_depot_id = modeset.GetString("depot_id");



                // The header is a BACKTYPE shipping document whose totals start at zero and are
                // filled in once its lines exist.
                var objut_outindentparams = new {
                    id = set_id,//id
                    isacc = 0,//isacc
                    code = set_code,//code,
                    bill = modeset.GetValue("bill"),//bill,
                    selltype = modeset.GetValue("selltype"),//selltype,
                    salestype = modeset.GetValue("salestype"),//salestype,
                    yymfd = enum_u_outindentset_d_type.enum_u_outindentset_d_type_BACKTYPE,//yymfd,
                    setmerchant_id = modeset.GetString("setmerchant_id"),//setmerchant_id,
                    setdepot_id = modeset.GetString("setdepot_id"),//setdepot_id,
                    depot_id = modeset.GetString("depot_id"),//depot_id,
                    merchant_id = modeset.GetString("merchant_id"),//merchant_id,
                    set_date = modeset.GetValue("set_date"),//set_date,
                    get_date = modeset.GetValue("get_date"),//get_date,
                    In_date = self.GetDate,//In_date,
                    comment = modeset.GetValue("comment"),//comment,
                    znums = 0,//znums,
                    spsums = 0,//spsums,
                    jcsums = 0,//jcsums,
                    cr_date = modeset.GetValue("cr_date"),//cr_date,
                    cr_user = userid,//cr_user,
                    cr_name = username//cr_name,
                    };
                daGy.AddGYOutindent(dbbase, objut_outindentparams);

                //款式明细信息
                var modestyle = daGy.GetGYOutindentStyle(dbbase, order_key, gy_code, Post_feeCheck);
                DbObject StyleIDs = new DbObject();
                // Empty style detail fails the order, and the rollback removes the header just
                // inserted.
                if (modestyle == null || modestyle.Count <= 0)
                {
                    dataentity.Success = false;
                    dataentity.MessageInfo = "单据款式明细不存在!";
                    dbbase.Rollback();
                    return dataentity;
                }

                foreach (var item in modestyle)
                {
                    string u_outindentstyleid = self.NewId;
                    StyleIDs.Set(item.GetString("style_id"), u_outindentstyleid);
                    // Box ids come from the source's boxid padded to five digits: "3" gives
                    // "L00003", while "123456" stays "L123456" because PadLeft never truncates.
                    var objs = new {
                        id = u_outindentstyleid,//id,
                        code = set_id,//code,
                        boxid = "L"+item.GetString("boxid").PadLeft(5,'0'),//boxid,
                        style_id = item.GetValue("style_id"),//style_id,
                        nums = item.GetValue("nums"),//nums,
                        j_cost = item.GetValue("j_cost"),//j_cost,
                        j_price = item.GetValue("j_price"),//j_price,
                        x_price = item.GetValue("x_price"),//x_price,
                        discount = item.GetValue("discount"),//discount,
                        s_price = item.GetValue("s_price"),//s_price,
                        Comment = item.GetValue("comment"),//Comment
                        };
                    daGy.AddGYOutindentStyle(dbbase, objs);
                }


                //SKU明细信息
                var modeSKU = daGy.GetGYOutindentSku(dbbase, order_key, gy_code, Post_feeCheck);

                // Empty SKU detail fails the order, rolling back the header and the style lines.
                if (modeSKU == null || modeSKU.Count <= 0)
                {
                    dataentity.Success = false;
                    dataentity.MessageInfo = "单据SKU明细不存在!";
                    dbbase.Rollback();
                    return dataentity;
                }

                foreach (var item in modeSKU)
                {
                    // Each SKU line points at its style line through StyleIDs: boxid holds the id
                    // of the style row created above for the same style_id, and code holds the
                    // header id.
                    var objs = new {
                        id = self.NewId,//id,	
                        code = set_id,//code,	
                        boxid = StyleIDs.GetValue(item.GetString("style_id")),//boxid,	
                        clothing_id = item.GetValue("clothing_id"),//clothing_id,	
                        nums = item.GetValue("nums"),//nums,	
                        j_cost = item.GetValue("j_cost"),//j_cost,	
                        j_price = item.GetValue("j_price"),//j_price,	
                        x_price = item.GetValue("x_price"),//x_price,	
                        discount = item.GetValue("discount"),//discount,	
                        s_price = item.GetValue("s_price"),//s_price,	
                             comment = item.GetValue("comment"),//comment
                       };
                    daGy.AddGYOutindentSub(dbbase, objs);
                }

                // Totals are recomputed from the lines inserted in this transaction and written
                // onto the header before any confirmation.
                var summanySet = daGy.GetGYOutindentSummany(dbbase, set_id);
                var summanyobjSet = new {
                               znums = summanySet.GetValue("znums"),
                               spsums = summanySet.GetValue("spsums"),
                               jcsums = summanySet.GetValue("jcsums"),
                               xpsums = summanySet.GetValue("xpsums"),
                               jpsums = summanySet.GetValue("jpsums")
                               };
                daGy.UpdateGySummany(dbbase, summanyobjSet, set_id);


                CloudParamEntity enti = new CloudParamEntity();
                enti.UserId = userid;
                enti.UserName = username;
                enti.Set("id", set_id, CloudDataType.CloudTypeString);

                //日月结判断
                BLFormCheckCommon check = new BLFormCheckCommon(enti);
                // The lock-date check for the shipping depot runs before either confirmation of
                // the shipping document.
                check.CheckLockzmDate(dbbase, set_depot_id, cr_date);

                BLFormSureDomain formDomain = new BLFormSureDomain(enti, dbbase);
                // The check step runs before booking, both with cr_date and on the same
                // transaction.
                formDomain.ChkSureOutIndentSet(EnumFormSureType.enum_form_sure_check, set_id, cr_date, "管易退货发货单自动审核");

                //重新new 避免self值重复使用
                formDomain = new BLFormSureDomain(enti, dbbase);
                formDomain.ChkSureOutIndentSet(EnumFormSureType.enum_form_sure_acc, set_id, cr_date, "管易退货发货单自动登帐");


                //收货单
                //退货收货单的代号（基于收货上的发货单登帐）
                modeset = daGy.getOutindentset(dbbase, set_id);
                string get_id = self.NewId;
                string get_code = set.GetID(dbbase, EnumFormType.enum_form1021, userid, get_id);

                // setd_id and setd_code link the receiving document to the shipping document it is
                // built from.
                var objut_getoutindentparams = new {
                    id = get_id,//id,
                    isacc = 0,//isacc,
                    code = get_code,//code,
                    bill = modeset.GetValue("bill"),//bill,
                    setd_id = modeset.GetValue("id"),//setd_id,
                    setd_code = modeset.GetValue("code"),//setd_code,
                    yymfd = enum_u_outindent_d_type.enum_u_outindent_d_type_BACKTYPE,//yymfd,
                    setmerchant_id = modeset.GetString("setmerchant_id"),//setmerchant_id,
                    setdepot_id = modeset.GetString("setdepot_id"),//setdepot_id,
                    merchant_id = modeset.GetString("merchant_id"),//merchant_id,
                    depot_id = modeset.GetString("depot_id"),//depot_id,
                    set_date = modeset.GetValue("set_date"),//set_date,
                    get_date = modeset.GetValue("get_date"),//get_date,
                    In_date = self.GetDate,//In_date,
                    comment = modeset.GetValue("comment"),//comment,
                    selltype = modeset.GetValue("selltype"),//selltype,
                    salestype = modeset.GetValue("salestype"),//salestype,
                    bill_type = 0,//bill_type,
                    isout = 0,//isout,
                    out_date = self.GetDate,//out_date,
                    out_user = userid,//out_user,
                    out_name = username,//out_name,
                    znums = modeset.GetValue("znums"),//znums,
                    spsums = modeset.GetValue("spsums"),//spsums,
                    jcsums = modeset.GetValue("jcsums"),//jcsums,
                    xpsums = modeset.GetValue("xpsums"),//xpsums,
                    jpsums = modeset.GetValue("jpsums"),//jpsums,
                    };
                // The receiving header goes in through self.TableInsert into u_outindent rather
                // than through DAGyOutindent.
                self.TableInsert(dbbase, "u_outindent", objut_getoutindentparams);

                //退货收货单主字段不存储SKU汇总，而是根据发货单汇总
                daGy.SetOutindentsetSub(dbbase, set_id, get_id);

                // A fresh parameter entity carries get_id, so the lock check and confirmations for
                // the receiving document use its id rather than the shipping document's.
                enti = new CloudParamEntity();
                enti.UserId = userid;
                enti.UserName = username;
                enti.Set("id", get_id, CloudDataType.CloudTypeString);

                //日月结判断
                check = new BLFormCheckCommon(enti);
                // This lock-date check uses the receiving depot, with the same cr_date as the
                // shipping side.
                check.CheckLockzmDate(dbbase, get_depot_id, cr_date);

                formDomain = new BLFormSureDomain(enti, dbbase);
                formDomain.ChkSureOutIndent(EnumFormSureType.enum_form_sure_check, get_id, cr_date, "管易退货收货单自动审核");


                //重新new 避免self值重复使用
                formDomain = new BLFormSureDomain(enti, dbbase);
                formDomain.ChkSureOutIndent(EnumFormSureType.enum_form_sure_acc, get_id, cr_date, "管易退货收货单自动登帐");

                #region 管易标识已生成
                // Setting isout to "1" together with both document codes marks the order as
                // generated. This is the last dbbase write before commit, so it rolls back with
                // everything else on failure.
                DbObject dobjpatam = new DbObject();
                dobjpatam.Set("order_key", order_key);
                dobjpatam.Set("gy_code", gy_code);
                dobjpatam.Set("outsetid", set_code);
                dobjpatam.Set("outgetid", get_code);
                dobjpatam.Set("isout", "1");
                daGy.EditGYOutindentState(dbbase, dobjpatam);
                #endregion

                //重新发货收货隔离领用同步到款式明细表(前提发货单必须出库，温馨提醒用户)
                DbArray sell_IsolatedArray = daGySell.GetGySellSubUniqueOld(dbbase, order_key);

                if (sell_IsolatedArray != null && sell_IsolatedArray.Count > 0)
                {
                    // These records go through a separate DbLabel handle from self, not through
                    // dbbase, and are written before dbbase commits.
                    using (DbLabel label = self.GetDbLabel())
                    {
                        // menuArray holds two entries, each a DbArray with menuid at index 0 and
                        // code at index 1: 1023004 with the shipping id, 1023005 with the
                        // receiving id.
                        List<DbArray> menuArray = new List<DbArray>();
                        DbArray data = new DbArray();
                        data.Add(new DbObject("menuid", "1023004"));
                        data.Add(new DbObject("code", set_id));
                        menuArray.Add(data);

                        data = new DbArray();
                        data.Add(new DbObject("menuid", "1023005"));
                        data.Add(new DbObject("code", get_id));
                        menuArray.Add(data);

                        // Every isolation row is written once per entry, so 3 rows give 6 records,
                        // each with status 0.
                        for (int m = 0; m < menuArray.Count; m++)
                        {
                            foreach (var item in sell_IsolatedArray)
                            {

                                var objs = new {
                                  id = self.NewId,//id,	
                                  menuid = menuArray[m][0]["menuid"].ToString(),//menuid,	
                                  code = menuArray[m][1]["code"].ToString(),//code,	
                                  tmcode = item.GetValue("tmid"),//tmcode,	
                                  clothingid = item.GetValue("clothingid"),//clothingid,	
                                  clothing_id = item.GetValue("clothing_id"),//clothing_id,	
                                  nums = item.GetValue("nums"),//nums,	
                                  userid = username,//userid,	
                                  cr_date = self.GetDate,//cr_date,	
                                  status = 0,//status
                                    };
                                daGySell.AddGySellSubFormlist(label, objs);
                            }
                        }
                    }
                }

                // Data carries the shipping document's code, which the caller stores as the
                // progress record's ZhxOrder.
                dataentity.Data = set_code;
                dataentity.MessageInfo = "退货单生成成功!";
                dataentity.Success = true;//表示处理成功
                // Commit follows every insert, both confirmation pairs and the generated flag;
                // each early return above rolls back instead.
                dbbase.Commit();
            }

            return dataentity;
        }

    }
}
