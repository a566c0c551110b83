/*
 * Turns pending return rows into a pair of transfer documents, an outindentset followed by an
 * outindent, each row in its own transaction. GYOutindentSource loads the pending rows, tracks log
 * and progress entries, and passes each row's keys to OneAdd_GyOutindent along with the
 * Post_feeCheck and SellSureDate run parameters. That method builds the outindentset header,
 * styles and SKU lines from the source, writes its totals and posts it. It then builds the
 * outindent from the posted header, links the two, posts it, marks the source row with both codes
 * and writes scan records for each document. Failed rows are reset by the loop unless the returned
 * message says the row was missing or already generated.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// Keeps no fields between calls; the run-level parameters are read through self.Get for each
    /// row.
    /// </summary>
    [ApiAttr("管易退货单生成F100退货单业务处理")]
    public class BLGyOutindent_LORMEDEX : BaseBusiness
    {
        /// <summary>
        /// 管易退货单获取处理
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYOutindentSource()
        {
            #region V150410默认准备参数
            CloudDataEntity result = new CloudDataEntity();
            DAGyOutindent_LORMEDEX gy = new DAGyOutindent_LORMEDEX();
            DALog dal = new DALog();

            // This connection serves only the source query and the resets; each row's documents
            // are written on the connection OneAdd_GyOutindent opens.
            using (DbBase db = self.GetDbBase())
            {
                DbLog dblog = self.GetDbLog();
                #region 初始化处理需要的数据
                String strTitle = "205退货单生成-veldaren";
                // ProgressID keys every log and progress entry written during this run.
                String strProgressID = self.Get("ProgressID").Value;//日志文件序号
                #endregion
                //写入当前开始执行日志
                en_LogMessage logmessage = new en_LogMessage(strTitle, strProgressID, strTitle, 1, "开始处理");
                dal.SetLogMessage(dblog, logmessage);

                // 取得所有的资料
                en_Progress progess;
                #region 初始化变量
                // Each row adds exactly one to ValidCount or InvalidCount, so the two add up to
                // Count at the end; e.g. 6 rows with two failures give 4 and 2.
                int Count = 0;//需要处理的数据总数量
                int ValidCount = 0;//有效条数
                int InvalidCount = 0;//无效条数
                int WorkCount = 0;//已处理的条数，不含SKU档案处理
                #endregion

                progess = new en_Progress(strProgressID, strTitle, "获取检查开始", 1, 0, 1, "获取检查开始");
                dal.SetProgressState(dblog, progess);

                // A null or empty table skips the loop and leaves Count at 0 for the summary.
                DataTable dt = gy.Sel_GYOutindentSource(db);
                if (dt != null && dt.Rows.Count > 0)//管易订单信息
                {
                    Count = dt.Rows.Count;
                    progess = new en_Progress(strProgressID, strTitle, "获取数据开始", Count, 1, 1, "已获取:" + Count.ToString() + "条数据,批量处理中...");
                    dal.SetProgressState(dblog, progess);

                    for (int i = 0; i < dt.Rows.Count; i++)//循环管易订单
                    {
                        WorkCount = i + 1;
                        #region 初始化循环值
                        String gyorder_key = dt.Rows[i]["order_key"].ToString();
                        String gy_goodsno = dt.Rows[i]["code"].ToString();

                        #endregion
                        try
                        {
                            // A fresh progress entry per row starts at status 0 with the row's
                            // code; the outcome fields are filled in before it is saved.
                            progess = new en_Progress(strProgressID, strTitle, "正在生成", Count, WorkCount, 0, "", "", gy_goodsno, "");

                            #region 创建调入单参数
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", gyorder_key);//管易订单编号                       
                            dobj.Set("gy_code", gy_goodsno);//管易订单编号     
                            // Both run parameters are parsed again for every row; a non-numeric
                            // value throws inside the try and counts that row as invalid.
                            dobj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));//
                            dobj.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));//登帐日使用日期:0订单日期 1发货日期

                            // isout is fixed at 10 for the header lookup; a successful row is
                            // later written back with isout 1 and a reset row with 0.
                            dobj.Set("isout", 10);

                            #endregion

                            // The call commits or rolls back on its own, so earlier rows'
                            // documents stay in place when this one fails.
                            CloudDataEntity retCde = OneAdd_GyOutindent(dobj);
                            progess.WorkInfo = retCde.MessageInfo;//将返回结果赋给当前状态
                            progess.ZhxOrder = retCde.Data;//将返回结果赋给当前状态
                            // Status 1 marks success and -1 marks failure; the reset below keys on
                            // this value and on WorkInfo.
                            progess.NowStatus = retCde.Success ? 1 : -1;//标记当前处理状态,成功
                            if (retCde.Success)
                            {
                                ValidCount++;
                            }
                            else
                            {
                                // Unlike the retail variant, a returned failure makes no separate
                                // state call here; the reset below covers it.
                                InvalidCount++;
                            }

                        }
                        catch (Exception ex)
                        {
                            progess.NowStatus = -1;
                            progess.WorkInfo = "生成出错:" + ex.Message;
                            InvalidCount++;
                        }
                        // The row's progress is saved whether it succeeded, failed or threw.
                        dal.SetProgressState(dblog, progess);
                        // Any row not marked 1, whether it returned failure or threw, is reset (unless it was not found or already generated) to
                        // isout 0 with empty document codes, so a later run can pick it up again.
                        if (progess.NowStatus != 1 && progess.WorkInfo != "单据不存在或已生成!")
                        {
                            // Clears both document codes together with isout, so a reset row
                            // carries no outsetid or outgetid.
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", gyorder_key);//管易订单编号                       
                            dobj.Set("gy_code", gy_goodsno);//管易订单编号     
                            dobj.Set("outsetid", "");
                            dobj.Set("outgetid", "");
                            dobj.Set("isout", "0");
                            // Written on the outer connection, outside the row's own transaction,
                            // so it stands although that transaction was not committed.
                            gy.EditGYOutindentState(db, dobj);

                        }
                    }
                    // Replaces the last row's entry for the summary; with no rows, the earlier
                    // check entry is reused instead.
                    progess = new en_Progress(strProgressID, strTitle, "同步结束", 1, 1, 1, "", "", "", "");
                }
                #region 处理结束,输出本次同步处理的结果
                // Example: 6 rows with 4 successes and 2 failures give "处理完成,本次共获取6,成功4,失败2".
                if (Count == 0)
                    progess.WorkInfo = "处理结束：未检测到任何有效数据";
                else
                    progess.WorkInfo = "处理完成,本次共获取" + Count.ToString()
                        + ",成功" + ValidCount.ToString() + ",失败" + InvalidCount.ToString();
                #endregion
                #region 写入当前日志信息
                //日志信息中的处理状态为  0 未开始，1 已开始，2 处理完成
                logmessage.workState = 1;
                // The log entry gets the summary text while its workState stays 1.
                logmessage.workMessage = progess.WorkInfo;
                dal.SetLogMessage(dblog, logmessage);
                dal.SetProgressState(dblog, progess);

                #endregion

                //建立返回值
                result.Success = true;
                result.MessageInfo = "处理完成!";
                // Success is set true whatever the row outcomes, so callers learn of failed rows
                // only from RecordCount.
                result.RecordCount = InvalidCount;//存储无效记录的数量，用于判断是否有无效滴记录存在
                result.Value = progess.WorkInfo;
            }

            #endregion
            return result;
        }

        /// <summary>
        /// 单条记录一步新增,管易订单生成调入单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GyOutindent(DbObject dobj)
        {
            #region V150410默认准备参数
            CloudDataEntity result = new CloudDataEntity();
            DAGyOutindent_LORMEDEX dagy = new DAGyOutindent_LORMEDEX();
            DAGySell dags = new DAGySell();
            using (DbBase db = self.GetDbBase())
            {
                // Every insert, update and posting below commits together at the end or not at
                // all; only the scan records are written outside this transaction.
                db.BeginTransaction();
                #region 初始化变量
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                // The values were stored as ints and are read back through GetString, then
                // converted again.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int isout = Convert.ToInt32(dobj.GetString("isout"));
                #endregion
                #region 检查参数合法性
                self.CheckStringParams("管易单据order_key", order_key, true, enum_termtype.cep_dll);
                self.CheckStringParams("管易单据gy_code", gy_code, true, enum_termtype.cep_dll);
                // Anything these checks throw reaches the caller's catch without a commit.
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, enum_termtype.cep_dll);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, enum_termtype.cep_dll);

                #endregion
                //1:获取调入单表头信息
                DbObject dbgyobj = dagy.GetGYOutindent(db, order_key, gy_code, isout);
                // The header is found by order_key, gy_code and isout; a null or empty result
                // rolls back and returns the message the caller matches to skip its reset.
                if (dbgyobj != null && dbgyobj.Count > 0)
                {
                    // A missing or empty cr_user rolls back before anything is inserted, since the
                    // user is needed for the document codes and postings.
                    if (dbgyobj.GetValue("cr_user") == null || string.IsNullOrEmpty(dbgyobj.GetValue("cr_user").ToString()))
                    {
                        result.Success = false;
                        result.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                        db.Rollback();
                        return result;
                    }

                    DASystemFormBill SystemFormBill = new DASystemFormBill();
                    string cr_user = dbgyobj.GetValue("cr_user").ToString();
                    string cr_name = dbgyobj.GetValue("cr_name").ToString();
                    //2.1:创建调入单数据
                    string outsetid = self.NewId;
                    // The code for form type F1020 is derived from the new id and cr_user; it is
                    // later stored as the source row's outsetid and returned to the caller.
                    string outsetcode = SystemFormBill.GetID(db, enumFormType.F1020, cr_user, outsetid);
                    DateTime set_date = Convert.ToDateTime(dbgyobj.GetValue("set_date"));
                    string setdepot = dbgyobj.GetString("setdepot_id");
                    // setdepot drives the lock-date check for the outindentset, and depot drives
                    // the one for the outindent.
                    string depot = dbgyobj.GetString("depot_id");

                    // Most fields come from the source header; get_date is taken from the source
                    // while handtime is self.GetDate.
                    var outset = new
                    {
                        id = outsetid,
                        state = 0,
                        code = outsetcode,
                        bill = dbgyobj.GetValue("bill"),//订单日期
                        selltype = dbgyobj.GetValue("selltype"),
                        salestype = dbgyobj.GetValue("salestype"),
                        outtype = enum_u_outindentset_d_type.NA,
                        setmerchant_id = dbgyobj.GetString("setmerchant_id"),
                        setdepot_id = dbgyobj.GetString("setdepot_id"),
                        depot_id = dbgyobj.GetString("depot_id"),
                        merchant_id = dbgyobj.GetString("merchant_id"),
                        set_date = dbgyobj.GetValue("set_date"),//订单日期
                        get_date = dbgyobj.GetValue("get_date"),//订单日期
                        handtime = self.GetDate,
                        comment = dbgyobj.GetValue("comment"),
                        sendcode = 0,
                        local = 0,
                        zqsfh = 0,
                        cr_date = dbgyobj.GetValue("cr_date"),//订单日期
                        cr_user = cr_user,
                        cr_name = cr_name,
                    };
                    // The header goes in before its details so that they can reference outsetid.
                    dagy.AddGYOutindent(db, outset);

                    //3.1:创建调入单款式数据
                    DbArray dbgyarystyle = dagy.GetGYOutindentStyle(db, order_key, gy_code, Post_feeCheck);
                    // Style and SKU rows are looked up by order_key, gy_code and Post_feeCheck,
                    // not through the new header.
                    if (dbgyarystyle != null && dbgyarystyle.Count > 0)
                    {
                        // Maps each source style_id to its new style row id for the SKU rows'
                        // fsid; if two style rows share a style_id, the later id wins.
                        DbObject dbstyleary = new DbObject();
                        foreach (DbObject dobjone in dbgyarystyle)
                        {
                            string styleid = self.NewId;
                            dbstyleary.Set(dobjone.GetString("style_id"), styleid);
                            // boxid is "L" plus the source boxid left-padded with zeros to five
                            // characters, e.g. 7 becomes L00007.
                            var outstyle = new
                            {
                                id = styleid,
                                code = outsetid,
                                boxid = "L" + dobjone.GetString("boxid").PadLeft(5, '0'),
                                style_id = dobjone.GetValue("style_id"),
                                nums = dobjone.GetValue("nums"),
                                j_cost = dobjone.GetValue("j_cost"),
                                j_price = dobjone.GetValue("j_price"),
                                x_price = dobjone.GetValue("x_price"),
                                discount = dobjone.GetValue("discount"),
                                s_price = dobjone.GetValue("s_price"),
                                comment = dobjone.GetValue("comment"),

                            };
                            dagy.AddGYOutindentStyle(db, outstyle);
                        }
                        //4.1:创建调入单Sku数据
                        DbArray dbgyarysku = dagy.GetGYOutindentSku(db, order_key, gy_code, Post_feeCheck);
                        // An empty SKU list rolls back the header and style rows already inserted.
                        if (dbgyarysku != null && dbgyarysku.Count > 0)
                        {
                            foreach (DbObject dobjone in dbgyarysku)
                            {
                                // Links to the header through code = outsetid and to its style
                                // through the mapped fsid; unlike the retail variant, no line
                                // total is computed here.
                                var outsub = new
                                {
                                    id = self.NewId,
                                    code = outsetid,
                                    fsid = dbstyleary.GetValue(dobjone.GetString("style_id")),
                                    clothing_id = dobjone.GetValue("clothing_id"),
                                    nums = dobjone.GetValue("nums"),
                                    j_cost = dobjone.GetValue("j_cost"),
                                    j_price = dobjone.GetValue("j_price"),
                                    x_price = dobjone.GetValue("x_price"),
                                    discount = dobjone.GetValue("discount"),
                                    s_price = dobjone.GetValue("s_price"),
                                    comment = dobjone.GetValue("comment"),


                                };
                                dagy.AddGYOutindentSub(db, outsub);
                            }
                        }
                        else
                        {
                            result.Success = false;
                            result.MessageInfo = "单据SKU明细不存在!";
                            db.Rollback();
                            return result;
                        }
                    }
                    else
                    {
                        result.Success = false;
                        result.MessageInfo = "单据款式明细不存在!";
                        db.Rollback();
                        return result;
                    }

                    // Totals are summed from the inserted rows and written to the header before
                    // posting; the outindent below copies them from the read-back header, so this
                    // step must come first.
                    DbObject dbdscount = dagy.GetGYOutindentSummany(db, outsetid);
                    var dbt = new
                    {
                        znums = dbdscount.GetValue("znums"),
                        spsums = dbdscount.GetValue("spsums"),
                        jcsums = dbdscount.GetValue("jcsums"),
                        xpsums = dbdscount.GetValue("xpsums"),
                        jpsums = dbdscount.GetValue("jpsums"),
                    };
                    dagy.UpdateGySummany(db, dbt, outsetid);//修改

                    #region 调入单审核与登账
                    var cep = new CloudParamEntity();
                    cep.UserId = cr_user;
                    cep.UserName = cr_name;
                    cep.Set("id", outsetid, CloudDataType.system_string);
                    BLFormCheckCommon blfck = new BLFormCheckCommon(cep);
                    // Checks the lock date for setdepot and set_date; anything thrown here leaves
                    // the transaction uncommitted and reaches the caller's catch.
                    blfck.CheckLockzmDate(db, setdepot, set_date);
                    BLFormSureDomain blsure = new BLFormSureDomain(cep, db);
                    // "sure" runs before "fb", each through a new BLFormSureDomain on the same
                    // connection, so both postings belong to this transaction.
                    blsure.ChkSureOutIndentSet(EnumFormSureType.sure, outsetid, set_date, "管易退货发货单自动审核");
                    blsure = new BLFormSureDomain(cep, db);
                    blsure.ChkSureOutIndentSet(EnumFormSureType.fb, outsetid, set_date, "管易退货发货单自动登帐");
                    #endregion

                    #region 创建发货单
                    // Reads back the posted outindentset inside the transaction; the outindent
                    // takes its bill, dates, parties and totals from this row.
                    DbObject dboutsetid = dagy.getOutindentset(db, outsetid);
                    var outid = self.NewId;
                    // The outindent gets its own id and a code for form type F1021.
                    string outcode = SystemFormBill.GetID(db, enumFormType.F1021, cr_user, outid);

                    // Party fields cross over: setdepot takes setmerchant_id, setshop takes
                    // setdepot_id, depot takes merchant_id and shop takes depot_id; foldid and
                    // termno point back to the outindentset's id and code.
                    var outget = new
                    {
                        id = outid,
                        state = 0,
                        code = outcode,
                        bill = dboutsetid.GetValue("bill"),
                        foldid = dboutsetid.GetValue("id"),
                        termno = dboutsetid.GetValue("code"),
                        outtype = enum_u_outindent_d_type.NA,
                        setdepot = dboutsetid.GetString("setmerchant_id"),
                        setshop = dboutsetid.GetString("setdepot_id"),
                        depot = dboutsetid.GetString("merchant_id"),
                        shop = dboutsetid.GetString("depot_id"),
                        set_date = dboutsetid.GetValue("set_date"),
                        get_date = dboutsetid.GetValue("get_date"),
                        handtime = self.GetDate,
                        comment = dboutsetid.GetValue("comment"),
                        salerid = dboutsetid.GetValue("selltype"),
                        salestype = dboutsetid.GetValue("salestype"),
                        sendcode = 0,
                        local = 0,
                        cr_date = self.GetDate,
                        cr_user = cr_user,
                        cr_name = cr_name,
                        znums = dboutsetid.GetValue("znums"),
                        spsums = dboutsetid.GetValue("spsums"),
                        jcsums = dboutsetid.GetValue("jcsums"),
                        xpsums = dboutsetid.GetValue("xpsums"),
                        jpsums = dboutsetid.GetValue("jpsums"),
                    };
                    // Inserted directly into table u_outindent through self.TableInsert rather
                    // than through the data-access class.
                    self.TableInsert(db, "u_outindent", outget);

                    // Gets both ids once the outindent exists and before it is posted.
                    dagy.SetOutindentsetSub(db, outsetid, outid);
                    #endregion

                    cep = new CloudParamEntity();
                    cep.UserId = cr_user;
                    cep.UserName = cr_name;
                    cep.Set("id", outid, CloudDataType.system_string);
                    blfck = new BLFormCheckCommon(cep);
                    // The lock-date check here uses depot, the depot_id read from the source
                    // header.
                    blfck.CheckLockzmDate(db, depot, set_date);
                    blsure = new BLFormSureDomain(cep, db);
                    // Posts the outindent the same way, "sure" then "fb" on the shared connection.
                    blsure.ChkSureOutIndent(EnumFormSureType.sure, outid, set_date, "管易退货收货单自动审核");
                    blsure = new BLFormSureDomain(cep, db);
                    blsure.ChkSureOutIndent(EnumFormSureType.fb, outid, set_date, "管易退货收货单自动登帐");

                    DbObject dbgystate = new DbObject();
                    dbgystate.Set("order_key", order_key);
                    dbgystate.Set("gy_code", gy_code);
                    dbgystate.Set("outsetid", outsetcode);
                    dbgystate.Set("outgetid", outcode);
                    dbgystate.Set("isout", "1");
                    // Stores both document codes, not ids, with isout 1 inside the transaction, so
                    // the mark commits together with the documents.
                    dagy.EditGYOutindentState(db, dbgystate);
                    #region 写入SKU扫码记录
                    // Scan records are looked up by order_key alone; if none are found, none are
                    // written.
                    DbArray dbt1 = dags.GetGySellSubUniqueOld(db, order_key);
                    if (dbt1 != null && dbt1.Count > 0)
                    {
                        // These rows are written through a separate label connection, not the main
                        // transaction, so they are written only after the steps that can fail.
                        using (DbLabel dllabel = self.GetDbLabel())
                        {
                            // Two pairs of menu id and document id; each scan row is written once
                            // per pair, so n rows give 2n records, first tagged with outsetid and
                            // then with outid.
                            var formellIn = new List<DbArray>();
                            DbArray ary = new DbArray();
                            ary.Add(new DbObject("menuid", "1023004"));
                            ary.Add(new DbObject("code", outsetid));
                            formellIn.Add(ary);

                            ary = new DbArray();
                            ary.Add(new DbObject("menuid", "1023005"));
                            ary.Add(new DbObject("code", outid));
                            formellIn.Add(ary);

                            for (int j = 0; j < formellIn.Count; j++)
                            {
                                foreach (var itemdbt in dbt1)
                                {
                                    // formellIn[j][0] holds the menuid object and [1] the code
                                    // object, so the order of the two Add calls above matters.
                                    var entityD = new
                                    {
                                        id = self.NewId,
                                        code = (formellIn[j][0]["menuid"]).ToString(),
                                        termno = (formellIn[j][1]["code"]).ToString(),
                                        tmid = itemdbt.GetValue("tmid"),
                                        clothingid = itemdbt.GetValue("clothingid"),
                                        clothingcode = itemdbt.GetValue("clothing_id"),
                                        nums = itemdbt.GetValue("nums"),
                                        cr_user = cr_name,
                                        cr_date = self.GetDate,
                                        sendcode = 0,
                                    };
                                    dags.AddGySellSubFormlist(dllabel, entityD);
                                }
                            }
                        }
                    }
                    #endregion

                    // The loop stores this code on the row's progress entry.
                    result.Data = outsetcode;
                    result.MessageInfo = "退货单生成成功!";
                    result.Success = true;
                    // Commit comes only after every step above has finished without returning or
                    // throwing.
                    db.Commit();
                }
                else
                {
                    result.Success = false;
                    // The loop compares this exact text to skip its reset, so changing the wording
                    // changes which rows get reset.
                    result.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return result;
                }
            }
            #endregion
            return result;
        }

    }
}
