/*
 * Turns pending source orders into sales documents. Each order becomes one sales document, which
 * is then audited and posted automatically. GYRetailSource reads the pending rows and sends each
 * one to a builder based on its SellDepot value: OneAdd_GYSellRetail builds from a u_sell
 * document, and OneAdd_GYMoveOrSellRetail builds from a u_move or u_msell document. Each builder
 * uses its own connection and transaction, and on success writes isretail "1" and the new form
 * number back to the source row. On failure, the row's state is reverted through BackGYRetailState
 * and then reset to isretail "0" and an empty retailid. Progress and log entries are written under
 * the ProgressID for every row and at the end.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;
using CALNOTO.GyDataSync.DataAccess;
using System.Data;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// 管易发货收货门店生成销售单业务处理
    /// </summary>
    [ApiAttr("管易发货收货门店生成销售单业务处理")]
    public class BLGyRetail_LD : BaseBusiness
 
    {
        /// <summary>
        /// 管易发货收货门店生成销售单处理
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYRetailSource()
        {
            CloudDataEntity ret = new CloudDataEntity();
            DAGyRetail_LD DA_GYRetail = new DAGyRetail_LD();
            DALog dal = new DALog();


            // This connection reads the source rows and writes the state marks. It opens no
            // transaction, so those marks take effect at once, apart from the builders' own
            // transactions.
            using (DbBase dbb = self.GetDbBase())
            {
                DbLog dbLog = self.GetDbLog();
                string classname = "204销售单生成-veldaren";
                // The same ProgressID ties the start log, every per-row progress entry and the
                // final summary together.
                string progesid = self.Get("ProgressID").Value;
                en_LogMessage lm = new en_LogMessage(classname, progesid, classname, 1, "开始处理");
                en_Progress pg = new en_Progress(progesid, classname, "获取检查开始", 1, 0, 1, "获取检查开始");
                dal.SetLogMessage(dbLog, lm);
                dal.SetProgressState(dbLog, pg);

                // tssl is the number of rows fetched, cgsl counts successes and cysl counts
                // failures. i is the 1-based position reported to progress.
                int tssl = 0, cysl = 0, cgsl = 0,  i = 0;

                // A null or empty result skips the loop and leaves tssl at 0. In that case pg is
                // still the start-of-check entry, and the summary below is written onto it.
                System.Data.DataTable dt = DA_GYRetail.Sel_GYRetailSource(dbb);
                if (dt != null && dt.Rows.Count > 0)
                {

                    tssl = dt.Rows.Count;
                    pg = new en_Progress(progesid, classname, "获取数据开始", tssl, 1, 1, "已获取:" + tssl.ToString() + "条数据,批量处理中...");
                    dal.SetProgressState(dbLog, pg);
                    for (int j = 0; j < dt.Rows.Count; j++)
                    {
                        // Progress counts from 1, so the last row reports i == tssl.
                        i = j + 1;
                        string order_key = dt.Rows[j]["order_key"].ToString();
                        string gycode = dt.Rows[j]["code"].ToString();
                        string u_sell_code = dt.Rows[j]["u_sell_code"].ToString();
                        string u_msell_code = dt.Rows[j]["u_msell_code"].ToString();
                        string warehouse_code = dt.Rows[j]["warehouse_code"].ToString();
                        string selltype = dt.Rows[j]["selltype"].ToString();
                        // SellDepot and MoveType are trimmed because they are compared with exact
                        // literals below. A padded value would otherwise fall into the marking
                        // branch.
                        string sell_depot = dt.Rows[j]["SellDepot"].ToString().Trim();
                        string move_type = dt.Rows[j]["MoveType"].ToString().Trim();
                        string opinfo = "发货机构：" + sell_depot;


                        try
                        {
                            // A fresh progress entry is made for each row before any work that can
                            // throw, so the catch block can fill in this row's failure.
                            pg = new en_Progress(progesid, classname, "正在生成", tssl, i, 0, "", "", gycode, "");
                            DbObject dobjs = new DbObject();
                            dobjs.Set("order_key", order_key);
                            dobjs.Set("gy_code", gycode);
                            dobjs.Set("u_sell_code", u_sell_code);
                            dobjs.Set("u_msell_code", u_msell_code);
                            dobjs.Set("warehouse_code", warehouse_code);
                            dobjs.Set("selltype", selltype);
                            // A non-numeric Post_feeCheck throws here. The catch below handles it
                            // and counts the row as a failure.
                            dobjs.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            CloudDataEntity cde = new CloudDataEntity();
                            // "店铺发货" builds from a move or wholesale document chosen by move_type.
                            // "总仓发货" builds from a u_sell document. Any other value builds nothing
                            // and only marks the row.
                            if (sell_depot == "店铺发货")
                            {
                                opinfo = opinfo + "，生成：" + move_type;
                                cde = OneAdd_GYMoveOrSellRetail(dobjs, move_type);
                            }
                            else if (sell_depot == "总仓发货")
                            {
                                cde = OneAdd_GYSellRetail(dobjs);
                            }
                            else
                            {
                                //其他发货机构不生成销售单，只做标记
                                DbObject dmark = new DbObject();
                                dmark.Set("order_key", order_key);
                                dmark.Set("gy_code", gycode);
                                dmark.Set("retailid", "");
                                // isretail "-2" flags the row as not to be generated. It is
                                // written straight on the outer connection and counted as a
                                // success.
                                dmark.Set("isretail", "-2");
                                DA_GYRetail.EditGYRetailState(dbb, dmark);
                                cde.Data = "";
                                cde.MessageInfo = "唯品会仓订单不生成销售单标记成功!";
                                cde.Success = true;
                            }
                            pg.WorkInfo = cde.MessageInfo;
                            pg.ZhxOrder = cde.Data;
                            pg.OpJson = opinfo;
                            // NowStatus 1 or -1 decides whether the state reset after the try
                            // block runs.
                            pg.NowStatus = cde.Success ? 1 : -1;
                            if(cde.Success)
                                cgsl++;
                            else
                            {
                                // On a returned failure, the builder's transaction has already
                                // been rolled back. The revert here runs on a separate connection,
                                // and the reset after the catch runs as well.
                                cysl++;
                                //如果生成销售单失败，将管易状态退回，
                                BackGYRetailState(order_key, gycode);
                            }

                        }
                        catch (Exception ys)
                        {
                            // Exceptions thrown inside a builder land here, for example from
                            // parameter checks, date conversion, the lock-date check or auditing.
                            // BackGYRetailState is not called on this path; only the reset below
                            // runs.
                            pg.NowStatus = -1;
                            pg.WorkInfo = "生成出错:" + ys.Message;
                            cysl++;

                        }

                        // A progress entry is written for every row, whether it succeeded, failed
                        // or threw.
                        dal.SetProgressState(dbLog, pg);
                        // Any row that did not fully succeed gets isretail "0" and an empty
                        // retailid. This covers both returned failures and exceptions.
                        if(pg.NowStatus!=1)
                        {
                            DbObject dobjs=new DbObject();
                            dobjs.Set("order_key",order_key);
                            dobjs.Set("gy_code",gycode);
                            dobjs.Set("retailid","");
                            dobjs.Set("isretail","0");
                            DA_GYRetail.EditGYRetailState(dbb,dobjs);
                        }
                        
                    }
                    // After the loop, a new closing entry replaces the last per-row entry. Its
                    // WorkInfo is filled in below.
                    pg = new en_Progress(progesid, classname, "同步结束", 1, 1, 1, "", "", "", "");




                }

                if (tssl == 0)
                {



                    pg.WorkInfo = "处理结束：未检测到任何有效数据";

                }
                else
                {
                    // For example, 10 rows with 7 successes and 3 failures gives
                    // "处理完成,本次共获取10,成功7,失败3".
                    pg.WorkInfo = "处理完成,本次共获取" + tssl.ToString() + ",成功" + cgsl.ToString()+ ",失败" + cysl.ToString();
                }



                
                // workState is 1 even when some rows failed. Failures show only in the message
                // text and in RecordCount.
                lm.workState = 1;
                lm.workMessage = pg.WorkInfo;
                dal.SetLogMessage(dbLog, lm);
                dal.SetProgressState(dbLog, pg);




                // Success is always true once this point is reached. RecordCount carries the
                // failure count, so the example above returns 3.
                ret.Success = true;
                ret.MessageInfo = "处理完成!";
                ret.RecordCount = cysl;
                ret.Value = pg.WorkInfo;


            }
            return ret;
        }
        /// <summary>
        /// 单条生成销售单处理
        /// </summary>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYSellRetail(DbObject dobj)
        {
            // Builds one sales document from a u_sell document. It copies the header, style lines
            // and SKU lines, then audits, posts and writes back the source state. All of this runs
            // in one transaction on a connection separate from the caller's.
            CloudDataEntity ret = new CloudDataEntity();
            DAGyRetail_LD DA_GYRetail = new DAGyRetail_LD();

            using (DbBase dbb = self.GetDbBase())
            {

                // The transaction starts before the parameter checks. If a check or a later call
                // throws, no explicit Rollback or Commit runs and the exception goes to the
                // caller's catch.
                dbb.BeginTransaction();
                //----必要数据校验
                string order_key = dobj.GetString("order_key");
                string gycode = dobj.GetString("gy_code");
                string u_sell_code = dobj.GetString("u_sell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");
               int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));

                // order_key, gy_code and u_sell_code are required. A failing check is reported by
                // CheckStringParams with code 301.
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gycode, true, 301);
                self.CheckStringParams("志华发货单u_sell_code", u_sell_code, true, 301);
 
                // The source header is looked up by the values in dobj. An empty result ends the
                // build as a failure.
                DbObject dsell = DA_GYRetail.Get_u_sell(dbb, dobj);
                if (dsell == null || dsell.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据不存在!";
                    dbb.Rollback();
                    // The revert runs on its own connection, so the Rollback above does not undo
                    // it. The caller also calls BackGYRetailState when Success is false.
                    BackGYRetailState(order_key, gycode);

                    return ret;

                }
                string cr_user = dsell.GetValue("cr_user").ToString();
                string cr_name = dsell.GetValue("cr_name").ToString();
                string u_sell_id = dsell.GetValue("u_sell_id").ToString();
                // Convert.ToDateTime throws on a value that is not a date. set_date feeds the
                // lock-date check and both audit calls.
                DateTime set_date = Convert.ToDateTime(dsell.GetValue("set_date"));
                String depot_id = dsell.GetString("depot_id");

                Cloud.Public.DataAccess.system.DASystemFormBill dfb = new Cloud.Public.DataAccess.system.DASystemFormBill();
                // ID is the internal key that every new row links to. formid is the sales-document
                // number issued for the creator; it is what gets written back and returned in
                // Data.
                string ID = self.NewId;
                string formid = dfb.GetID(dbb, EnumFormType.销售单, cr_user, ID);


                // The header is inserted unconfirmed (state 0, is_sure 0, is_close 0) with a fixed
                // d_type. It copies the source header's dates, type and creator, and chk_date is
                // set to the current date.
                DA_GYRetail.AddSellRetail(dbb, new
                {
                    id = ID,
                    state = 0,
                    formid = formid,
                    source_code = u_sell_code,
                    selltype = dsell.GetValue("selltype"),
                    salestype = dsell.GetValue("salestype"),
                    d_type = enum_u_retail_d_type.管易发货收货门店单_LD,
                    depot_id = dsell.GetString("depot_id"),
                    set_date = dsell.GetValue("set_date"),
                    chk_date = self.GetDate,
                    comment = dsell.GetValue("comment"),
                    is_sure = 0,
                    is_close = 0,
                    cr_date = dsell.GetValue("cr_date"),
                    cr_user = dsell.GetValue("cr_user"),
                    cr_name = dsell.GetValue("cr_name")
                });
                //获取志华款式操作
                DbObject dywhere = new DbObject();
                dywhere.Set("u_sell_id", u_sell_id);
                // Style lines are fetched by u_sell_id. The same filter is reused for the SKU
                // lines.
                DbArray dadtl = DA_GYRetail.Get_u_sellstyle(dbb, dywhere);
                if (dadtl == null || dadtl.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据款式明细不存在!";
                    // Rollback removes the header already inserted. No revert happens here, but
                    // the caller reverts because Success is false.
                    dbb.Rollback();
                    return ret;
                }
                // stylenew maps each source style_id to its new retail style id. If a style_id
                // appears twice, the later id overwrites the earlier one, so SKU lines with that
                // style link to the last copy.
                DbObject stylenew = new DbObject();//新的条码关系
                foreach (DbObject d in dadtl)
                {
                    string retailstyle_id = self.NewId;

                    stylenew.Set(d.GetString("style_id"), retailstyle_id);
                     // boxid is padded on the left to five digits and prefixed with "L": "12"
                     // becomes "L00012". A value already five or more characters long is only
                     // prefixed, so "123456" becomes "L123456".
                     DA_GYRetail.Add_u_retailstyle(dbb, new
                     {
                         id = retailstyle_id,
                         retail_id = ID,
                         boxid = "L" + d.GetString("boxid").PadLeft(5, '0'),
                         style_id = d.GetValue("style_id"),
                         nums = d.GetValue("nums"),
                         j_cost = d.GetValue("j_cost"),
                         j_price = d.GetValue("j_price"),
                         x_price = d.GetValue("x_price"),
                         discount = d.GetValue("discount"),
                         s_price = d.GetValue("s_price"),
                         comment = d.GetValue("comment")
                     });
                    
                    
                }

                DbArray sublist = DA_GYRetail.Get_u_sellsub(dbb,dywhere);
                if (sublist == null || sublist.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据SKU明细不存在!";
                    dbb.Rollback();
                    return ret;
                }
                foreach (DbObject di in sublist)
                {
                    string retailsub_id = self.NewId;
                    // Each SKU row links to the header through code = ID and to its style through
                    // stylenew. sj_price copies s_price, and s_money = nums × s_price, so 3 ×
                    // 59.50 gives 178.50.
                    DA_GYRetail.Add_u_retailsub(dbb, new
                    {
                        id = retailsub_id,
                        code = ID,
                        retailstyle_id = stylenew.GetValue(di.GetString("style_id")),
                        clothing_id = di.GetValue("clothing_id"),
                        nums = di.GetValue("nums"),
                        j_cost = di.GetValue("j_cost"),
                        j_price = di.GetValue("j_price"),
                        x_price = di.GetValue("x_price"),
                        discount = di.GetValue("discount"),
                        s_price = di.GetValue("s_price"),
                        sj_price = di.GetValue("s_price"),
                        s_money = (Convert.ToDecimal(di.GetValue("nums")) * Convert.ToDecimal(di.GetValue("s_price"))),
                        comment = di.GetValue("comment"),
                        is_gift = 0
                    });

                    
                }
                // This is called only after every style and SKU line for ID has been inserted in
                // this transaction.
                DA_GYRetail.Update_u_retail_Summany(dbb, ID);


                // Auditing and posting run under the source document creator's identity, not the
                // caller's.
                CloudParamEntity cpw = new CloudParamEntity();
                cpw.UserId = cr_user;
                cpw.UserName = cr_name;
                cpw.Set("id", ID, CloudDataType.String);



                //自动审核
                Cloud.Domain.BusinessLogic.business.BLFormCheckCommon bfccr = new Cloud.Domain.BusinessLogic.business.BLFormCheckCommon(cpw);
                // The lock-date check for the depot and set_date runs before auditing. If it
                // throws, the build stops before Commit.
                bfccr.CheckLockzmDate(dbb, depot_id, set_date);
                Cloud.Domain.BusinessLogic.BLFormSureDomain s_fsr = new Cloud.Domain.BusinessLogic.BLFormSureDomain(cpw, dbb);
                // Audit must come before posting. Both steps share dbb, so they run inside this
                // transaction.
                s_fsr.ChkSureRetail(EnumFormSureType.审核, ID, set_date, "管易正常销售单自动审核");

                s_fsr = new Cloud.Domain.BusinessLogic.BLFormSureDomain(cpw, dbb);
                s_fsr.ChkSureRetail(EnumFormSureType.登帐, ID, set_date, "管易正常销售单自动登帐");


                DbObject dparam = new DbObject();
                dparam.Set("order_key", order_key);
                dparam.Set("gy_code", gycode);
                dparam.Set("retailid", formid);
                dparam.Set("isretail", "1");
                // isretail "1" together with formid records the source row as generated. This
                // write is part of the same transaction as the document.
                DA_GYRetail.EditGYRetailState(dbb, dparam);

                ret.Data = formid;
                ret.MessageInfo = "总仓发货销售单生成成功!";
                ret.Success = true;
                // Commit is the last step, so nothing from this build is committed unless every
                // earlier step completed.
                dbb.Commit();


            }
            return ret;
        }


        /// <summary>
        /// 生成失败回写管易销售单状态
        /// </summary>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        private void BackGYRetailState(string order_key, string gy_code) {
            // Opens its own connection without a transaction, so the state revert takes effect
            // immediately, whatever happens to any open builder transaction.
            DAGyRetail_LD da_retail = new DAGyRetail_LD();
            using (DbBase dbb = self.GetDbBase())
            {
                DbObject dparam = new DbObject();
                dparam.Set("order_key", order_key);
                dparam.Set("gy_code", gy_code);
                da_retail.BackGYRetailState(dbb, dparam);
            
            }
        
        
        }

        /// <summary>
        /// 店铺发货：由调拨单或批发单生成销售单处理
        /// </summary>
        /// <param name="dobj"></param>
        /// <param name="MoveType_Desc">调拨类型</param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYMoveOrSellRetail(DbObject dobj, string MoveType_Desc)
        {
            // Same flow as the u_sell builder, but the source tables depend on MoveType_Desc and
            // the source document's own d_type is used.
            CloudDataEntity ret = new CloudDataEntity();
            DAGyRetail_LD DA_GYRetail = new DAGyRetail_LD();

            using (DbBase dbb = self.GetDbBase())
            {

                dbb.BeginTransaction();
                //----必要数据校验
                string order_key = dobj.GetString("order_key");
                string gycode = dobj.GetString("gy_code");
                string u_msell_code = dobj.GetString("u_msell_code");
                string warehouse_code = dobj.GetString("warehouse_code");
                string selltype = dobj.GetString("selltype");
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));

                //同区调拨取调拨单，否则取批发单
                int movekind = MoveType_Desc == "同区调拨" ? 0 : 1;
                // "同区调拨" reads u_move, u_movestyle and u_movesub. Any other value, including an
                // empty one, reads u_msell, u_msellstyle and u_msellsub.
                string tablename = movekind == 0 ? "u_move" : "u_msell";
                string styletable = tablename + "style";
                string subtable = tablename + "sub";

                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gycode, true, 301);
                // u_msell_code is required whichever table is chosen. The check's label names
                // u_sell_code.
                self.CheckStringParams("志华调拨单u_sell_code", u_msell_code, true, 301);

                // The header is looked up in the chosen table. A missing header rolls back,
                // reverts the source state and returns a failure.
                DbObject dmove = DA_GYRetail.Get_u_MoveOrMsell(dbb, tablename, dobj);
                if (dmove == null || dmove.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据不存在!";
                    dbb.Rollback();
                    BackGYRetailState(order_key, gycode);

                    return ret;

                }
                string cr_user = dmove.GetValue("cr_user").ToString();
                string cr_name = dmove.GetValue("cr_name").ToString();
                // The u_msell_id column is read whatever the table. It filters both the style
                // table and the SKU table below.
                string u_msell_id = dmove.GetValue("u_msell_id").ToString();
                DateTime set_date = Convert.ToDateTime(dmove.GetValue("set_date"));
                String depot_id = dmove.GetString("depot_id");

                Cloud.Public.DataAccess.system.DASystemFormBill dfb = new Cloud.Public.DataAccess.system.DASystemFormBill();
                string ID = self.NewId;
                string formid = dfb.GetID(dbb, EnumFormType.销售单, cr_user, ID);


                // d_type is copied from the source header rather than set to a fixed value. The
                // other header fields follow the u_sell builder.
                DA_GYRetail.AddSellRetail(dbb, new
                {
                    id = ID,
                    state = 0,
                    formid = formid,
                    source_code = u_msell_code,
                    selltype = dmove.GetValue("selltype"),
                    salestype = dmove.GetValue("salestype"),
                    d_type = dmove.GetValue("d_type"),
                    depot_id = dmove.GetString("depot_id"),
                    set_date = dmove.GetValue("set_date"),
                    chk_date = self.GetDate,
                    comment = dmove.GetValue("comment"),
                    is_sure = 0,
                    is_close = 0,
                    cr_date = dmove.GetValue("cr_date"),
                    cr_user = dmove.GetValue("cr_user"),
                    cr_name = dmove.GetValue("cr_name")
                });
                //获取志华款式操作
                DbObject dywhere = new DbObject();
                dywhere.Set("u_msell_id", u_msell_id);
                // The style table name is passed in, so one lookup serves both u_movestyle and
                // u_msellstyle.
                DbArray dadtl = DA_GYRetail.Get_u_msellstyle(dbb, styletable, dywhere);
                if (dadtl == null || dadtl.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据款式明细不存在!";
                    dbb.Rollback();
                    return ret;
                }
                DbObject stylenew = new DbObject();//新的条码关系
                foreach (DbObject d in dadtl)
                {
                    string retailstyle_id = self.NewId;

                    stylenew.Set(d.GetString("style_id"), retailstyle_id);
                    DA_GYRetail.Add_u_retailstyle(dbb, new
                    {
                        id = retailstyle_id,
                        retail_id = ID,
                        boxid = "L" + d.GetString("boxid").PadLeft(5, '0'),
                        style_id = d.GetValue("style_id"),
                        nums = d.GetValue("nums"),
                        j_cost = d.GetValue("j_cost"),
                        j_price = d.GetValue("j_price"),
                        x_price = d.GetValue("x_price"),
                        discount = d.GetValue("discount"),
                        s_price = d.GetValue("s_price"),
                        comment = d.GetValue("comment")
                    });

                }

                // The SKU lines come from u_movesub or u_msellsub. An empty result rolls back the
                // header and style lines already inserted.
                DbArray sublist = DA_GYRetail.Get_u_msellsub(dbb, subtable, dywhere);
                if (sublist == null || sublist.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据SKU明细不存在!";
                    dbb.Rollback();
                    return ret;
                }
                foreach (DbObject di in sublist)
                {
                    string retailsub_id = self.NewId;
                    DA_GYRetail.Add_u_retailsub(dbb, new
                    {
                        id = retailsub_id,
                        code = ID,
                        retailstyle_id = stylenew.GetValue(di.GetString("style_id")),
                        clothing_id = di.GetValue("clothing_id"),
                        nums = di.GetValue("nums"),
                        j_cost = di.GetValue("j_cost"),
                        j_price = di.GetValue("j_price"),
                        x_price = di.GetValue("x_price"),
                        discount = di.GetValue("discount"),
                        s_price = di.GetValue("s_price"),
                        sj_price = di.GetValue("s_price"),
                        s_money = (Convert.ToDecimal(di.GetValue("nums")) * Convert.ToDecimal(di.GetValue("s_price"))),
                        comment = di.GetValue("comment"),
                        is_gift = 0
                    });

                }
                DA_GYRetail.Update_u_retail_Summany(dbb, ID);


                CloudParamEntity cpw = new CloudParamEntity();
                cpw.UserId = cr_user;
                cpw.UserName = cr_name;
                cpw.Set("id", ID, CloudDataType.String);



                //自动审核
                Cloud.Domain.BusinessLogic.business.BLFormCheckCommon bfccr = new Cloud.Domain.BusinessLogic.business.BLFormCheckCommon(cpw);
                bfccr.CheckLockzmDate(dbb, depot_id, set_date);
                Cloud.Domain.BusinessLogic.BLFormSureDomain s_fsr = new Cloud.Domain.BusinessLogic.BLFormSureDomain(cpw, dbb);
                // The audit and posting descriptions embed MoveType_Desc, so the entries differ by
                // move type.
                s_fsr.ChkSureRetail(EnumFormSureType.审核, ID, set_date, "管易" + MoveType_Desc + "销售单自动审核");

                s_fsr = new Cloud.Domain.BusinessLogic.BLFormSureDomain(cpw, dbb);
                s_fsr.ChkSureRetail(EnumFormSureType.登帐, ID, set_date, "管易" + MoveType_Desc + "销售单自动登帐");


                DbObject dparam = new DbObject();
                dparam.Set("order_key", order_key);
                dparam.Set("gy_code", gycode);
                dparam.Set("retailid", formid);
                dparam.Set("isretail", "1");
                // Writes isretail "1" and formid back to the source row inside the transaction,
                // before Commit.
                DA_GYRetail.EditGYRetailState(dbb, dparam);

                ret.Data = formid;
                ret.MessageInfo = MoveType_Desc + "销售单生成成功!";
                ret.Success = true;
                // Commit comes only after auditing, posting and the state write-back have all
                // completed.
                dbb.Commit();


            }
            return ret;
        }
    }//class end
}
