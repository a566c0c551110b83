/*
 * Turns pending Gy return orders into two return documents: an outbound document and an inbound
 * receiving document, each audited and posted automatically. GYOutindentSource reads the pending
 * rows on one connection and records progress and log entries. It passes each row to
 * OneAdd_GyOutindent, which writes everything for that order inside a transaction on a connection
 * it opens itself. A successful order leaves its source record stamped isout 1 with both new
 * document codes. A failed order, unless it was not found, is stamped back by the outer method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic.system;
using CALNOTO.GyDataSync.DataAccess;


namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// The public entry point is GYOutindentSource; OneAdd_GyOutindent is its per-order worker and
    /// is not called from anywhere else shown.
    /// </summary>
    [ApiAttr("管易退货单生成F100退货单业务处理")]
    public class BLGyOutindent_HR : BaseBusiness
    {

        /// <summary>
        /// 退单处理
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYOutindentSource()
        {
            CloudDataEntity uiDataEntity = new CloudDataEntity();
            DAGyOutindent_HR dAGyOutindent = new DAGyOutindent_HR();
            DALog dALog = new DALog();

            // This connection only reads the source rows and performs the failure reset. Each
            // order's document writes use the separate GetDbBase call inside OneAdd_GyOutindent,
            // so rolling back an order does not undo a reset made here.
            using (DbBase dba = base.self.GetDbBase())
            {
                DbLog dbl = base.self.GetDbLog();
                string businessName = "205退货单生成-veldaren";
                // Every progress and log entry of this run carries this ProgressID and the same
                // business name, which also serves as the log id.
                string progressId = base.self.Get("ProgressID").Value;
                string flId = businessName;
                en_LogMessage logmsg = new en_LogMessage(flId, progressId, businessName, 1, "开始处理");
                // If no rows are found, this initial object is the one finally saved, carrying the
                // "nothing found" text set further down.
                en_Progress processs = new en_Progress(progressId, businessName, "获取检查开始", 1, 0, 1, "获取检查开始");
                dALog.SetLogMessage(dbl, logmsg);
                dALog.SetProgressState(dbl, processs);

                int totalnum = 0;
                int successnum = 0;
                int failnum = 0;
                int id = 0;

                // Each row must supply order_key, code and d_type. d_type is converted before the
                // try below, so a value Convert.ToInt32 cannot read ends the whole run, not just
                // that row.
                DataTable dt = dAGyOutindent.Sel_GYOutindentSource(dba);

                if (dt != null && dt.Rows.Count > 0)
                {
                    totalnum = dt.Rows.Count;
                    // From here on, the total shown in progress is the row count rather than the
                    // placeholder 1.
                    processs = new en_Progress(progressId, businessName, "获取数据开始", totalnum, 1, 1, "已获取:" + totalnum.ToString() + "条数据,批量处理中...");
                    dALog.SetProgressState(dbl, processs);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // id is the 1-based position used as the progress step; for example, the
                        // third row reports step 3 of totalnum.
                        id = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string gy_code = dt.Rows[i]["code"].ToString();
                        int d_type = Convert.ToInt32(dt.Rows[i]["d_type"]);
                        try
                        {
                            // A fresh progress entry is made for each row, starting with status 0
                            // and showing the Gy code as the document reference until the outcome
                            // is known.
                            processs = new en_Progress(progressId, businessName, "正在生成", totalnum, id, 0, "", "", gy_code, "");
                            DbObject confirobj = new DbObject();
                            confirobj.Set("order_key", order_key);
                            confirobj.Set("gy_code", gy_code);
                            // Post_feeCheck and SellSureDate come from the call's parameters and
                            // are the same for every row. Because they are read inside the try, a
                            // missing or non-numeric value fails every row through the catch
                            // rather than stopping the run.
                            confirobj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            confirobj.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            confirobj.Set("isout", 10);//未参与
                            confirobj.Set("get_d_type", d_type);
                            CloudDataEntity successrusult = OneAdd_GyOutindent(confirobj);
                            processs.WorkInfo = successrusult.MessageInfo;
                            // On success, Data holds the new outbound document code; on failure it
                            // is whatever the result left unset.
                            processs.ZhxOrder = successrusult.Data;//对应志华单号
                            processs.NowStatus = successrusult.Success ? 1 : -1;
                            if (successrusult.Success)
                            {
                                successnum++;
                            }
                            else
                            {
                                failnum++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception from OneAdd_GyOutindent counts as a failure just like a
                            // returned failure, and its message is kept for the progress entry.
                            processs.NowStatus = -1;
                            processs.WorkInfo = "生成出错:" + ex.Message;
                            failnum++;
                        }
                        // Progress is written for every row, whatever the outcome, before the
                        // optional reset below.
                        dALog.SetProgressState(dbl, processs);
                        // Any order that did not end with status 1, other than one not found or already generated, is reset to isout 0 with empty
                        // document codes, using the outer connection. This covers both a returned
                        // failure and an exception.
                        if (processs.NowStatus != 1 && processs.WorkInfo != "单据不存在或已生成!")
                        {
                            // The exemption above is an exact string match on the worker's
                            // not-found message. Any change to that text makes not-found orders
                            // reset as well.
                            DbObject confirobj = new DbObject();
                            confirobj.Set("order_key", order_key);
                            confirobj.Set("gy_code", gy_code);
                            confirobj.Set("outsetid", "");
                            confirobj.Set("outgetid", "");
                            confirobj.Set("isout", "0");
                            dAGyOutindent.EditGYOutindentState(dba, confirobj);//设置状态
                        }
                    }
                    // This completion entry replaces the last row's progress; it is only created
                    // when rows were read.
                    processs = new en_Progress(progressId, businessName, "同步结束", 1, 1, 1);
                }
                if (totalnum == 0)
                {
                    processs.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 5 rows with 4 successes and 1 failure produce a summary showing 5
                    // fetched, 4 succeeded and 1 failed.
                    processs.WorkInfo = "处理完成,本次共获取" + totalnum.ToString() + ",成功" + successnum.ToString() + ",失败" + failnum.ToString();
                }
                logmsg.workState = 1;
                logmsg.workMessage = processs.WorkInfo;
                dALog.SetLogMessage(dbl, logmsg);
                dALog.SetProgressState(dbl, processs);
                // Success is true even when every row failed; the failure count is reported
                // through RecordCount and the summary through Value.
                uiDataEntity.Success = true;
                uiDataEntity.MessageInfo = "处理完成!";
                uiDataEntity.RecordCount = failnum;//表示单据失败条数
                uiDataEntity.Value = processs.WorkInfo;
            }

            return uiDataEntity;
        }

        /// <summary>
        /// 退货单生成
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GyOutindent(DbObject dobj)
        {

            CloudDataEntity uiDataEntity = new CloudDataEntity();
            DAGyOutindent_HR dAGyOutindent = new DAGyOutindent_HR();
            DAGySell_HR dAGySell = new DAGySell_HR();


            // Every early return rolls back, and Commit only runs at the end of the success path.
            // If any call throws, no Commit is reached and the exception propagates to the
            // caller's catch.
            using (DbBase dba = base.self.GetDbBase())
            {
                dba.BeginTransaction();

                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                // The caller stored these values as ints; they are read back as strings and
                // converted, while get_d_type is read as an int directly.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int isout = Convert.ToInt32(dobj.GetString("isout"));
                int get_d_type = dobj.GetInt32("get_d_type");
                #region 参数效验
                // Both keys and both flags are required; validation runs after BeginTransaction,
                // so the transaction is already open if it fails.
                base.self.CheckStringParams("管易单据order_key", order_key, true, 301);
                base.self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                base.self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                base.self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);
                #endregion
                // The return order header is looked up by order key, Gy code and the isout value
                // the caller passed. A null or empty result means not found, which the caller
                // exempts from the reset.
                DbObject gysobj = dAGyOutindent.GetGYOutindent(dba, order_key, gy_code, isout);//退货单
                if (gysobj != null && gysobj.Count > 0)
                {
                    // cr_user is required because it becomes the numbering user, the creator of
                    // both documents and the identity used for the lock check, audit and posting.
                    if (gysobj.GetValue("cr_user") == null || string.IsNullOrEmpty(gysobj.GetValue("cr_user").ToString()))
                    {
                        uiDataEntity.Success = false;
                        uiDataEntity.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                        dba.Rollback();
                        return uiDataEntity;
                    }
                    DASystemFormBill dASysBill = new DASystemFormBill();
                    string u_id = gysobj.GetValue("cr_user").ToString();
                    string u_name = gysobj.GetValue("cr_name").ToString();
                    // The new id keys the outbound document and its lines. setcode is the numbered
                    // document code that is returned to the caller and stamped on the source
                    // record.
                    string gysellid_hr = base.self.NewId;
                    string setcode = dASysBill.GetID(dba, EnumFormType.退货发货单_志华, u_id, gysellid_hr);
                    // set_date drives the lock check, audit and posting of both documents;
                    // Convert.ToDateTime throws if it is missing or unreadable.
                    DateTime sellDate = Convert.ToDateTime(gysobj.GetValue("set_date"));

                    string branchid = gysobj.GetString("setdepot_id");
                    string storeid_hr = gysobj.GetString("depot_id");


                    // The header is inserted unaudited (issure 0, isout 0). order_date is the
                    // current server date, while cr_date is copied from the source.
                    var reobjset = new { id = gysellid_hr, isbj = 0, code = setcode, bill = gysobj.GetValue("bill"), selltype = gysobj.GetValue("selltype"), salestype = gysobj.GetValue("salestype"), d_type = enum_u_outindentset_d_type.管易退货, setmerchant_id = gysobj.GetString("setmerchant_id"), setdepot_id = gysobj.GetString("setdepot_id"), depot_id = gysobj.GetString("depot_id"), merchant_id = gysobj.GetString("merchant_id"), set_date = gysobj.GetValue("set_date"), get_date = gysobj.GetValue("get_date"), order_date = base.self.GetDate, comment = gysobj.GetValue("comment"), isout = 0, sendagent = 0, issure = 0, cr_date = gysobj.GetValue("cr_date"), cr_user = u_id, cr_name = u_name, };
                    dAGyOutindent.AddGYOutindent(dba, reobjset);
                    DbArray dar = dAGyOutindent.GetGYOutindentStyle(dba, order_key, gy_code, Post_feeCheck);
                    if (dar != null && dar.Count > 0)
                    {
                        DbObject stylelist = new DbObject();
                        // stylelist maps each style_id to its new style line id so SKU rows can
                        // point at their parent. A repeated style_id keeps the id of the last line
                        // inserted.
                        foreach (DbObject dr in dar)
                        {
                            string reguid = base.self.NewId;
                            stylelist.Set(dr.GetString("style_id"), reguid);
                            // Example: boxid "12" becomes "L00012"; PadLeft never truncates, so
                            // "123456" becomes "L123456".
                            var regu = new { id = reguid, code = gysellid_hr, boxid = "L" + dr.GetString("boxid").PadLeft(5, '0'), style_id = dr.GetValue("style_id"), nums = dr.GetValue("nums"), j_cost = dr.GetValue("j_cost"), j_price = dr.GetValue("j_price"), x_price = dr.GetValue("x_price"), discount = dr.GetValue("discount"), s_price = dr.GetValue("s_price"), comment = dr.GetValue("comment") };
                            dAGyOutindent.AddGYOutindentStyle(dba, regu);
                        }

                        // SKU lines are checked only after the header and style lines are
                        // inserted; the rollback on this path undoes those inserts.
                        DbArray dar_sku = dAGyOutindent.GetGYOutindentSku(dba, order_key, gy_code, Post_feeCheck);
                        if (dar_sku == null || dar_sku.Count == 0)
                        {
                            uiDataEntity.Success = false;
                            uiDataEntity.MessageInfo = "单据SKU明细不存在!";
                            dba.Rollback();
                            return uiDataEntity;
                        }
                        foreach (DbObject dr in dar_sku)
                        {
                            // pid is the parent style line id taken from stylelist, keyed by the
                            // SKU's style_id.
                            var reSubsell = new { id = base.self.NewId, code = gysellid_hr, pid = stylelist.GetValue(dr.GetString("style_id")), clothing_id = dr.GetValue("clothing_id"), nums = dr.GetValue("nums"), j_cost = dr.GetValue("j_cost"), j_price = dr.GetValue("j_price"), x_price = dr.GetValue("x_price"), discount = dr.GetValue("discount"), s_price = dr.GetValue("s_price"), comment = dr.GetValue("comment") };
                            dAGyOutindent.AddGYOutindentSub(dba, reSubsell);
                        }

                        // Totals are read back from the lines just inserted and written onto the
                        // header, so the header matches its lines before audit and before the
                        // receiving document copies them.
                        DbObject Summany = dAGyOutindent.GetGYOutindentSummany(dba, gysellid_hr);
                        var reSummany = new { znums = Summany.GetValue("znums"), spsums = Summany.GetValue("spsums"), jcsums = Summany.GetValue("jcsums"), xpsums = Summany.GetValue("xpsums"), jpsums = Summany.GetValue("jpsums") };
                        dAGyOutindent.UpdateGySummany(dba, reSummany, gysellid_hr);

                        // Price refresh runs only for d_type 80 or above, using the number passed
                        // here as given.
                        if (get_d_type >= 80)
                        {
                            BLStylePriceRefreshPublic bllp = new BLStylePriceRefreshPublic(self.Params);
                            bllp.RefreshPricePublic(dba, gysellid_hr, 2001012);
                        }

                        CloudParamEntity param = new CloudParamEntity();
                        param.UserId = u_id;
                        param.UserName = u_name;
                        param.Set("id", gysellid_hr, CloudDataType.TypeString);
                        BLFormCheckCommon blcheck = new BLFormCheckCommon(param);
                        // The lock date is checked against the sending depot (setdepot_id) on the
                        // posting date. Audit and posting follow, each with a new
                        // BLFormSureDomain, and all of them run on dba inside the transaction.
                        blcheck.CheckLockzmDate(dba, branchid, sellDate);
                        BLFormSureDomain blsure = new BLFormSureDomain(param, dba);
                        blsure.ChkSureOutIndentSet(EnumFormSureType.审核, gysellid_hr, sellDate, "管易退货发货单自动审核");

                        blsure = new BLFormSureDomain(param, dba);
                        blsure.ChkSureOutIndentSet(EnumFormSureType.登帐, gysellid_hr, sellDate, "管易退货发货单自动登帐");

                        #region 生成收货单
                        // The receiving document is built from the outbound header as saved, after
                        // posting. It inherits the totals written above and links back through
                        // setid and setcode.
                        DbObject reobj = dAGyOutindent.getOutindentset(dba, gysellid_hr);
                        string gysellidget_hr = base.self.NewId;
                        string storecodeget_hr = dASysBill.GetID(dba, EnumFormType.退货收货单_志华, u_id, gysellidget_hr);

                        var reobjto = new { id = gysellidget_hr, isbj = 0, code = storecodeget_hr, bill = reobj.GetValue("bill"), setid = reobj.GetValue("id"), setcode = reobj.GetValue("code"), d_type = enum_u_outindent_d_type.管易退货, setmerchant_id = reobj.GetString("setmerchant_id"), setdepot_id = reobj.GetString("setdepot_id"), merchant_id = reobj.GetString("merchant_id"), depot_id = reobj.GetString("depot_id"), set_date = reobj.GetValue("set_date"), get_date = reobj.GetValue("get_date"), order_date = base.self.GetDate, comment = reobj.GetValue("comment"), selltype = reobj.GetValue("selltype"), salestype = reobj.GetValue("salestype"), sendagent = 0, issure = 0, cr_date = base.self.GetDate, cr_user = u_id, cr_name = u_name, u_summany_znums = reobj.GetValue("znums"), u_summany_spsums = reobj.GetValue("spsums"), u_summany_jcsums = reobj.GetValue("jcsums"), u_summany_xpsums = reobj.GetValue("xpsums"), u_summany_jpsums = reobj.GetValue("jpsums") };
                        // Unlike the outbound header, this one is written through the generic
                        // TableInsert, and its cr_date is the current date rather than the
                        // source's.
                        base.self.TableInsert(dba, "u_outindent", reobjto);
                        // Both document ids are passed here before the receiving document's price
                        // refresh, lock check and audit run.
                        dAGyOutindent.SetOutindentsetSub(dba, gysellid_hr, gysellidget_hr);

                        if (get_d_type >= 80)
                        {
                            BLStylePriceRefreshPublic bllp1 = new BLStylePriceRefreshPublic(self.Params);
                            bllp1.RefreshPricePublic(dba, gysellidget_hr, 1023005);
                        }

                        param = new CloudParamEntity();
                        param.UserId = u_id;
                        param.UserName = u_name;
                        param.Set("id", gysellidget_hr, CloudDataType.TypeString);
                        blcheck = new BLFormCheckCommon(param);
                        // The receiving side checks the lock date against the receiving depot
                        // (depot_id) with the same posting date.
                        blcheck.CheckLockzmDate(dba, storeid_hr, sellDate);
                      

                        blsure = new BLFormSureDomain(param, dba);
                        blsure.ChkSureOutIndent(EnumFormSureType.审核, gysellidget_hr, sellDate, "管易退货收货单自动审核");
                        blsure = new BLFormSureDomain(param, dba);
                        blsure.ChkSureOutIndent(EnumFormSureType.登帐, gysellidget_hr, sellDate, "管易退货收货单自动登帐");
                        #endregion

                        // The source record is stamped isout "1" with both codes inside the
                        // transaction, so the stamp persists only if the Commit below runs.
                        DbObject confirobj = new DbObject();
                        confirobj.Set("order_key", order_key);
                        confirobj.Set("gy_code", gy_code);
                        confirobj.Set("outsetid", setcode);
                        confirobj.Set("outgetid", storecodeget_hr);
                        confirobj.Set("isout", "1");
                        dAGyOutindent.EditGYOutindentState(dba, confirobj);//设置状态
                        #region 串码更新
                        // Serial rows are read by order key from the sales side.
                        DbArray darsubcode = dAGySell.GetGySellSubUnique(dba, order_key);
                        if (darsubcode != null && darsubcode.Count > 0)
                        {
                            // Serial codes are written through a separate label connection, not
                            // through dba. These inserts are therefore outside the transaction
                            // above, so they are written only after the steps that can fail.
                            using (DbLabel dbl = base.self.GetDbLabel())
                            {
                                // plist holds two (menuid, code) pairs: the outbound id, then the
                                // receiving id. Each serial row is inserted once per pair, so 3
                                // serial rows give 6 inserts. The code field carries the document
                                // id, not the numbered code.
                                List<DbArray> plist = new List<DbArray>();
                                DbArray p = new DbArray();
                                p.Add(new DbObject("menuid", "1023004"));
                                p.Add(new DbObject("code", gysellid_hr));
                               
                                plist.Add(p);
                                p = new DbArray();
                                p.Add(new DbObject("menuid", "1023005"));
                                p.Add(new DbObject("code", gysellidget_hr));
                                plist.Add(p);
                                for (int i = 0; i < plist.Count; i++)
                                {
                                    foreach (DbObject dr in darsubcode)
                                    {
                                        var reSubFormCode = new
                                        {
                                            id = base.self.NewId,
                                            menuid = plist[i][0]["menuid"].ToString(),
                                            code = plist[i][1]["code"].ToString(),
                                            clothingcode = dr.GetValue("tmid"),
                                            clothingid = dr.GetValue("clothingid"),
                                            clothing_id = dr.GetValue("clothing_id"),
                                            nums = dr.GetValue("nums"),
                                            cr_user = u_name,
                                            cr_date = base.self.GetDate,
                                            isbj = 0 
                                        };
                                        dAGySell.AddGySellSubFormlist(dbl, reSubFormCode);
                                    }
                                }
                            }
                        }
                        #endregion
                        // The caller stores Data as the order's document reference in its progress
                        // entry.
                        uiDataEntity.Data = setcode;
                        uiDataEntity.MessageInfo = "退货单生成成功!";
                        uiDataEntity.Success = true;
                        dba.Commit();

                    }
                    else
                    {
                        // No style lines means the header inserted above is rolled back with this
                        // message.
                        uiDataEntity.Success = false;
                        uiDataEntity.MessageInfo = "单据款式明细不存在!";
                        dba.Rollback();
                    }

                }
                else
                {
                    // The caller matches this exact text to skip resetting the source record.
                    uiDataEntity.Success = false;
                    uiDataEntity.MessageInfo = "单据不存在或已生成!";
                    dba.Rollback();
                }
            }
            return uiDataEntity;
        }

    }


}
