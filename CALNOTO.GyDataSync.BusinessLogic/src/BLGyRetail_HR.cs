/*
 * Turns pending order rows from Sel_GYRetailSource into audited and booked retail documents, using
 * one transaction per order. GYRetailSource walks the rows and picks a builder from the trimmed
 * SellDepot text. It records per-row progress and a closing summary through DALog. Rows with any
 * other SellDepot value are only marked isretail -2. OneAdd_GYSellRetail and OneAdd_GYMSellRetail
 * follow the same order: read the source document, insert the retail header, style lines and SKU
 * lines, recompute totals, run the lock-date check, audit, book, mark the order isretail 1, write
 * tag rows through a label connection, and commit. When a builder reports failure or throws, the
 * loop resets the order to isretail 0 with an empty retailid.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;
using System.Data;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Domain.BusinessLogic;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    ///<summary>
    /// 管易发货收货门店生成销售单业务处理
    ///</summary>
    [ApiAttr("管易发货收货门店生成销售单业务处理")]
    public class BLGyRetail_HR : BaseBusiness
    {
        #region 管易正常销售单业务处理
        /// <summary>
        /// 接口已经处理了权限，所以这里省去权限判断
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYRetailSource()
        {
            // Returned once all rows are handled. Success is set true even when some rows failed;
            // RecordCount carries the failure count and Value the summary text.
            CloudDataEntity ret = new CloudDataEntity();
            DAGyRetail_HR dal = new DAGyRetail_HR();
            DALog dallog = new DALog();
            // This connection reads the source rows and does the per-row state updates. Each
            // builder opens its own connection and transaction, so each order's retail document
            // commits on its own.
            using (DbBase db = this.self.GetDbBase())
            {
                // Log and progress writes go through a separate log connection rather than through
                // db or the builders' transactions.
                Cloud.Public.DbLog dblog = this.self.GetDbLog();

                // WorkAction labels the log message and every progress entry of this run.
                string WorkAction = "204销售单生成-汇联";
                // ProgressID comes from the request and ties every progress entry of this run
                // together.
                string ProgressID = this.self.Get("ProgressID").Value;
                en_LogMessage logmsg = new en_LogMessage(WorkAction, ProgressID, WorkAction, 1, "开始处理");
                en_Progress plog = new en_Progress(ProgressID, WorkAction, "获取检查开始", 1, 0, 1, "获取检查开始");
                // The start message and the first progress entry are written before any data is
                // read.
                dallog.SetLogMessage(dblog, logmsg);
                dallog.SetProgressState(dblog, plog);

                // allcount is the row total, sucount and erorcount split it into successes and
                // failures, and countIndex is the 1-based position reported in progress.
                int allcount = 0;
                int sucount = 0;
                int erorcount = 0;
                int countIndex = 0;

                // Each row carries the order keys, the shipment and transfer document codes, and
                // the SellDepot and MoveType texts that decide which builder runs.
                DataTable dt = dal.Sel_GYRetailSource(db);
                if (dt != null && dt.Rows.Count > 0)
                {
                    allcount = dt.Rows.Count;
                    // Only reached when rows exist. With no rows, plog stays the initial entry,
                    // and only its WorkInfo is replaced by the no-data text further down.
                    plog = new en_Progress(ProgressID, WorkAction, "获取数据开始", allcount, 1, 1, "已获取:" + allcount.ToString() + "条数据,批量处理中...");
                    dallog.SetProgressState(dblog, plog);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // countIndex is 1-based: the first row is reported as 1 of allcount.
                        countIndex = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string gy_code = dt.Rows[i]["code"].ToString();
                        string u_sell_code = dt.Rows[i]["u_sell_code"].ToString();
                        string u_msell_code = dt.Rows[i]["u_msell_code"].ToString();
                        string warehouse_code = dt.Rows[i]["warehouse_code"].ToString();
                        string tmpselltype = dt.Rows[i]["selltype"].ToString();
                        // SellDepot and MoveType are trimmed so that padded values still match the
                        // exact string comparisons below.
                        string SellDepot = dt.Rows[i]["SellDepot"].ToString().Trim();
                        string MoveType = dt.Rows[i]["MoveType"].ToString().Trim();
                        // opjson records the shipping source, plus MoveType for store shipments,
                        // and ends up in the progress entry's OpJson.
                        string opjson = "发货机构：" + SellDepot;
                        try
                        {
                            // A fresh progress entry carrying the order code is created before
                            // anything can fail. This lets the catch block mark this row's own
                            // entry as failed.
                            plog = new en_Progress(ProgressID, WorkAction, "正在生成", allcount, countIndex, 0, "", "", gy_code, "");
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gy_code);
                            dobj.Set("u_sell_code", u_sell_code);
                            dobj.Set("u_msell_code", u_msell_code);
                            dobj.Set("warehouse_code", warehouse_code);
                            dobj.Set("selltype", tmpselltype);

                            // Post_feeCheck is read from the request again for every row and
                            // passed through dobj to the builders, which hand it to the style and
                            // SKU detail queries.
                            dobj.Set("Post_feeCheck", Convert.ToInt32(this.self.Get("Post_feeCheck").Value));


                            CloudDataEntity sret = new CloudDataEntity();
                            // Store shipments (店铺发货) are built from the transfer document named by
                            // u_msell_code. Central-warehouse shipments (总仓发货) are built from the
                            // shipment document named by u_sell_code.
                            if (SellDepot == "店铺发货")
                            {
                                opjson = opjson + "，生成：" + MoveType;
                                sret = this.OneAdd_GYMSellRetail(dobj);
                            }
                            else if (SellDepot == "总仓发货")
                            {
                                sret = this.OneAdd_GYSellRetail(dobj);
                            }
                            else
                            {
                                // Any other SellDepot value creates no document. The order is
                                // marked isretail -2 with an empty retailid and counted as a
                                // success, so the reset below skips it.
                                DbObject doupdate = new DbObject();
                                doupdate.Set("order_key", order_key);
                                doupdate.Set("gy_code", gy_code);
                                doupdate.Set("retailid", "");
                                doupdate.Set("isretail", "-2");
                                dal.EditGYRetailState(db, doupdate);
                                sret.Data = "";
                                sret.MessageInfo = "唯品会仓订单不生成销售单标记成功!";
                                sret.Success = true;
                            }
                            // The builder's message and document number are copied onto the
                            // progress entry. NowStatus, 1 or -1, decides both which counter rises
                            // and whether the reset below runs.
                            plog.WorkInfo = sret.MessageInfo;
                            plog.ZhxOrder = sret.Data;
                            plog.OpJson = opjson;
                            plog.NowStatus = sret.Success ? 1 : -1;
                            if (sret.Success)
                            {
                                sucount = sucount + 1;
                            }
                            else
                            {
                                // On a reported failure, BackGYRetailState runs on its own
                                // connection, and the isretail 0 update below then also runs for
                                // this row.
                                erorcount++;//错误数量加一
                                this.BackGYRetailState(order_key, gy_code);
                            }
                        }
                        catch (Exception e1)
                        {
                            // A thrown exception counts as a failure without calling
                            // BackGYRetailState. The isretail 0 update below still runs because
                            // NowStatus is -1.
                            plog.NowStatus = -1;
                            plog.WorkInfo = "生成出错:" + e1.Message;
                            erorcount = erorcount + 1;
                        }
                        // One progress entry is written per row, whatever the outcome.
                        dallog.SetProgressState(dblog, plog);

                        // Every row that did not end with NowStatus 1 is set back to isretail 0
                        // with an empty retailid. Example: if row A succeeds, B reports failure
                        // and C throws, then sucount is 1, erorcount is 2, and B and C are reset.
                        if (plog.NowStatus != 1)
                        {
                            DbObject doupdate = new DbObject();
                            doupdate.Set("order_key", order_key);
                            doupdate.Set("gy_code", gy_code);
                            doupdate.Set("retailid", "");
                            doupdate.Set("isretail", "0");
                            dal.EditGYRetailState(db, doupdate);
                        }
                    }
                    // After the loop, plog is replaced by a closing entry, so the summary text
                    // lands there and not on the last row's entry.
                    plog = new en_Progress(ProgressID, WorkAction, "同步结束", 1, 1, 1, "", "", "", "");
                }
                if (allcount == 0)
                {
                    plog.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 10 rows with 7 successes and 3 failures give 处理完成,本次共获取10,成功7,失败3
                    // and RecordCount 3. Rows marked isretail -2 are included in the successes.
                    plog.WorkInfo = "处理完成,本次共获取" + allcount.ToString() + ",成功" + sucount.ToString() + ",失败" + erorcount.ToString();
                }

                // The log message object created at the start is reused: its state becomes 1 and
                // its text becomes the summary.
                logmsg.workState = 1;
                logmsg.workMessage=plog.WorkInfo;
                dallog.SetLogMessage(dblog, logmsg);
                dallog.SetProgressState(dblog, plog);


                ret.Success = true;
                ret.MessageInfo = "处理完成!";
                // RecordCount holds the number of failed rows, not the number processed.
                ret.RecordCount = erorcount;
                ret.Value = plog.WorkInfo;


            }
            return ret;
        }

        /// <summary>
        /// 生成零售单-发货机构为[总仓发货]
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYSellRetail(DbObject dobj)
        {
            // Builds, audits and books one retail document from a shipment document, in a single
            // transaction on its own connection. Each early exit rolls back before returning a
            // result with Success false.
            CloudDataEntity result = new CloudDataEntity();
            DAGyRetail_HR dal = new DAGyRetail_HR();
            DAGySell_HR dalgysell = new DAGySell_HR();
            using (DbBase db = this.self.GetDbBase())
            {
                // The transaction starts before any read, so header, lines, totals, audit, booking
                // and the isretail 1 mark commit or roll back together.
                db.BeginTransaction();
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_sell_code = dobj.GetString("u_sell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");
                //Post_feeCheck=1时表示  必须与运单一致才生成销售单
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck")); 
                //检查参数
                base.self.CheckStringParams("管易单据order_key", order_key, true, 301);
                // order_key, gy_code and u_sell_code are each checked as required before the
                // source document is read.
                base.self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                base.self.CheckStringParams("汇联发货单u_sell_code", u_sell_code, true, 301);

                // 读取发货单
                DbObject msell = dal.Get_u_sell(db, dobj);
                // When the shipment document is missing, the method rolls back and then clears the
                // order's state through BackGYRetailState. That call uses a separate connection,
                // so the rollback does not undo it.
                if (msell == null || msell.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在!";
                    db.Rollback();
                    this.BackGYRetailState(order_key, gy_code);
                    return result;
                }
                // The shipment's creator is used as the acting user: cr_user drives numbering,
                // audit and booking, and cr_name is stamped on the tag rows.
                string usernameid = msell.GetValue("cr_user").ToString();
                string username = msell.GetValue("cr_name").ToString();
                string sellid = msell.GetValue("u_sell_id").ToString();
                // set_date is the business date for the lock-date check, audit and booking. A
                // set_date that cannot be converted throws here, before any insert.
                DateTime editdate = Convert.ToDateTime(msell.GetValue("set_date"));
                string set_depot_id = msell.GetString("depot_id");// 调出机构即是调拨发货仓仓
                DASystemFormBill dasysbill = new DASystemFormBill();
                // id is the internal key that links the header, lines, totals and tags. id_no is
                // the readable number from GetID; it is returned in Data and stored as retailid.
                string id = this.self.NewId;
                string id_no = dasysbill.GetID(db, EnumFormType.retail_z, usernameid, id);
                //零售单
                en_uRetail sale = new en_uRetail(
                    id,
                    0,
                    id_no,
                    u_sell_code,
                    msell.GetValue("selltype").ToString(),
                    msell.GetValue("salestype").ToString(),
                    (enum_u_retail_d_type)15,
                    set_depot_id,
                    msell.GetValue("set_date").ToString(),
                    this.self.GetDate,
                    msell.GetValue("comment").ToString(),
                    0,
                    0,
                    msell.GetValue("cr_date"),
                    msell.GetValue("cr_user"),
                    msell.GetValue("cr_name")
                    );
                // The header uses a fixed d_type of 15, while the store path copies d_type from
                // the transfer document. The header is inserted before the lines, which refer to
                // it by id.
                dal.AddSellRetail(db, sale);

                DbObject dobjupdate = new DbObject();
                dobjupdate.Set("u_sell_id", sellid);

                // 款式处理
                DbArray dt_u_sell_style = dal.GetGySellStyle(db, order_key, gy_code, Post_feeCheck);
                // Styles are read by order_key and gy_code under the Post_feeCheck rule. With
                // none, the header is rolled back. This path does not call BackGYRetailState
                // itself; the caller does, because Success is false.
                if (dt_u_sell_style == null || dt_u_sell_style.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return result;
                }
                // Maps each source style_id to the id of its new retail style line, so each SKU
                // line below can point at its parent style line.
                DbObject u_sell_style_map = new DbObject();
                foreach (DbObject u_sell_style_one in dt_u_sell_style)
                {
                    string u_retailsid = this.self.NewId;
                    u_sell_style_map.Set(u_sell_style_one.GetString("style_id"), u_retailsid);
                    // The box code is L plus boxid left-padded with zeros to five characters. For
                    // example, boxid 12 gives L00012, while a longer boxid such as 123456 is kept
                    // whole as L123456.
                    el_uRetailStyle uRetailStyle = new el_uRetailStyle(
                        u_retailsid,
                        id,
                        "L"+u_sell_style_one.GetString("boxid").PadLeft(5, '0'),
                        u_sell_style_one.GetValue("style_id"),
                        u_sell_style_one.GetValue("nums"),
                        u_sell_style_one.GetValue("j_cost"),
                        u_sell_style_one.GetValue("j_price"),
                        u_sell_style_one.GetValue("x_price"),
                        u_sell_style_one.GetValue("discount"),
                        u_sell_style_one.GetValue("s_price"),
                        u_sell_style_one.GetValue("comment")
                        );
                    dal.Add_u_retailstyle(db, uRetailStyle);
                }


                // 处理sku表
                DbArray dt_u_sell_sku = dal.GetGySellSku(db, order_key, gy_code, Post_feeCheck);
                // SKU lines are queried with the same keys as the styles. An empty result rolls
                // back the header and the style lines already inserted.
                if (dt_u_sell_sku == null || dt_u_sell_sku.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return result;
                }
                foreach (DbObject u_sell_sku_one in dt_u_sell_sku)
                {
                    // Each SKU line points to its style line through the map, and s_price is
                    // passed twice. The amount is nums times s_price, for example 3 × 49.90 =
                    // 149.70. A non-numeric nums or s_price makes Convert.ToDecimal throw before
                    // Commit is reached.
                    el_uRetailSub uretailsub = new el_uRetailSub(
                        this.self.NewId,
                        id,
                        u_sell_style_map.GetValue(u_sell_sku_one.GetString("style_id")),
                        u_sell_sku_one.GetValue("clothing_id"),
                        u_sell_sku_one.GetValue("nums"),
                        u_sell_sku_one.GetValue("j_cost"),
                        u_sell_sku_one.GetValue("j_price"),
                        u_sell_sku_one.GetValue("x_price"),
                        u_sell_sku_one.GetValue("discount"),
                        u_sell_sku_one.GetValue("s_price"),
                        u_sell_sku_one.GetValue("s_price"),
                        Convert.ToDecimal(u_sell_sku_one.GetValue("nums")) * Convert.ToDecimal(u_sell_sku_one.GetValue("s_price")),
                        u_sell_sku_one.GetValue("comment"),
                        0
                       );
                    dal.Add_u_retailsub(db, uretailsub);
                }

                // Totals are recomputed only after every line is inserted, so the header reflects
                // the lines before the lock-date check, audit and booking.
                dal.Update_u_retail_Summany(db, id);

                //综合参数体
                CloudParamEntity retModel = new CloudParamEntity();
                // retModel carries the shipment creator and the new id to the check and confirm
                // helpers.
                retModel.UserId = usernameid;
                retModel.UserName = username;
                retModel.Set("id", id, CloudDataType.StringType);


                //检测状态与锁帐
                BLFormCheckCommon formCheckCommon = new BLFormCheckCommon(retModel);
                // The lock-date check uses the shipment's depot and set_date, and runs before
                // audit and booking.
                formCheckCommon.CheckLockzmDate(db, set_depot_id, editdate);

                // Each BLFormSureDomain is given db, so audit and booking run inside this same
                // transaction.
                BLFormSureDomain blRetailSure1 = new BLFormSureDomain(retModel, db);

                // Audit (check) runs before booking (book), and each step uses a fresh
                // BLFormSureDomain over the same connection.
                blRetailSure1.ChkSureRetail(EnumFormSureType.check, id, editdate, "管易正常销售单自动审核");

                BLFormSureDomain blRetailSure2 = new BLFormSureDomain(retModel, db);

                blRetailSure2.ChkSureRetail(EnumFormSureType.book, id, editdate, "管易正常销售单自动登帐");

                DbObject dbret = new DbObject();
                dbret.Set("order_key", order_key);
                dbret.Set("gy_code", gy_code);
                dbret.Set("retailid", id_no);
                dbret.Set("isretail", "1");
                // The order is marked isretail 1 with the readable number inside the transaction,
                // so the mark persists only if Commit is reached.
                dal.EditGYRetailState(db, dbret);
                //零售单吊牌处理
                DbArray dt_ukey = dalgysell.GetGySellSubUnique(db, order_key);
                if (dt_ukey != null && dt_ukey.Count > 0)
                {
                    #region 生成标签登帐
                    // Tags are written through a separate label connection, not inside the db
                    // transaction, so they are written only after the steps that can fail.
                    using (DbLabel dblabel = this.self.GetDbLabel())
                    {
                        foreach (DbObject one in dt_ukey)
                        {
                            // Each tag row gets a new id, the constant 2001001, the retail id, and
                            // the item's tmid, clothingid, clothing_id and nums. It is stamped
                            // with the creator's name and the current date.
                            ep_u_retail_form_list retailForm = new ep_u_retail_form_list(
                                this.self.NewId,//让标签附件里面的UID为主键,具有唯一性,直接用uniqueid
                                2001001,
                                id,
                                one.GetValue("tmid"),
                                one.GetValue("clothingid"),
                                one.GetValue("clothing_id"),
                                one.GetValue("nums"),
                                username,
                                this.self.GetDate,
                                0
                            );
                            dalgysell.AddGySellSubFormlist(dblabel, retailForm);
                        }
                    }
                    #endregion 生成标签登帐
                }
                // Success is set only after every step has run, and Commit is the last call. An
                // exception thrown before it leaves the method without committing.
                result.Data = id_no;
                result.MessageInfo = "正常销售单生成成功!";
                result.Success = true;
                db.Commit();
            }
            return result;
        }

        /// <summary>
        /// 撤消零售单生成标志
        /// </summary>
        private void BackGYRetailState(string order_key, string gy_code)
        {
            // Opens its own connection with no transaction, so this reset survives a rollback of
            // the builder's transaction. The data-access BackGYRetailState decides which fields it
            // clears.
            DAGyRetail_HR dal = new DAGyRetail_HR();
            using (DbBase db = this.self.GetDbBase())
            {
                DbObject dbret = new DbObject();
                dbret.Set("order_key", order_key);
                dbret.Set("gy_code", gy_code);
                dal.BackGYRetailState(db, dbret);
            }
        }

        /// <summary>
        /// 生成零售单-发货机构为[店铺发货]
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYMSellRetail(DbObject dobj)
        {
            // Follows the same steps as OneAdd_GYSellRetail, except that the source is the
            // transfer document u_msell_code, read through Get_u_msell.
            CloudDataEntity result = new CloudDataEntity();
            DAGyRetail_HR dal = new DAGyRetail_HR();
            DAGySell_HR dalgysell = new DAGySell_HR();
            using (DbBase db = this.self.GetDbBase())
            {
                // As in the shipment path, everything up to the isretail 1 mark commits or rolls
                // back as one unit.
                db.BeginTransaction();
                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_msell_code = dobj.GetString("u_msell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");
                //Post_feeCheck=1时表示  必须与运单一致才生成销售单
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                //检查参数
                base.self.CheckStringParams("管易单据order_key", order_key, true, 301);
                base.self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                base.self.CheckStringParams("汇联调拨单u_sell_code", u_msell_code, true, 301);

                // 读取调拨出库单
                DbObject msell = dal.Get_u_msell(db, dobj);
                // When the transfer document is missing, the method rolls back first and then
                // resets the order's state on a separate connection, so the reset is kept.
                if (msell == null || msell.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在!";
                    db.Rollback();
                    this.BackGYRetailState(order_key, gy_code);
                    return result;
                }

                // The transfer's creator acts as the user for numbering, audit, booking and tag
                // rows.
                string usernameid = msell.GetValue("cr_user").ToString();
                string username = msell.GetValue("cr_name").ToString();
                string sellid = msell.GetValue("u_msell_id").ToString();
                // The transfer's set_date drives the lock-date check, audit and booking, and its
                // depot_id becomes the retail document's depot.
                DateTime editdate = Convert.ToDateTime(msell.GetValue("set_date"));
                string set_depot_id = msell.GetString("depot_id");// 调出机构即是调拨发货仓仓
                DASystemFormBill dasysbill = new DASystemFormBill();
                string id = this.self.NewId;
                // id links all rows of the new document, and id_no is the readable number returned
                // to the caller and stored as retailid.
                string id_no = dasysbill.GetID(db, EnumFormType.retail_z, usernameid, id);
                //零售单
                en_uRetail sale = new en_uRetail(
                    id,
                    0,
                    id_no,
                    u_msell_code,
                    msell.GetValue("selltype").ToString(),
                    msell.GetValue("salestype").ToString(),
                    (enum_u_retail_d_type)msell.GetValue("d_type"),//门店零售部使用
                    set_depot_id,
                    msell.GetValue("set_date").ToString(),
                    this.self.GetDate,
                    msell.GetValue("comment").ToString(),
                    0,
                    0,
                    msell.GetValue("cr_date"),
                    msell.GetValue("cr_user"),
                    msell.GetValue("cr_name")
                    );
                // Here d_type is taken from the transfer document and cast straight to
                // enum_u_retail_d_type, unlike the fixed 15 used for central-warehouse shipments.
                dal.AddSellRetail(db, sale);

                DbObject dobjupdate = new DbObject();
                dobjupdate.Set("u_msell_id", sellid);

                // 款式处理
                DbArray dt_u_sell_style = dal.GetGySellStyle(db, order_key, gy_code, Post_feeCheck);
                // Style and SKU details are read by order_key and gy_code, not by the transfer
                // code, and Post_feeCheck is applied the same way as in the shipment path.
                if (dt_u_sell_style == null || dt_u_sell_style.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return result;
                }
                DbObject u_sell_style_map = new DbObject();
                foreach (DbObject u_sell_style_one in dt_u_sell_style)
                {
                    string u_retailsid = this.self.NewId;
                    u_sell_style_map.Set(u_sell_style_one.GetString("style_id"), u_retailsid);
                    // Box codes follow the same rule: L plus boxid padded to five digits, so boxid
                    // 7 gives L00007.
                    el_uRetailStyle uRetailStyle = new el_uRetailStyle(
                        u_retailsid,
                        id,
                        "L"+u_sell_style_one.GetString("boxid").PadLeft(5, '0'),
                        u_sell_style_one.GetValue("style_id"),
                        u_sell_style_one.GetValue("nums"),
                        u_sell_style_one.GetValue("j_cost"),
                        u_sell_style_one.GetValue("j_price"),
                        u_sell_style_one.GetValue("x_price"),
                        u_sell_style_one.GetValue("discount"),
                        u_sell_style_one.GetValue("s_price"),
                        u_sell_style_one.GetValue("comment")
                        );
                    dal.Add_u_retailstyle(db, uRetailStyle);
                }


                // 处理sku表
                DbArray dt_u_sell_sku = dal.GetGySellSku(db, order_key, gy_code, Post_feeCheck);
                // An empty SKU result rolls back the header and the style lines.
                if (dt_u_sell_sku == null || dt_u_sell_sku.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return result;
                }
                foreach (DbObject u_sell_sku_one in dt_u_sell_sku)
                {
                    // The amount is nums times s_price, for example 2 × 120 = 240, and each line
                    // points to its style line through u_sell_style_map.
                    el_uRetailSub uretailsub = new el_uRetailSub(
                        this.self.NewId,
                        id,
                        u_sell_style_map.GetValue(u_sell_sku_one.GetString("style_id")),
                        u_sell_sku_one.GetValue("clothing_id"),
                        u_sell_sku_one.GetValue("nums"),
                        u_sell_sku_one.GetValue("j_cost"),
                        u_sell_sku_one.GetValue("j_price"),
                        u_sell_sku_one.GetValue("x_price"),
                        u_sell_sku_one.GetValue("discount"),
                        u_sell_sku_one.GetValue("s_price"),
                        u_sell_sku_one.GetValue("s_price"),
                        Convert.ToDecimal(u_sell_sku_one.GetValue("nums")) * Convert.ToDecimal(u_sell_sku_one.GetValue("s_price")),
                        u_sell_sku_one.GetValue("comment"),
                        0
                       );
                    dal.Add_u_retailsub(db, uretailsub);
                }

                // Totals are recomputed after all lines exist and before the checks.
                dal.Update_u_retail_Summany(db, id);

                //综合参数体
                CloudParamEntity retModel = new CloudParamEntity();
                retModel.UserId = usernameid;
                retModel.UserName = username;
                retModel.Set("id", id, CloudDataType.StringType);


                //检测状态与锁帐
                BLFormCheckCommon formCheckCommon = new BLFormCheckCommon(retModel);
                // The lock-date check must pass for the transfer's depot and date before audit and
                // booking run.
                formCheckCommon.CheckLockzmDate(db, set_depot_id, editdate);

                BLFormSureDomain blRetailSure1 = new BLFormSureDomain(retModel, db);

                // Audit precedes booking, both running in this transaction under the transfer
                // creator's identity.
                blRetailSure1.ChkSureRetail(EnumFormSureType.check, id, editdate, "管易调拨销售单自动审核");

                BLFormSureDomain blRetailSure2 = new BLFormSureDomain(retModel, db);

                blRetailSure2.ChkSureRetail(EnumFormSureType.book, id, editdate, "管易调拨销售单自动登帐");


                DbObject dbret = new DbObject();
                dbret.Set("order_key", order_key);
                dbret.Set("gy_code", gy_code);
                dbret.Set("retailid", id_no);
                dbret.Set("isretail", "1");
                // The isretail 1 mark with the readable number is part of the transaction and is
                // kept only on Commit.
                dal.EditGYRetailState(db, dbret);
                //调拨单吊牌处理
                DbArray dt_ukey = dalgysell.GetGySellSubUnique(db, order_key);
                if (dt_ukey != null && dt_ukey.Count > 0)
                {
                    #region 生成标签登帐
                    // The label connection is separate from db; these rows are written only
                    // after the steps that can fail.
                    using (DbLabel dblabel = this.self.GetDbLabel())
                    {
                        foreach (DbObject one in dt_ukey)
                        {
                            // Tag rows are built the same way as in the shipment path, keyed to
                            // the new retail id.
                            ep_u_retail_form_list retailForm = new ep_u_retail_form_list(
                                this.self.NewId,//让标签附件里面的UID为主键,具有唯一性,直接用uniqueid
                                2001001,
                                id,
                                one.GetValue("tmid"),
                                one.GetValue("clothingid"),
                                one.GetValue("clothing_id"),
                                one.GetValue("nums"),
                                username,
                                this.self.GetDate,
                                0
                            );
                            dalgysell.AddGySellSubFormlist(dblabel, retailForm);
                        }
                    }
                    #endregion 生成标签登帐
                }
                // Success and the readable number are set only once all steps are done, just
                // before Commit.
                result.Data = id_no;
                result.MessageInfo = "调拨销售单生成成功!";
                result.Success = true;
                db.Commit();
            }
            return result;
        }
        #endregion 管易正常销售单业务处理



    }
}
