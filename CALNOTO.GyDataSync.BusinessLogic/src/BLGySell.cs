/*
 * Turns pending source shipping orders into local sell bills in batch, one database transaction
 * per order. GYSellSource reads the pending rows, logs and reports progress, and calls
 * OneAdd_GySell for each row with the row's keys and two request parameters. OneAdd_GySell copies
 * the header, style lines and SKU lines into new bill rows and fills in the header totals. It then
 * runs the lock-month check and four check and post steps, marks the source row done and adds
 * barcode rows. Back in the loop, a failed row's source state is reset through the batch
 * connection, and the run ends with a summary in the log and in the result.
 */
using System;
using System.Collections.Generic;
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
    /// 管易发货单生成F100发货单业务处理
    /// </summary>
    [Cloud.Public.ApiAttr("管易发货单生成F100发货单业务处理")]
    public class BLGySell : BaseBusiness
    {
        /// <summary>
        /// 管易发货单批量生成F100发货单
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYSellSource()
        {
            // Whenever this method returns, Success is true. The number of failed rows goes in
            // RecordCount and the summary text in Value, so callers must read those to see per-row
            // failures.
            CloudDataEntity resultEntity = new CloudDataEntity();
            DAGySell info = new DAGySell();
            DALog sdal = new DALog();
            // This connection serves only the source query and the failure write-backs. Each order
            // is built on the separate connection opened inside OneAdd_GySell, so a write-back
            // here is not part of that order's transaction.
            using (DbBase db = this.self.GetDbBase())
            {
                DbLog logDb = this.self.GetDbLog();
                string actionName = "203发货单生成-恒远";//自动生成F100
                // ProgressID comes from the request parameters and ties every log and progress
                // record of this run together; actionName also serves as the work id.
                string progressid = this.self.Get("ProgressID").Value;
                string workid = actionName;
                en_LogMessage logInfo = new en_LogMessage(workid, progressid, actionName, 1, "开始处理");

                // This is the initial progress record. If no rows are found it is never replaced,
                // and it becomes the object that carries the final no-data summary.
                en_Progress Process = new en_Progress(progressid, actionName, "获取检查开始", 1, 0, 1, "获取检查开始");
                sdal.SetLogMessage(logDb, logInfo);
                sdal.SetProgressState(logDb, Process);


                //同步开始
                int nAllCount = 0;//需要自动生成数量
                int nMakeSuccess = 0;//自动生成成功
                int nMakeFaile = 0;//自动生成失败
                int nNowCount = 0;//当前处理到第nNowCount个

                // A null or empty table skips the loop entirely and leaves nAllCount at 0, which
                // selects the no-data summary below.
                DataTable dt = info.Sel_GYSellSource(db);
                if (dt != null && dt.Rows.Count > 0)
                {
                    nAllCount = dt.Rows.Count;
                    Process = new en_Progress(progressid, actionName, "获取数据开始", nAllCount, 1, 1, "已获取:" + nAllCount.ToString() + "条数据,批量处理中...");
                    sdal.SetProgressState(logDb, Process);


                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // nNowCount is 1-based, so each progress record reports row n of
                        // nAllCount.
                        nNowCount = i + 1;

                        string ordreKey = dt.Rows[i]["order_key"].ToString();
                        string gycode = dt.Rows[i]["code"].ToString();
                        try
                        {
                            // A fresh progress record is made for each row, with status 0 while
                            // working. Its status and text are overwritten below from the result
                            // or from the exception.
                            Process = new en_Progress(progressid, actionName, "正在生成", nAllCount, nNowCount, 0, "", "", gycode, "");

                            //添加返回处理进度
                            DbObject objin = new DbObject();

                            objin.Set("order_key", ordreKey);
                            objin.Set("gy_code", gycode);
                            // Both flags are read and converted again for every row. A non-numeric
                            // parameter makes Convert.ToInt32 throw inside the try, so every row
                            // is then counted as failed and written back.
                            objin.Set("Post_feeCheck", Convert.ToInt32(this.self.Get("Post_feeCheck").Value));
                            objin.Set("SellSureDate", Convert.ToInt32(this.self.Get("SellSureDate").Value));
                            // The value 10 is passed through to the source lookup in OneAdd_GySell
                            // as its issell filter.
                            objin.Set("issell", 10);

                            // Exceptions from the single-order work, including any thrown by the
                            // checks and post steps it calls, land in the catch below.
                            CloudDataEntity zhseEntity = OneAdd_GySell(objin);


                            // On success, Data holds the new bill code and is shown in the
                            // progress record. NowStatus becomes 1 or -1, which is what the
                            // write-back test below relies on.
                            Process.WorkInfo = zhseEntity.MessageInfo;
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
                            // An exception counts as a failure just like a false result. WorkInfo
                            // takes the exception message so the progress record shows the cause.
                            Process.NowStatus = -1;
                            Process.WorkInfo = "生成出错:" + ex.Message;
                            nMakeFaile++;
                        }
                        // Every row writes exactly one progress record, whether it succeeded,
                        // failed or threw.
                        sdal.SetProgressState(logDb, Process);
                        //回写ERP平台
                        if (Process.NowStatus != 1 && Process.WorkInfo != "单据不存在或已生成!")
                        {
                            // This branch runs on failure, except when the failure is the lookup's
                            // not-found message; in that case the source row is left as it is.
                            // Every other failure clears sellid and sets ISSell to "0" through the
                            // batch connection.
                            DbObject objBackWr = new DbObject();
                            objBackWr.Set("order_key", ordreKey);
                            objBackWr.Set("gy_code", gycode);
                            objBackWr.Set("sellid", "");
                            objBackWr.Set("ISSell", "0");

                            info.EditGySellState(db, objBackWr);
                        }
                    }
                    // This is the closing progress record for a non-empty run; its WorkInfo is
                    // filled in just below.
                    Process = new en_Progress(progressid, actionName, "同步结束", 1, 1, 1, "", "", "", "");
                }

                if (nAllCount == 0)
                {
                    Process.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else

                {
                    // Example: 5 rows with 3 successes and 2 failures give a summary ending
                    // 共获取5,成功3,失败2, and RecordCount becomes 2.
                    Process.WorkInfo = "处理完成,本次共获取" + nAllCount.ToString() + ",成功" + nMakeSuccess.ToString() + ",失败" + nMakeFaile.ToString(); ;
                }
                // The same log message object written at the start is written a second time, now
                // carrying the summary.
                logInfo.workState = 1;
                logInfo.workMessage = Process.WorkInfo;

                sdal.SetLogMessage(logDb, logInfo);
                sdal.SetProgressState(logDb, Process);

                resultEntity.Success = true;
                resultEntity.MessageInfo = "处理完成!";
                // RecordCount carries the failure count, not the number of rows read.
                resultEntity.RecordCount = nMakeFaile;
                resultEntity.Value = Process.WorkInfo;
            }
            return resultEntity;



        }

        /// <summary>
        /// 生成单条发货单业务
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GySell(DbObject dobj)
        {
            // Builds one local sell bill from one source order inside a transaction on its own
            // connection. Expected gaps (no pending order, no user, no style or SKU lines) roll
            // back and return Success false with a message. Anything thrown instead propagates to
            // the caller without reaching Commit.
            CloudDataEntity resultEntity = new CloudDataEntity();
            DAGySell info = new DAGySell();
            using (DbBase db = this.self.GetDbBase())
            {
                // Everything written through db from here on belongs to this transaction until the
                // Commit at the end, including the check and post steps that receive db.
                db.BeginTransaction();


                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                // The caller set these values as ints; they are read back as strings and converted
                // again.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int issell = Convert.ToInt32(dobj.GetString("issell"));

                // The two keys and the two ints are validated with code 301 before any lookup.
                this.self.CheckStringParams("管易单据order_key", order_key, true, 301);
                this.self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                this.self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                this.self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                //查找订单数据
                DbObject mSell = info.GetGySell(db, order_key, gy_code, issell);
                // Null or empty means no source order matched the keys and the issell filter.
                // GYSellSource compares the message text set here verbatim to skip its failure
                // write-back, so the two strings must stay identical.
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
                    // cr_user becomes the creator and also the user for numbering and posting, so
                    // a missing value stops the order before anything is inserted.
                    resultEntity.Success = false;
                    resultEntity.MessageInfo = "恒远用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return resultEntity;
                }
                DASystemFormBill formInfo = new DASystemFormBill();
                string userid = mSell.GetValue("cr_user").ToString();
                string userName = mSell.GetValue("cr_name").ToString();

                //发货订单ID
                string sellid = this.self.NewId;
                string sellcode = formInfo.GetID(db, EnumFormType.u_sell, userid, sellid);
                // SetDate drives the lock-month check and every post step below; an unparseable
                // set_date makes Convert.ToDateTime throw.
                DateTime SetDate = Convert.ToDateTime(mSell.GetValue("set_date"));
                string setdepot_id = mSell.GetString("setdepot_id");
                string depot_id = mSell.GetString("depot_id");


                // In the header row, status and every total column start at 0, d_type is fixed to
                // T_GY and sure_date is the current time. The totals are filled in later from the
                // inserted lines.
                var objSell = new
                {
                    id = sellid,
                    status = (int)0,
                    code = sellcode,
                    bill = mSell.GetValue("bill"),
                    selltype = mSell.GetValue("selltype"),
                    salestype = mSell.GetValue("salestype"),
                    d_type = enum_u_sell_d_type.T_GY,
                    setmerchant_id = mSell.GetString("setmerchant_id"),
                    setdepot_id = mSell.GetString("setdepot_id"),
                    depot_id = mSell.GetString("depot_id"),
                    merchant_id = mSell.GetString("merchant_id"),
                    set_date = mSell.GetValue("set_date"),
                    get_date = mSell.GetValue("get_date"),
                    sure_date = this.self.GetDate,
                    comment = mSell.GetValue("comment"),
                    backdate = mSell.GetValue("backdate"),
                    znums = (int)0,
                    tpnums = (int)0,
                    jcsums = (int)0,
                    xpsums = (int)0,
                    jpsums = (int)0,
                    spsums = (int)0,
                    jsums = (int)0,
                    tnums = (int)0,
                    qsums = (int)0,
                    cr_date = mSell.GetValue("cr_date"),
                    cr_user = userid,
                    cr_name = userName
                };

                info.AddGySell(db, objSell);


                //获取款式明细
                DbArray mSellStyle = info.GetGySellStyle(db, order_key, gy_code, Post_feeCheck);
                // Post_feeCheck is passed to both line queries. An empty result here rolls back
                // the header insert above.
                if (mSellStyle == null || mSellStyle.Count <= 0)
                {
                    resultEntity.Success = false;
                    resultEntity.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return resultEntity;
                }
                // This map links each source style_id to the id of the style line created for it,
                // so the SKU lines below can point at their parent style line.
                DbObject stydic = new DbObject();
                foreach (DbObject row in mSellStyle)
                {
                    //单据款式ID
                    string sellstyleid = this.self.NewId;
                    stydic.Set(row.GetString("style_id"), sellstyleid);


                    // code holds the parent bill id, not its code. boxid is padded to five digits
                    // and prefixed with L, so "7" becomes "L00007"; a longer value is kept whole,
                    // so "123456" gives "L123456".
                    var tempsellsub = new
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

                    info.AddGySellStyle(db, tempsellsub);

                }

                //获取SKU明细
                DbArray mSellSku = info.GetGySellSku(db, order_key, gy_code, Post_feeCheck);
                // The style lines are already inserted when this check fails, so the rollback
                // undoes them too.
                if (mSellSku == null || mSellSku.Count <= 0)
                {
                    resultEntity.Success = false;
                    resultEntity.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return resultEntity;
                }

                foreach (DbObject row in mSellSku)
                {
                    // stylelist links each SKU line to its style line through the map built above;
                    // code again holds the bill id.
                    var tempsellsub = new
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

                    info.AddGySellSub(db, tempsellsub);

                }


                //汇总款式
                DbObject Summany = info.GetGySellSummany(db, sellid);
                // Totals are read back from the lines inserted for this bill id and written onto
                // the header, replacing the zeros it was created with. This comes after both line
                // loops, so every inserted line is counted.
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
                // The parameter entity carries the source row's user and the new bill id to the
                // check and post classes.
                para.UserId = userid;
                para.UserName = userName;
                para.Set("id", sellid, CloudDataType.String);

                //锁定月份判断
                BLFormCheckCommon CheckBL = new BLFormCheckCommon(para);
                // Lock-month check on the sending depot and SetDate. Nothing is read from the
                // call, so it can stop the order only by throwing.
                CheckBL.CheckLockzmDate(db, setdepot_id, SetDate);


                //验证并审核发货订单
                BLFormSureDomain auditSell = new BLFormSureDomain(para, db);
                // Four steps run in order on the same db: CHECK and SURE on the sell bill, then
                // GETCHECK and GETSURE through ChkSureSellGet. Each step uses a fresh
                // BLFormSureDomain.
                auditSell.ChkSureSell(EnumFormSureType.CHECK, sellid, SetDate, "管易发货单自动审核");

                //验证并记帐发货订单
                auditSell = new BLFormSureDomain(para, db);
                auditSell.ChkSureSell(EnumFormSureType.SURE, sellid, SetDate, "管易发货单自动登帐");


                auditSell = new BLFormSureDomain(para, db);
                auditSell.ChkSureSellGet(EnumFormSureType.GETCHECK, sellid, SetDate, "管易发货收货单自动审核");

                auditSell = new BLFormSureDomain(para, db);
                auditSell.ChkSureSellGet(EnumFormSureType.GETSURE, sellid, SetDate, "管易发货收货单自动登帐");

                //加入F100更新成功标识
                DbObject objWrback = new DbObject();

                // On success the source row's sellid gets the bill code (not the id) and ISSell
                // gets "1". This is written inside the transaction, so it takes effect only with
                // the Commit below.
                objWrback.Set("order_key", order_key);
                objWrback.Set("gy_code", gy_code);
                objWrback.Set("sellid", sellcode);
                objWrback.Set("ISSell", "1");
                info.EditGySellState(db, objWrback);


                //条码信息
                DbArray bBarcode = info.GetGySellSubUniqueOld(db, order_key);
                // Barcode rows are looked up by order_key alone. If none are found, the label step
                // is skipped and the bill still commits.
                if (bBarcode != null && bBarcode.Count>0)
                {
                    // These rows are written through a separate label connection, not through db,
                    // so they are written only after the steps that can fail.
                    using (DbLabel XDl = this.self.GetDbLabel())
                    {
                        //添加
                        List<DbArray> stys = new List<DbArray>();

                        // Each entry pairs a menu id with the bill id. Every barcode row is
                        // written once per entry, so n barcode rows give 2n inserts.
                        DbArray tempStys = new DbArray();
                        tempStys.Add(new DbObject("menuid", "1021002"));
                        tempStys.Add(new DbObject("code", sellid));
                        stys.Add(tempStys);

                        tempStys = new DbArray();
                        tempStys.Add(new DbObject("menuid", "1021010"));
                        tempStys.Add(new DbObject("code", sellid));
                        stys.Add(tempStys);


                        for (int i = 0; i < stys.Count; i++)
                        {
                            foreach (DbObject objs in bBarcode)
                            {

                                // menuid and code are read back out of the pair by position, [0]
                                // and [1], so the order of the Add calls above matters.
                                var tempobjs = new
                                    {
                                        id = this.self.NewId,
                                        menuid = stys[i][0]["menuid"].ToString(),
                                        code = stys[i][1]["code"].ToString(),
                                        tmid = objs.GetValue("tmid"),
                                        clothingid = objs.GetValue("clothingid"),
                                        clothing_id = objs.GetValue("clothing_id"),
                                        nums = objs.GetValue("nums"),
                                        cr_name = userName,
                                        cr_date = this.self.GetDate,
                                        tom = 0
                                    };

                                info.AddGySellSubFormlist(XDl, tempobjs);
                            }
                        }
                    }
                    
                }

                // Data carries the bill code that GYSellSource shows in its progress record.
                resultEntity.Data = sellcode;
                resultEntity.MessageInfo = "发货单生成成功!";
                resultEntity.Success = true;

                // Commit is the last step; an exception anywhere before it leaves this method
                // without committing.
                db.Commit();
            }


            return resultEntity;
        }
    }
}
