/*
 * Turns rows from an intermediate return-order table into pairs of return documents: a
 * sending-side document, then a receiving-side document, each approved and then posted.
 * GYOutindentSource reads the pending rows over one connection and calls OneAdd_GyOutindent once
 * per row. It records each row's outcome in the progress and log tables and totals the successes
 * and failures. OneAdd_GyOutindent opens its own connection and transaction for each order. It
 * builds the header, style and SKU lines, approves and posts both documents, marks the source row,
 * and commits only at the very end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using C = Cloud.Public.CloudDataType;


namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// 管易退货单生成退货单业务类
    /// </summary>
    [ApiAttr("管易退货单生成F100退货单业务处理")]
    public class BLGyOutindent_SM : BaseBusiness
    {
        #region 获取需要生成退货单的退货单资料到中间库
        /// <summary>
        /// 生成退货单-简易版【未验证价格】
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYOutindentSource()
        {
            // Success is always true once the loop finishes; per-row failures show up only in the
            // progress record, the log message and RecordCount.
            CloudDataEntity res = new CloudDataEntity();
            DAGyOutindent_SM dao = new DAGyOutindent_SM();
            DALog daLog = new DALog();
            // This outer connection is used only to read the source rows and to mark failed rows;
            // each order's documents are written through the separate connection opened in
            // OneAdd_GyOutindent.
            using (DbBase db = this.self.GetDbBase())
            {
                DbLog log = this.self.GetDbLog();
                string workflowName = "205退货单生成-veldaren";
                // The progress id ties every log message and progress record written in this run
                // to the same job.
                string progressId = this.self .Get("ProgressID").Value;
                en_LogMessage logMsg = new en_LogMessage(workflowName, progressId, workflowName, 1, "开始处理");
                en_Progress pro = new en_Progress(progressId, workflowName, "获取检查开始", 1, 0, 1, "获取检查开始");
                daLog.SetLogMessage(log, logMsg);
                daLog.SetProgressState(log, pro);

                #region 同步
                int recordCount = 0;
                int success = 0;
                int fail = 0;
                int i = 0;
                
                // Each returned row must carry order_key and code; the pair identifies one source
                // return order in every later query and update.
                DataTable dt = dao.Sel_GYOutindentSource(db);
                if (dt != null && dt.Rows.Count > 0)
                {
                    recordCount = dt.Rows.Count;
                    // Progress is reported as recordCount steps, and the loop advances it one step
                    // per row.
                    pro = new en_Progress(progressId, workflowName, "获取数据开始", recordCount, 1, 1, "已获取:" + recordCount.ToString() + "条数据,批量处理中...");
                    daLog.SetProgressState(log, pro);
                    for (int icre = 0; icre < dt.Rows.Count; icre++)
                    {
                        // i is the 1-based step number shown in the progress record, so the first
                        // row reports step 1 of recordCount.
                        i = icre + 1;
                        var order_key = dt.Rows[icre]["order_key"].ToString();
                        var code = dt.Rows[icre]["code"].ToString();

                        try
                        {
                            // pro is rebuilt here before the call, so the catch block below
                            // updates this row's record even when OneAdd_GyOutindent throws.
                            pro = new en_Progress(progressId, workflowName, "正在生成", recordCount, i, 0, "" ,"",code, "");
                            DbObject param = new DbObject();
                            param.Set("order_key", order_key);
                            param.Set("gy_code", code);
                            // Both settings are read from the request and converted to int here;
                            // OneAdd_GyOutindent reads them back as strings and converts them
                            // again.
                            param.Set("Post_feeCheck", Convert.ToInt32(this .self .Get("Post_feeCheck").Value));
                            param.Set("SellSureDate", Convert.ToInt32(this .self.Get("SellSureDate").Value));
                            // isout 10 is the state value that GetGYOutindent receives as a filter
                            // when it looks up the source row.
                            param.Set("isout", 10);
                            CloudDataEntity data = OneAdd_GyOutindent(param);
                            // data.Data carries the sending-side document number on success and
                            // nothing on the early-failure paths.
                            pro.WorkInfo = data.MessageInfo;
                            pro.ZhxOrder = data.Data;
                            pro.NowStatus = data.Success ? 1 : -1;

                            // A result with Success false counts as a failure in the same way as a
                            // thrown exception.
                            if (data.Success) success ++;
                            else fail ++;
                        }
                        catch (Exception ex)
                        {
                            // An exception inside OneAdd_GyOutindent skips its Commit; the row is
                            // then counted and marked exactly like a returned failure.
                            pro.NowStatus = -1;
                            pro.WorkInfo = "生成出错:" + ex.Message;
                            fail ++;
                        }
                        daLog.SetProgressState(log, pro);

                        // Any row that did not finish with status 1, other than one not found or already generated, is set to isout "0" with empty
                        // document numbers. The inline comment says this keeps the row from being
                        // read again. This write goes through the outer connection, so it is not
                        // undone by the per-order rollback.
                        if (pro.NowStatus != 1 && pro.WorkInfo != "单据不存在或已生成!")
                        {
                            //标记中间表为不可再次读取
                            DbObject param = new DbObject();
                            // The same order_key and gy_code pair is the key that the success path
                            // uses when it sets isout to "1".
                            param.Set("order_key", order_key);
                            param.Set("gy_code", code);
                            param.Set("outsetid", "");
                            param.Set("outgetid", "");
                            param.Set("isout", "0");
                            dao.EditGYOutindentState(db, param);
                        }
                    }

                    // After the loop, pro is replaced by a closing record; without rows, pro is
                    // still the starting record created before the query.
                    pro = new en_Progress(progressId, workflowName, "同步结束", 1, 1, 1, "" ,"","", "");
                }
                // With no rows, or a null table, recordCount stays 0 and only the "nothing found"
                // message is written.
                if (recordCount == 0) 
                {
                    pro.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // For example, 5 rows with 4 successes give "本次共获取5,成功4,失败1".
                    pro.WorkInfo = "处理完成,本次共获取" + recordCount + ",成功" + success.ToString() + ",失败" + fail.ToString();
                }

                logMsg.workState = 1;
                logMsg.workMessage = pro.WorkInfo;
                daLog.SetLogMessage(log, logMsg);
                daLog.SetProgressState(log, pro);


                #endregion

                res.Success = true;
                res.MessageInfo = "处理完成!";
                // RecordCount carries the failure count, not the number of rows read.
                res.RecordCount = fail;
                res.Value = pro.WorkInfo;


            }

            return res;
        }
        #endregion

        #region 单条生成退货单

        /// <summary>
        /// 单据生成退货单
        /// </summary>
        /// <param name="dobj">order_key,gy_code,Post_feeCheck,SellSureDate,isout</param>
        /// <returns></returns>
        CloudDataEntity OneAdd_GyOutindent(DbObject dobj)
        {
            // Every early return below rolls back first, so a rejected order leaves none of its
            // documents behind.
            CloudDataEntity res = new CloudDataEntity();
            DAGyOutindent_SM dao = new DAGyOutindent_SM();
            DAGySell_SM daSell = new DAGySell_SM();

            using (DbBase db = this.self.GetDbBase())
            {
                // Everything up to the Commit at the end, including both approvals and the isout
                // "1" mark, runs in this one transaction.
                db.BeginTransaction();
                //接收参数
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                // The int conversions run before the parameter checks, so a non-numeric value
                // fails here.
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate")); //登帐日期类型 10 退货单日期 20 原单出库日期 30 系统日期
                int isout = Convert.ToInt32(dobj.GetString("isout"));

                // The shown code does not use any result from these checks; it relies on their own
                // handling of a missing value.
                this.self.CheckStringParams("管易单据order_key", order_key, true, 301);
                this.self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                this.self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                this.self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);

                // A missing row gives the exact message that GYOutindentSource compares against,
                // and that row is then left unmarked.
                DbObject dobjGyOutindent = dao.GetGYOutindent(db, order_key, gy_code, isout);
                if (dobjGyOutindent == null || dobjGyOutindent.Count <= 0)
                {
                    res.Success = false;
                    res.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return res;
                }
                // cr_user becomes the user id for document numbering, approval and posting, so an
                // empty value stops the order before anything is written.
                if (dobjGyOutindent.GetValue("cr_user") == null || string.IsNullOrEmpty(dobjGyOutindent.GetValue("cr_user").ToString()))
                {
                    res.Success = false;
                    res.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return res;
                }

                DASystemFormBill daFormBill = new DASystemFormBill();
                string cr_user = dobjGyOutindent.GetValue("cr_user").ToString();
                string cr_name = dobjGyOutindent.GetValue("cr_name").ToString();
                // rId is the key of the sending-side header; the style and SKU lines, the totals
                // update and the link to the receiving document all reference it.
                string rId = this.self.NewId;
                // wic_setBill is the visible document number; it is returned in res.Data and
                // stored as outsetid on success.
                string wic_setBill = daFormBill.GetID(db, EnumFormType.u_outindentset, cr_user, rId);

                // The posting date follows SellSureDate: 30 the system date, 20 the original order's
                // delivery date, otherwise set_date. It is used for both lock-date checks and for
                // approving and posting both documents.
                DateTime sellSureDate = SellSureDate == 30 ? this.self.GetDate : Convert.ToDateTime(dobjGyOutindent.GetValue(SellSureDate == 20 ? "sell_date" : "set_date"));
                //生成发货方单据
                enum_u_outindentset_d_type outindentType = enum_u_outindentset_d_type.Type_OTHER;

                string setdepot_id = dobjGyOutindent.GetString("setdepot_id");
                string depot_id = dobjGyOutindent.GetString("depot_id");

                // set_date and get_date are copied from the source row, while the constructor's
                // other date is the current system date; the type is always Type_OTHER.
                e_u_outindentset m_outindentset = new e_u_outindentset(rId, 0, wic_setBill, dobjGyOutindent.GetValue("bill")
                     , dobjGyOutindent.GetValue("selltype")
                     , dobjGyOutindent.GetValue("salestype")
                     , outindentType
                     , dobjGyOutindent.GetString("setmerchant_id")
                     , dobjGyOutindent.GetString("setdepot_id")
                     , dobjGyOutindent.GetString("depot_id")
                     , dobjGyOutindent.GetString("merchant_id")
                     , dobjGyOutindent.GetValue("set_date")
                     , dobjGyOutindent.GetValue("get_date")
                     , this.self.GetDate
                     , dobjGyOutindent.GetValue("comment")
                     , 0, 0, 0
                     , dobjGyOutindent.GetValue("cr_date"), cr_user, cr_name);

                dao.AddGYOutindent(db, m_outindentset);


                #region 生成器发货单从表【款式】
                // Post_feeCheck is passed through to the style query, and the SKU query below
                // receives it too.
                DbArray gyOutindentStyle = dao.GetGYOutindentStyle(db, order_key, gy_code, Post_feeCheck);
                if (gyOutindentStyle == null || gyOutindentStyle.Count <= 0)
                {
                    res.Success = false;
                    res.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return res;
                }
                DbObject dStyleMap = new DbObject();//原样书款式id->要生成的款款式id
                foreach (DbObject style in gyOutindentStyle)
                {
                    // Each style line gets a fresh key, and the map remembers it under the source
                    // style_id so that SKU lines can point to the new style line.
                    string new_style_key = this.self.NewId;
                    dStyleMap.Set(style.GetString("style_id"), new_style_key);
                    // The box code is "L" plus boxid left-padded with zeros to five characters:
                    // boxid "12" gives "L00012", and a boxid of five or more characters is kept as
                    // it is.
                    e_u_outindentset_style style_obj = new e_u_outindentset_style(new_style_key, rId, "L" + style.GetString("boxid").PadLeft(5, '0'), style.GetValue("style_id"), style.GetValue("nums"), style.GetValue("j_cost"), style.GetValue("j_price"), style.GetValue("x_price"), style.GetValue("discount"), style.GetValue("s_price"), style.GetValue("comment"));
                    dao.AddGYOutindentStyle(db, style_obj);
                }
                #endregion

                #region 生成发货单【SKU】
                DbArray gyOutindentSku = dao.GetGYOutindentSku(db, order_key, gy_code, Post_feeCheck);
                if (gyOutindentSku == null || gyOutindentSku.Count <= 0)
                {
                    res.Success = false;
                    res.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return res;
                }
                foreach (DbObject cloth in gyOutindentSku)
                {
                    // The SKU's style_id is translated through dStyleMap into the key of the style
                    // line inserted above.
                    e_u_outindentset_clothing cloth_obj = new e_u_outindentset_clothing(this.self.NewId
                        , rId
                        , dStyleMap.GetValue(cloth.GetString("style_id"))
                        , cloth.GetValue("clothing_id")
                        , cloth.GetValue("nums")
                        , cloth.GetValue("j_cost")
                        , cloth.GetValue("j_price")
                        , cloth.GetValue("x_price")
                        , cloth.GetValue("discount")
                        , cloth.GetValue("s_price")
                        , cloth.GetValue("comment")
                    );
                    dao.AddGYOutindentSub(db, cloth_obj);
                }
                #endregion

                #region 统计发货单
                // The totals are computed from the lines just inserted under rId, so this must run
                // after both insert loops.
                DbObject summany = dao.GetGYOutindentSummany(db, rId);
                e_u_outindentset_summany obj_summany = new e_u_outindentset_summany(summany.GetValue("znums"), summany.GetValue("spsums"), summany.GetValue("jcsums"), summany.GetValue("xpsums"), summany.GetValue("jpsums"));
                dao.UpdateGySummany(db, obj_summany, rId);
                #endregion

                #region 发货方单据审核，登帐
                // The approval runs under cr_user's identity, and the id parameter names the
                // document being checked.
                CloudParamEntity param = new CloudParamEntity();
                param.UserId = cr_user;
                param.UserName = cr_name;
                param.Set("id", rId, C.String);
                BLFormCheckCommon blCheck = new BLFormCheckCommon(param);
                // The lock-date check runs against the sending depot and the chosen posting date
                // before any approval.
                blCheck.CheckLockzmDate(db, setdepot_id, sellSureDate);	// 检查年月结月允许日期

                BLFormSureDomain formlogic = new BLFormSureDomain(param, db);
                // Approval (Sure) must come before posting (CheckStock); each step uses a new
                // BLFormSureDomain on the same db transaction.
                formlogic.ChkSureOutIndentSet(EnumFormSureType.Sure, rId, sellSureDate, "管易退货发货单自动审核");
                formlogic = new BLFormSureDomain(param, db);
                formlogic.ChkSureOutIndentSet(EnumFormSureType.CheckStock, rId, sellSureDate, "管易退货发货单自动登帐");
                #endregion


                #region 生成接货方单据
                // The sending document is re-read after posting, so the receiving document copies
                // its stored fields and totals.
                DbObject dObjOutSet = dao.getOutindentset(db, rId);
                string rId_out = this.self.NewId;
                string wic_out = daFormBill.GetID(db, EnumFormType.u_outindent, cr_user, rId_out);
                // e_u_outindent takes merchant_id before depot_id, the reverse of the order used
                // for e_u_outindentset above.
                e_u_outindent m_outindent = new e_u_outindent(
                    rId_out
                    , 0
                    , wic_out //志华单据号需重生成
                    , dObjOutSet.GetValue("bill")
                    , dObjOutSet.GetValue("id")
                    , dObjOutSet.GetValue("code")
                    , enum_u_outindent_d_type.Type_OTHER
                    , dObjOutSet.GetString("setmerchant_id")
                    , dObjOutSet.GetString("setdepot_id")
                    , dObjOutSet.GetString("merchant_id")
                    , dObjOutSet.GetString("depot_id")
                    , dObjOutSet.GetValue("set_date")
                    , dObjOutSet.GetValue("get_date")
                    , this.self.GetDate
                    , dObjOutSet.GetValue("comment")
                    , dObjOutSet.GetValue("selltype"), dObjOutSet.GetValue("salestype"), 0, 0, this.self.GetDate, cr_user, cr_name,
                    dObjOutSet.GetValue("znums"),
                    dObjOutSet.GetValue("spsums"),
                    dObjOutSet.GetValue("jcsums"),
                    dObjOutSet.GetValue("xpsums"),
                    dObjOutSet.GetValue("jpsums")
                    ); ;

                // The receiving header is inserted with its totals already filled in, so it needs
                // no separate summary update.
                this.self.TableInsert(db, "u_outindent", m_outindent);
                // This records rId_out against the sending document rId and links the pair.
                dao.SetOutindentsetSub(db, rId, rId_out);

                #region 生成接货方单据审核，登帐
                param = new CloudParamEntity();
                param.UserId = cr_user;
                param.UserName = cr_name;
                param.Set("id", rId_out, C.String);
                blCheck = new BLFormCheckCommon(param);
                // The receiving side is checked against depot_id, not setdepot_id, at the same
                // posting date.
                blCheck.CheckLockzmDate(db, depot_id, sellSureDate);	// 检查年月结月允许日期

                formlogic = new BLFormSureDomain(param, db);
                formlogic.ChkSureOutIndent(EnumFormSureType.Sure, rId_out, sellSureDate, "管易退货收货单自动审核");
                formlogic = new BLFormSureDomain(param, db);
                formlogic.ChkSureOutIndent(EnumFormSureType.CheckStock, rId_out, sellSureDate, "管易退货收货单自动登帐");
                #endregion

                #endregion

                #region 标记平台
                // isout "1" with both document numbers marks the source row as done; the write is
                // rolled back with everything else if the order fails before Commit.
                DbObject param2 = new DbObject();
                param2.Set("order_key", order_key);
                param2.Set("gy_code", gy_code);
                param2.Set("outsetid", wic_setBill);
                param2.Set("outgetid", wic_out);
                param2.Set("isout", "1");   //单据生成成功
                dao.EditGYOutindentState(db, param2);
                #endregion
                #region 返回单据Key

                // The form-list entries are written only when the sell-detail query returns rows
                // for this order_key.
                DbArray dtSub = daSell.GetGySellSubUnique(db, order_key);
                
                if (dtSub != null && dtSub.Count > 0)
                {
                    // These rows go through a separate DbLabel, not through db.
                    using (DbLabel dbLb = this.self.GetDbLabel())
                    {
                        List<DbArray> dbForm = new List<DbArray>();
                        DbArray db1 = new DbArray();
                        // Each form pairs a menu id with the internal key (rId or rId_out), not
                        // with the visible document number.
                        db1.Add(new DbObject("menuid", "1023004"));  db1.Add(new DbObject("code", rId));
                        dbForm.Add(db1);

                        DbArray db2 = new DbArray();
                        db2.Add(new DbObject("menuid", "1023005")); db2.Add(new DbObject("code", rId_out));
                        dbForm.Add(db2);

                        // One entry is written per form per detail row: 3 detail rows give 6
                        // entries.
                        for (int jsy = 0; jsy < dbForm.Count; jsy++)
                        {
                            foreach (DbObject dsub in dtSub)
                            {
                                e_log_u_formlist obj = new e_log_u_formlist(
                                   this.self.NewId,
                                   dbForm[jsy][0]["menuid"].ToString(),
                                   dbForm[jsy][1]["code"].ToString(),
                                   dsub.GetValue("tmid"),
                                   dsub.GetValue("clothingid"),
                                   dsub.GetValue("clothing_id"),
                                   dsub.GetValue("nums"),
                                   cr_name,
                                   this.self.GetDate
                                   , 0
                               );
                                daSell.AddGySellSubFormlist(dbLb, obj);
                            }
                        }

                    }
                }
                #endregion

                // GYOutindentSource stores this number in the progress record's ZhxOrder.
                res.Data = wic_setBill;
                res.MessageInfo = "退货单生成成功!";
                res.Success = true;

                // The commit comes last, so an exception anywhere above it leaves the transaction
                // uncommitted.
                db.Commit();
            }

            return res;
        }
        #endregion
    }
}
