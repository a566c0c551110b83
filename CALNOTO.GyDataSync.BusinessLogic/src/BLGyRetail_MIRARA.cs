/*
 * Turns pending source shipment rows into posted sale documents, one row at a time, and writes
 * progress and log rows as it goes. GYRetailSource reads the batch and sends each row to one of
 * two builders, OneAdd_GYSellRetail for shipment documents and OneAdd_GYMSellRetail for transfer
 * documents, or flags the row as not to be generated. Each builder opens its own connection and
 * transaction. It copies the source header, style lines and SKU lines into a new sale, recomputes
 * totals, runs the date-lock check, audit and posting, and stamps the source row with the new
 * number before it commits. Failed rows have their state reset through BackGYRetailState and by
 * writing isretail "0".
 */
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using CALNOTO.GyDataSync.DataAccess;
using System;
using System.Data;
namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// GYRetailSource is the only public entry point; the other methods are private helpers it
    /// calls once per source row.
    /// </summary>
    [ApiAttr("示例客户定制-管易发货收货门店生成销售单业务处理")]
    public class BLGyRetail_MIRARA : BaseBusiness
    {
        /// <summary>
        /// Always returns Success true once the loop ends, even when rows failed. RecordCount
        /// carries the failure count, not the row count, and Value carries the summary text.
        /// Exceptions thrown by a row are caught per row, but an exception from the initial read is
        /// not caught here.
        /// </summary>
        public CloudDataEntity GYRetailSource()
        {
            CloudDataEntity entity = new CloudDataEntity();
            DAGyRetail_MIRARA dagysell = new DAGyRetail_MIRARA();
            DALog dalog = new DALog();
            // This connection is used only to read the batch and write state flags. Each builder
            // opens its own connection, so a flag written here is not part of a builder's
            // transaction and is not undone by its rollback.
            using (DbBase dbbase = base.self.GetDbBase())
            {
                DbLog dblog = base.self.GetDbLog();

                string logname = "204销售单生成-示例系统";
                // The ProgressID request value ties every log and progress row of this run
                // together.
                string progressid = base.self.Get("ProgressID").Value;
                en_LogMessage logmessage2 = new en_LogMessage(logname, progressid, logname, 1, "开始处理");
                en_Progress enprogress = new en_Progress(progressid, logname, "获取检查开始", 1, 0, 1, "获取检查开始");//第一步获取检查开始
                dalog.SetLogMessage(dblog, logmessage2);
                dalog.SetProgressState(dblog, enprogress);

                // num is the batch size, and icurrentcount is the 1-based position of the row
                // being processed.
                int num = 0;
                int successcount = 0;
                int errorcount = 0;
                int icurrentcount = 0;

                // When the result is null or empty, the block below is skipped. num stays 0, and
                // the final summary is written onto the initial progress object.
                DataTable dataTable = dagysell.Sel_GYRetailSource(dbbase);

                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    num = dataTable.Rows.Count;
                    enprogress = new en_Progress(progressid, logname, "获取数据开始", num, 1, 1, "已获取:" + num.ToString() + "条数据,批量处理中...");
                    dalog.SetProgressState(dblog, enprogress);
                    // The loop advances with i = icurrentcount, which is set to i + 1 on the next
                    // line, so it steps by one. For the third row, i is 2 and the progress shows 3
                    // of num.
                    for (int i = 0; i < dataTable.Rows.Count; i = icurrentcount)
                    {
                        icurrentcount = (i + 1);
                        string order_key = dataTable.Rows[i]["order_key"].ToString();
                        string gy_code = dataTable.Rows[i]["code"].ToString();
                        string u_sale_code = dataTable.Rows[i]["u_sell_code"].ToString();
                        string u_msale_code = dataTable.Rows[i]["u_msell_code"].ToString();
                        string warehouse_code = dataTable.Rows[i]["warehouse_code"].ToString();
                        string selltype = dataTable.Rows[i]["selltype"].ToString();
                        // Trimming matters because the SellDepot check below is an exact string
                        // comparison.
                        string SellDepot = dataTable.Rows[i]["SellDepot"].ToString().Trim();//发货机构
                        string MoveType = dataTable.Rows[i]["MoveType"].ToString().Trim();//出库类型
                        // opjson is only descriptive text attached to the progress row.
                        string opjson = "发货机构：" + SellDepot;

                        try
                        {
                            // Each row gets a fresh progress object. Its NowStatus is filled in
                            // after the builder returns, or in the catch.
                            enprogress = new en_Progress(progressid, logname, "正在生成", num, icurrentcount, 0, "", "", gy_code, "");
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gy_code);
                            dobj.Set("u_sell_code", u_sale_code);
                            dobj.Set("u_msell_code", u_msale_code);
                            dobj.Set("warehouse_code", warehouse_code);
                            dobj.Set("selltype", selltype);
                            CloudDataEntity ret = new CloudDataEntity();
                            // The check is an exact match against the trimmed SellDepot text. Any
                            // other value, including an empty one, builds a sale: from the transfer
                            // document when only a transfer code is set, else from the shipment.
                            if (SellDepot != "唯品发货")//不为唯品发货，生成正常销售单
                            {
                                // Example: u_sell_code "" with u_msell_code "M1" goes to the
                                // transfer builder. If both are set, the shipment builder is used.
                                // If both are empty, the shipment builder is also used and hits
                                // its required-value check on u_sell_code.
                                ret= string.IsNullOrEmpty(u_sale_code) && !string.IsNullOrEmpty(u_msale_code) ? OneAdd_GYMSellRetail(dobj) : OneAdd_GYSellRetail(dobj);
                            }
                            else //为唯品发货则标记为不生成
                            {
                                // isretail "-2" with an empty retailid marks the row as
                                // deliberately skipped. Success is set to true, so the row counts
                                // as a success and is not reset.
                                DbObject dobj2 = new DbObject();
                                dobj2.Set("order_key", order_key);
                                dobj2.Set("gy_code", gy_code);
                                dobj2.Set("retailid", "");
                                dobj2.Set("isretail", "-2");
                                dagysell.EditGYRetailState(dbbase, dobj2);
                                ret.Data = "";
                                ret.MessageInfo = "唯品会仓订单不生成销售单标记成功!";
                                ret.Success = true;
                            }
                            // ZhxOrder receives the new sale number from ret.Data, which is empty
                            // for skipped rows.
                            enprogress.WorkInfo = ret.MessageInfo;
                            enprogress.ZhxOrder = ret.Data;
                            enprogress.OpJson = opjson;
                            enprogress.NowStatus = (ret.Success ? 1 : -1);

                            if (ret.Success)//生成成功
                            {
                                successcount++;
                            }
                            else
                            {
                                errorcount++;
                                // A failure returned by a builder (not thrown) resets state on a
                                // fresh connection. The isretail "0" write further down then runs
                                // as well. On the missing-document path the builder has already
                                // called this method once.
                                BackGYRetailState(order_key, gy_code);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from a builder land here, for example from conversions or
                            // the check and posting calls. BackGYRetailState is not called on this
                            // path, but the NowStatus check below still writes isretail "0".
                            enprogress.NowStatus = -1;
                            enprogress.WorkInfo = "生成出错:" + ex.Message;
                            errorcount++;
                        }
                        // Progress is written for every row, whatever its outcome.
                        dalog.SetProgressState(dblog, enprogress);
                        // Any status other than 1 clears retailid and sets isretail "0" on the
                        // outer connection.
                        if (enprogress.NowStatus != 1)
                        {
                            DbObject dobj3 = new DbObject();
                            dobj3.Set("order_key", order_key);
                            dobj3.Set("gy_code", gy_code);
                            dobj3.Set("retailid", "");
                            dobj3.Set("isretail", "0");
                            dagysell.EditGYRetailState(dbbase, dobj3);
                        }
                    }
                    // This closing progress object replaces the per-row one and exists only when
                    // rows were read.
                    enprogress = new en_Progress(progressid, logname, "同步结束", 1, 1, 1);
                }
                if (num == 0)
                {
                    enprogress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 10 rows with 8 successes and 2 failures gives
                    // "处理完成,本次共获取10,成功8,失败2". Skipped rows are included in the success count.
                    enprogress.WorkInfo = "处理完成,本次共获取" + num.ToString() + ",成功" + successcount.ToString() + ",失败" + errorcount.ToString() + "";
                }
                // The log entry is closed with workState 1 and the summary, even when some rows
                // failed.
                logmessage2.workState = 1;
                logmessage2.workMessage = enprogress.WorkInfo;
                dalog.SetLogMessage(dblog, logmessage2);
                dalog.SetProgressState(dblog, enprogress);

                entity.Success = true;
                entity.MessageInfo = "处理完成!";
                entity.RecordCount = errorcount;
                entity.Value = enprogress.WorkInfo;
            }
            return entity;
        }
        /// <summary>
        /// Builds and posts a sale from the shipment document named by u_sell_code. Every early
        /// return rolls back and reports Success false. Success true is only returned after the
        /// commit.
        /// </summary>
        private CloudDataEntity OneAdd_GYSellRetail(DbObject dobj)
        {
            CloudDataEntity entity = new CloudDataEntity();
            DAGyRetail_MIRARA dagysell = new DAGyRetail_MIRARA();
            DAGySell dagysell2 = new DAGySell();
            using (DbBase dbbase = base.self.GetDbBase())
            {
                // The transaction spans the header, lines, totals, check, audit, posting and the
                // source-row flag, so a rollback on an early return discards any partial sale.
                dbbase.BeginTransaction();

                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                string u_sale_code = dobj.GetString("u_sell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");

                // The three keys are validated with code 301 after the transaction has begun.
                base.self.CheckStringParams("管易单据order_key", order_key, true, 301);
                base.self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                base.self.CheckStringParams("示例系统发货单u_sell_code", u_sale_code, true, 301);
                // The whole incoming dobj, with all its code fields, is passed as the lookup
                // parameter.
                DbObject dbobj_u_sell = dagysell.Get_u_sell(dbbase, dobj);
                if (dbobj_u_sell == null || dbobj_u_sell.Count <= 0)
                {
                    entity.Success = false;
                    entity.MessageInfo = "单据不存在!";
                    dbbase.Rollback();
                    // This reset runs on its own connection, so it takes effect regardless of the
                    // rollback just issued.
                    this.BackGYRetailState(order_key, gy_code);
                    return entity;
                }

                string cr_user = dbobj_u_sell.GetValue("cr_user").ToString();
                string cr_name = dbobj_u_sell.GetValue("cr_name").ToString();
                string u_sell_id = dbobj_u_sell.GetValue("u_sell_id").ToString();
                // If set_date cannot be converted, Convert throws and the caller's catch records
                // the row as failed.
                DateTime set_date = Convert.ToDateTime(dbobj_u_sell.GetValue("set_date"));
                string warehouse_id = dbobj_u_sell.GetString("depot_id");

                DASystemFormBill dasystemformbill = new DASystemFormBill();
                // The new id is created first and passed to GetID along with form_sale and the
                // source creator to obtain v_retail_no. The id is then the key that the style
                // lines (d_id) and SKU lines (code) point back to.
                string id = base.self.NewId;
                string v_retail_no = dasystemformbill.GetID(dbbase,
                    EnumFormType.form_sale,
                  cr_user,
                  id);

                // Header fields are copied from the source document. The audit fields take the
                // source creator and creation date. issure and islog are written as 0, and the
                // audit and posting calls run on this id further down.
                var obj = new
                {
                    id = id,
                    isprint = 0,
                    v_retail_no = v_retail_no,
                    inputno = u_sale_code,
                    selltype = dbobj_u_sell.GetValue("selltype"),
                    salestype = dbobj_u_sell.GetValue("salestype"),
                    d_type = enum_u_retail_d_type.正常销售,
                    warehouse_id = dbobj_u_sell.GetString("depot_id"),
                    set_date = dbobj_u_sell.GetValue("set_date"),
                    cr_date = base.self.GetDate,
                    comment = dbobj_u_sell.GetValue("comment"),
                    issure = 0,
                    islog = 0,
                    audit_date = dbobj_u_sell.GetValue("cr_date"),
                    audit_user = dbobj_u_sell.GetValue("cr_user"),
                    audit_name = dbobj_u_sell.GetValue("cr_name")
                };
                // The header is inserted before any line so the lines can refer to id.
                dagysell.AddSellRetail(dbbase, obj);

                DbObject dbo_pam = new DbObject();
                dbo_pam.Set("u_sell_id", u_sell_id);
                // Style lines are looked up by the source document's u_sell_id.
                DbArray dbr_u_sellstyle = dagysell.Get_u_sellstyle(dbbase, dbo_pam);
                if (dbr_u_sellstyle == null || dbr_u_sellstyle.Count <= 0)
                {
                    entity.Success = false;
                    entity.MessageInfo = "单据款式明细不存在!";
                    dbbase.Rollback();
                    // No BackGYRetailState call here; the caller does the reset when it sees
                    // Success false.
                    return entity;
                }

                // retail_style maps each source style_id to its new style-line id. The SKU loop
                // reads it to fill u_d_styleid. If a style_id repeats, the later line's id
                // overwrites the earlier one.
                DbObject retail_style = new DbObject();
                foreach (DbObject dbo_u_sells in dbr_u_sellstyle)
                {
                    string new_id8 = base.self.NewId;
                    retail_style.Set(dbo_u_sells.GetString("style_id"), new_id8);

                    // s_boxid pads boxid to five digits with an "L" prefix: "12" becomes "L00012".
                    // Longer values are not cut, so "123456" becomes "L123456".
                    var dobj_style = new
                    {
                        id = new_id8,
                        d_id = id,
                        s_boxid = "L" + dbo_u_sells.GetString("boxid").PadLeft(5, '0'),
                        style_id = dbo_u_sells.GetValue("style_id"),
                        nums = dbo_u_sells.GetValue("nums"),
                        j_cost = dbo_u_sells.GetValue("j_cost"),
                        j_price = dbo_u_sells.GetValue("j_price"),
                        x_price=dbo_u_sells.GetValue("x_price"),
                        discount=dbo_u_sells.GetValue("discount"),
                        s_price = dbo_u_sells.GetValue("s_price"),
                        comment = dbo_u_sells.GetValue("comment")
                    };
                    dagysell.Add_u_retailstyle(dbbase, dobj_style);
                }

                // SKU lines come from the same u_sell_id parameter. A missing set fails and rolls
                // back just as a missing style set does.
                DbArray dbr_u_sellsub = dagysell.Get_u_sellsub(dbbase, dbo_pam);
                if (dbr_u_sellsub == null || dbr_u_sellsub.Count <= 0)
                {
                    entity.Success = false;
                    entity.MessageInfo = "单据SKU明细不存在!";
                    dbbase.Rollback();
                    return entity;
                }
                foreach (DbObject dbo_u_sellsub in dbr_u_sellsub)
                {
                    // sum_money is nums × s_price, for example 3 × 59.90 = 179.70. v_dis_price
                    // repeats s_price and sale_num starts at 0. A non-numeric nums or s_price
                    // makes Convert.ToDecimal throw.
                    var dobj_sub = new
                    {
                        id = base.self.NewId,
                        code = id,
                        u_d_styleid = retail_style.GetValue(dbo_u_sellsub.GetString("style_id")),
                        clothing_id = dbo_u_sellsub.GetValue("clothing_id"),
                        nums = dbo_u_sellsub.GetValue("nums"),
                        j_cost = dbo_u_sellsub.GetValue("j_cost"),
                        j_price = dbo_u_sellsub.GetValue("j_price"),
                        x_price = dbo_u_sellsub.GetValue("x_price"),
                        discount = dbo_u_sellsub.GetValue("discount"),
                        s_price = dbo_u_sellsub.GetValue("s_price"),
                        v_dis_price = dbo_u_sellsub.GetValue("s_price"),
                        sum_money = (Convert.ToDecimal(dbo_u_sellsub.GetValue("nums")) * Convert.ToDecimal(dbo_u_sellsub.GetValue("s_price"))),
                        comment = dbo_u_sellsub.GetValue("comment"),
                        sale_num = 0
                    };

                    dagysell.Add_u_retailsub(dbbase, dobj_sub);
                }
                // Totals are recomputed from the inserted lines, so this must follow the last line
                // insert and precede the audit.
                dagysell.Update_u_retail_Summany(dbbase, id);

                // The source creator acts as the user for the check, audit and posting, and the
                // new sale id is the parameter they work on.
                CloudParamEntity paramentity = new CloudParamEntity();
                paramentity.UserId = cr_user;
                paramentity.UserName = cr_name;
                paramentity.Set("id", id, CloudDataType.String);
                // The date-lock check uses the source depot and set_date on the same connection,
                // after all inserts. If it throws, nothing has been committed.
                var formcheck = new BLFormCheckCommon(paramentity);
                //检查是否锁定业务日期
                formcheck.CheckLockzmDate(dbbase, warehouse_id, set_date);

                var formsure1 = new BLFormSureDomain(paramentity, dbbase);
                // Audit runs before posting. Each step gets its own BLFormSureDomain but shares
                // dbbase, so both stay inside this transaction.
                formsure1.ChkSureRetail(EnumFormSureType.审核, id, set_date,"管易正常销售单自动审核");

                var formsure2 = new BLFormSureDomain(paramentity, dbbase);
                formsure2.ChkSureRetail(EnumFormSureType.登帐, id, set_date,"管易正常销售单自动登帐");


                // The source row is stamped with isretail "1" and the new number inside the
                // transaction, so the flag and the sale are committed together.
                DbObject dbpam_edit = new DbObject();
                dbpam_edit.Set("order_key", order_key);
                dbpam_edit.Set("gy_code", gy_code);
                dbpam_edit.Set("retailid",v_retail_no);
                dbpam_edit.Set("isretail", "1");
                dagysell.EditGYRetailState(dbbase, dbpam_edit);

                entity.Data = v_retail_no;
                entity.MessageInfo = "正常销售单生成成功!";
                entity.Success = true;
                // Commit is the last database step. Every earlier failure either rolls back or
                // throws before reaching it.
                dbbase.Commit();
            }
            return entity;
        }

        /// <summary>
        /// Resets the source row identified by order_key and gy_code. It opens its own connection
        /// and sets no explicit transaction.
        /// </summary>
        private void BackGYRetailState(string order_key, string gy_code)
        {
            DAGyRetail_MIRARA dagysell = new DAGyRetail_MIRARA();
            using (DbBase dbbase = base.self.GetDbBase())
            {
                DbObject dobj_rg = new DbObject();
                dobj_rg.Set("order_key", order_key);
                dobj_rg.Set("gy_code", gy_code);
                dagysell.BackGYRetailState(dbbase, dobj_rg);
            }
        }

            /// <summary>
            /// 调拨销售单
            /// </summary>
            /// <param name="dobj"></param>
            /// <returns></returns>
        private CloudDataEntity OneAdd_GYMSellRetail(DbObject dobj)
        {
            // Transfer-document counterpart of OneAdd_GYSellRetail, with the same steps and
            // failure handling. It reads by u_msell_code and u_msell_id, stores the transfer code
            // in inputno, and still writes d_type 正常销售.
            CloudDataEntity entity = new CloudDataEntity();
            DAGyRetail_MIRARA dagysell = new DAGyRetail_MIRARA();
            DAGySell dagysell2 = new DAGySell();
            using (DbBase dbbase = base.self.GetDbBase())
            {
                dbbase.BeginTransaction();

                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                // The local is named u_sale_code but holds the transfer code u_msell_code.
                string u_sale_code = dobj.GetString("u_msell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");

                base.self.CheckStringParams("管易单据order_key", order_key, true, 301);
                base.self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                base.self.CheckStringParams("示例系统调拨单u_sell_code", u_sale_code, true, 301);
                // The whole incoming dobj is passed as the lookup parameter, as in the shipment
                // builder.
                DbObject dbobj_u_msell = dagysell.Get_u_msell(dbbase, dobj);
                if (dbobj_u_msell == null || dbobj_u_msell.Count <= 0)
                {
                    entity.Success = false;
                    entity.MessageInfo = "单据不存在!";
                    dbbase.Rollback();
                    // The reset runs on a separate connection and is not affected by the rollback.
                    this.BackGYRetailState(order_key, gy_code);
                    return entity;
                }

                string cr_user = dbobj_u_msell.GetValue("cr_user").ToString();
                string cr_name = dbobj_u_msell.GetValue("cr_name").ToString();
                string u_msell_id = dbobj_u_msell.GetValue("u_msell_id").ToString();
                DateTime set_date = Convert.ToDateTime(dbobj_u_msell.GetValue("set_date"));
                string warehouse_id = dbobj_u_msell.GetString("depot_id");

                DASystemFormBill dasystemformbill = new DASystemFormBill();
                string id = base.self.NewId;
                string v_retail_no = dasystemformbill.GetID(dbbase,
                    EnumFormType.form_sale,
                  cr_user,
                  id);

                var obj = new
                {
                    id = id,
                    isprint = 0,
                    v_retail_no = v_retail_no,
                    inputno = u_sale_code,
                    selltype = dbobj_u_msell.GetValue("selltype"),
                    salestype = dbobj_u_msell.GetValue("salestype"),
                    d_type = enum_u_retail_d_type.正常销售,
                    warehouse_id = dbobj_u_msell.GetString("depot_id"),
                    set_date = dbobj_u_msell.GetValue("set_date"),
                    cr_date = base.self.GetDate,
                    comment = dbobj_u_msell.GetValue("comment"),
                    issure = 0,
                    islog = 0,
                    audit_date = dbobj_u_msell.GetValue("cr_date"),
                    audit_user = dbobj_u_msell.GetValue("cr_user"),
                    audit_name = dbobj_u_msell.GetValue("cr_name")
                };
                dagysell.AddSellRetail(dbbase, obj);

                DbObject dbo_pam = new DbObject();
                // Style and SKU lines are both looked up by u_msell_id.
                dbo_pam.Set("u_msell_id", u_msell_id);
                DbArray dbr_u_msellstyle = dagysell.Get_u_msellstyle(dbbase, dbo_pam);
                if (dbr_u_msellstyle == null || dbr_u_msellstyle.Count <= 0)
                {
                    entity.Success = false;
                    entity.MessageInfo = "单据款式明细不存在!";
                    dbbase.Rollback();
                    return entity;
                }

                // Maps each source style_id to its new style-line id for the SKU loop. A repeated
                // style_id keeps only the last id.
                DbObject retail_style = new DbObject();
                foreach (DbObject dbo_u_msells in dbr_u_msellstyle)
                {
                    string new_id8 = base.self.NewId;
                    retail_style.Set(dbo_u_msells.GetString("style_id"), new_id8);

                    // s_boxid is built the same way: "7" becomes "L00007".
                    var dobj_style = new
                    {
                        id = new_id8,
                        d_id = id,
                        s_boxid = "L" + dbo_u_msells.GetString("boxid").PadLeft(5, '0'),
                        style_id = dbo_u_msells.GetValue("style_id"),
                        nums = dbo_u_msells.GetValue("nums"),
                        j_cost = dbo_u_msells.GetValue("j_cost"),
                        j_price = dbo_u_msells.GetValue("j_price"),
                        x_price = dbo_u_msells.GetValue("x_price"),
                        discount = dbo_u_msells.GetValue("discount"),
                        s_price = dbo_u_msells.GetValue("s_price"),
                        comment = dbo_u_msells.GetValue("comment")
                    };
                    dagysell.Add_u_retailstyle(dbbase, dobj_style);
                }

                DbArray dbr_u_msellsub = dagysell.Get_u_msellsub(dbbase, dbo_pam);
                if (dbr_u_msellsub == null || dbr_u_msellsub.Count <= 0)
                {
                    entity.Success = false;
                    entity.MessageInfo = "单据SKU明细不存在!";
                    dbbase.Rollback();
                    return entity;
                }
                foreach (DbObject dbo_u_msellsub in dbr_u_msellsub)
                {
                    // sum_money is nums × s_price, for example 2 × 100 = 200. Conversion failures
                    // throw to the caller's catch.
                    var dobj_sub = new
                    {
                        id = base.self.NewId,
                        code = id,
                        u_d_styleid = retail_style.GetValue(dbo_u_msellsub.GetString("style_id")),
                        clothing_id = dbo_u_msellsub.GetValue("clothing_id"),
                        nums = dbo_u_msellsub.GetValue("nums"),
                        j_cost = dbo_u_msellsub.GetValue("j_cost"),
                        j_price = dbo_u_msellsub.GetValue("j_price"),
                        x_price = dbo_u_msellsub.GetValue("x_price"),
                        discount = dbo_u_msellsub.GetValue("discount"),
                        s_price = dbo_u_msellsub.GetValue("s_price"),
                        v_dis_price = dbo_u_msellsub.GetValue("s_price"),
                        sum_money = (Convert.ToDecimal(dbo_u_msellsub.GetValue("nums")) * Convert.ToDecimal(dbo_u_msellsub.GetValue("s_price"))),
                        comment = dbo_u_msellsub.GetValue("comment"),
                        sale_num = 0
                    };

                    dagysell.Add_u_retailsub(dbbase, dobj_sub);
                }
                // Totals must be recomputed after all SKU inserts and before the audit.
                dagysell.Update_u_retail_Summany(dbbase, id);

                CloudParamEntity paramentity = new CloudParamEntity();
                paramentity.UserId = cr_user;
                paramentity.UserName = cr_name;
                paramentity.Set("id", id, CloudDataType.String);
                var formcheck = new BLFormCheckCommon(paramentity);
                //检查是否锁定业务日期
                formcheck.CheckLockzmDate(dbbase, warehouse_id, set_date);

                var formsure1 = new BLFormSureDomain(paramentity, dbbase);
                // Audit then posting, both on the shared transaction, with messages that identify
                // a transfer sale.
                formsure1.ChkSureRetail(EnumFormSureType.审核, id, set_date, "管易调拨销售单自动审核");

                var formsure2 = new BLFormSureDomain(paramentity, dbbase);
                formsure2.ChkSureRetail(EnumFormSureType.登帐, id, set_date, "管易调拨销售单自动登帐");


                DbObject dbpam_edit = new DbObject();
                dbpam_edit.Set("order_key", order_key);
                dbpam_edit.Set("gy_code", gy_code);
                dbpam_edit.Set("retailid", v_retail_no);
                dbpam_edit.Set("isretail", "1");
                // Marks the source row with the new number inside the transaction, so it commits
                // only together with the sale.
                dagysell.EditGYRetailState(dbbase, dbpam_edit);

                entity.Data = v_retail_no;
                entity.MessageInfo = "调拨销售单生成成功!";
                entity.Success = true;
                // Commit happens only after every step above has succeeded.
                dbbase.Commit();
            }
            return entity;
        }
    }
}
