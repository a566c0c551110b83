/*
 * Turns each pending shipped-order row returned by Sel_GYRetailSource into a local retail sales
 * document, and records progress and a summary log. GYRetailSource reads all the rows on one
 * connection and routes each row by its SellDepot value. Store-shipped rows go to
 * OneAdd_GYMSellRetail, which builds from a transfer record. Central-warehouse rows go to
 * OneAdd_GYSellRetail, which builds from a sales record. Any other value is only marked as not
 * generated. Each builder opens its own connection and transaction, copies the header, style and
 * SKU lines, audits and posts the document, and stamps the source order with the new form number
 * before committing. For failed rows, the processing state is reset through BackGYRetailState and
 * EditGYRetailState.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Domain.BusinessLogic;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic.business;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// Only GYRetailSource is public. The two builders and the state rollback are private helpers
    /// reached through it, and all of them take connections, new ids, dates and system parameters
    /// from self.
    /// </summary>
    [ApiAttr("管易发货收货门店生成销售单业务处理")]
    public class BLGyRetail_ATA : BaseBusiness
    {
        /// <summary>
        /// 370.订单-发货商品数据源
        /// </summary>
        public CloudDataEntity GYRetailSource()
        {
            // Once processing completes, the result reports Success true. Per-row failures appear
            // only in RecordCount, which holds the failure count, and in Value, which holds the
            // summary text.
            CloudDataEntity result = new CloudDataEntity();
            DAGyRetail_ATA da_GyRetail = new DAGyRetail_ATA();
            DALog da_log = new DALog();
            // This connection reads the source rows, writes logs and makes the per-row state
            // edits. The builders open their own connections, so a builder's rollback does not
            // undo state edits made on this one.
            using (DbBase db = self.GetDbBase())
            {
                DbLog log = self.GetDbLog();
                // The same name is passed as both function name and title to every log and
                // progress record of the run.
                string strFuntionName = "204销售单生成-veldaren";
                // ProgressID from self is used as the user id for the log and progress records.
                string srtUserId= self.Get("ProgressID").Value;
                en_LogMessage logMessage = new en_LogMessage(strFuntionName, srtUserId, strFuntionName,1, "开始处理");
                en_Progress pro = new en_Progress(srtUserId, strFuntionName,"获取检查开始", 1, 0, 1, "获取检查开始");
                da_log.SetLogMessage(log, logMessage);
                da_log.SetProgressState(log, pro);
                int allData = 0;//记录源数据记录数
                int errorData = 0;//错误记录数
                int sucessData = 0;//正确记录数
                int getData = 0;//当前获取数量
                // A null or empty table skips the loop, leaves allData at 0 and leads to the "no
                // valid data" message below.
                DataTable dtAll = da_GyRetail.Sel_GYRetailSource(db);
                if (dtAll != null && dtAll.Rows.Count > 0)
                {
                    allData = dtAll.Rows.Count;
                    pro = new en_Progress(srtUserId, strFuntionName, "获取数据开始", allData, 1, 1, "已获取:" + allData + "条数据,批量处理中...");
                    da_log.SetProgressState(log, pro);
                    for (int i = 0; i < dtAll.Rows.Count; i++)
                    {
                        // getData is the 1-based position reported to progress; for example, the
                        // third row reports 3 out of allData.
                        getData = i + 1;
                        string order_key = dtAll.Rows[i]["order_key"].ToString();
                        string gy_code= dtAll.Rows[i]["code"].ToString();
                        string u_sell_code= dtAll.Rows[i]["u_sell_code"].ToString();
                        string u_msell_code= dtAll.Rows[i]["u_msell_code"].ToString();
                        string warehouse_code= dtAll.Rows[i]["warehouse_code"].ToString();
                        string selltype = dtAll.Rows[i]["selltype"].ToString();
                        // SellDepot is trimmed because it is compared against exact literals
                        // below. Without the trim, a value with trailing spaces would fall into
                        // the last branch instead of its builder.
                        string SellDepot = dtAll.Rows[i]["SellDepot"].ToString().Trim();//发货机构
                        string MoveType = dtAll.Rows[i]["MoveType"].ToString().Trim();//调拨类型
                        // opJson starts with the shipping source, gains the MoveType for store
                        // shipments, and ends up in the progress record as the operation log text.
                        string opJson = "发货机构：" + SellDepot;
                        try
                        {
                            // A fresh progress record for each row carries the order code. Its
                            // status and messages are filled from the builder result and written
                            // once, after the try/catch.
                            pro = new en_Progress(srtUserId, strFuntionName, "正在生成", allData, getData, 0, "", "", gy_code, "");
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);//用于获取脚印
                            dobj.Set("gy_code", gy_code);//管易订单号
                            dobj.Set("u_sell_code", u_sell_code);//zh销售单号
                            dobj.Set("u_msell_code", u_msell_code);//zh调拨单号
                            dobj.Set("warehouse_code", warehouse_code);//仓库编号
                            dobj.Set("selltype", selltype);//志华销售类型
                            CloudDataEntity retailResult = new CloudDataEntity();
                            // The store-shipment literal builds from the transfer record and the
                            // central-warehouse literal builds from the sales record. Any other
                            // value, including an empty one, goes to the marking branch.
                            if (SellDepot== "店铺发货")
                            {
                                opJson = opJson + "，生成：" + MoveType;
                                retailResult = OneAdd_GYMSellRetail(dobj);
                            }
                            else if (SellDepot == "总仓发货")
                            {
                                retailResult = OneAdd_GYSellRetail(dobj);
                            }
                            else
                            {
                                // Rows with any other source are stamped with isretail -2 and an
                                // empty retailid and counted as successes, so the isretail 0 reset
                                // below does not run for them.
                                DbObject dobj2 = new DbObject();
                                dobj2.Set("order_key", order_key);
                                dobj2.Set("gy_code", gy_code);
                                dobj2.Set("retailid", "");
                                dobj2.Set("isretail", "-2");
                                da_GyRetail.EditGYRetailState(db, dobj2);
                                retailResult.Data = "";
                                retailResult.MessageInfo = "唯品会仓订单不生成销售单标记成功!";
                                retailResult.Success = true;
                            }
                            pro.WorkInfo = retailResult.MessageInfo;//传明细处理信息           
                            pro.ZhxOrder = retailResult.Data;//传零售单code  如果生成成功
                            pro.OpJson = opJson;//操作日志

                            // Status 1 means success and -1 means failure. The check after the
                            // catch uses this value to decide whether the row is reset.
                            pro.NowStatus = retailResult.Success ? 1 : -1;
                            if (retailResult.Success)
                            {
                                sucessData = sucessData + 1;
                            }
                            else
                            {
                                // On a reported failure, BackGYRetailState runs on its own
                                // connection. Because NowStatus is -1, the isretail 0 reset below
                                // then runs as well.
                                errorData = errorData + 1;
                                //回退处理状态
                                BackGYRetailState(order_key, gy_code);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception from a builder or from the marking branch counts as a
                            // failure without calling BackGYRetailState, so only the isretail 0
                            // reset below applies.
                            pro.NowStatus = -1;
                            pro.WorkInfo = "生成出错:" + ex.Message;
                            errorData = errorData + 1;
                        }
                        // Progress is written for every row, success or not, before any reset.
                        da_log.SetProgressState(log, pro);
                        // Any row that did not succeed gets isretail 0 and an empty retailid on
                        // this method's connection, separately from the builder's rolled-back
                        // transaction.
                        if (pro.NowStatus != 1)
                        {
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gy_code);
                            dobj.Set("retailid", "");
                            dobj.Set("isretail", "0");
                            da_GyRetail.EditGYRetailState(db, dobj);
                        }
                    }
                    // This end-of-run progress record replaces the last row's record; its WorkInfo
                    // is filled just below.
                    pro = new en_Progress(srtUserId, strFuntionName,"同步结束", 1, 1, 1, "", "", "", "");
                }
                // Example: 10 rows with 7 successes and 3 failures give a summary text containing
                // 10, 7 and 3, and RecordCount is 3.
                if (allData == 0)
                {
                    pro.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    pro.WorkInfo = "处理完成,本次共获取" + allData.ToString() + ",成功" + sucessData + ",失败" + (errorData).ToString();
                }
                // The log message created at the start is written again with state 1 and the
                // summary text.
                logMessage.workState = 1;
                logMessage.workMessage = pro.WorkInfo;
                da_log.SetLogMessage(log, logMessage);
                da_log.SetProgressState(log, pro);
                result.Success = true;
                result.MessageInfo = "处理完成!";
                result.RecordCount = errorData;
                result.Value = pro.WorkInfo;
            }
            return result;
        }

        #region 正常销售单处理
        /// <summary>
        /// 管易正常销售单处理
        /// </summary>
        CloudDataEntity OneAdd_GYSellRetail(DbObject dobj)
        {
            // Builds one normal sales document from the sales record named by u_sell_code, in a
            // single transaction on its own connection. The order is header, style lines, SKU
            // lines, header totals, lock-date check, audit, posting, optional cost and retail
            // prices, and finally the source-order stamp. The caller treats Success false as a
            // failure.
            CloudDataEntity result = new CloudDataEntity();
            DAGyRetail_ATA da_GyRetail = new DAGyRetail_ATA();
            DAGySell da_GySell = new DAGySell();
            using (DbBase db = self.GetDbBase())
            {
                // Everything from here to Commit runs inside this transaction, and each early
                // return rolls it back first.
                db.BeginTransaction();
                string order_key= dobj.GetString("order_key");//用于获取脚印
                string gy_code = dobj.GetString("gy_code");//管易订单号
                string u_sell_code = dobj.GetString("u_sell_code");//zh销售单号
                string warehouse_code = dobj.GetString("warehouse_code");//仓库编号
                string selltype= dobj.GetString("selltype");//志华销售类型
                // The three keys are checked before any read.
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckStringParams("志华发货单u_sell_code", u_sell_code, true, 301);

                //1.前购-先获取销售单信息
                DbObject dr = da_GyRetail.Get_u_sell(db, dobj);
                // A missing sales record rolls back and also resets the source state here. Because
                // Success is false, the caller then resets it again.
                if (dr == null || dr.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在!";
                    db.Rollback();
                    BackGYRetailState(order_key, gy_code);
                    return result;
                }
                string doc_user = dr.GetValue("cr_user").ToString();
                string doc_name = dr.GetValue("cr_name").ToString();
                string SaleRetailDocId = dr.GetValue("u_sell_id").ToString();
                // set_date feeds both the lock-date check and the date passed to audit and
                // posting.
                DateTime set_date = Convert.ToDateTime(dr.GetValue("set_date"));
                string depot_id = dr.GetString("depot_id");
                DASystemFormBill _DASystemFormBill = new DASystemFormBill();
                string ownid = self.NewId;
                // ownid is the internal key of the new document. form_no is its document number,
                // drawn for the source record's creator, and is what gets written back as retailid
                // and returned in Data.
                string form_no = _DASystemFormBill.GetID(db, EnumFormType.BILL_qzxsd, doc_user, ownid);
                // The header copies type, depot, dates, comment and creator from the sales record.
                // d_type is fixed to normal sale here, while the transfer builder copies it from
                // its source.
                var info = new {
                    id = ownid,
                    fx_state = 0,
                    form_no = form_no,
                    salesorder = u_sell_code,
                    selltype = dr.GetValue("selltype"),
                    salestype = dr.GetValue("salestype"),
                    d_type = enum_u_retail_d_type.正常销售,
                    depot_id = dr.GetString("depot_id"),
                    set_date = dr.GetValue("set_date"),
                    print_date = self.GetDate,
                    comment = dr.GetValue("comment"),
                    use_manual = 0,//暂时人工录入非人工录入
                    retailtype = 0,//未知状态
                    cr_date = dr.GetValue("cr_date"),
                    cr_user = dr.GetValue("cr_user"),
                    cr_name = dr.GetValue("cr_name")
                };
                // The header is inserted before its lines. Its totals are only filled by
                // Update_u_retail_Summany once all the SKU lines exist.
                da_GyRetail.AddSellRetail(db, info);
                DbObject dobj_u_sellstyle = new DbObject();
                dobj_u_sellstyle.Set("u_sell_id", SaleRetailDocId);
                DbArray u_sellstyleAll = da_GyRetail.Get_u_sellstyle(db, dobj_u_sellstyle);
                // Having no style lines rolls back the header insert. Unlike the missing-record
                // case, BackGYRetailState is not called here, so the reset is left to the caller.
                if (u_sellstyleAll == null || u_sellstyleAll.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return result;
                }
                //u_sellsub_id  保存u_retailstyle
                DbObject u_sellsub_idRetailstyle = new DbObject();
                foreach (DbObject dobj_u_sellstyleOne in u_sellstyleAll)
                {
                    string ret_style_id = self.NewId;
                    u_sellsub_idRetailstyle.Set(dobj_u_sellstyleOne.GetString("style_id"), ret_style_id);
                    // discount_id is "L" followed by boxid left-padded with zeros to five
                    // characters. A boxid of 12 gives L00012, while a six-character boxid such as
                    // 123456 is kept whole and gives L123456.
                    var Y_u_retailstyle = new
                    {
                        id = ret_style_id,
                        parent_id = ownid,
                        discount_id = "L"+dobj_u_sellstyleOne.GetString("boxid").PadLeft(5,'0'),//厂家提供 老前端
                        style_id = dobj_u_sellstyleOne.GetValue("style_id"),
                        nums = dobj_u_sellstyleOne.GetValue("nums"),
                        j_cost = dobj_u_sellstyleOne.GetValue("j_cost"),
                        j_price = dobj_u_sellstyleOne.GetValue("j_price"),
                        x_price = dobj_u_sellstyleOne.GetValue("x_price"),
                        discount = dobj_u_sellstyleOne.GetValue("discount"),
                        s_price = dobj_u_sellstyleOne.GetValue("s_price"),
                        comment = dobj_u_sellstyleOne.GetValue("comment")
                    };
                    da_GyRetail.Add_u_retailstyle(db, Y_u_retailstyle);
                }
                // SKU lines are read with the same u_sell_id filter as the style lines.
                DbArray u_sellsubAll = da_GyRetail.Get_u_sellsub(db, dobj_u_sellstyle);
                if (u_sellsubAll == null || u_sellsubAll.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return result;
                }
                foreach (DbObject dobj_u_sellsubOne in u_sellsubAll)
                {
                    // Each SKU line belongs to the header through code = ownid and to its style
                    // line through the map above, and priordiscount_s_price starts out equal to
                    // s_price. sum_money is nums times s_price, for example 3 × 99.50 = 298.50,
                    // and Convert.ToDecimal turns a null value into 0.
                    var Y_u_retailsub = new
                    {
                        id = self.NewId,
                        code = ownid,
                        u_retailstyle_id = u_sellsub_idRetailstyle.GetValue(dobj_u_sellsubOne.GetString("style_id")),
                        clothing_id = dobj_u_sellsubOne.GetValue("clothing_id"),
                        nums = dobj_u_sellsubOne.GetValue("nums"),
                        j_cost = dobj_u_sellsubOne.GetValue("j_cost"),
                        j_price = dobj_u_sellsubOne.GetValue("j_price"),
                        x_price = dobj_u_sellsubOne.GetValue("x_price"),
                        discount = dobj_u_sellsubOne.GetValue("discount"),
                        s_price = dobj_u_sellsubOne.GetValue("s_price"),
                        priordiscount_s_price = dobj_u_sellsubOne.GetValue("s_price"),//过滤前折扣价
                        sum_money = Convert.ToDecimal(dobj_u_sellsubOne.GetValue("nums"))*Convert.ToDecimal(dobj_u_sellsubOne.GetValue("s_price")),
                        comment = dobj_u_sellsubOne.GetValue("comment"),
                        isretail = 0
                    };
                    da_GyRetail.Add_u_retailsub(db, Y_u_retailsub);
                }
                //新增表头的汇总数量和金额
                da_GyRetail.Update_u_retail_Summany(db, ownid);
                //2.正常销售单业务处理
                CloudParamEntity param = new CloudParamEntity();
                // Audit and posting run as the source record's creator, not as the user running
                // the sync.
                param.UserId = doc_user;//处理人
                param.UserName = doc_name;//处理人名
                param.Set("id", ownid, CloudDataType.DbIdType);
                BLFormCheckCommon formCheckCommon = new BLFormCheckCommon(param);
                // The lock-date check for the depot and set_date runs on this connection before
                // audit and posting.
                formCheckCommon.CheckLockzmDate(db, depot_id, set_date);
                BLFormSureDomain blRetailSure1 = new BLFormSureDomain(param,db);
                // Audit comes before posting. Each step gets its own BLFormSureDomain built on
                // this connection, so both share the open transaction.
                blRetailSure1.ChkSureRetail(EnumFormSureType.审核, ownid, set_date, "管易正常销售单自动审核");
                BLFormSureDomain blRetailSure2 = new BLFormSureDomain(param, db);
                blRetailSure2.ChkSureRetail(EnumFormSureType.登帐, ownid, set_date, "管易正常销售单自动登帐");
                //3.零售价处理
                try
                {
                    //判断管易单据-正常销售单是否依据实际成本计算成本价，实际成本计算成本价=吊牌价*成本系数
                    if (self.SystemParams.GetBoolean("P1022011"))
                    {
                        // Runs only when that system parameter flag is true, and reads the saved
                        // SKU lines back from the new document.
                        DbArray subs = da_GyRetail.GetRetailSub(db, info.id);
                        foreach (DbObject sub in subs)
                        {
                            //获取款式成本系数
                            DbObject xsObj = da_GyRetail.QueryXs(db, sub.GetString("style_id"));
                            // Without a coefficient row, xs stays "0" and costprice becomes 0. For
                            // example, a j_cost of 200 with a costxs of 0.45 gives a costprice of
                            // 90.
                            string xs = "0";
                            if (xsObj.Count > 0)
                            {
                                xs = xsObj.GetString("costxs");
                            }
                            //定义计算成本价
                            decimal costprice = decimal.Parse(sub.GetString("j_cost")) * decimal.Parse(xs);

                            //获取门店对应的零售机构
                            DbObject retailobj = da_GyRetail.getStylecolorTjPricejg(db, info.depot_id, sub.GetString("style_id"), sub.GetString("color_id"));
                            // Prices are updated only when a price row exists for the depot, style
                            // and color; otherwise the SKU line keeps its copied values. The
                            // update matches on the document id and clothing_id.
                            if (retailobj.Count > 0)
                            {
                                //获取一口价
                                decimal retailprice = retailobj.GetDecimal("s_price");
                                da_GyRetail.EditRetailSub(db, new { costprice, retailprice }, new { code = info.id, clothing_id = sub.GetString("clothing_id") });
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                }
                // Any exception in the pricing block is caught and ignored, so the document is
                // still stamped and committed with whichever lines were already updated. For
                // example, a j_cost that decimal.Parse cannot read stops the loop at that line.
                // The stamp below sets retailid to form_no and isretail to 1 inside this
                // transaction.
                DbObject o = new DbObject();
                o.Set("order_key", order_key);
                o.Set("gy_code", gy_code);
                o.Set("retailid", form_no);
                o.Set("isretail", "1");
                da_GyRetail.EditGYRetailState(db, o);
                // Data carries form_no back to the caller, which copies it into the progress
                // record.
                result.Data = form_no;
                result.MessageInfo = "正常销售单生成成功!";
                result.Success = true;
                db.Commit();//事务提交
            }
            return result;
        }
        /// <summary>
        /// 管易处理状态回退
        /// </summary>
        void BackGYRetailState(string order_key, string gy_code)
        {
            //管易零售单生成失败回退处理状态
            DAGyRetail_ATA da_GyRetail = new DAGyRetail_ATA();
            // Uses a new connection with no transaction, so the state change is separate from any
            // transaction the caller holds. Only order_key and gy_code are passed, and the
            // data-access method decides which fields it resets.
            using (DbBase db = self.GetDbBase())
            {
                DbObject o = new DbObject();
                o.Set("order_key", order_key);
                o.Set("gy_code", gy_code);
                da_GyRetail.BackGYRetailState(db, o);
            }
        }
        #endregion

        #region 调拨单销售单自动生成
        /// <summary>
        /// 管易调拨销售单处理
        /// </summary>
        CloudDataEntity OneAdd_GYMSellRetail(DbObject dobj)
        {
            // Follows the same steps as OneAdd_GYSellRetail. The source here is the transfer
            // record named by u_msell_code, read through Get_u_msell, Get_u_msellstyle and
            // Get_u_msellsub and keyed by u_msell_id. The new document uses the same form type.
            CloudDataEntity result = new CloudDataEntity();
            DAGyRetail_ATA da_GyRetail = new DAGyRetail_ATA();
            DAGySell da_GySell = new DAGySell();
            using (DbBase db = self.GetDbBase())
            {
                db.BeginTransaction();
                string order_key = dobj.GetString("order_key");//用于获取脚印
                string gy_code = dobj.GetString("gy_code");//管易订单号
                // The transfer number goes into the local u_sell_code, and from there into the
                // check below and the header's salesorder field.
                string u_sell_code = dobj.GetString("u_msell_code");//zh调拨单号
                string warehouse_code = dobj.GetString("warehouse_code");//仓库编号
                string selltype = dobj.GetString("selltype");//志华销售类型
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckStringParams("志华调拨单u_sell_code", u_sell_code, true, 301);

                //1.前购-先获取销售单信息
                DbObject dr = da_GyRetail.Get_u_msell(db, dobj);
                // A missing transfer record rolls back and resets the source state here. Because
                // Success is false, the caller resets it again.
                if (dr == null || dr.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在!";
                    db.Rollback();
                    BackGYRetailState(order_key, gy_code);
                    return result;
                }
                string doc_user = dr.GetValue("cr_user").ToString();
                string doc_name = dr.GetValue("cr_name").ToString();
                string SaleRetailDocId = dr.GetValue("u_msell_id").ToString();
                DateTime set_date = Convert.ToDateTime(dr.GetValue("set_date"));
                string depot_id = dr.GetString("depot_id");
                DASystemFormBill _DASystemFormBill = new DASystemFormBill();
                string ownid = self.NewId;
                string form_no = _DASystemFormBill.GetID(db, EnumFormType.BILL_qzxsd, doc_user, ownid);
                // d_type is copied from the transfer record instead of being fixed to normal sale.
                var info = new {
                    id = ownid,
                    fx_state = 0,
                    form_no = form_no,
                    salesorder = u_sell_code,
                    selltype = dr.GetValue("selltype"),
                    salestype = dr.GetValue("salestype"),
                    d_type = dr.GetValue("d_type"),
                    depot_id = dr.GetString("depot_id"),
                    set_date = dr.GetValue("set_date"),
                    print_date = self.GetDate,
                    comment = dr.GetValue("comment"),
                    use_manual = 0,//暂时人工录入非人工录入
                    retailtype = 0,//未知状态
                    cr_date = dr.GetValue("cr_date"),
                    cr_user = dr.GetValue("cr_user"),
                    cr_name = dr.GetValue("cr_name")
                };
                da_GyRetail.AddSellRetail(db, info);
                DbObject dobj_u_sellstyle = new DbObject();
                // The style and SKU reads filter on u_msell_id rather than u_sell_id.
                dobj_u_sellstyle.Set("u_msell_id", SaleRetailDocId);
                DbArray u_sellstyleAll = da_GyRetail.Get_u_msellstyle(db, dobj_u_sellstyle);
                if (u_sellstyleAll == null || u_sellstyleAll.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return result;
                }
                //u_sellsub_id  保存u_retailstyle
                DbObject u_sellsub_idRetailstyle = new DbObject();
                // Builds the same style_id-to-new-line map as the normal builder, with the later
                // line winning on a duplicate style_id.
                foreach (DbObject dobj_u_sellstyleOne in u_sellstyleAll)
                {
                    string ret_style_id = self.NewId;
                    u_sellsub_idRetailstyle.Set(dobj_u_sellstyleOne.GetString("style_id"), ret_style_id);
                    var Y_u_retailstyle = new
                    {
                        id = ret_style_id,
                        parent_id = ownid,
                        discount_id = "L"+dobj_u_sellstyleOne.GetString("boxid").PadLeft(5,'0'),//厂家提供 老前端
                        style_id = dobj_u_sellstyleOne.GetValue("style_id"),
                        nums = dobj_u_sellstyleOne.GetValue("nums"),
                        j_cost = dobj_u_sellstyleOne.GetValue("j_cost"),
                        j_price = dobj_u_sellstyleOne.GetValue("j_price"),
                        x_price = dobj_u_sellstyleOne.GetValue("x_price"),
                        discount = dobj_u_sellstyleOne.GetValue("discount"),
                        s_price = dobj_u_sellstyleOne.GetValue("s_price"),
                        comment = dobj_u_sellstyleOne.GetValue("comment")
                    };
                    da_GyRetail.Add_u_retailstyle(db, Y_u_retailstyle);
                }
                DbArray u_sellsubAll = da_GyRetail.Get_u_msellsub(db, dobj_u_sellstyle);
                if (u_sellsubAll == null || u_sellsubAll.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return result;
                }
                foreach (DbObject dobj_u_sellsubOne in u_sellsubAll)
                {
                    var Y_u_retailsub = new
                    {
                        id = self.NewId,
                        code = ownid,
                        u_retailstyle_id = u_sellsub_idRetailstyle.GetValue(dobj_u_sellsubOne.GetString("style_id")),
                        clothing_id = dobj_u_sellsubOne.GetValue("clothing_id"),
                        nums = dobj_u_sellsubOne.GetValue("nums"),
                        j_cost = dobj_u_sellsubOne.GetValue("j_cost"),
                        j_price = dobj_u_sellsubOne.GetValue("j_price"),
                        x_price = dobj_u_sellsubOne.GetValue("x_price"),
                        discount = dobj_u_sellsubOne.GetValue("discount"),
                        s_price = dobj_u_sellsubOne.GetValue("s_price"),
                        priordiscount_s_price = dobj_u_sellsubOne.GetValue("s_price"),//过滤前折扣价
                        sum_money = Convert.ToDecimal(dobj_u_sellsubOne.GetValue("nums"))*Convert.ToDecimal(dobj_u_sellsubOne.GetValue("s_price")),
                        comment = dobj_u_sellsubOne.GetValue("comment"),
                        isretail = 0
                    };
                    da_GyRetail.Add_u_retailsub(db, Y_u_retailsub);
                }
                //新增表头的汇总数量和金额
                da_GyRetail.Update_u_retail_Summany(db, ownid);
                //2.调拨单销售单业务处理
                CloudParamEntity param = new CloudParamEntity();
                param.UserId = doc_user;//处理人
                param.UserName = doc_name;//处理人名
                param.Set("id", ownid, CloudDataType.DbIdType);
                BLFormCheckCommon formCheckCommon = new BLFormCheckCommon(param);
                formCheckCommon.CheckLockzmDate(db, depot_id, set_date);
                BLFormSureDomain blRetailSure1 = new BLFormSureDomain(param, db);
                // Audit then posting, both run as the transfer record's creator and both sharing
                // this transaction.
                blRetailSure1.ChkSureRetail(EnumFormSureType.审核, ownid, set_date, "管易调拨销售单自动审核");
                BLFormSureDomain blRetailSure2 = new BLFormSureDomain(param, db);
                blRetailSure2.ChkSureRetail(EnumFormSureType.登帐, ownid, set_date, "管易调拨销售单自动登帐");
                // The cost and retail price pass matches the one in the normal builder, including
                // ignoring any exception it throws.
                try
                {
                    //判断管易单据-正常销售单是否依据实际成本计算成本价，实际成本计算成本价=吊牌价*成本系数
                    if (self.SystemParams.GetBoolean("P1022011"))
                    {
                        DbArray subs = da_GyRetail.GetRetailSub(db, info.id);
                        foreach (DbObject sub in subs)
                        {
                            //获取款式成本系数
                            DbObject xsObj = da_GyRetail.QueryXs(db, sub.GetString("style_id"));
                            string xs = "0";
                            if (xsObj.Count > 0)
                            {
                                xs = xsObj.GetString("costxs");
                            }
                            //定义计算成本价
                            decimal costprice = decimal.Parse(sub.GetString("j_cost")) * decimal.Parse(xs);

                            //获取门店对应的零售机构
                            DbObject retailobj = da_GyRetail.getStylecolorTjPricejg(db, info.depot_id, sub.GetString("style_id"), sub.GetString("color_id"));
                            if (retailobj.Count > 0)
                            {
                                //获取一口价
                                decimal retailprice = retailobj.GetDecimal("s_price");
                                da_GyRetail.EditRetailSub(db, new { costprice, retailprice }, new { code = info.id, clothing_id = sub.GetString("clothing_id") });
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                }
                // The source order gets form_no and isretail 1 inside this transaction.
                DbObject o = new DbObject();
                o.Set("order_key", order_key);
                o.Set("gy_code", gy_code);
                o.Set("retailid", form_no);
                o.Set("isretail", "1");
                da_GyRetail.EditGYRetailState(db, o);
                result.Data = form_no;
                result.MessageInfo = "调拨销售单生成成功!";
                result.Success = true;
                // Commit makes the header, lines, prices and source stamp durable together.
                db.Commit();//事务提交
            }
            return result;
        }
        #endregion  调拨单销售单自动生成
    }
}
