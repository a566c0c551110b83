/*
 * Turns pending source shipping orders into confirmed and posted F100 shipping bills, one order at
 * a time, and records progress and a closing summary in the job log. GYSellSource loads the
 * pending rows on one connection, then hands each to OneAdd_GySell, which opens a second
 * connection with its own transaction. That method writes the bill header, style rows and SKU
 * rows, recalculates totals, runs the four approval and posting steps, marks the source order as
 * converted and, if there are pick details, writes pick-list rows. A failed order is counted and
 * has its conversion flag cleared so a later run can pick it up again. OneAdd_GyMSell follows the
 * same sequence for the cross-region bill type, with its own status values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess.Entity;
using Cloud.Public.Entity;
using CALNOTO.GyDataSync.DataAccess;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// 发货单-管易
    /// </summary>
    [ApiAttr("星河定制-管易发货单生成F100发货单业务处理")]
    public class BLGySell_BB : BaseBusiness
    {
        #region 取得发货单数据
        /// <summary>
        /// 取得发货单数据
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYSellSource()
        {
            #region 变量申明
            var Resultinfo = new CloudDataEntity();
            // One data-access instance serves both the initial select and the per-row status
            // write-back on the outer connection.
            DAGySell_BB da = new DAGySell_BB();
            DALog dlog = new DALog();
            #endregion
            using (DbBase db = self.GetDbBase())
            {
                // Log and progress writes go through this separate log handle, so they are
                // recorded whatever happens to each order's transaction.
                DbLog dl = self.GetDbLog();
                string WorkList = "203发货单生成-远航";
                // Every log and progress entry of this run is keyed by the caller-supplied
                // ProgressID, while the fixed label serves as both list name and list id.
                string WorkID = self.Get("ProgressID").Value;
                string WorkListID = WorkList;
                // Both the log message and the progress entry are written once here to mark the
                // start, before any data is read.
                en_LogMessage Logmessage = new en_LogMessage(WorkListID, WorkID, WorkList, (int)enum_EventWork.IsWorking, "开始处理");
                en_Progress mPro = new en_Progress(WorkID, WorkList, "获取检查开始", (int)enum_EventWork.IsWorking, 0, (int)enum_EventWork.IsWorking, "获取检查开始");
                dlog.SetLogMessage(dl, Logmessage); dlog.SetProgressState(dl, mPro);
                //初始化日志变量
                int NowTotalNum = 0;
                int mOKNum = 0;
                int mErrNum = 0;
                int PageID = 0;
                // A null or empty table skips the loop, leaves NowTotalNum at 0, and produces the
                // "no valid data" summary below.
                DataTable dt = da.Sel_GYSellSource(db);
                if (dt != null && dt.Rows.Count > 0)
                {
                    NowTotalNum = dt.Rows.Count;
                    // The progress entry is rebuilt with the row count, so the monitor can show
                    // "已获取:N条数据" before any row is processed.
                    mPro = new en_Progress(WorkID, WorkList, "获取数据开始", NowTotalNum, (int)enum_EventWork.IsWorking, (int)enum_EventWork.IsWorking, "已获取:" + NowTotalNum.ToString() + "条数据,批量处理中...");
                    dlog.SetProgressState(dl, mPro);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // PageID is the 1-based position of the current row and is reported as the
                        // progress step, so with 10 rows the steps run from 1 to 10.
                        PageID = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();//管易单据ID
                        string gy_code = dt.Rows[i]["code"].ToString();//单号
                        // SellDepot is trimmed and only shown in the progress OpJson text; the
                        // depot the bill actually uses comes from the source order that
                        // OneAdd_GySell reads.
                        string SellDepot = dt.Rows[i]["SellDepot"].ToString().Trim();//发货仓别
                        string MoveType = dt.Rows[i]["MoveType"].ToString().Trim();//销售方式
                        string opjson = "发货机构：" + SellDepot;
                        try
                        {
                            // A fresh progress entry is built for each row before any work starts,
                            // so the catch block below can still fill it in if the conversion
                            // throws.
                            mPro = new en_Progress(WorkID, WorkList, "正在生成", NowTotalNum, PageID, (int)enum_EventWork.IsWaiting, "", "", gy_code, "");
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gy_code);
                            // Both settings come from the request and are parsed for each row; a
                            // non-numeric value throws inside this try and is counted as a failure
                            // for that row.
                            dobj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            dobj.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            // The pending state value is passed to OneAdd_GySell, which hands it
                            // to the order lookup, so only orders still waiting for conversion are
                            // found.
                            dobj.Set("issell", (int)GyDataToBillSell.EnumIsSell.待转单);
                            // Each call opens its own connection and transaction, so one failed
                            // order rolls back only its own bill, not the rows handled before it.
                            CloudDataEntity cde = OneAdd_GySell(dobj, SellDepot);
                            mPro.WorkInfo = cde.MessageInfo;
                            // On success Data holds the new bill code, so the progress entry shows
                            // which F100 bill came from this order.
                            mPro.ZhxOrder = cde.Data;
                            mPro.OpJson = opjson;
                            // A returned failure (Success false) and a thrown exception both set
                            // the status to Other, and both count as errors.
                            mPro.NowStatus = cde.Success ? (int)enum_EventWork.IsWorking : (int)enum_EventWork.Other;
                            if (cde.Success)
                            {
                                mOKNum = mOKNum + 1;
                                
                            }
                            else
                            {
                                mErrNum = mErrNum + 1;
                            }
                        }
                        catch (Exception exx)
                        {
                            // An exception escaping OneAdd_GySell, for example from the day-lock
                            // check or an approval step, is reported with its message, and the row
                            // still goes on to the write-back check below.
                            mPro.NowStatus = (int)enum_EventWork.Other;
                            mPro.WorkInfo = "生成出错:" + exx.Message;
                            mErrNum = mErrNum + 1;
                        }
                        // Progress is written for each row whatever the result, so the monitor
                        // sees every order, including failures.
                        dlog.SetProgressState(dl, mPro);
                        // Whenever NowStatus is not 1, except for an order not found or already generated, the order is written back with an empty
                        // sellid and ISSell "0". This runs on the outer connection, not inside the
                        // rolled-back transaction, so the order becomes eligible again on the next
                        // run.
                        if (mPro.NowStatus != 1 && mPro.WorkInfo != "单据不存在或已生成!")//发货单出错，修改明细附件生成状态
                        {
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("gy_code", gy_code);
                            dobj.Set("sellid", "");
                            dobj.Set("ISSell", "0");
                            da.EditGySellState(db, dobj);
                        }
                    }
                    // The final progress entry replaces the last per-row one; its WorkInfo is
                    // filled in just below.
                    mPro = new en_Progress(WorkID, WorkList, "同步结束", (int)enum_EventWork.IsWorking, 1, (int)enum_EventWork.IsWorking, "", "", "", "");
                }
                // When no rows were loaded, mPro is still the start-up entry from the top of the
                // method, and only its WorkInfo is changed.
                if (NowTotalNum == 0)
                {
                    mPro.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 10 rows with 7 converted and 3 failed gives "处理完成,本次共获取10,成功7,失败3",
                    // and RecordCount becomes 3.
                    mPro.WorkInfo = "处理完成,本次共获取" + NowTotalNum.ToString() + ",成功" + mOKNum.ToString() + ",失败" + mErrNum.ToString();
                }
                // The same summary text goes into both the log message and the progress entry, so
                // the two records agree.
                Logmessage.workState = (int)enum_EventWork.IsWorking;
                Logmessage.workMessage = mPro.WorkInfo;
                dlog.SetLogMessage(dl, Logmessage); dlog.SetProgressState(dl, mPro);
                //返回
                Resultinfo.Success = true;
                Resultinfo.MessageInfo = "处理完成!";
                Resultinfo.RecordCount = mErrNum;
                Resultinfo.Value = mPro.WorkInfo;
            }
            return Resultinfo;
        }
        #endregion
        #region 生成单据
        /// <summary>
        /// Converts one source order into a bill inside a single transaction on its own connection.
        /// Every early exit rolls back and returns Success false with a fixed message. Exceptions
        /// are not caught here and travel up to GYSellSource.
        /// </summary>
        private CloudDataEntity OneAdd_GySell(DbObject dobj, string SellDepot)
        {
            CloudDataEntity Resultinfo = new CloudDataEntity();
            //初始化变量
            DAGySell_BB da = new DAGySell_BB();
            using (DbBase dbase = self.GetDbBase())
            {
                // Everything written through dbase from here on, including the approvals and the
                // status write-back, commits or rolls back together.
                dbase.BeginTransaction();
                string order_key = dobj.GetString("order_key");//管易订单ID
                string gy_code = dobj.GetString("gy_code");//管易单据单号
                // The caller stored these values as ints; they are read back as strings and parsed
                // again, then checked by the two CheckIntParams calls.
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));//参与运费核算
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));//单据登帐日期类型
                int issell = Convert.ToInt32(dobj.GetString("issell"));//发货单生成状态
                self.CheckStringParams("管易单据order_key", order_key); self.CheckStringParams("管易单据gy_code", gy_code);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate);
                //取得管易 单据数据
                DbObject gy = da.GetGySell(dbase, order_key, gy_code, issell);
                // A missing or empty result means the order is gone or no longer in the requested
                // state; the caller recognises this exact message and skips resetting the order.
                if (gy == null || gy.Count <= 0)
                {
                    Resultinfo.Success = false;
                    Resultinfo.MessageInfo = "单据不存在或已生成!";
                    dbase.Rollback();
                    return Resultinfo;
                }
                //用户
                if (gy.GetValue("cr_user") == null || string.IsNullOrEmpty(gy.GetValue("cr_user").ToString()))
                {
                    Resultinfo.Success = false;
                    Resultinfo.MessageInfo = "远航用户编号未设置,请检查配置文件!";
                    dbase.Rollback();
                    return Resultinfo;
                }
                DASystemFormBill Sbill = new DASystemFormBill();
                string cr_user = gy.GetValue("cr_user").ToString();//F100发货单生成用户
                string cr_name = gy.GetValue("cr_name").ToString();
                // Two identifiers are made for the bill: NewId is the internal key that all detail
                // rows and approvals refer to, and GetID produces the visible bill code of type
                // u_sell for that key.
                string ZypInfo_sellid1 = self.NewId;
                string ZhxCode_sell1 = Sbill.GetID(dbase, EnumFormType.u_sell, cr_user, ZypInfo_sellid1);
                //发货单-单据表  add_gysell
                #region 发货单-单据表 add_gysell
                DateTime set_date = Convert.ToDateTime(gy.GetValue("set_date"));
                string setdepot_id_sell1 = gy.GetString("setdepot_id");
                string SellDepot_FQ = gy.GetString("depot_id");
                // Tuple elements are positional, so reordering or inserting one here shifts every
                // later field that AddGySell receives; d_type is fixed to the sales type, and the
                // nine ints after backdate set the bill's initial unconfirmed, not-posted,
                // no-price-change states.
                Tuple<string,
                                 int,
                                 string,
                                 object,
                                 object,
                                 object,
                                 enum_u_sell_d_type,
                                 string,
                                 string,
                                 string,
                                 string,
                                 object,
                                 object,
                                 DateTime,
                                 object,
                                 object,
                                 int,
                                 int,
                                 int,
                                 int,
                                 int,
                                 int,
                                 int,
                                 int,
                                 int,
                                 object,
                                 string,
                                 string> add_gysell = new Tuple<string,
                                                            int,
                                                            string,
                                                            object,
                                                            object,
                                                            object,
                                                            enum_u_sell_d_type,
                                                            string,
                                                            string,
                                                            string,
                                                            string,
                                                            object,
                                                            object,
                                                            DateTime,
                                                            object,
                                                            object,
                                                            int,
                                                            int,
                                                            int,
                                                            int,
                                                            int,
                                                            int,
                                                            int,
                                                            int,
                                                            int,
                                                            object,
                                                            string,
                                                            string>
            (
                ZypInfo_sellid1,//id
                (int)EnumUploads.Y,//is_uploads
                ZhxCode_sell1,//code
                gy.GetValue("bill"),//bill
                gy.GetValue("selltype"),//selltype
                gy.GetValue("salestype"),//salestype
                enum_u_sell_d_type.销售单,//d_type
                gy.GetString("setmerchant_id"),//setmerchant_id
                gy.GetString("setdepot_id"),//setdepot_id
                gy.GetString("depot_id"),//depot_id
                gy.GetString("merchant_id"),//merchant_id
                gy.GetValue("set_date"),//set_date
                gy.GetValue("get_date"),//get_date
                self.GetDate,//add_date
                gy.GetValue("comment"),//comment
                gy.GetValue("backdate"),//backdate
                (int)enum_form_state.x,
                (int)enum_form_state.x,
                (int)enum_sure_state.NOSURE,
                (int)enum_form_state.x,
                (int)enum_sure_state.NOSURE,
                (int)enum_form_state.x,
                (int)enum_sure_state.NOSURE,
                (int)enum_debit_state.NODEBIT,
                (int)enum_changeprice_state.NOS,
                gy.GetValue("cr_date"),//cr_date
                cr_user,
               cr_name//cr_name
            );
                // The header is inserted before any detail rows so they can refer to
                // ZypInfo_sellid1; a later early exit rolls this insert back along with the rest.
                da.AddGySell(dbase, add_gysell);
                #endregion
                //发货单-款式明细表  add_gysellstyle
                #region 发货单-款式明细表 add_gysellstyle
                DbArray GySellStyle = da.GetGySellStyle(dbase, order_key, gy_code, Post_feeCheck);
                // An order with no style rows is rejected after the header insert, and the
                // rollback removes that header.
                if (GySellStyle == null || GySellStyle.Count <= 0)
                {
                    Resultinfo.Success = false;
                    Resultinfo.MessageInfo = "单据款式明细不存在!";
                    dbase.Rollback();
                    return Resultinfo;
                }
                //接收明细ID:key=gy:style_id,value=zhx:收货单style_id
                DbObject MySellStyle_SellStyleID = new DbObject();
                foreach (DbObject gystyle in GySellStyle)
                {
                    string style_id_sell1 = self.NewId;
                    MySellStyle_SellStyleID.Set(gystyle.GetString("style_id"), style_id_sell1);//将发货单款式ID对应GY明细ID
                    Tuple<string, string, string, object, object, object, object, object, object, object, object> add_gysellstyle =
                            new Tuple<string, string, string, object, object, object, object, object, object, object, object>
                            (
                             style_id_sell1,//style_id
                             ZypInfo_sellid1,//sell_id
                             "L" + gystyle.GetString("boxid").PadLeft(5, '0'),//boxcode
                             gystyle.GetValue("style_id"),//clothing_id
                             gystyle.GetValue("nums"),
                             gystyle.GetValue("j_cost"),
                             gystyle.GetValue("j_price"),
                             gystyle.GetValue("x_price"),
                             gystyle.GetValue("discount"),
                             gystyle.GetValue("s_price"),
                             gystyle.GetValue("comment")
                             );
                    da.AddGySellStyle(dbase, add_gysellstyle);
                }
                #endregion
                //发货单-SKU明细表  add_gysellsub
                #region 发货单-SKU明细表 add_gysellsub
                DbArray GySellSku = da.GetGySellSku(dbase, order_key, gy_code, Post_feeCheck);
                // An order whose style rows exist but which has no SKU rows is still rejected, and
                // the rollback undoes the header and style inserts.
                if (GySellSku == null || GySellSku.Count <= 0)
                {
                    Resultinfo.Success = false;
                    Resultinfo.MessageInfo = "单据SKU明细不存在!";
                    dbase.Rollback();
                    return Resultinfo;
                }
                foreach (DbObject gysku in GySellSku)
                {
                    // sell_id =setid_gycode
                    Tuple<string, string, object, object, object, object, object, object, object, object, object> add_gysellsku =
                            new Tuple<string, string, object, object, object, object, object, object, object, object, object>
                            (
                             self.NewId,//id
                             ZypInfo_sellid1,//sell_id
                             MySellStyle_SellStyleID.GetValue(gysku.GetString("style_id")),//style_id
                             gysku.GetValue("clothing_id"),//clothing_id
                             gysku.GetValue("nums"),
                             gysku.GetValue("j_cost"),
                             gysku.GetValue("j_price"),
                             gysku.GetValue("x_price"),
                             gysku.GetValue("discount"),
                             gysku.GetValue("s_price"),
                             gysku.GetValue("comment")
                             );
                    da.AddGySellSub(dbase, add_gysellsku);
                }
                #endregion
                //更新发货单-汇总
                DbObject GySellSummany = da.GetGySellSummany(dbase, ZypInfo_sellid1);
                //重新计算汇总
                var csAmount = new
                        {
                            znums = GySellSummany.GetValue("znums"),
                            spsums = GySellSummany.GetValue("spsums"),
                            jcsums = GySellSummany.GetValue("jcsums"),
                            xpsums = GySellSummany.GetValue("xpsums"),
                            jpsums = GySellSummany.GetValue("jpsums")
                        };
                da.UpdateGySummany(dbase, csAmount, ZypInfo_sellid1);
                #region//如果包含未进厂的,要生成发货单+调拨单
                // Both stay empty in this method, so further down ismove is written as "-2" and
                // the two transfer pick-list menus are not added.
                string outid_lp = "";
                string outid_lpDB = "";
                #endregion

                #region //审核登帐
                // The approval steps run as the source order's user, with the bill's internal id
                // as the "id" parameter.
                CloudParamEntity Param = new CloudParamEntity();
                Param.UserId = cr_user;
                Param.UserName = cr_name;
                Param.Set("id", ZypInfo_sellid1, CloudDataType.DataString100);
                BLFormCheckCommon blcheck = new BLFormCheckCommon(Param);
                // The day-lock check on the settlement depot and posting date comes before any
                // approval, so a bill for a closed day is never confirmed.
                blcheck.CheckLockzmDate(dbase, setdepot_id_sell1, set_date);//判断门店日结
                BLFormSureDomain bllogic = new BLFormSureDomain(Param, dbase);
                // Confirm, then post, for the shipping side, then the same two steps for the
                // receiving side. Each step gets a new domain object on the same dbase, so all
                // four run inside this transaction and in this order.
                bllogic.ChkSureSell(EnumFormSureType.u_sell_qr, ZypInfo_sellid1, set_date, "管易发货单自动审核");
                bllogic = new BLFormSureDomain(Param, dbase);
                bllogic.ChkSureSell(EnumFormSureType.u_sell_qr_dz, ZypInfo_sellid1, set_date, "管易发货单自动登帐");

                bllogic = new BLFormSureDomain(Param, dbase);
                bllogic.ChkSureSellGet(EnumFormSureType.u_sell_getqr, ZypInfo_sellid1, set_date, "管易发货收货单自动审核");
                bllogic = new BLFormSureDomain(Param, dbase);
                bllogic.ChkSureSellGet(EnumFormSureType.u_sell_getqr_dz, ZypInfo_sellid1, set_date, "管易发货收货单自动登帐");
                #endregion
                
                // The visible bill code, not the internal id, is returned to the caller and later
                // written to the source order as sellid.
                Resultinfo.Data = ZhxCode_sell1;
                Resultinfo.MessageInfo = "发货单生成成功!";
                Resultinfo.Success = true;
                DbObject dbup = new DbObject();
                dbup.Set("order_key", order_key);
                dbup.Set("gy_code", gy_code);
                dbup.Set("sellid", ZhxCode_sell1);
                dbup.Set("ISSell", "1");
                dbup.Set("moveid", outid_lpDB);
                dbup.Set("ismove", string.IsNullOrEmpty(outid_lpDB) ? "-2" : "1");
                // Marks the source order as converted ("1") inside the same transaction, so the
                // flag and the new bill commit together.
                da.EditGyMoveSellState(dbase, dbup);
                // Pick-list rows are written only when the source order has detail rows here.
                // They go through the label connection, so they are written only after the steps
                // that can fail.
                DbArray GySellSub = da.GetGySellSubUnique(dbase, order_key);
                if (GySellSub != null && GySellSub.Count > 0)
                {
                    using (DbLabel dlabel = self.GetDbLabel())
                    {
                        // Each DBMenu entry is a two-element DbArray: element 0 holds the menu id
                        // and element 1 holds the bill code. The loop below reads them by
                        // position.
                        List<DbArray> DBMenu = new List<DbArray>();
                        DbArray Dba = new DbArray();
                        Dba.Add(new DbObject("menuid", "1021002"));
                        // Pick rows for both shipping menus point at the internal bill id, not at
                        // the visible code.
                        Dba.Add(new DbObject("code", ZypInfo_sellid1));
                        DBMenu.Add(Dba);
                        Dba = new DbArray();
                        Dba.Add(new DbObject("menuid", "1021010"));
                        Dba.Add(new DbObject("code", ZypInfo_sellid1));
                        DBMenu.Add(Dba);
                        if (!string.IsNullOrEmpty(outid_lpDB))
                        {
                            Dba = new DbArray();
                            Dba.Add(new DbObject("menuid", "1022003"));
                            Dba.Add(new DbObject("code", outid_lp));
                            DBMenu.Add(Dba);
                            Dba = new DbArray();
                            Dba.Add(new DbObject("menuid", "1022004"));
                            Dba.Add(new DbObject("code", outid_lp));
                            DBMenu.Add(Dba);
                        }
                        //1021002	发货单-求配明细
                        //1021010	发货单-拣配明细
                        //1022003	调拨单-求配明细
                        //1022004	调拨单-拣配明细
                        for (int i = 0; i < DBMenu.Count; i++)
                        {
                            foreach (DbObject DBSubDetail in GySellSub)
                            {
                                //增加发货单求配/拣配,调拨单求配/拣配明细
                                Tuple<string, string, string, object, object, object, object, string, DateTime, int> Add_SubFormList =
                                    new Tuple<string, string, string, object, object, object, object, string, DateTime, int>(
                                        self.NewId,
                                        DBMenu[i][0]["menuid"].ToString(),
                                        DBMenu[i][1]["code"].ToString(),
                                        DBSubDetail.GetValue("tmid"),
                                        DBSubDetail.GetValue("clothingid"),
                                        DBSubDetail.GetValue("clothing_id"),
                                        DBSubDetail.GetValue("nums"),
                                        cr_name,
                                        self.GetDate,
                                        0
                                    );
                                da.AddGySellSubFormlist(dlabel, Add_SubFormList);
                            }
                        }
                    }
                }
                // Commit is reached only when every step above has finished without an early
                // return or an exception.
                dbase.Commit();
            }
            return Resultinfo;
        }
        #endregion
        #region 生成跨区单据
        /// <summary>
        /// Cross-region version of OneAdd_GySell. It uses the move bill type for numbering, takes
        /// d_type from the source order, and passes three price fields twice in each detail row. It
        /// runs the move confirm and post steps and writes different conversion flags. No pick-list
        /// rows are written, and the not-found message is the same exact text the caller checks
        /// for.
        /// </summary>
        private CloudDataEntity OneAdd_GyMSell(DbObject dobj, string SellDepot)
        {
            CloudDataEntity Resultinfo = new CloudDataEntity();
            //初始化变量
            DAGySell_BB da = new DAGySell_BB();
            using (DbBase dbase = self.GetDbBase())
            {
                dbase.BeginTransaction();
                string order_key = dobj.GetString("order_key");//管易订单ID
                string gy_code = dobj.GetString("gy_code");//管易单据单号
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));//参与运费核算
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));//单据登帐日期类型
                int issell = Convert.ToInt32(dobj.GetString("issell"));//发货单生成状态
                self.CheckStringParams("管易单据order_key", order_key); self.CheckStringParams("管易单据gy_code", gy_code);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate);
                //取得管易 单据数据
                DbObject gy = da.GetGyMSell(dbase, order_key, gy_code, issell);
                if (gy == null || gy.Count <= 0)
                {
                    Resultinfo.Success = false;
                    Resultinfo.MessageInfo = "单据不存在或已生成!";
                    dbase.Rollback();
                    return Resultinfo;
                }
                //用户
                if (gy.GetValue("cr_user") == null || string.IsNullOrEmpty(gy.GetValue("cr_user").ToString()))
                {
                    Resultinfo.Success = false;
                    Resultinfo.MessageInfo = "远航用户编号未设置,请检查配置文件!";
                    dbase.Rollback();
                    return Resultinfo;
                }
                DASystemFormBill Sbill = new DASystemFormBill();
                string cr_user = gy.GetValue("cr_user").ToString();//F100发货单生成用户
                string cr_name = gy.GetValue("cr_name").ToString();
                string ZypInfo_sellid1 = self.NewId;
                // Numbering uses the u_sell_move form type, so these bills draw their codes from a
                // different sequence than regular shipping bills.
                string ZhxCode_sell1 = Sbill.GetID(dbase, EnumFormType.u_sell_move, cr_user, ZypInfo_sellid1);
                //发货单-单据表  add_gysell
                #region 发货单-单据表 add_gysell
                DateTime set_date = Convert.ToDateTime(gy.GetValue("set_date"));
                string setdepot_id_sell1 = gy.GetString("setdepot_id");
                string SellDepot_FQ = gy.GetString("depot_id");
                // The element types match the regular header except d_type, which is an object
                // here and is copied from the source order instead of being fixed to the sales
                // type.
                Tuple<string,    int,   string,   object,   object,   object,   object,   string,   string,   string,   string, object,
                                 object,   DateTime,   object,   object,   int,   int,   int,   int,   int,   int,   int, int, int,  object,
                                string,   string
                                 >
                add_Gymsell = new Tuple<string,    int,   string,   object,   object,   object,   object,   string,   string,   string,   string,
                                                                                              object,object,DateTime,object,object,int,int,int,int,int,int,int,int,int,
                                                                                              object,string,string>
                (
                ZypInfo_sellid1,//id
                (int)EnumUploads.Y,//is_uploads
                ZhxCode_sell1,//code
                gy.GetValue("bill"),//bill
                gy.GetValue("selltype"),//selltype
                gy.GetValue("salestype"),//salestype
                gy.GetValue("d_type"),//d_type
                gy.GetString("setmerchant_id"),//setmerchant_id
                gy.GetString("setdepot_id"),//setdepot_id
                gy.GetString("depot_id"),//depot_id
                gy.GetString("merchant_id"),//merchant_id
                gy.GetValue("set_date"),//set_date
                gy.GetValue("get_date"),//get_date
                self.GetDate,//add_date
                gy.GetValue("comment"),//comment
                gy.GetValue("backdate"),//backdate
                (int)enum_form_state.x,
                (int)enum_form_state.x,
                (int)enum_sure_state.NOSURE,
                (int)enum_form_state.x,
                (int)enum_sure_state.NOSURE,
                (int)enum_form_state.x,
                (int)enum_sure_state.NOSURE,
                (int)enum_debit_state.NODEBIT,
                (int)enum_changeprice_state.NOS,
                gy.GetValue("cr_date"),//cr_date
                cr_user,
               cr_name//cr_name
            );
                da.AddGyMSell(dbase, add_Gymsell);
                #endregion
                //发货单-款式明细表  add_gysellstyle
                #region 发货单-款式明细表 add_gysellstyle
                DbArray GySellStyle = da.GetGyMSellStyle(dbase, order_key, gy_code, Post_feeCheck);
                if (GySellStyle == null || GySellStyle.Count <= 0)
                {
                    Resultinfo.Success = false;
                    Resultinfo.MessageInfo = "单据款式明细不存在!";
                    dbase.Rollback();
                    return Resultinfo;
                }
                //接收明细ID:key=gy:style_id,value=zhx:收货单style_id
                DbObject MySellStyle_SellStyleID = new DbObject();
                foreach (DbObject gystyle in GySellStyle)
                {
                    string style_id_sell1 = self.NewId;
                    MySellStyle_SellStyleID.Set(gystyle.GetString("style_id"), style_id_sell1);//将发货单款式ID对应GY明细ID
                    // This tuple has 14 elements: after s_price the source x_price, discount and
                    // s_price are passed a second time, before comment.
                    Tuple<string,   string,   string,   object,   object,  object,   object,   object,   object,   object,  object,   object,   object,  object
            > add_gysellstyle =
                            new Tuple<string,   string,   string,   object,   object,  object,   object,   object,   object,   object,  object,   object,   object,  object
                            >
                            (
                             style_id_sell1,//style_id
                             ZypInfo_sellid1,//sell_id
                             "L" + gystyle.GetString("boxid").PadLeft(5, '0'),//boxcode
                             gystyle.GetValue("style_id"),//clothing_id
                             gystyle.GetValue("nums"),
                             gystyle.GetValue("j_cost"),
                             gystyle.GetValue("j_price"),
                             gystyle.GetValue("x_price"),
                             gystyle.GetValue("discount"),
                             gystyle.GetValue("s_price"),
                             gystyle.GetValue("x_price"),
                             gystyle.GetValue("discount"),
                             gystyle.GetValue("s_price"),
                             gystyle.GetValue("comment")
                             );
                    da.AddGyMSellStyle(dbase, add_gysellstyle);
                }
                #endregion
                //发货单-SKU明细表  add_gysellsub
                #region 发货单-SKU明细表 add_gysellsub
                DbArray GySellSku = da.GetGyMSellSku(dbase, order_key, gy_code, Post_feeCheck);
                if (GySellSku == null || GySellSku.Count <= 0)
                {
                    Resultinfo.Success = false;
                    Resultinfo.MessageInfo = "单据SKU明细不存在!";
                    dbase.Rollback();
                    return Resultinfo;
                }
                foreach (DbObject gysku in GySellSku)
                {
                    // sell_id =setid_gycode
                    Tuple<string,   string,   object,   object,   object,   object,   object,   object,   object,   object,   object,   object,   object,  object
               > add_gysellsku =
                            new Tuple<string,   string,   object,   object,   object,   object,   object,   object,   object,   object,   object,   object,   object,  object
                            >
                            (
                             self.NewId,//id
                             ZypInfo_sellid1,//sell_id
                             MySellStyle_SellStyleID.GetValue(gysku.GetString("style_id")),//style_id
                             gysku.GetValue("clothing_id"),//clothing_id
                             gysku.GetValue("nums"),
                             gysku.GetValue("j_cost"),
                             gysku.GetValue("j_price"),
                             gysku.GetValue("x_price"),
                             gysku.GetValue("discount"),
                             gysku.GetValue("s_price"),
                             gysku.GetValue("x_price"),
                             gysku.GetValue("discount"),
                             gysku.GetValue("s_price"),
                             gysku.GetValue("comment")
                             );
                    da.AddGyMSellSub(dbase, add_gysellsku);
                }
                #endregion
                //更新发货单-汇总
                DbObject GySellSummany = da.GetGyMSellSummany(dbase, ZypInfo_sellid1);
                //重新计算汇总
                var csAmount = new
                        {
                            znums = GySellSummany.GetValue("znums"),
                            spsums = GySellSummany.GetValue("spsums"),
                            jcsums = GySellSummany.GetValue("jcsums"),
                            xpsums = GySellSummany.GetValue("xpsums"),
                            jpsums = GySellSummany.GetValue("jpsums"),
                            get_xpsums = GySellSummany.GetValue("xpsums"),
                            get_spsums = GySellSummany.GetValue("spsums")
                        };
                da.UpdateGyMSellSummany(dbase, csAmount, ZypInfo_sellid1);
                #region //审核登帐：发货-收货
                CloudParamEntity Param = new CloudParamEntity();
                Param.UserId = cr_user;
                Param.UserName = cr_name;
                Param.Set("id", ZypInfo_sellid1, CloudDataType.DataString100);
                BLFormCheckCommon blcheck = new BLFormCheckCommon(Param);
                // As in the regular path, the day-lock check runs before the move approvals, on
                // the settlement depot and the posting date.
                blcheck.CheckLockzmDate(dbase, setdepot_id_sell1, set_date);//判断门店日结
                BLFormSureDomain bllogic = new BLFormSureDomain(Param, dbase);
                bllogic.ChkSureMoveSell(EnumFormSureType.u_sell_qr, ZypInfo_sellid1, set_date, "管易调拨发货单自动审核");//审核
                bllogic = new BLFormSureDomain(Param, dbase);
                bllogic.ChkSureMoveSell(EnumFormSureType.u_sell_qr_dz, ZypInfo_sellid1, set_date, "管易调拨发货单自动登帐");//登帐

                bllogic = new BLFormSureDomain(Param, dbase);
                bllogic.ChkSureMoveSellGet(EnumFormSureType.u_sell_getqr, ZypInfo_sellid1, set_date, "管易调拨收货单自动审核");//审核
                bllogic = new BLFormSureDomain(Param, dbase);
                bllogic.ChkSureMoveSellGet(EnumFormSureType.u_sell_getqr_dz, ZypInfo_sellid1, set_date, "管易调拨收货单自动登帐");//登帐

                // This write-back differs from the regular one: sellid stays empty, ISSell becomes
                // "-2", and the new bill code goes into moveid with ismove "1".
                DbObject dbup = new DbObject();
                dbup.Set("order_key", order_key);
                dbup.Set("gy_code", gy_code);
                dbup.Set("sellid", "");
                dbup.Set("ISSell", "-2");
                dbup.Set("moveid", ZhxCode_sell1);
                dbup.Set("ismove", "1");
                da.EditGyMSellState(dbase, dbup);
                #endregion
                Resultinfo.Data = ZhxCode_sell1;
                Resultinfo.MessageInfo = "跨区发货单生成成功!";
                Resultinfo.Success = true;
                // Commit comes after the status write-back, so the move bill and the order's flags
                // are stored together.
                dbase.Commit();
            }
            return Resultinfo;
        }
        #endregion
    }
}
