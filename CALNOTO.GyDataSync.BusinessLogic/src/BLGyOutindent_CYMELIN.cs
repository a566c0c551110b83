/*
 * Turns each pending source return order into a linked pair of stock bills, a shipment bill and a
 * receipt bill, and audits and posts both automatically. GYOutindentSource loads the pending rows
 * and hands each one, with the run's Post_feeCheck and SellSureDate parameters, to
 * OneAdd_GyOutindent. It counts successes and failures and writes progress and a final summary
 * through DALog. OneAdd_GyOutindent builds the shipment, then builds the receipt from the posted
 * shipment, all under one transaction per order. On success the source row gets isout 1 and both
 * bill numbers; on most failures the caller sets isout back to 0 and clears the bill numbers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using CALNOTO.GyDataSync.DataAccess;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// Business entry point; only GYOutindentSource is public, and it reports one result per run
    /// rather than per order.
    /// </summary>
    [ApiAttr("管易退货单生成F100退货单业务处理")]
    public class BLGyOutindent_CYMELIN : BaseBusiness
    {
        /// <summary>
        /// 生成退货单
        /// </summary>
        public CloudDataEntity GYOutindentSource()
        {
            CloudDataEntity ret = new CloudDataEntity();
            DAGyOutindent_CYMELIN da = new DAGyOutindent_CYMELIN();
            DALog dalog = new DALog();
            // This connection is used for the pending-row query and for resetting failed rows.
            // OneAdd_GyOutindent opens its own DbBase for each order's transaction.
            using (DbBase db = self.GetDbBase())
            {
                DbLog dblog = self.GetDbLog();
                string workName = "205退货单生成-恒远";
                // ProgressID must be supplied by the caller; it keys every log and progress record
                // written in this run.
                string workId = self.Get("ProgressID").Value;
                en_LogMessage logset = new en_LogMessage(workName, workId, workName, 1, "开始处理");
                en_Progress _Progress = new en_Progress(workId, workName, "获取检查开始", 1, 0, 1, "获取检查开始");
                dalog.SetLogMessage(dblog, logset);
                dalog.SetProgressState(dblog, _Progress);
                //同步
                int SKURecodeSet = 0;
                int SKURecCount = 0;
                int SKUErrorCount = 0;
                int nowNumber = 0;
                // A null or empty table skips the loop, leaving SKURecodeSet at 0 so the "no valid
                // data" summary is chosen below.
                DataTable dtIndentInfo = da.Sel_GYOutindentSource(db);
                if (dtIndentInfo != null && dtIndentInfo.Rows.Count > 0)
                {
                    SKURecodeSet = dtIndentInfo.Rows.Count;
                    _Progress = new en_Progress(workId, workName, "获取数据开始", SKURecodeSet, 1, 1, "已获取:" + SKURecodeSet.ToString() + "条数据,批量处理中...");
                    dalog.SetProgressState(dblog, _Progress);

                    // Orders are handled one at a time and independently. An exception in one
                    // order is caught below and the loop continues with the next row.
                    for (var i = 0; i < dtIndentInfo.Rows.Count; i++)
                    {
                        nowNumber = i + 1;                        
                        var order_key = dtIndentInfo.Rows[i]["order_key"].ToString();
                        var gyCode = dtIndentInfo.Rows[i]["code"].ToString();
                        try
                        {
                            // A fresh progress record is created per row before any work, so the
                            // catch block always has a current record to mark as failed.
                            _Progress = new en_Progress(workId, workName, "正在生成", SKURecodeSet, nowNumber, 0, "", "", gyCode, "");
                            DbObject itemData = new DbObject();
                            itemData.Set("order_key", order_key);
                            itemData.Set("gy_code", gyCode);
                            // Run parameters are parsed to int here and parsed again from their
                            // string form inside OneAdd_GyOutindent; a missing or non-numeric
                            // value throws here and counts as a failure for this row.
                            itemData.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                            itemData.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                            // The value 10 is passed through unchanged as the isout filter for the
                            // header lookup in OneAdd_GyOutindent.
                            itemData.Set("isout", 10);
                            // On success onderRet.Data holds the new shipment bill number, which
                            // is shown in progress as ZhxOrder.
                            CloudDataEntity onderRet = OneAdd_GyOutindent(itemData);
                            _Progress.WorkInfo = onderRet.MessageInfo;
                            _Progress.ZhxOrder = onderRet.Data;
                            _Progress.NowStatus = onderRet.Success ? 1 : -1;
                            if (onderRet.Success)
                            {
                                SKURecCount++;
                            }
                            else
                            {
                                SKUErrorCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions thrown anywhere in OneAdd_GyOutindent (parameter checks,
                            // date-lock checks, audits, inserts) end up here and count as
                            // failures.
                            _Progress.NowStatus = -1;
                            _Progress.WorkInfo = "生成出错:" + ex.Message.ToString();
                            SKUErrorCount++;
                        }
                        // Each row's outcome is written to the progress table whether it
                        // succeeded, failed or threw.
                        dalog.SetProgressState(dblog, _Progress);
                        // Every failure except the "not found or already generated" case resets
                        // the source row to isout "0" with empty bill numbers. When the lookup
                        // returned no header, the row is left as it is.
                        if (_Progress.NowStatus != 1 && _Progress.WorkInfo != "单据不存在或已生成!")
                        {
                            DbObject _set = new DbObject();
                            _set.Set("order_key", order_key);
                            _set.Set("gy_code", gyCode);
                            _set.Set("outsetid", "");
                            _set.Set("outgetid", "");
                            _set.Set("isout", "0");
                            da.EditGYOutindentState(db, _set);
                        }
                    }
                    _Progress = new en_Progress(workId, workName, "同步结束", 1, 1, 1, "", "", "", "");
                    
                }
                // When rows were fetched, _Progress is the "sync finished" record from the end of
                // the loop. Otherwise it is still the opening "check start" record, and only its
                // text changes.
                if (SKURecodeSet == 0)
                {
                    _Progress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 5 rows fetched, 4 succeeded, 1 failed gives the totals 5, 4 and 1
                    // in this summary.
                    _Progress.WorkInfo = "处理完成,本次共获取" + SKURecodeSet.ToString() + ",成功" + SKURecCount.ToString() + ",失败" + SKUErrorCount.ToString();
                }
                // The log entry is written with state 1 even when some orders failed; the failure
                // count appears only in the message text.
                logset.workState = 1;
                logset.workMessage = _Progress.WorkInfo;
                //更新日志表
                dalog.SetLogMessage(dblog, logset);
                dalog.SetProgressState(dblog, _Progress);
                //返回结果
                ret.Success = true;
                ret.MessageInfo = "处理完成!";
                ret.RecordCount = SKUErrorCount;
                ret.Value = _Progress.WorkInfo;
            }
            return ret;
        }

        /// <summary>
        /// Builds and posts both bills for one source order inside a single transaction. The three
        /// early exits roll back and return Success false with a message. Errors thrown later are
        /// not caught here and surface to GYOutindentSource.
        /// </summary>
        private CloudDataEntity OneAdd_GyOutindent(DbObject dobj)
        {
            CloudDataEntity ret = new CloudDataEntity();
            DAGyOutindent_CYMELIN da = new DAGyOutindent_CYMELIN();
            DAGySell dasell = new DAGySell();
            using (DbBase db = self.GetDbBase())
            {
                // All inserts, audits and state updates below run on this transaction and are
                // committed together at the end.
                db.BeginTransaction();

                string order_key = dobj.GetString("order_key");
                string gy_code = dobj.GetString("gy_code");
                int Post_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));//是否计运费
                int SellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));//计算登帐日期的类型（刷取日期，线上日期，线下日期）
                int isout = Convert.ToInt32(dobj.GetString("isout"));//是否生成

                // The shared check helpers validate that both keys are present and both integer
                // parameters are supplied, using error code 301.
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckIntParams("管易运费是否参与计算Post_feeCheck", Post_feeCheck, true, 301);
                self.CheckIntParams("管易单据登帐日期类型SellSureDate", SellSureDate, true, 301);
                //读取数据
                DbObject head = da.GetGYOutindent(db, order_key, gy_code, isout);
                // The not-found message returned here is compared by exact text in
                // GYOutindentSource, so changing it changes which failures get reset.
                if (head == null || head.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return ret;
                }

                // cr_user from the header becomes the creator of both bills, the user for the
                // date-lock checks and audits, and the key for bill-number generation, so a
                // missing value stops the order before anything is inserted.
                if (head.GetValue("cr_user") == null || string.IsNullOrEmpty(head.GetValue("cr_user").ToString()))
                {
                    ret.Success = false;
                    ret.MessageInfo = "恒远用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return ret;
                }

                DASystemFormBill syfb = new DASystemFormBill();
                string settrueId = head.GetValue("cr_user").ToString();
                string settrueName = head.GetValue("cr_name").ToString();
                // inID is the shipment bill's row id; inNo is its human-facing bill number
                // generated against that id and user.
                string inID = self.NewId;
                string inNo = syfb.GetID(db, EnumFormType.u_outindentset_d_type_16, settrueId, inID);//编号//退货单发货单通用
                // The header's set_date is reused as the book date for both date-lock checks and
                // all four audit/posting calls, including those on the receipt.
                DateTime setdate = Convert.ToDateTime(head.GetValue("set_date"));
                string setDepotid = head.GetString("setdepot_id");
                string getDepotid = head.GetString("depot_id");

                //插入发货单
                var obj = new
                {
                    id = inID,
                    state = 0,//单据可编辑
                    code = inNo,//编号
                    bill = head.GetValue("bill"),//单据类型
                    selltype = head.GetValue("selltype"),//销售方式
                    salestype = head.GetValue("salestype"),//销售类型
                    d_type = enum_u_outindentset_d_type.m_innermovein,//发货类单据类型

                    setmerchant_id = head.GetString("setmerchant_id"),
                    setdepot_id = head.GetString("setdepot_id"),
                    depot_id = head.GetString("depot_id"),
                    merchant_id = head.GetString("merchant_id"),
                    
                    set_date = head.GetValue("set_date"),
                    get_date = head.GetValue("get_date"),
                    real_date = self.GetDate,
                    comment = head.GetValue("comment"),
                    znums = 0,
                    spsums = 0,
                    jcsums = 0,
                    cr_date = head.GetValue("cr_date"),
                    cr_user = settrueId,
                    cr_name = settrueName
                };
                // Totals start at zero and are filled in by UpdateGySummany once all lines exist.
                da.AddGYOutindent(db, obj);

                #region 写入退货单子表
                // Post_feeCheck is passed to both line queries, so it shapes which style and SKU
                // lines come back.
                DbArray _ListSyle = da.GetGYOutindentStyle(db, order_key, gy_code, Post_feeCheck);
                if (_ListSyle == null || _ListSyle.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return ret;
                }

                // Style_Gut maps each style_id to the id of the style line just inserted. SKU
                // lines look up their parent style line through it. If two style rows share a
                // style_id, the later id wins.
                DbObject Style_Gut = new DbObject();
                foreach (DbObject _style in _ListSyle)
                {
                    string style_Gut = self.NewId;
                    Style_Gut.Set(_style.GetString("style_id"), style_Gut);
                    // boxid is left-padded with zeros to five characters and prefixed with L, e.g.
                    // "37" becomes "L00037"; a six-character value such as "123456" is not
                    // truncated and becomes "L123456".
                    var dusb = new { id = style_Gut, code = inID, boxid = "L" + _style.GetString("boxid").PadLeft(5, '0'), style_id = _style.GetValue("style_id"), nums = _style.GetValue("nums"), j_cost = _style.GetValue("j_cost"), j_price = _style.GetValue("j_price"), x_price = _style.GetValue("x_price"), discount = _style.GetValue("discount"), s_price = _style.GetValue("s_price"), comment = _style.GetValue("comment") };
                    da.AddGYOutindentStyle(db, dusb);
                }

                // The style lines are already inserted when this check runs; the rollback here
                // discards them and the shipment header.
                DbArray _ListSku = da.GetGYOutindentSku(db, order_key, gy_code, Post_feeCheck);
                if (_ListSku == null || _ListSku.Count <= 0)
                {
                    ret.Success = false;
                    ret.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return ret;
                }

                foreach (DbObject _sku in _ListSku)
                {
                    // spid links each SKU line to its style line through the Style_Gut map filled
                    // above.
                    var dsdus = new { id = self.NewId, code = inID, spid = Style_Gut.GetValue(_sku.GetString("style_id")), clothing_id = _sku.GetValue("clothing_id"), nums = _sku.GetValue("nums"), j_cost = _sku.GetValue("j_cost"), j_price = _sku.GetValue("j_price"), x_price = _sku.GetValue("x_price"), discount = _sku.GetValue("discount"), s_price = _sku.GetValue("s_price"), comment = _sku.GetValue("comment") };
                    da.AddGYOutindentSub(db, dsdus);
                }
                #endregion

                //生成合计
                DbObject Head_Gy_outindent = da.GetGYOutindentSummany(db, inID);
                // The totals are recomputed from the inserted lines by GetGYOutindentSummany and
                // written back to the shipment header before the date check and audits run.
                var du = new
                {
                    znums = Head_Gy_outindent.GetValue("znums"),
                    spsums = Head_Gy_outindent.GetValue("spsums"),
                    jcsums = Head_Gy_outindent.GetValue("jcsums"),
                    xpsums = Head_Gy_outindent.GetValue("xpsums"),
                    jpsums = Head_Gy_outindent.GetValue("jpsums")
                };
                da.UpdateGySummany(db, du, inID);

                #region 账面日期验证
                // The param entity carries the bill id and user that the date-lock check and audit
                // domain act on.
                CloudParamEntity p = new CloudParamEntity();
                p.UserId = settrueId;
                p.UserName = settrueName;
                p.Set("id", inID, CloudDataType.Varchar);
                //日期锁定检查
                BLFormCheckCommon chkc = new BLFormCheckCommon(p);
                // The shipment's date lock is checked against the sending depot (setdepot_id).
                chkc.CheckLockzmDate(db, setDepotid, setdate);
                #endregion
                #region 发货单据自动审核
                // Audit (Sure) and posting (setDate) each get a fresh BLFormSureDomain. Audit runs
                // first, then posting, both on this transaction.
                BLFormSureDomain bl = new BLFormSureDomain(p, db);
                bl.ChkSureOutIndentSet(EnumFormSureType.Sure, inID, setdate, "管易退货发货单自动审核");
                bl = new BLFormSureDomain(p, db);
                bl.ChkSureOutIndentSet(EnumFormSureType.setDate, inID, setdate, "管易退货发货单自动登帐");
                #endregion

                // The shipment is re-read after posting, and the receipt is copied from this
                // stored state, including the recomputed totals.
                DbObject spHead = da.getOutindentset(db, inID);

                //插入收货单
                string getID = self.NewId;
                // The receipt gets its own id and a bill number from a different form type, with
                // the same user as the shipment.
                string getNo = syfb.GetID(db, EnumFormType.u_outindent_d_type_14, settrueId, getID);//编号 //退货单发货单通用
                // outindentset_id and outindentset_code tie the receipt to the shipment; amounts
                // come from the shipment, while scnums and splsums start at zero.
                var cu = new
                {
                    id = getID,
                    state = 0, //单据可编辑状态
                    code = getNo,//编号
                    bill = spHead.GetValue("bill"),
                    outindentset_id = spHead.GetValue("id"),//对应 发货单id
                    outindentset_code = spHead.GetValue("code"),//发货单编号
                    d_type = enum_u_outindent_d_type.m_innermovein, //入库类单据类型

                    setmerchant_id = spHead.GetString("setmerchant_id"),
                    setdepot_id = spHead.GetString("setdepot_id"),
                    merchant_id = spHead.GetString("merchant_id"),
                    depot_id = spHead.GetString("depot_id"),
                    set_date = spHead.GetValue("set_date"),
                    get_date = spHead.GetValue("get_date"),
                    real_date = self.GetDate, //要求写入单据实际日期
                    comment = spHead.GetValue("comment"), 
                    selltype = spHead.GetValue("selltype"), 
                    salestype = spHead.GetValue("salestype"), 
                    scnums = 0,
                    splsums = 0,
                    cr_date = self.GetDate,
                    cr_user = settrueId,
                    cr_name = settrueName,
                    znums = spHead.GetValue("znums"),
                    spsums = spHead.GetValue("spsums"),
                    jcsums = spHead.GetValue("jcsums"),
                    xpsums = spHead.GetValue("xpsums"),
                    jpsums = spHead.GetValue("jpsums")
                };

                // The receipt header is inserted through the generic TableInsert into u_outindent;
                // no receipt lines are written here.
                self.TableInsert(db, "u_outindent", cu);
                // Records on the shipment side that it has been received by getID.
                da.SetOutindentsetSub(db, inID, getID);//标记发货单被收货情况

                #region 账面日期验证
                p = new CloudParamEntity();
                p.UserId = settrueId;
                p.UserName = settrueName;
                p.Set("id", getID, CloudDataType.Varchar);
                //日期锁定检查
                chkc = new BLFormCheckCommon(p);
                // The receipt's date lock is checked against the receiving depot (depot_id), but
                // with the shipment's set_date.
                chkc.CheckLockzmDate(db, getDepotid, setdate);
                #endregion
                #region 收货单据自动审核
                bl = new BLFormSureDomain(p, db);
                bl.ChkSureOutIndent(EnumFormSureType.Sure, getID, setdate, "管易退货收货单自动审核");
                bl = new BLFormSureDomain(p, db);
                bl.ChkSureOutIndent(EnumFormSureType.setDate, getID, setdate, "管易退货收货单自动登帐");
                #endregion

                // Marks the source row with isout "1" and both bill numbers (not ids), within the
                // same transaction as the bills.
                DbObject uedata = new DbObject();
                uedata.Set("order_key", order_key);
                uedata.Set("gy_code", gy_code);
                uedata.Set("outsetid", inNo);
                uedata.Set("outgetid", getNo);
                uedata.Set("isout", "1");
                da.EditGYOutindentState(db, uedata);
                // Barcode flow records are written only when the order has unique barcode lines.
                DbArray _list = dasell.GetGySellSubUniqueOld(db, order_key);
                if (_list != null && _list.Count > 0)
                {
                    //写入条码格式单据流水
                    using (DbLabel dblabel = self.GetDbLabel())
                    {
                        // Two entries are built: menu 1023004 paired with the shipment id and menu
                        // 1023005 paired with the receipt id; index 0 holds menuid and index 1
                        // holds code.
                        List<DbArray> listMent = new List<DbArray>();
                        DbArray _inner = new DbArray();
                        _inner.Add(new DbObject("menuid", "1023004"));
                        _inner.Add(new DbObject("code", inID));

                        listMent.Add(_inner);
                        _inner = new DbArray();
                        _inner.Add(new DbObject("menuid", "1023005"));
                        _inner.Add(new DbObject("code", getID));
                        listMent.Add(_inner);
                        // Each barcode line is written once per entry, so 3 lines produce 6 flow
                        // records. They go through the separate DbLabel handle, not through db.
                        for (var i = 0; i < listMent.Count; i++)
                        {
                            foreach (DbObject _items in _list)
                            {
                                var gsfl = new { id = self.NewId, menuid = listMent[i][0]["menuid"].ToString(), code = listMent[i][1]["code"].ToString(), tmid = _items.GetValue("tmid"), clothingid = _items.GetValue("clothingid"), clothing_id = _items.GetValue("clothing_id"), nums = _items.GetValue("nums"), cr_name = settrueName, cr_date = self.GetDate, state = 0 };
                                dasell.AddGySellSubFormlist(dblabel, gsfl);
                            }
                        }
                    }
                }

                // Data carries the shipment bill number back to GYOutindentSource for the progress
                // record.
                ret.Data = inNo;
                ret.MessageInfo = "退货单生成成功!";
                ret.Success = true;

                // Commit is reached only when every step above returned without throwing.
                db.Commit();
            }
            return ret;
        }
    }
}
