/*
 * Turns pending return rows into negative retail sales documents, each row in its own transaction.
 * GYOutRetailSource loads the pending rows and records log and progress entries. It passes each
 * row's order_key, code and outsetid to OneAdd_GYOutRetail. That method reads the linked return
 * header, style and SKU rows and inserts a retail header with its details. It can reprice the SKU
 * lines from store prices, then recomputes totals, runs the sure and fb postings, marks the source
 * row with the new document code and writes scan records. When a row fails, the loop clears
 * retailid and sets isretail back to 0 on that source row.
 */
using System;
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
    /// Keeps no fields between calls; each method opens its own connection through self, so one
    /// row's transaction never spans another row.
    /// </summary>
    [ApiAttr("管易退货单门店生成负销售单业务处理")]
    public class BLGyOutRetail : BaseBusiness
    {

        /// <summary>
        /// 创建门店退货负销售单
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYOutRetailSource()
        {
            #region V150410默认准备参数
            CloudDataEntity result = new CloudDataEntity();
            DAGyOutRetail gytail = new DAGyOutRetail();
            DALog dal = new DALog();

            // This connection serves only the source query and the failure resets; each document
            // is written on the separate connection and transaction that OneAdd_GYOutRetail opens.
            using (DbBase db = self.GetDbBase())
            {
                DbLog dblog = self.GetDbLog();
                #region 初始化处理需要的数据
                String strTitle = "206负销售单生成-veldaren";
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
                // Count at the end; e.g. 5 rows with one failure give 4 and 1.
                int Count = 0;//需要处理的数据总数量
                int ValidCount = 0;//有效条数
                int InvalidCount = 0;//无效条数
                int WorkCount = 0;//已处理的条数，不含SKU档案处理
                #endregion

                progess = new en_Progress(strProgressID, strTitle, "获取检查开始", 1, 0, 1, "获取检查开始");
                dal.SetProgressState(dblog, progess);

                // A null or empty table skips the loop and goes straight to the summary with Count
                // still 0.
                DataTable dt = gytail.Sel_GYOutRetailSource(db);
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
                        String gyoutsetid = dt.Rows[i]["outsetid"].ToString();
                        #endregion
                        try
                        {
                            // A fresh progress entry per row starts at status 0 with the row's
                            // code; the outcome fields are filled in below before it is saved.
                            progess = new en_Progress(strProgressID, strTitle, "正在生成", Count, WorkCount, 0, "", "", gy_goodsno, "");

                            #region 创建退货负销售单参数
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", gyorder_key);//管易订单编号                       
                            dobj.Set("gy_code", gy_goodsno);//管易订单编号
                            dobj.Set("u_outset_code", gyoutsetid);//志华退货销售单号     
                            #endregion

                            // The call commits or rolls back on its own, so a failure here leaves
                            // earlier rows' documents in place.
                            CloudDataEntity retCde = OneAdd_GYOutRetail(dobj);
                            progess.WorkInfo = retCde.MessageInfo;//将返回结果赋给当前状态
                            progess.ZhxOrder = retCde.Data;//将返回结果赋给当前状态
                            // Status 1 marks success and -1 marks failure; the reset below keys on
                            // this value.
                            progess.NowStatus = retCde.Success ? 1 : -1;//标记当前处理状态,成功
                            if (retCde.Success)
                            {
                                ValidCount++;
                            }
                            else
                            {
                                InvalidCount++;
                                // Only a returned failure calls BackGYRetailState; a thrown
                                // exception skips it and gets only the reset below.
                                BackGYRetailState(gyorder_key, gy_goodsno);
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
                        // Failed rows are reset on the outer connection, so the reset is written
                        // even though the row's own transaction was not committed.
                        if (progess.NowStatus != 1)
                        {
                            DbObject dbobj = new DbObject();
                            dbobj.Set("order_key", gyorder_key);
                            dbobj.Set("gy_code", gy_goodsno);//管易订单编号                       
                            dbobj.Set("retailid", "");
                            dbobj.Set("isretail", "0");
                            gytail.EditGYOutRetailState(db, dbobj);
                        }
                    }
                    // Replaces the last row's entry for the summary; with no rows, the earlier
                    // check entry is reused instead.
                    progess = new en_Progress(strProgressID, strTitle, "同步结束", 1, 1, 1, "", "", "", "");
                }
                #region 处理结束,输出本次同步处理的结果
                // Example: 5 rows with 4 successes and 1 failure give "处理完成,本次共获取5,成功4,失败1".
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
        /// 单条记录一步新增,负销售单生成
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYOutRetail(DbObject dobj)
        {
            #region V150410默认准备参数
            CloudDataEntity result = new CloudDataEntity();
            DAGyOutRetail dagy = new DAGyOutRetail();
            DAGySell dags = new DAGySell();
            // Every insert, update and posting below commits together at the end or not at all;
            // only the scan records are written outside this transaction.
            using (DbBase db = self.GetDbBase())
            {
                db.BeginTransaction();
                #region 初始化变量
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_outset_code = dobj.GetString("u_outset_code");
                #endregion
                #region 检查参数合法性
                // The three values are checked before any read; anything these checks throw
                // reaches the caller's catch without a commit.
                self.CheckStringParams("管易单据order_key", order_key, true, enum_termtype.cep_dll);
                self.CheckStringParams("管易单据gy_code", gy_code, true, enum_termtype.cep_dll);
                self.CheckStringParams("志华退货单u_outset_code", u_outset_code, true, enum_termtype.cep_dll);

                #endregion
                //1:获取调入单表头信息
                DbObject dbgyobj = dagy.Get_u_outindentset(db, dobj);
                // A null or empty header rolls back and returns failure, so no document is
                // created.
                if (dbgyobj != null && dbgyobj.Count > 0)
                {
                    string cr_user = dbgyobj.GetValue("cr_user").ToString();
                    string cr_name = dbgyobj.GetValue("cr_name").ToString();
                    DASystemFormBill SystemFormBill = new DASystemFormBill();
                    string retailid1 = dbgyobj.GetValue("u_outset_id").ToString();
                    // Convert.ToDateTime throws on a value it cannot convert; this set_date drives
                    // the lock-date check and both postings.
                    DateTime set_date = Convert.ToDateTime(dbgyobj.GetValue("set_date"));
                    string retaildepot = dbgyobj.GetString("depot_id");
                    //2:新建通用变量
                    string Retailid = self.NewId;
                    // The id is generated first and passed to GetID for form type F1036; the
                    // returned code, not the id, is what the source row and the caller receive.
                    string retailcode = SystemFormBill.GetID(db, enumFormType.F1036, cr_user, Retailid);
                    // Header values come from the source header, except state 0, the fixed flags,
                    // and get_date, which takes self.GetDate.
                    var u_retail = new
                    {
                        id = Retailid,
                        state = 0,
                        code = retailcode,
                        u_outset_code = u_outset_code,
                        u_outset_id = dbgyobj.GetValue("selltype"),
                        termno = dbgyobj.GetValue("salestype"),
                        outtype = enum_u_retail_d_type.NA,
                        depot_id = dbgyobj.GetString("depot_id"),
                        set_date = dbgyobj.GetValue("set_date"),//订单日期
                        get_date = self.GetDate,
                        comment = dbgyobj.GetValue("comment"),
                        haveplugin = 0,
                        local = 0,
                        cr_date = dbgyobj.GetValue("cr_date"),
                        cr_user = dbgyobj.GetValue("cr_user"),
                        cr_name = dbgyobj.GetValue("cr_name"),
                    };
                    // The header goes in before its details so that they can reference Retailid.
                    dagy.AddSellRetail(db, u_retail);

                    //3:获取调入单款式信息
                    DbObject dbcrit = new DbObject();
                    // Style and SKU rows are looked up by the source header's u_outset_id, not by
                    // the passed u_outset_code.
                    dbcrit.Set("u_outset_id", retailid1);//志华退货单编号
                    DbArray dbgyarystyle = dagy.Get_u_outindentset_style(db, dbcrit);
                    if (dbgyarystyle != null && dbgyarystyle.Count > 0)
                    {
                        // Maps each source style_id to its new style row id so SKU rows can find
                        // their parent via fsid; if two style rows share a style_id, the later id
                        // wins.
                        DbObject dbstyleary = new DbObject();
                        foreach (DbObject dobjone in dbgyarystyle)
                        {
                            string styleid = self.NewId;
                            dbstyleary.Set(dobjone.GetString("style_id"), styleid);
                            // boxid is "L" plus the source boxid left-padded with zeros to five
                            // characters; e.g. 12 gives L00012, while 123456 stays L123456.
                            var u_retailstyle = new
                            {
                                id = styleid,
                                fid = Retailid,
                                boxid = "L" + dobjone.GetString("boxid").PadLeft(5, '0'),
                                styleid = dobjone.GetValue("style_id"),
                                nums = dobjone.GetValue("nums"),
                                j_cost = dobjone.GetValue("j_cost"),
                                j_price = dobjone.GetValue("j_price"),
                                x_price = dobjone.GetValue("x_price"),
                                discount = dobjone.GetValue("discount"),
                                s_price = dobjone.GetValue("s_price"),
                                comment = dobjone.GetValue("comment"),
                            };
                            dagy.Add_u_retailstyle(db, u_retailstyle);
                        }
                        //4:获取调入单SKU信息
                        DbArray dbgyarysku = dagy.Get_u_outindentset_sub(db, dbcrit);
                        // An empty SKU list rolls back the header and style rows already inserted.
                        if (dbgyarysku != null && dbgyarysku.Count > 0)
                        {
                            foreach (DbObject dobjone in dbgyarysku)
                            {
                                // Each SKU row points to the header by Retailid and to its style
                                // by the mapped id; totalmoney is nums times s_price, e.g. 3 ×
                                // 99.50 = 298.50.
                                var u_retailsub = new
                                {
                                    id = self.NewId,
                                    code = Retailid,
                                    fsid = dbstyleary.GetValue(dobjone.GetString("style_id")),
                                    clothing_id = dobjone.GetValue("clothing_id"),
                                    nums = dobjone.GetValue("nums"),
                                    j_cost = dobjone.GetValue("j_cost"),
                                    j_price = dobjone.GetValue("j_price"),
                                    x_price = dobjone.GetValue("x_price"),
                                    cxzk = dobjone.GetValue("discount"),
                                    s_price = dobjone.GetValue("s_price"),
                                    zjg = dobjone.GetValue("s_price"),
                                    totalmoney =Convert.ToDecimal( dobjone.GetValue("nums"))* Convert.ToDecimal(dobjone.GetValue("s_price")),
                                    comment = dobjone.GetValue("comment"),
                                    cyxz = -2
                                };
                                dagy.Add_u_retailsub(db, u_retailsub);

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

                    #region V150110 退货单价格逻辑修改(检测是不是销售系统)
                    #region V150702 销售经理更改退货单价格修改
                    // Repricing runs before the totals and the posting, so both use the new prices.
                    // Any exception here is swallowed and the order still commits with its
                    // original prices.
                    try
                    {
                        // Repricing happens only when system parameter P1022011 is true; otherwise
                        // the source prices stay.
                        if (self.SystemParams.GetBoolean("P1022011"))//退货前取门店价格
                        {
                            //2：查找销售单款式,然后找查对应门店辅助价格
                            DbArray dbat = dagy.GetRetailSub(db, u_retail.id);
                            // The SKU rows are read back inside the same transaction, so they
                            // include the rows just inserted.
                            if (dbat != null && dbat.Count > 0)
                            {
                                foreach (var itemEntity in dbat)
                                {
                                    DbObject dbcostxs = dagy.QueryXs(db, itemEntity.GetString("style_id"));
                                    string costxs = "0";
                                    // Without a coefficient row costxs stays "0" and zjjg becomes
                                    // 0; e.g. j_cost 50 with costxs 1.2 gives zjjg 60.
                                    if (dbcostxs.Count > 0)
                                    {
                                        costxs = dbcostxs.GetString("costxs");
                                    }
                                    // decimal.Parse throws on empty or non-numeric text; since the
                                    // catch wraps the whole loop, that stops repricing of later
                                    // rows, while edits already made stay in the transaction.
                                    decimal zjjg1 = decimal.Parse(itemEntity.GetString("j_cost")) * decimal.Parse(costxs);

                                    DbObject dbo = dagy.getStylecolorTjPricejg(db, retaildepot, itemEntity.GetString("style_id"), itemEntity.GetString("color_id"));
                                    // Only SKU rows with a store price for this depot, style and
                                    // color are changed; the others keep their source s_price and
                                    // totalmoney.
                                    if (dbo.Count > 0)
                                    {
                                        decimal styletjprice = dbo.GetDecimal("s_price");

                                        //5:修改价格
                                        dagy.EditRetailSub(db, new { zjjg = zjjg1, s_price = styletjprice, totalmoney = decimal.Parse(itemEntity.GetString("nums")) * styletjprice }, new { code = u_retail.id, clothing_id = itemEntity.GetString("clothing_id") });
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                    #endregion
                    #endregion
                    // Recomputes the header totals from the current SKU rows of Retailid.
                    dagy.Update_u_retail_Summany(db, Retailid);
                    #region 审核与登账
                    var cep = new CloudParamEntity();
                    cep.UserId = cr_user;
                    cep.UserName = cr_name;
                    cep.Set("id", Retailid, CloudDataType.system_string);
                    var blfck = new BLFormCheckCommon(cep);
                    // Checks the lock date for the store depot and set_date; anything thrown here
                    // leaves the transaction uncommitted and reaches the caller's catch.
                    blfck.CheckLockzmDate(db, retaildepot, set_date);
                    var blsure = new BLFormSureDomain(cep, db);

                    // "sure" runs before "fb", each through a new BLFormSureDomain on the same
                    // connection, so both postings belong to this transaction.
                    blsure.ChkSureRetail(EnumFormSureType.sure, Retailid, set_date, "管易退货销售单自动审核");

                    blsure = new BLFormSureDomain(cep, db);
                    blsure.ChkSureRetail(EnumFormSureType.fb, Retailid, set_date, "管易退货销售单自动登帐");

                    #endregion

                    DbObject dbgystate = new DbObject();
                    dbgystate.Set("order_key", order_key);
                    dbgystate.Set("gy_code", gy_code);
                    dbgystate.Set("retailid", retailcode);
                    dbgystate.Set("isretail", "1");
                    // Stores the document code and isretail 1 inside the transaction, so the mark
                    // commits together with the document.
                    dagy.EditGYOutRetailState(db, dbgystate);
                    #region 写入扫码记录
                    // Scan records are looked up by order_key alone; if none are found, none are
                    // written.
                    var entityArySub = dags.GetGySellSubUniqueOld(db, order_key);
                    if (entityArySub != null && entityArySub.Count > 0)
                    {
                        // These inserts use their own label connection outside the transaction
                        // begun on db, and they run before db.Commit.
                        using (DbLabel dllabel = self.GetDbLabel())
                        {
                            foreach (var itemEntity in entityArySub)
                            {
                                // One record per returned row, with Retailid as termno and the
                                // fixed code 2001001.
                                var entityD = new
                                {
                                    id = self.NewId,
                                    code = 2001001,
                                    termno = Retailid,
                                    tmid = itemEntity.GetValue("tmid"),
                                    clothingid = itemEntity.GetValue("clothingid"),
                                    clothingcode = itemEntity.GetValue("clothing_id"),
                                    nums = itemEntity.GetValue("nums"),
                                    cr_user = cr_name,
                                    cr_date = self.GetDate,
                                    sendcode = 0,
                                };
                                dags.AddGySellSubFormlist(dllabel, entityD);
                            }
                        }
                    }
                    #endregion

                    // The loop stores this code on the row's progress entry.
                    result.Data = retailcode;
                    result.MessageInfo = "退货销售单生成成功!";
                    result.Success = true;
                    // Commit comes only after every step above has finished without returning or
                    // throwing.
                    db.Commit();
                }
                else
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在!";
                    db.Rollback();
                    return result;
                }
            }
            #endregion
            return result;
        }
        /// <summary>
        /// 管易负销售单修改状态为0
        /// </summary>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        private void BackGYRetailState(string order_key, string gy_code)
        {
            DAGyOutRetail dagy = new DAGyOutRetail();
            // Uses its own connection with no transaction, so the change is written regardless of
            // the row's rollback; order_key and gy_code alone identify the row.
            using (DbBase db = self.GetDbBase())
            {
                DbObject dbgystate = new DbObject();
                dbgystate.Set("order_key", order_key);
                dbgystate.Set("gy_code", gy_code);

                dagy.BackGYRetailState(db, dbgystate);
            }
        }

    }
}
