/*
 * Turns pending return rows from a source table into two linked documents each: a return dispatch
 * document and a return receipt document. GYOutindentSource reads the pending rows and calls
 * OneAdd_GyOutindent once per row. It writes progress and a final log entry through DALog.
 * OneAdd_GyOutindent opens its own connection and transaction. It builds the dispatch header,
 * style lines, SKU lines and totals, then audits and posts the dispatch. It then builds, audits
 * and posts the receipt from the dispatch and marks the source row as done. Rows that fail are
 * reset by the caller so that a later run retries them.
 */
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using CALNOTO.GyDataSync.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// 管易退货单生成F100退货单业务处理
    /// </summary>
    [ApiAttr("管易退货单生成F100退货单业务处理")]
    public class BLGyOutindent_LORRATEC : BaseBusiness
    {
        /// <summary>
        /// 管易退货单生成
        /// </summary>
        public CloudDataEntity GYOutindentSource()
        {
            // Runs one batch in which each pending row is handled on its own, so one failing row
            // does not stop the others. The returned entity always reports Success. RecordCount
            // holds the number of failed rows and Value holds the summary text. For example, 5
            // rows with 3 successes give "处理完成,本次共获取5,成功3,失败2" and RecordCount 2.
            CloudDataEntity result = new CloudDataEntity();

            DAGyOutindent_LORRATEC da = new DAGyOutindent_LORRATEC();
            DALog daLog = new DALog();
            using (DbBase db = base.self.GetDbBase())
            {
                DbLog DBLOG = self.GetDbLog();
                string workName = "205退货单生成-远帆";
                // The ProgressID parameter ties every log message and progress update of this run
                // to one caller-supplied id. Each row's progress entry reuses the same id.
                string StatusUid = self.Get("ProgressID").Value;
                string logMsgid = workName;
                en_LogMessage model = new en_LogMessage(logMsgid, StatusUid, workName, 1, "开始处理");
                en_Progress tempStatus = new DataAccess.en_Progress(StatusUid, workName, "获取检查开始", 1, 0, 1, "获取检查开始");
                daLog.SetLogMessage(DBLOG, model);
                daLog.SetProgressState(DBLOG, tempStatus);

                int nums = 0, success = 0, fail = 0, index = 0;
                // These rows drive the loop; only their order_key and code columns are read.
                DataTable dt = da.Sel_GYOutindentSource(db);
                if (dt != null && dt.Rows.Count > 0)
                {
                    nums = dt.Rows.Count;
                    tempStatus = new en_Progress(StatusUid, workName, "获取数据开始", nums, 1, 1, "已获取:" + nums + "条数据,批量处理中...");
                    daLog.SetProgressState(DBLOG, tempStatus);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        index = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();//原始订单号
                        string gy_code = dt.Rows[i]["code"].ToString(); //对方code
                        try
                        {
                            // A fresh progress object is made for each row, so the catch block and
                            // the reset check below read this row's status and not the previous
                            // row's.
                            tempStatus = new en_Progress(StatusUid, workName, "正在生成",
                            nums, index, 0, "", "", gy_code, "");
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);//原始订单号[gy_same_sell]
                            dobj.Set("gy_code", gy_code);
                            // Post_feeCheck and SellSureDate come from the call parameters and are
                            // the same for every row. Convert.ToInt32 throws on a non-numeric
                            // value, and the catch below turns that into a failed row.
                            dobj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            dobj.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            // The value 10 is passed through to the header lookup in
                            // OneAdd_GyOutindent as its isout filter.
                            dobj.Set("isout", 10);

                            // OneAdd_GyOutindent uses its own connection and transaction, so it
                            // commits independently of db here.
                            CloudDataEntity CDEOut = OneAdd_GyOutindent(dobj);
                            // Data and MessageInfo are copied even on failure; OneAdd_GyOutindent
                            // sets Data only on its success path.
                            tempStatus.WorkInfo = CDEOut.MessageInfo;
                            tempStatus.ZhxOrder = CDEOut.Data;
                            tempStatus.NowStatus = (CDEOut.Success ? 1 : -1);
                            if (CDEOut.Success)
                            {
                                success++;
                            }
                            else
                            {
                                fail++;
                            }

                        }
                        catch (Exception e)
                        {
                            // An exception thrown inside OneAdd_GyOutindent lands here. Its
                            // message is recorded with a prefix and the row counts as failed.
                            tempStatus.NowStatus = -1;
                            tempStatus.WorkInfo = "生成出错:" + e.Message;
                            fail++;
                        }
                        daLog.SetProgressState(DBLOG, tempStatus);
                        // Any row that did not end with status 1, other than one not found or already generated, is reset to isout = "0" with
                        // empty document codes. This covers a thrown exception as well as a
                        // returned failure, so the order is picked up again on the next run.
                        if (tempStatus.NowStatus != 1 && tempStatus.WorkInfo != "单据不存在或已生成!")
                        {
                            DbObject po = new DbObject();
                            po.Set("order_key", order_key);//原始订单号[gy_same_sell]
                            po.Set("gy_code", gy_code);
                            po.Set("outsetid", "");
                            po.Set("outgetid", "");
                            po.Set("isout", "0");
                            // This update goes through the outer connection, outside
                            // OneAdd_GyOutindent's transaction.
                            da.EditGYOutindentState(db, po);
                        }
                        //循环结束
                    }
                    // After the loop, the last row's progress object is replaced by a completion
                    // record, so the final WorkInfo set below lands on it.
                    tempStatus = new en_Progress(StatusUid, workName, "同步结束",
                            1, 1, 1, ""
                            , "", "", "");
                }
                // With no rows, tempStatus is still the initial "获取检查开始" object, and the no-data
                // message is written onto it.
                if (nums == 0)
                {
                    tempStatus.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    tempStatus.WorkInfo = "处理完成,本次共获取" + nums + ",成功" + success + ",失败" + fail;
                }
                // workState is set to 1 whether or not any row failed; failures show only in the
                // counts inside the message.
                model.workState = 1;
                model.workMessage = tempStatus.WorkInfo;
                daLog.SetLogMessage(DBLOG, model);
                daLog.SetProgressState(DBLOG, tempStatus);
                result.Success = true;
                result.MessageInfo = "处理完成!";
                result.RecordCount = fail;
                result.Value = tempStatus.WorkInfo;
            }




            return result;
        }





        /// <summary>
        /// Creates, audits and posts one return dispatch document and one return receipt document
        /// for a single source order in one transaction, then marks the source row with both codes.
        /// Each expected failure rolls back and returns Success false with a message. On success,
        /// Data holds the dispatch code.
        /// </summary>
        private CloudDataEntity OneAdd_GyOutindent(DbObject dobj)
        {
            CloudDataEntity result = new CloudDataEntity();
            DAGyOutindent_LORRATEC da = new DAGyOutindent_LORRATEC();
            DAGySell daSell = new DAGySell();
            using (DbBase db = base.self.GetDbBase())
            {

                // Everything up to Commit runs in this transaction. Each early return calls
                // Rollback first, so a header inserted before a missing-detail check is undone.
                db.BeginTransaction();
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                // The caller stored these values as ints; they are read back as strings and
                // converted again.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int isout = Convert.ToInt32(dobj.GetString("isout"));

                base.self.CheckStringParams("管易单据order_key", order_key);
                base.self.CheckStringParams("管易单据gy_code", gy_code);
                base.self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck);
                base.self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate);

                // The lookup filters by order_key, gy_code and the caller's isout value. No row
                // means there is nothing to do, and the caller does not reset such rows.
                DbObject dataHead = da.GetGYOutindent(db, order_key, gy_code, isout);
                if (dataHead == null || dataHead.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = ("单据不存在或已生成!");
                    db.Rollback();
                    return result;
                }

                // cr_user becomes the creating user of both documents and the user for their audit
                // and posting, so it is required.
                if (dataHead.GetValue("cr_user") == null || string.IsNullOrEmpty(dataHead.GetValue("cr_user").ToString()))
                {
                    result.Success = false;
                    result.MessageInfo = ("远帆用户编号未设置,请检查配置文件!");
                    db.Rollback();
                    return result;
                }

                DASystemFormBill daBill = new DASystemFormBill();
                string crUid = dataHead.GetValue("cr_user").ToString();
                string crUname = dataHead.GetValue("cr_name").ToString();
                #region 生成销售单
                string hId = self.NewId;
                // The code comes from the numbering for the dispatch form type under crUid, keyed
                // by the new id hId.
                string hCode = daBill.GetID(db, EnumFormType.钢易退货发货单, crUid, hId);
                // set_date is the date for the lock-date checks and for the audit and posting of
                // both documents.
                DateTime HsureDate = Convert.ToDateTime(dataHead.GetValue("set_date"));
                // HmId (setdepot_id) is checked against the lock date for the dispatch document,
                // and LmId (depot_id) for the receipt.
                string HmId = dataHead.GetString("setdepot_id");
                string LmId = dataHead.GetString("depot_id");
                new_u_outindent_set HModel = new new_u_outindent_set(hId,
                       0, hCode,
                        dataHead.GetValue("bill"),
                        dataHead.GetValue("selltype"),
                        dataHead.GetValue("salestype"),
                        enum_u_outindentset_d_type.钢易退货单, dataHead.GetString("setmerchant_id"),
                        dataHead.GetString("setdepot_id"), dataHead.GetString("depot_id"),
                        dataHead.GetString("merchant_id"), dataHead.GetValue("set_date"),
                        dataHead.GetValue("get_date"), self.GetDate, dataHead.GetValue("comment"), 0, 0, 0, dataHead.GetValue("cr_date"), crUid, crUname
                    );
                da.AddGYOutindent(db, HModel);
                //添加款式清单
                DbArray dalist = da.GetGYOutindentStyle(db, order_key, gy_code, Post_feeCheck);
                if (dalist == null || dalist.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return result;
                }
                DbObject stylelist = new DbObject();
                foreach (DbObject _base in dalist)
                {
                    string skId = self.NewId;
                    // stylelist maps each style_id to the id of its new style line, so the SKU
                    // lines below can point at their parent.
                    stylelist.Set(_base.GetString("style_id"), skId);

                    // The line label is "L" plus boxid left-padded with zeros to five characters.
                    // For example, boxid "12" gives "L00012"; a boxid of five or more characters
                    // is used as is.
                    new_u_outindent_set_d skuModel = new new_u_outindent_set_d(
                        skId, hId, ("L" + _base.GetString("boxid").PadLeft(5, '0')),
                        _base.GetValue("style_id"), _base.GetValue("nums"),
                        _base.GetValue("j_cost"), _base.GetValue("j_price"),
                        _base.GetValue("x_price"), _base.GetValue("discount"),
                        _base.GetValue("s_price"), _base.GetValue("comment"));
                    da.AddGYOutindentStyle(db, skuModel);
                }
                //添加SKU
                DbArray dalistsku = da.GetGYOutindentSku(db, order_key, gy_code, Post_feeCheck);
                if (dalistsku == null || dalistsku.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return result;
                }
                foreach (DbObject _base in dalistsku)
                {
                    new_u_outindent_set_d_sub skuSubModel = new new_u_outindent_set_d_sub(
                    self.NewId, hId,
                    stylelist.GetValue(_base.GetString("style_id")),
                    _base.GetValue("clothing_id"),
                    _base.GetValue("nums"),
                    _base.GetValue("j_cost"),
                    _base.GetValue("j_price"),
                    _base.GetValue("x_price"),
                    _base.GetValue("discount"),
                    _base.GetValue("s_price"),
                    _base.GetValue("comment"));
                    da.AddGYOutindentSub(db, skuSubModel);
                }
                //更新销售单汇总表
                DbObject dataSummary = da.GetGYOutindentSummany(db, hId);
                new_u_outindent_set_d_summary SsModel = new new_u_outindent_set_d_summary(
                    dataSummary.GetValue("znums"),
                    dataSummary.GetValue("spsums"),
                    dataSummary.GetValue("jcsums"),
                    dataSummary.GetValue("xpsums"),
                    dataSummary.GetValue("jpsums")
                    );
                da.UpdateGySummany(db, SsModel, hId);

                //添加权限等验证汇总表
                CloudParamEntity model = new CloudParamEntity();
                model.UserId = crUid;
                model.UserName = crUname;
                model.Set("id", hId, CloudDataType.text);
                BLFormCheckCommon businessCheck = new BLFormCheckCommon(model);
                // The lock-date check runs as crUid before the dispatch document is audited and
                // posted.
                businessCheck.CheckLockzmDate(db, HmId, HsureDate);

                // A new BLFormSureDomain is created for each step. Audit (审核) runs before posting
                // (记账), both on db and dated HsureDate.
                BLFormSureDomain businessSure = new BLFormSureDomain(model, db);
                businessSure.ChkSureOutIndentSet(EnumFormSureType.审核, hId, HsureDate, "管易退货发货单自动审核");
                businessSure = new BLFormSureDomain(model, db);
                businessSure.ChkSureOutIndentSet(EnumFormSureType.记账, hId, HsureDate, "管易退货发货单自动登帐");
                #endregion 生成销售单
                #region 生成退货单

                // The dispatch header is read back after posting, and the receipt takes its bill,
                // id, code, parties and the totals written above from it.
                DbObject dataHead2 = da.getOutindentset(db, hId);
                string lId = self.NewId;
                string lCode = daBill.GetID(db, EnumFormType.钢易直发退货单, crUid, lId);
                // The receipt refers to the dispatch document by both its id and its code.
                u_outindent Lmodel = new u_outindent(
                    lId, 0, lCode,
                    dataHead2.GetValue("bill"),
                    dataHead2.GetValue("id"),
                    dataHead2.GetValue("code"),
                    enum_u_outindent_d_type.钢易退货单, dataHead2.GetString("setmerchant_id"),
                    dataHead2.GetString("setdepot_id"), dataHead2.GetString("merchant_id"),
                    dataHead2.GetString("depot_id"), dataHead2.GetValue("set_date"),
                    dataHead2.GetValue("get_date"), self.GetDate, dataHead2.GetValue("comment"),
                    dataHead2.GetValue("selltype"),
                    dataHead2.GetValue("salestype"),
                    0, 0, self.GetDate, crUid, crUname, dataHead2.GetValue("znums"),
                    dataHead2.GetValue("spsums"), dataHead2.GetValue("jcsums"),
                    dataHead2.GetValue("xpsums"), dataHead2.GetValue("jpsums"));
                self.TableInsert(db, "u_outindent", Lmodel);
                // SetOutindentsetSub is given both hId and lId after the receipt row exists and
                // before the receipt is audited and posted.
                da.SetOutindentsetSub(db, hId, lId);
                //添加权限等验证汇总表
                CloudParamEntity modelGet = new CloudParamEntity();
                modelGet.UserId = crUid;
                modelGet.UserName = crUname;
                modelGet.Set("id", lId, CloudDataType.text);
                BLFormCheckCommon businessCheckGet = new BLFormCheckCommon(modelGet);
                // The receipt's lock-date check uses its own depot LmId but the dispatch date
                // HsureDate.
                businessCheckGet.CheckLockzmDate(db, LmId, HsureDate);
                BLFormSureDomain businessSureGet = new BLFormSureDomain(modelGet, db);
                businessSureGet.ChkSureOutIndent(EnumFormSureType.审核, lId, HsureDate, "管易退货收货单自动审核");
                businessSureGet = new BLFormSureDomain(modelGet, db);
                businessSureGet.ChkSureOutIndent(EnumFormSureType.记账, lId, HsureDate, "管易退货收货单自动登帐");
                #endregion 生成退货单
                #region 修改中间状态表
                // Setting isout to "1" with both codes records which documents were generated; the
                // caller's reset writes isout "0" and empty codes instead.
                DbObject statusmodel = new DbObject();//更改状态
                statusmodel.Set("order_key", order_key);//原始订单号[gy_same_sell]
                statusmodel.Set("gy_code", gy_code);
                statusmodel.Set("outsetid", hCode);
                statusmodel.Set("outgetid", lCode);
                statusmodel.Set("isout", "1");
                da.EditGYOutindentState(db, statusmodel);
                #endregion 修改中间状态表
                #region "生成订单  并赋销售单附加表数据"
   
                // Source-document links are written through a separate DbLabel connection, not the
                // transaction on db, so they are written only after the steps that can fail.
                DbArray dataSelllistOld = daSell.GetGySellSubUniqueOld(db, order_key);
                // Links are written only when the source order has earlier sell lines.
                if (dataSelllistOld != null && dataSelllistOld.Count > 0)
                {
                    using (DbLabel DBLabel = base.self.GetDbLabel())
                    {
                        // Each entry pairs a menu id at index 0 with a value at index 1. The
                        // "code" entry holds hId or lId, which are document ids, not hCode or
                        // lCode.
                        List<DbArray> dbst = new List<DbArray>();
                        DbArray DbOne = new DbArray();
                        DbOne.Add(new DbObject("menuid", "1023004"));//来源单据 标志   销售=1023004，直发退货收货=1023005，
                        DbOne.Add(new DbObject("code", hId));
                        dbst.Add(DbOne);
                        DbOne = new DbArray();
                        DbOne.Add(new DbObject("menuid", "1023005"));//来源单据 标志   销售=1023004，直发退货收货=1023005，
                        DbOne.Add(new DbObject("code", lId));
                        dbst.Add(DbOne);
                        // One link row is written per source line for each of the two documents,
                        // so 3 source lines give 6 rows.
                        for (int s = 0; s < dbst.Count; s++)
                        {
                            foreach (DbObject _base in dataSelllistOld)
                            {
                                new_u_cg_t_sell_formlist m_model = new new_u_cg_t_sell_formlist(
                                    self.NewId, dbst[s][0]["menuid"].ToString(), dbst[s][1]["code"].ToString(),
                                    _base.GetValue("tmid"),
                                    _base.GetValue("clothingid"),
                                    _base.GetValue("clothing_id"),
                                    _base.GetValue("nums"),
                                    crUname,
                                    self.GetDate, 0);
                                daSell.AddGySellSubFormlist(DBLabel, m_model);
                            }
                        }
                    }
                }
                #endregion

                // hCode goes back to the caller, which shows it as the progress order.
                result.Data = hCode;
                result.MessageInfo = "退货单生成成功!";
                result.Success = true;
                // Commit is the last step; anything thrown before it skips the commit and reaches
                // the caller's catch.
                db.Commit();
            }
            return result;
        }



    }
}
