/*
 * Turns pending source order rows into retail sales documents, one row at a time, and records
 * progress and a log entry for the whole run. GYRetailSource reads the pending rows and picks a
 * builder by the row's SellDepot text. It then counts successes and failures and writes a progress
 * record per row. OneAdd_GYSellRetail builds the sales document from a shipment record, and
 * OneAdd_GYMSellRetail builds it from a transfer record. Each builder opens its own connection and
 * transaction, copies the header, style rows and SKU rows, runs the lock-date check, audit and
 * posting, then marks the source row as done and commits. A failed row is reset through
 * BackGYRetailState and then marked as not generated by the loop.
 */
using System;
using System.Data;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic;
using CALNOTO.GyDataSync.DataAccess;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// BLGYRetail_CYMELIN 管易发货收货门店生成销售单业务处理
    /// </summary>
    [ApiAttr("管易发货收货门店生成销售单业务处理")]
    public class BLGyRetail_CYMELIN : BaseBusiness
    {
        public BLGyRetail_CYMELIN()
        { }

        /// <summary>
        /// 正常发货或正常调拨
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GYRetailSource()
        {
            // model is the run summary returned to the caller. Once the end is reached it reports
            // Success true even when single rows failed, and RecordCount carries the failure count
            // rather than the number of rows read.
            CloudDataEntity model = new CloudDataEntity();
            DAGyRetail_CYMELIN dal = new DAGyRetail_CYMELIN();
            DALog logdal = new DALog();
            // This connection reads the pending rows and writes the per-row state flags set by the
            // loop itself. Each builder and BackGYRetailState open their own connection, so their
            // transactions are separate from this one.
            using (DbBase dbBase = self.GetDbBase())
            {
                DbLog dbLog = self.GetDbLog();
                #region 声明变量
                //处理日志描述及进度描述
                string DataWorkName = "204销售单生成-志华";
                // ProgressID from the caller's parameters keys the log entry and every progress
                // record created in this method, so all of them belong to one run.
                string DataNumbers = self.Get("ProgressID").Value;
                //创建日志处理对象
                en_LogMessage logMsg = new en_LogMessage(DataWorkName, DataNumbers, DataWorkName, 1, "开始处理");
                //创建进度处理对象
                en_Progress progress = new en_Progress(DataNumbers, DataWorkName, "获取检查开始", 1, 0, 1, "获取检查开始");
                //写入日志处理对象
                logdal.SetLogMessage(dbLog, logMsg);
                //写入进度处理对象
                logdal.SetProgressState(dbLog, progress);
                //处理参数
                int dataCount = 0;//记录数量
                int succcessNum = 0;//成功数量
                int errorNum = 0;//失败数量
                // batInt is the 1-based position of the current row, reported as the progress
                // step; the third row, for example, reports step 3 of dataCount.
                int batInt = 0;//次数
                #endregion
                //获取管易单据数据
                DataTable dt = dal.Sel_GYRetailSource(dbBase);
                // With a null table or no rows the loop is skipped and dataCount stays 0. That
                // selects the no-data message below, and the progress written at the end is then
                // the initial one created before the query.
                if (dt != null && dt.Rows.Count > 0)
                {
                    #region 进度数据初始化
                    dataCount = dt.Rows.Count;
                    // The step total of this record is the row count, so the per-row records
                    // report batInt out of dataCount.
                    progress = new en_Progress(DataNumbers, DataWorkName, "获取数据开始", dataCount, 1, 1, "已获取:" + dataCount.ToString() + "条数据,批量处理中...");
                    //写入进度处理对象
                    logdal.SetProgressState(dbLog, progress);
                    #endregion
                    #region 处理单据数据
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        batInt = i + 1;
                        string order_key = dt.Rows[i]["order_key"].ToString();          //管易物理序号
                        string Gycode = dt.Rows[i]["code"].ToString();                  //管易单号
                        string USellCode = dt.Rows[i]["u_sell_code"].ToString();        //发货单号
                        string UMSellCode = dt.Rows[i]["u_msell_code"].ToString();        //调拨单号
                        string warehouse_code = dt.Rows[i]["warehouse_code"].ToString(); //仓库编号(只在发货生成销售单时使用)
                        string selltype = dt.Rows[i]["selltype"].ToString();             //销售类型0-正常，1-补单，2-退单     
                        // SellDepot is trimmed because it is compared by exact text below. Any
                        // value other than the two known texts falls into the branch that creates
                        // no sales document.
                        string SellDepot = dt.Rows[i]["SellDepot"].ToString().Trim();    //类型(店铺发货/总仓发货)
                        string MoveType = dt.Rows[i]["MoveType"].ToString().Trim();     //调拨类型(正常，退货)
                        // operationstr becomes the row's OpJson. For store shipments the MoveType
                        // is appended, so the description names both the shipping unit and the
                        // move type.
                        string operationstr = "发货机构：" + SellDepot;
                        try
                        {
                            // A fresh progress record is made first inside try, so the catch block
                            // fills in this same record when a builder throws. Its status starts
                            // at 0 until the outcome is known.
                            progress = new en_Progress(DataNumbers, DataWorkName, "正在生成", dataCount, batInt, 0, "", "", Gycode, "");
                            // dbObj carries both the shipment code and the transfer code. Each
                            // builder reads only the one it needs: u_sell_code on the warehouse
                            // path, u_msell_code on the store path.
                            DbObject dbObj = new DbObject();
                            dbObj.Set("order_key", order_key);
                            dbObj.Set("gy_code", Gycode);
                            dbObj.Set("u_sell_code", USellCode);
                            dbObj.Set("u_msell_code", UMSellCode);
                            dbObj.Set("warehouse_code", warehouse_code);
                            dbObj.Set("selltype", selltype);
                            CloudDataEntity oneModel = new CloudDataEntity();
                            // Store shipments build from the transfer record, and warehouse
                            // shipments build from the shipment record.
                            if (SellDepot == "店铺发货")
                            {
                                //====> 调拨发货销售单
                                operationstr = operationstr + "，生成：" + MoveType;   //增加操作类型描述
                                oneModel = OneAdd_GYMSellRetail(dbObj);
                            }
                            else if (SellDepot == "总仓发货")
                            {
                                //===> 正常发货销售单
                                oneModel = OneAdd_GYSellRetail(dbObj);
                            }
                            else
                            {
                                // 唯品会不生成销售单
                                DbObject dbObjbase = new DbObject();
                                // Rows of any other SellDepot get no sales document. The source
                                // row is set to isretail -2 with an empty retailid on the loop's
                                // connection, and the row still counts as a success.
                                dbObjbase.Set("order_key", order_key);
                                dbObjbase.Set("gy_code", Gycode);
                                dbObjbase.Set("retailid", "");
                                dbObjbase.Set("isretail", "-2");
                                dal.EditGYRetailState(dbBase, dbObjbase);
                                oneModel.Data = "";
                                oneModel.MessageInfo = "唯品会仓订单不生成销售单标记成功!";
                                oneModel.Success = true;
                            }
                            // The builder's message, order number and status are copied onto this
                            // row's progress record. The builders set Data to the new orderid only
                            // on the success path.
                            progress.WorkInfo = oneModel.MessageInfo;
                            progress.ZhxOrder = oneModel.Data;
                            progress.OpJson = operationstr;
                            // A status of 1 means generated and -1 means failed. The check after
                            // the try block relies on exactly these values.
                            progress.NowStatus = oneModel.Success ? 1 : -1;
                            if (oneModel.Success)
                            {
                                succcessNum++;
                            }
                            else
                            {
                                errorNum++;
                                // A failed result resets the source row through a separate
                                // connection. When a builder failed because its source record was
                                // missing, it has already run this reset itself, so such rows are
                                // reset twice.
                                BackGYRetailState(order_key, Gycode);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception thrown inside the try block lands here, whether from a
                            // builder or from the state update in the last branch. Unlike a failed
                            // result, it does not call BackGYRetailState; the row is only marked
                            // by the check below.
                            progress.NowStatus = -1;
                            progress.WorkInfo = "生成出错:" + ex.Message;
                            errorNum++;
                        }
                        //写入进度处理对象
                        logdal.SetProgressState(dbLog, progress);
                        // Any row that did not end with status 1 is marked isretail 0 with an
                        // empty retailid, whether it failed by result or by exception. For failed
                        // results this runs after BackGYRetailState.
                        if (progress.NowStatus != 1)
                        {
                            //写入生成不成功
                            DbObject failDbObj = new DbObject();
                            failDbObj.Set("order_key", order_key);
                            failDbObj.Set("gy_code", Gycode);
                            failDbObj.Set("retailid", "");
                            failDbObj.Set("isretail", "0");
                            dal.EditGYRetailState(dbBase, failDbObj);
                        }
                    }

                    //同步完成--成功标识
                    progress = new en_Progress(DataNumbers, DataWorkName, "同步结束", 1, 1, 1);
                    #endregion
                }
                // With rows read, the final record is the "finished" record created after the
                // loop; otherwise it is the initial record. Its WorkInfo becomes both the log
                // message and the returned Value.
                if (dataCount == 0)
                {
                    progress.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // For example, 10 rows with 8 generated and 2 failed give a text holding 10, 8
                    // and 2 in that order.
                    progress.WorkInfo = "处理完成,本次共获取" + dataCount.ToString() + ",成功" + succcessNum.ToString() + ",失败" + errorNum.ToString();
                }
                logMsg.workState = 1;
                logMsg.workMessage = progress.WorkInfo;
                //写入日志处理对象
                logdal.SetLogMessage(dbLog, logMsg);
                //写入进度处理对象
                logdal.SetProgressState(dbLog, progress);
                model.Success = true;
                model.MessageInfo = "处理完成!";
                // With the example above, RecordCount is 2, the failures, not 10.
                model.RecordCount = errorNum;
                model.Value = progress.WorkInfo;
            }
            return model;
        }

        /// <summary>
        /// 发货生成正常销售单（总仓发货）
        /// </summary>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYSellRetail(DbObject dobj)
        {

            // Builds one normal sales document from a shipment record inside a single transaction.
            // Missing data rolls back and returns Success false; exceptions are not caught here
            // and reach the loop's catch block.
            CloudDataEntity model = new CloudDataEntity();
            DAGyRetail_CYMELIN dal = new DAGyRetail_CYMELIN();
            DAGySell_CYMELIN GyDal = new DAGySell_CYMELIN();
            // This is a separate connection from GYRetailSource's, so the transaction covers only
            // this one row, and its commit or rollback leaves other rows untouched.
            using (DbBase dbBase = self.GetDbBase())
            {
                #region 数据处理
                //开始事务
                dbBase.BeginTransaction();
                //管易收货单单据信息json
                string order_key = dobj.GetString("order_key");  //管易物理主键
                string gy_code = dobj.GetString("gy_code");  //管易单号
                string u_sell_code = dobj.GetString("u_sell_code");  //发货单号
                string warehouse_code = dobj.GetString("warehouse_code");  //仓库编号
                string selltype = dobj.GetString("selltype");      //销售类型
                //检查参数
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckStringParams("志华发货单u_sell_code", u_sell_code, true, 301);
                // The lookup receives the whole dobj, so it sees every code the caller set, not
                // only u_sell_code.
                DbObject _My_u_sell = dal.Get_u_sell(dbBase, dobj);
                // A missing shipment rolls back before any insert and resets the source row at
                // once. The caller then resets it again because Success is false.
                if (_My_u_sell == null || _My_u_sell.Count <= 0)
                {
                    model.Success = false;
                    model.MessageInfo = "单据不存在!";
                    //事务处理
                    dbBase.Rollback();
                    //单独状态执行
                    BackGYRetailState(order_key, gy_code);
                    return model;
                }
                //单据数据
                string usercode = _My_u_sell.GetValue("cr_user").ToString();
                string username = _My_u_sell.GetValue("cr_name").ToString();
                // hideId is the shipment record's own key. It, not u_sell_code, selects the style
                // and SKU rows below.
                string hideId = _My_u_sell.GetValue("u_sell_id").ToString();
                // set_date drives the lock-date check, audit and posting. Convert.ToDateTime
                // throws for a value it cannot convert, which ends the row in the caller's catch
                // block.
                DateTime set_date = Convert.ToDateTime(_My_u_sell.GetValue("set_date"));
                string depot_id = _My_u_sell.GetString("depot_id"); 
                //生成新单据编号
                DASystemFormBill formBill = new DASystemFormBill();
                // newId is the document's internal key and is also passed to GetID. GetID returns
                // orderid, the visible document number for the normal retail type under the
                // creator's user code. The source row and the caller receive orderid.
                string newId = self.NewId;
                string orderid = formBill.GetID(dbBase, EnumFormType.Retail_正常销售单, usercode, newId);
                //===》新增单据
                DbObject dbobj = new DbObject();
                dbobj.Set("id", newId);                                         //如果对应则需要从主表订单映射
                dbobj.Set("state", 0);                                          //默认值
                dbobj.Set("orderid", orderid);                                  //单据编号
                dbobj.Set("u_sell_id", u_sell_code);                    //如果对应则需要从主表订单映射
                dbobj.Set("selltype", _My_u_sell.GetValue("selltype"));                //如果对应则需要从主表订单映射
                dbobj.Set("salestype", _My_u_sell.GetValue("salestype"));                //如果对应则需要从主表订单映射
                // This path stamps a fixed d_type from enum_u_retail_d_type, whereas the transfer
                // path copies d_type from its source record.
                dbobj.Set("d_type", enum_u_retail_d_type.Gy返现);
                dbobj.Set("depot_id", _My_u_sell.GetString("depot_id"));                //如果对应则需要从主表订单映射
                dbobj.Set("set_date", _My_u_sell.GetValue("set_date"));                 //如果对应则需要从主表订单映射
                // check_date is today's date while set_date keeps the shipment's date. The creator
                // fields below are copied from the shipment, so the document carries the shipment
                // creator's identity.
                dbobj.Set("check_date", self.GetDate);                          //登账日是当前日期
                dbobj.Set("comment", _My_u_sell.GetValue("comment"));                    //如果对应则需要从主表订单映射
                dbobj.Set("ismsg", 0);                                          //默认值
                dbobj.Set("msg_cuscode", 0);                                    //默认值
                dbobj.Set("cr_date", _My_u_sell.GetValue("cr_date"));
                dbobj.Set("cr_user", _My_u_sell.GetValue("cr_user"));
                dbobj.Set("cr_name", _My_u_sell.GetValue("cr_name"));
                //执行添加
                dal.AddSellRetail(dbBase, dbobj);
                //-----------------款式列表--code为新增ID------------
                DbObject _My_in_menu = new DbObject();
                _My_in_menu.Set("u_sell_id", hideId);
                DbArray _My_u_sellstyle = dal.Get_u_sellstyle(dbBase, _My_in_menu);
                // By now the header is already inserted, and this rollback discards it. This
                // return and the SKU one below do not reset the source row themselves; the caller
                // does that on a false result.
                if (_My_u_sellstyle == null || _My_u_sellstyle.Count <= 0)
                {
                    model.Success = false;
                    model.MessageInfo = "单据款式明细不存在!";
                    //事务处理
                    dbBase.Rollback();
                    return model;
                }
                // drstyle maps each source style_id to the id of its new style row, so SKU rows
                // can point at that row. It is keyed only by style_id, which assumes one style row
                // per style_id.
                DbObject drstyle = new DbObject();
                foreach (DbObject rowstyle in _My_u_sellstyle)
                {
                    string newRetailStyleId = self.NewId;
                    drstyle.Set(rowstyle.GetString("style_id"), newRetailStyleId);
                    #region 明细--新增款式
                    DbObject rowstyleobj = new DbObject();
                    rowstyleobj.Set("id", newRetailStyleId);                             //新增列表Id
                    rowstyleobj.Set("main_id", newId);                                  //新增主Id
                    // The style row's art_id is "L" plus boxid left-padded with zeros to five
                    // characters. For example, boxid 42 gives L00042, while a longer boxid such as
                    // 123456 stays whole as L123456.
                    rowstyleobj.Set("art_id", "L" + rowstyle.GetString("boxid").PadLeft(5, '0'));             //款号
                    rowstyleobj.Set("style_id", rowstyle.GetValue("style_id"));                //款式代码
                    rowstyleobj.Set("nums", rowstyle.GetValue("nums"));                      //数量
                    rowstyleobj.Set("j_cost", rowstyle.GetValue("j_cost"));                 //进货价
                    rowstyleobj.Set("j_price", rowstyle.GetValue("j_price"));                //厂商价
                    rowstyleobj.Set("x_price", rowstyle.GetValue("x_price"));                //吊牌价
                    rowstyleobj.Set("discount", rowstyle.GetValue("discount"));               //折扣
                    rowstyleobj.Set("s_price", rowstyle.GetValue("s_price"));                //销售价
                    rowstyleobj.Set("comment", rowstyle.GetValue("comment"));                //备注
                    dal.Add_u_retailstyle(dbBase, rowstyleobj);
                    
                    #endregion
                }
                //----------------明细--code为新增Id-------------
                DbArray _My_u_sellsub = dal.Get_u_sellsub(dbBase, _My_in_menu);
                // SKU rows use the same hideId filter as the style rows.
                if (_My_u_sellsub == null || _My_u_sellsub.Count <= 0)
                {
                    model.Success = false;
                    model.MessageInfo = "单据SKU明细不存在!";
                    //事务处理
                    dbBase.Rollback();
                    return model;
                }
                foreach (DbObject row in _My_u_sellsub)
                {
                    DbObject rowobj = new DbObject();
                    rowobj.Set("id", self.NewId);                                               //新增列表Id
                    rowobj.Set("code", newId);                                                 //新增主Id
                    // A SKU row's art_id is the new style row id looked up through drstyle, not a
                    // style code, which links the two detail levels.
                    rowobj.Set("art_id", drstyle.GetValue(row.GetString("style_id")));            //型体款式代码
                    rowobj.Set("clothing_id", row.GetValue("clothing_id"));                    //条码号
                    rowobj.Set("nums", row.GetValue("nums"));                                  //数量
                    rowobj.Set("j_cost", row.GetValue("j_cost"));                             //进货价
                    rowobj.Set("j_price", row.GetValue("j_price"));                            //厂商价
                    rowobj.Set("x_price", row.GetValue("x_price"));                            //吊牌价
                    rowobj.Set("discount", row.GetValue("discount"));                           //折扣
                    rowobj.Set("s_price", row.GetValue("s_price"));                            //销售单价
                    rowobj.Set("old_price", row.GetValue("s_price"));                          //原销售单价
                    // fee is nums times s_price in decimal, for example 3 × 199.50 = 598.50. A
                    // value that cannot convert to decimal throws and fails the row.
                    rowobj.Set("fee", Convert.ToDecimal(row.GetValue("nums"))* Convert.ToDecimal(row.GetValue("s_price")));                                                //小计
                    rowobj.Set("comment", row.GetValue("comment"));                            //备注
                    rowobj.Set("issync", 0);
                    dal.Add_u_retailsub(dbBase, rowobj);
                    
                }
                //-------分表更新-----
                dal.Update_u_retail_Summany(dbBase, newId);
                #endregion
                #region 自动审核及登账
                // The summary update just above runs only after every style and SKU row is
                // inserted. Audit and posting then act as the shipment's creator, taken from
                // cr_user and cr_name, on the document identified by newId.
                CloudParamEntity parameter = new CloudParamEntity();
                parameter.UserId = usercode;
                parameter.UserName = username;
                parameter.Set("id", newId, CloudDataType.STRING);
                Cloud.Domain.BusinessLogic.business.BLFormCheckCommon bl_check = new Cloud.Domain.BusinessLogic.business.BLFormCheckCommon(parameter);
                // The lock-date check for the shipment's depot and set_date comes before audit and
                // posting.
                bl_check.CheckLockzmDate(dbBase, depot_id, set_date);

                BLFormSureDomain formSure = new BLFormSureDomain(parameter, dbBase);
                // Audit and then posting use separate BLFormSureDomain instances that share
                // dbBase. Both therefore run inside this row's open transaction, audit first.
                formSure.ChkSureRetail(EnumFormSureType.审核, newId, set_date, "管易正常销售单自动审核");

                formSure = new BLFormSureDomain(parameter, dbBase);
                formSure.ChkSureRetail(EnumFormSureType.登帐, newId, set_date, "管易正常销售单自动登帐");
                #endregion
                #region 处理完成
                //单独状态执行
                DbObject dbobjStrat = new DbObject();
                // The source row is marked isretail 1 with the new orderid inside the same
                // transaction, so it is committed together with the document.
                dbobjStrat.Set("order_key", order_key);
                dbobjStrat.Set("gy_code", gy_code);
                dbobjStrat.Set("retailid", orderid);
                dbobjStrat.Set("isretail", "1");
                dal.EditGYRetailState(dbBase, dbobjStrat);
                #region 序列号统计
                // Serial rows are looked up by order_key on dbBase, and one row is written per
                // result, linked to the new document by newId. The dbLabel scope is closed before
                // dbBase.Commit runs.
                DbArray serialNoArr = GyDal.GetGySellSubUnique(dbBase, order_key);
                if (serialNoArr!=null&& serialNoArr.Count > 0)
                {
                    // These rows go through a separate DbLabel object, not dbBase, so they are
                    // written only after the steps that can fail.
                    using (DbLabel dbLabel = self.GetDbLabel())
                    {
                        foreach (DbObject row in serialNoArr)
                        {
                            DbObject rowobj = new DbObject();
                            rowobj.Set("id", self.NewId);
                            rowobj.Set("firid", 2001001);
                            rowobj.Set("f_id", newId);
                            rowobj.Set("tm_id", row.GetValue("tmid"));
                            rowobj.Set("clothingid", row.GetValue("clothingid"));
                            rowobj.Set("clothing_id", row.GetValue("clothing_id"));
                            rowobj.Set("sqlnums", row.GetValue("nums"));
                            rowobj.Set("sqlname", username);
                            rowobj.Set("sqldate", self.GetDate);
                            rowobj.Set("sqlstate", 0);
                            GyDal.AddGySellSubFormlist(dbLabel, rowobj);
                        }
                    }
                }
                #endregion
                //返回对象
                model.Data = orderid;
                // Data carries orderid back to the loop, which reports it as the row's generated
                // order. Commit is the last step, so an exception anywhere before it leaves the
                // transaction uncommitted.
                model.MessageInfo = "正常销售单生成成功!";
                model.Success = true;
                //提交事务
                dbBase.Commit();
                #endregion
            }
            return model;
        }
        /// <summary>
        /// 处理失败状态处理
        /// </summary>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        private void BackGYRetailState(string order_key, string gy_code)
        {
            // Resets a source row's state with its own connection and no transaction of its own,
            // so it is not part of any builder's rolled-back transaction. It is called by the
            // builders when the source record is missing, and by the loop for every failed result.
            DAGyRetail_CYMELIN dal = new DAGyRetail_CYMELIN();
            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject dbobjStrat = new DbObject();
                dbobjStrat.Set("order_key", order_key);
                dbobjStrat.Set("gy_code", gy_code);
                dal.BackGYRetailState(dbBase, dbobjStrat);
            }
        }
        /// <summary>
        /// 发货生成调拨销售单（店铺发货）
        /// </summary>
        /// <returns></returns>
        private CloudDataEntity OneAdd_GYMSellRetail(DbObject dobj)
        {
            // Follows the same steps as OneAdd_GYSellRetail but from a transfer record. It looks
            // up the transfer and its style and SKU rows by u_msell_id, copies d_type from the
            // transfer, and writes no serial rows.
            CloudDataEntity model = new CloudDataEntity();
            DAGyRetail_CYMELIN dal = new DAGyRetail_CYMELIN();
            DAGySell DalGySell = new DAGySell();
            using (DbBase dbBase = self.GetDbBase())
            {
                #region 数据处理
                //开始事务
                dbBase.BeginTransaction();
                //管易收货单单据信息json
                string order_key = dobj.GetString("order_key");  //管易物理主键
                string gy_code = dobj.GetString("gy_code");  //管易单号
                // u_msell_code is read into the same local name the shipment path uses. The checks
                // and the header's u_sell_id below therefore hold the transfer code.
                string u_sell_code = dobj.GetString("u_msell_code");  //发货单号
                string warehouse_code = dobj.GetString("warehouse_code");  //仓库编号
                string selltype = dobj.GetString("selltype");      //销售类型
                //检查参数
                self.CheckStringParams("管易单据order_key", order_key, true, 301);
                self.CheckStringParams("管易单据gy_code", gy_code, true, 301);
                self.CheckStringParams("志华调拨单u_sell_code", u_sell_code, true, 301);
                DbObject _My_u_msell = dal.Get_u_msell(dbBase, dobj);
                // As in the shipment path, a missing transfer rolls back, resets the source row
                // here, and is reset again by the caller.
                if (_My_u_msell == null || _My_u_msell.Count <= 0)
                {
                    model.Success = false;
                    model.MessageInfo = "单据不存在!";
                    //事务处理
                    dbBase.Rollback();
                    //单独状态执行
                    BackGYRetailState(order_key, gy_code);
                    return model;
                }
                //单据数据
                string usercode = _My_u_msell.GetValue("cr_user").ToString();
                string username = _My_u_msell.GetValue("cr_name").ToString();
                // hideId is the transfer record's own key and filters the style and SKU rows under
                // u_msell_id.
                string hideId = _My_u_msell.GetValue("u_msell_id").ToString();
                DateTime set_date = Convert.ToDateTime(_My_u_msell.GetValue("set_date"));
                string depot_id = _My_u_msell.GetString("depot_id");  
                //生成新单据编号
                DASystemFormBill formBill = new DASystemFormBill();
                string newId = self.NewId;
                // Transfer-based documents use the same normal retail document type and numbering
                // as shipment-based ones.
                string orderid = formBill.GetID(dbBase, EnumFormType.Retail_正常销售单, usercode, newId);
                //===》新增单据
                DbObject dbobj = new DbObject();
                dbobj.Set("id", newId);                                         //如果对应则需要从主表订单映射
                dbobj.Set("state", 0);                                          //默认值
                dbobj.Set("orderid", orderid);                                  //单据编号
                dbobj.Set("u_sell_id", u_sell_code);                    //如果对应则需要从主表订单映射
                dbobj.Set("selltype", _My_u_msell.GetValue("selltype"));                //如果对应则需要从主表订单映射
                dbobj.Set("salestype", _My_u_msell.GetValue("salestype"));                //如果对应则需要从主表订单映射
                // d_type is copied from the transfer record rather than fixed as in the shipment
                // path.
                dbobj.Set("d_type", _My_u_msell.GetValue("d_type"));
                dbobj.Set("depot_id", _My_u_msell.GetString("depot_id"));                //如果对应则需要从主表订单映射
                dbobj.Set("set_date", _My_u_msell.GetValue("set_date"));                 //如果对应则需要从主表订单映射
                dbobj.Set("check_date",self.GetDate);                          //登账日是当前日期
                dbobj.Set("comment", _My_u_msell.GetValue("comment"));                    //如果对应则需要从主表订单映射
                dbobj.Set("ismsg", 0);                                          //默认值
                dbobj.Set("msg_cuscode", 0);                                    //默认值
                dbobj.Set("cr_date", _My_u_msell.GetValue("cr_date"));
                dbobj.Set("cr_user", _My_u_msell.GetValue("cr_user"));
                dbobj.Set("cr_name", _My_u_msell.GetValue("cr_name"));
                //执行添加
                dal.AddSellRetail(dbBase, dbobj);
                //-----------------款式列表--code为新增ID------------
                DbObject _My_in_menu = new DbObject();
                _My_in_menu.Set("u_msell_id", hideId);
                DbArray _My_u_msellstyle = dal.Get_u_msellstyle(dbBase, _My_in_menu);
                // Missing style or SKU rows roll back the header already inserted and leave the
                // source-row reset to the caller.
                if (_My_u_msellstyle == null || _My_u_msellstyle.Count <= 0)
                {
                    model.Success = false;
                    model.MessageInfo = "单据款式明细不存在!";
                    //事务处理
                    dbBase.Rollback();
                    return model;
                }
                DbObject drstyle = new DbObject();
                foreach (DbObject rowstyle in _My_u_msellstyle)
                {
                    string newRetailStyleId = self.NewId;
                    // drstyle ties each style_id to its new style row id so the SKU loop below can
                    // link to it.
                    drstyle.Set(rowstyle.GetString("style_id"), newRetailStyleId);
                    #region 明细--新增款式
                    DbObject rowstyleobj = new DbObject();
                    rowstyleobj.Set("id", newRetailStyleId);                             //新增列表Id
                    rowstyleobj.Set("main_id", newId);                                  //新增主Id
                    // Same art_id rule as the shipment path: boxid 7 gives L00007.
                    rowstyleobj.Set("art_id", "L" + rowstyle.GetString("boxid").PadLeft(5, '0'));             //款号
                    rowstyleobj.Set("style_id", rowstyle.GetValue("style_id"));                //款式代码
                    rowstyleobj.Set("nums", rowstyle.GetValue("nums"));                      //数量
                    rowstyleobj.Set("j_cost", rowstyle.GetValue("j_cost"));                 //进货价
                    rowstyleobj.Set("j_price", rowstyle.GetValue("j_price"));                //厂商价
                    rowstyleobj.Set("x_price", rowstyle.GetValue("x_price"));                //吊牌价
                    rowstyleobj.Set("discount", rowstyle.GetValue("discount"));               //折扣
                    rowstyleobj.Set("s_price", rowstyle.GetValue("s_price"));                //销售价
                    rowstyleobj.Set("comment", rowstyle.GetValue("comment"));                //备注
                    dal.Add_u_retailstyle(dbBase, rowstyleobj);

                    #endregion
                }
                //----------------明细--code为新增Id-------------
                DbArray _My_u_msellsub = dal.Get_u_msellsub(dbBase, _My_in_menu);
                if (_My_u_msellsub == null || _My_u_msellsub.Count <= 0)
                {
                    model.Success = false;
                    model.MessageInfo = "单据SKU明细不存在!";
                    //事务处理
                    dbBase.Rollback();
                    return model;
                }
                foreach (DbObject row in _My_u_msellsub)
                {
                    DbObject rowobj = new DbObject();
                    rowobj.Set("id", self.NewId);                                               //新增列表Id
                    rowobj.Set("code", newId);                                                 //新增主Id
                    rowobj.Set("art_id", drstyle.GetValue(row.GetString("style_id")));            //型体款式代码
                    rowobj.Set("clothing_id", row.GetValue("clothing_id"));                    //条码号
                    rowobj.Set("nums", row.GetValue("nums"));                                  //数量
                    rowobj.Set("j_cost", row.GetValue("j_cost"));                             //进货价
                    rowobj.Set("j_price", row.GetValue("j_price"));                            //厂商价
                    rowobj.Set("x_price", row.GetValue("x_price"));                            //吊牌价
                    rowobj.Set("discount", row.GetValue("discount"));                           //折扣
                    rowobj.Set("s_price", row.GetValue("s_price"));                            //销售单价
                    rowobj.Set("old_price", row.GetValue("s_price"));                          //原销售单价
                    // fee is nums times s_price, for example 2 × 80 = 160. A value that cannot
                    // convert to decimal throws and fails the row.
                    rowobj.Set("fee", Convert.ToDecimal(row.GetValue("nums")) * Convert.ToDecimal(row.GetValue("s_price")));                                                //小计
                    rowobj.Set("comment", row.GetValue("comment"));                            //备注
                    rowobj.Set("issync", 0);
                    dal.Add_u_retailsub(dbBase, rowobj);

                }
                //-------分表更新-----
                dal.Update_u_retail_Summany(dbBase, newId);
                #endregion
                #region 自动审核及登账
                // Audit and posting run as the transfer's creator, after the lock-date check,
                // inside this row's transaction.
                CloudParamEntity parameter = new CloudParamEntity();
                parameter.UserId = usercode;
                parameter.UserName = username;
                parameter.Set("id", newId, CloudDataType.STRING);
                Cloud.Domain.BusinessLogic.business.BLFormCheckCommon bl_check = new Cloud.Domain.BusinessLogic.business.BLFormCheckCommon(parameter);
                bl_check.CheckLockzmDate(dbBase, depot_id, set_date);

                BLFormSureDomain formSure = new BLFormSureDomain(parameter, dbBase);
                formSure.ChkSureRetail(EnumFormSureType.审核, newId, set_date, "管易调拨销售单自动审核");

                formSure = new BLFormSureDomain(parameter, dbBase);
                formSure.ChkSureRetail(EnumFormSureType.登帐, newId, set_date, "管易调拨销售单自动登帐");
                #endregion
                #region 处理完成
                //单独状态执行
                DbObject dbobjStrat = new DbObject();
                // The source row is marked done with orderid inside the transaction, just before
                // Commit, so both succeed or neither is committed.
                dbobjStrat.Set("order_key", order_key);
                dbobjStrat.Set("gy_code", gy_code);
                dbobjStrat.Set("retailid", orderid);
                dbobjStrat.Set("isretail", "1");
                dal.EditGYRetailState(dbBase, dbobjStrat);
                //返回对象
                model.Data = orderid;
                // Unlike the shipment path, no serial rows are written before Commit here.
                model.MessageInfo = "调拨销售单生成成功!";
                model.Success = true;
                //提交事务
                dbBase.Commit();
                #endregion
            }
            return model;
        }
    }
}
