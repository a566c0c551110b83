/*
 * Turns pending source return orders into local return bills in batch, with one transaction per
 * order. LMOutindentSource reads the pending rows, logs progress and calls OneAdd_GyOutindent for
 * each; on failure it resets the source row's state through its own connection. OneAdd_GyOutindent
 * first builds a u_outindent_set bill with style and SKU lines, fills in its totals, and runs the
 * lock-month check plus the CHECK and SURE steps. It then reads that bill back to create a linked
 * u_outindent bill and passes both ids to SetOutindentsetSub. The source row is marked with both
 * bill codes before Commit, and the run ends with a summary in the log and the result.
 */
using System;
using System.Text;
using System.Data;
using Cloud.Public.Entity;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.system;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// 能猫退货单生成F100退货单业务处理
    /// </summary>
    [Cloud.Public.ApiAttr("能猫退货单生成F100退货单业务处理")]
    public class BLLmOutindent_HS : BaseBusiness
    {
        /// <summary>
        /// 能猫退货单批量生成F100退货单
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity LMOutindentSource()
        {
            // Whenever this returns, Success is true; RecordCount holds the failed-row count and
            // Value the summary text.
            CloudDataEntity resultEntity = new CloudDataEntity();
            DALmOutindent_HS info = new DALmOutindent_HS();
            DALog sdal = new DALog();
            // This connection is used for the source query and the failure write-back. Each order
            // opens its own connection and transaction in OneAdd_GyOutindent.
            using (DbBase db = this.self.GetDbBase())
            {
                DbLog logDb = this.self.GetDbLog();
                string actionName = "205退货单生成-恒远";//自动生成F100
                string progressid = this.self.Get("ProgressID").Value;
                string workid = actionName;
                en_LogMessage logInfo = new en_LogMessage(workid, progressid, actionName, 1, "开始处理");

                // If the query finds nothing, this record is the one that finally carries the
                // no-data summary.
                en_Progress Process = new en_Progress(progressid, actionName, "获取检查开始", 1, 0, 1, "获取检查开始");
                sdal.SetLogMessage(logDb, logInfo);
                sdal.SetProgressState(logDb, Process);


                //同步开始
                int nAllCount = 0;//需要自动生成数量
                int nMakeSuccess = 0;//自动生成成功
                int nMakeFaile = 0;//自动生成失败
                int nNowCount = 0;//当前处理到第nNowCount个

                // For a null or empty table, the loop is skipped and nAllCount stays 0.
                DataTable dt = info.Sel_GYOutindentSource(db);
                if (dt != null && dt.Rows.Count > 0)
                {
                    nAllCount = dt.Rows.Count;
                    Process = new en_Progress(progressid, actionName, "获取数据开始", nAllCount, 1, 1, "已获取:" + nAllCount.ToString() + "条数据,批量处理中...");
                    sdal.SetProgressState(logDb, Process);


                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // This is the 1-based position reported in each row's progress record.
                        nNowCount = i + 1;

                        string ordreKey = dt.Rows[i]["order_key"].ToString();
                        string gycode = dt.Rows[i]["code"].ToString();
                        try
                        {
                            Process = new en_Progress(progressid, actionName, "正在生成", nAllCount, nNowCount, 0, "", "", gycode, "");

                            //添加返回处理进度
                            DbObject objin = new DbObject();

                            objin.Set("order_key", ordreKey);
                            objin.Set("gy_code", gycode);
                            // Re-read for each row; a non-numeric parameter throws here inside the
                            // try, so every row fails and is written back.
                            objin.Set("Post_feeCheck", Convert.ToInt32(this.self.Get("Post_feeCheck").Value));
                            objin.Set("SellSureDate", Convert.ToInt32(this.self.Get("SellSureDate").Value));
                            // The value 10 reaches GetGYOutindent as its isout filter.
                            objin.Set("isout", 10);

                            // Exceptions thrown while building the order, including any from the
                            // check and post steps, are caught below and counted as failures.
                            CloudDataEntity zhseEntity = OneAdd_GyOutindent(objin);


                            Process.WorkInfo = zhseEntity.MessageInfo;
                            // On success, Data is the u_outindent_set bill code.
                            Process.ZhxOrder = zhseEntity.Data;
                            Process.NowStatus = zhseEntity.Success ? 1 : -1;
                            if (zhseEntity.Success)
                            {
                                nMakeSuccess++;
                            }
                            else
                            {
                                nMakeFaile++;
                            }

                        }
                        catch (Exception ex)
                        {
                            // The exception text becomes the progress text, so the failure cause
                            // is recorded.
                            Process.NowStatus = -1;
                            Process.WorkInfo = "生成出错:" + ex.Message;
                            nMakeFaile++;
                        }
                        // One progress record is written per row, whatever the outcome.
                        sdal.SetProgressState(logDb, Process);
                        //回写ERP平台
                        if (Process.NowStatus != 1 && Process.WorkInfo != "单据不存在或已生成!")
                        {
                            // Skipped when the failure is the lookup's not-found message.
                            // Otherwise both codes are cleared and isout is set to "0" through the
                            // batch connection, outside the order's transaction.
                            DbObject objBackWr = new DbObject();
                            objBackWr.Set("order_key", ordreKey);
                            objBackWr.Set("gy_code", gycode);
                            objBackWr.Set("outsetid", "");
                            objBackWr.Set("outgetid", "");
                            objBackWr.Set("isout", "0");

                            info.EditGYOutindentState(db, objBackWr);
                        }
                    }
                    // This is the closing record for a non-empty run; WorkInfo is set below.
                    Process = new en_Progress(progressid, actionName, "同步结束", 1, 1, 1, "", "", "", "");
                }

                if (nAllCount == 0)
                {
                    Process.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else

                {
                    // Example: 4 rows that all succeed give 共获取4,成功4,失败0 and RecordCount 0.
                    Process.WorkInfo = "处理完成,本次共获取" + nAllCount.ToString() + ",成功" + nMakeSuccess.ToString() + ",失败" + nMakeFaile.ToString(); ;
                }
                // The same log message object is written a second time, now with the summary.
                logInfo.workState = 1;
                logInfo.workMessage = Process.WorkInfo;

                sdal.SetLogMessage(logDb, logInfo);
                sdal.SetProgressState(logDb, Process);

                resultEntity.Success = true;
                resultEntity.MessageInfo = "处理完成!";
                resultEntity.RecordCount = nMakeFaile;
                resultEntity.Value = Process.WorkInfo;
            }
            return resultEntity;



        }

        /// <summary>
        /// 生成单条退货单业务
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GyOutindent(DbObject dobj)
        {
            // Builds one u_outindent_set bill and one u_outindent bill from a source return order
            // in a single transaction. Expected gaps roll back and return Success false, while a
            // thrown exception leaves without Commit.
            CloudDataEntity resultEntity = new CloudDataEntity();
            DALmOutindent_HS info = new DALmOutindent_HS();
            DALmSell_HS txnInfo = new DALmSell_HS();
            using (DbBase db = this.self.GetDbBase())
            {
                // The checks, the post steps, TableInsert and the write-back all receive this db,
                // so all of them are inside the transaction.
                db.BeginTransaction();


                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int isout = Convert.ToInt32(dobj.GetString("isout"));

                // Both keys and both flags are validated with code 301 before any read.
                this.self.CheckStringParams("能猫单据order_key", order_key, true, 301);
                this.self.CheckStringParams("能猫单据gy_code", gy_code, true, 301);
                this.self.CheckIntParams("能猫运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                this.self.CheckIntParams("能猫单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                //查找订单数据
                DbObject mSell = info.GetGYOutindent(db, order_key, gy_code, isout);
                // This message must match the string LMOutindentSource compares against; otherwise
                // not-found rows would be written back as failures.
                if (mSell == null || mSell.Count <= 0)
                {
                    resultEntity.Success = false;
                    resultEntity.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return resultEntity;
                }

                //业务员添加
                if (mSell.GetValue("cr_user") == null || string.IsNullOrEmpty(mSell.GetValue("cr_user").ToString()))
                {
                    // cr_user is required because it serves as the creator, the numbering user and
                    // the posting user for both bills.
                    resultEntity.Success = false;
                    resultEntity.MessageInfo = "恒远用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return resultEntity;
                }
                DASystemFormBill formInfo = new DASystemFormBill();
                string userid = mSell.GetValue("cr_user").ToString();
                string userName = mSell.GetValue("cr_name").ToString();

                //退货订单ID
                string sellid = this.self.NewId;
                // The generated id keys the lines; GetID turns it into the u_outindent_set code
                // that is later written back as outsetid.
                string sellcode = formInfo.GetID(db, EnumFormType.u_outindent_set, userid, sellid);
                // SetDate is used for the lock-month check and both post steps; an unparseable
                // set_date throws.
                DateTime SetDate = Convert.ToDateTime(mSell.GetValue("set_date"));
                string setdepot_id = mSell.GetString("setdepot_id");
                string depot_id = mSell.GetString("depot_id");

                // Unlike the sell flow, d_type is copied from the source row. Totals start at 0
                // and are filled in after the lines are in.
                var varoutset = new
                {
                    id = sellid,
                    status = (int)0,
                    code = sellcode,
                    bill = mSell.GetValue("bill"),
                    selltype = mSell.GetValue("selltype"),
                    salestype = mSell.GetValue("salestype"),
                    d_type = mSell.GetValue("d_type"),
                    setmerchant_id = mSell.GetString("setmerchant_id"),
                    setdepot_id = mSell.GetString("setdepot_id"),
                    depot_id = mSell.GetString("depot_id"),
                    merchant_id = mSell.GetString("merchant_id"),
                    set_date = mSell.GetValue("set_date"),
                    get_date = mSell.GetValue("get_date"),
                    sure_date = this.self.GetDate,
                    comment = mSell.GetValue("comment"),
                    znums = (int)0,
                    tpnums = (int)0,
                    qsums = (int)0,
                    cr_date = mSell.GetValue("cr_date"),
                    cr_user = userid,
                    cr_name = userName
                };

                info.AddGYOutindent(db, varoutset);


                //获取款式明细
                DbArray mSellStyle = info.GetGYOutindentStyle(db, order_key, gy_code, Post_feeCheck);
                // Post_feeCheck goes to both line queries. If there are no style lines, the header
                // insert is rolled back.
                if (mSellStyle == null || mSellStyle.Count <= 0)
                {
                    resultEntity.Success = false;
                    resultEntity.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return resultEntity;
                }
                // Maps each source style_id to its new style line id; each SKU line uses this map
                // to set stylelist.
                DbObject stydic = new DbObject();
                foreach (DbObject row in mSellStyle)
                {
                    //单据款式ID
                    string sellstyleid = this.self.NewId;
                    stydic.Set(row.GetString("style_id"), sellstyleid);

                    // Example for boxid: "42" becomes "L00042".
                    var tempoutsetstyle = new
                    {
                        id = sellstyleid,
                        code = sellid,
                        boxid = "L" + row.GetString("boxid").PadLeft(5, '0'),
                        style_id = row.GetValue("style_id"),
                        nums = row.GetValue("nums"),
                        j_cost = row.GetValue("j_cost"),
                        j_price = row.GetValue("j_price"),
                        x_price = row.GetValue("x_price"),
                        discount = row.GetValue("discount"),
                        s_price = row.GetValue("s_price"),
                        comment = row.GetValue("comment")
                    };

                    info.AddGYOutindentStyle(db, tempoutsetstyle);

                }

                //获取SKU明细
                DbArray mSellSku = info.GetGYOutindentSku(db, order_key, gy_code, Post_feeCheck);
                // Failing here also rolls back the style lines already written.
                if (mSellSku == null || mSellSku.Count <= 0)
                {
                    resultEntity.Success = false;
                    resultEntity.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return resultEntity;
                }

                foreach (DbObject row in mSellSku)
                {
                    var tempoutsetsub = new
                    {
                        id = this.self.NewId,
                        code = sellid,
                        stylelist = stydic.GetValue(row.GetString("style_id")),
                        clothing_id = row.GetValue("clothing_id"),
                        nums = row.GetValue("nums"),
                        j_cost = row.GetValue("j_cost"),
                        j_price = row.GetValue("j_price"),
                        x_price = row.GetValue("x_price"),
                        discount = row.GetValue("discount"),
                        s_price = row.GetValue("s_price"),
                        comment = row.GetValue("comment")
                    };

                    info.AddGYOutindentSub(db, tempoutsetsub);

                }



                //汇总款式
                DbObject Summany = info.GetGYOutindentSummany(db, sellid);
                // Totals are summed from the lines of this bill id and overwrite the zeros on the
                // header.
                var varSummany = new
                {
                    znums = Summany.GetValue("znums"),
                    spsums = Summany.GetValue("spsums"),
                    jcsums = Summany.GetValue("jcsums"),
                    xpsums = Summany.GetValue("xpsums"),
                    jpsums = Summany.GetValue("jpsums")
                };

                info.UpdateGySummany(db, varSummany, sellid);

                //审核验证参数
                CloudParamEntity para = new CloudParamEntity();
                // The user and the bill id are passed to the check and post classes.
                para.UserId = userid;
                para.UserName = userName;
                para.Set("id", sellid, CloudDataType.String);

                //锁定月份判断
                BLFormCheckCommon CheckBL = new BLFormCheckCommon(para);
                // Lock-month check on the sending depot and SetDate; nothing is read back, so it
                // can stop the order only by throwing.
                CheckBL.CheckLockzmDate(db, setdepot_id, SetDate);


                //验证并审核退货订单
                BLFormSureDomain auditOut = new BLFormSureDomain(para, db);
                // CHECK, then SURE, on the u_outindent_set bill, each with a new BLFormSureDomain
                // on the same db.
                auditOut.ChkSureOutIndentSet(EnumFormSureType.CHECK, sellid, SetDate, "能猫退货发货单自动审核");

                //验证并记帐退货订单
                auditOut = new BLFormSureDomain(para, db);
                auditOut.ChkSureOutIndentSet(EnumFormSureType.SURE, sellid, SetDate, "能猫退货发货单自动登帐");


                #region 正式生成退货通知单
                // The bill is read back after posting, so the values copied into the u_outindent
                // bill include the totals written above.
                DbObject outsetobj = info.getOutindentset(db, sellid);

                //退货单ID
                string outid = this.self.NewId;
                // The second bill gets its own id and a code from the u_outindent numbering.
                string outcode = formInfo.GetID(db, EnumFormType.u_outindent, userid, outid);

                // setid and setcode link back to the u_outindent_set bill. The T-prefixed fields
                // copy its totals, while znums and tpnums start at 0, and cr_date is the current
                // time rather than the source date.
                var varoutput = new
                {
                    id = outid,
                    status = (int)0,
                    code = outcode,
                    bill = outsetobj.GetValue("bill"),
                    setid = outsetobj.GetValue("id"),
                    setcode = outsetobj.GetValue("code"),
                    d_type = outsetobj.GetInt32("d_type"),
                    setmerchant_id = outsetobj.GetString("setmerchant_id"),
                    setdepot_id = outsetobj.GetString("setdepot_id"),
                    merchant_id = outsetobj.GetString("merchant_id"),
                    depot_id = outsetobj.GetString("depot_id"),
                    //接收日期,提供日期
                    set_date = outsetobj.GetValue("set_date"),
                    get_date = outsetobj.GetValue("get_date"),
                    sure_date = this.self.GetDate,
                    comment = outsetobj.GetValue("comment"),
                    selltype = outsetobj.GetValue("selltype"),
                    salestype = outsetobj.GetValue("salestype"),
                    znums = (int)0,
                    tpnums = (int)0,
                    cr_date = this.self.GetDate,
                    cr_user = userid,
                    cr_name = userName,
                    //汇总
                    Tznums = outsetobj.GetValue("znums"),
                    Tspsums = outsetobj.GetValue("spsums"),
                    Tjcsums = outsetobj.GetValue("jcsums"),
                    Txpsums = outsetobj.GetValue("xpsums"),
                    Tjpsums = outsetobj.GetValue("jpsums")
                };

                // Inserted into u_outindent through the generic TableInsert, on the same
                // transaction.
                this.self.TableInsert(db, "u_outindent", varoutput);

                // SetOutindentsetSub receives both ids, the u_outindent_set id first and the new
                // u_outindent id second.
                info.SetOutindentsetSub(db, sellid, outid);

                //加入F100更新成功标识
                DbObject objWrback = new DbObject();

                // On success the source row is marked with both codes and isout "1"; this lasts
                // only if the Commit below is reached.
                objWrback.Set("order_key", order_key);
                objWrback.Set("gy_code", gy_code);
                objWrback.Set("outsetid", sellcode);
                objWrback.Set("outgetid", outcode);
                objWrback.Set("isout", "1");
                info.EditGYOutindentState(db, objWrback);

                #endregion

                // Only the u_outindent_set code is returned; the u_outindent code is recorded only
                // in the write-back.
                resultEntity.Data = sellcode;
                resultEntity.MessageInfo = "退货单生成成功!";
                resultEntity.Success = true;

                // Commit comes last, so nothing is committed if any step above throws.
                db.Commit();
            }


            return resultEntity;
        }
    }
}
