/*
 * Generates one stock-transfer document from pending data, books it through to receipt, and
 * records the run in the progress log. GyMovByBand writes a start entry under the ProgressID batch
 * and calls Add_BandMove. It then copies that result's message, code and success flag into the
 * final log and progress entries and returns the result unchanged. Add_BandMove works on its own
 * connection and transaction: it reads one summary row, inserts a u_move header with zero totals,
 * then u_movestyle rows and u_movesub rows linked to them, fills in the totals, refreshes prices
 * and runs four confirmation steps before committing. Any early return rolls back every row
 * inserted so far.
 */
using CALNOTO.GyDataSync.DataAccess;
using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;

namespace CALNOTO.GyDataSync.BusinessLogic
{
    /// <summary>
    /// 管易数据执行同步到线上
    /// 1016调拨单
    /// </summary>
    [ApiAttr("管易99010001仓VIMAGE品牌的款式库存自动调拨到99010010仓库中并收货")]
    public class BLGyMovByBand_ATA : BaseBusiness
    {
        public CloudDataEntity GyMovByBand()
        {
            CloudDataEntity dataentity = new CloudDataEntity();
            DAGyMovByBand_ATA daMessage = new DAGyMovByBand_ATA();

            DALog dalog = new DALog();

            using (var dbbase = self.GetDbBase())
            {
                DbLog dblog = self.GetDbLog();

                string moduleid = "306款式品牌自动调拨-veldaren";
                // The batch value from the ProgressID parameter keys both the log message and the
                // progress record, so the start and end entries of one run share it.
                string batch = self.Get("ProgressID").Value;

                var logmess = new en_LogMessage(moduleid, batch, moduleid, 1, "开始处理");
                var progress = new en_Progress(batch, moduleid, "获取检查开始", 1, 0, 1, "获取检查开始");
                dalog.SetLogMessage(dblog, logmess);
                dalog.SetProgressState(dblog, progress);


                var dataentityMessage = Add_BandMove();
                progress.WorkInfo = dataentityMessage.MessageInfo;
                progress.ZhxOrder = dataentityMessage.Data;
                // The progress status becomes 1 on success and -1 otherwise; an empty-data result
                // from Add_BandMove counts as success, so it is logged with status 1.
                progress.NowStatus = dataentityMessage.Success == true ? 1 : -1;


                #region 日志记录和导入进度
                logmess.workState = 1;
                logmess.workMessage = progress.WorkInfo;
                dalog.SetProgressState(dblog, progress);
                dalog.SetLogMessage(dblog, logmess);
                #endregion

                dataentity = dataentityMessage;
            }

            return dataentity;
        }

        /// <summary>
        /// 获取管易数据执行同步
        /// </summary>
        private CloudDataEntity Add_BandMove()
        {
            CloudDataEntity dataentity = new CloudDataEntity();
            DAGyMovByBand_ATA daMessage = new DAGyMovByBand_ATA();
            var set = new DASystemFormBill();
            using (var dbbase = self.GetDbBase())
            {
                dbbase.BeginTransaction();
                //获取调拨单主数据
                var summary = daMessage.GetMoveSellMain(dbbase, self.UserId);
                // No summary row means there is nothing to transfer; this is reported as success
                // rather than failure, and the still-empty transaction is rolled back.
                if (summary == null || summary.Count <= 0)
                {
                    dataentity.Success = true;
                    dataentity.MessageInfo = "暂无可调拨数据，无需处理!";
                    dbbase.Rollback();
                    return dataentity;
                }
                // A summary row whose znums is null or empty is treated the same as no row at all.
                // This value is also the quantity quoted in the final message, not the total
                // recomputed after the detail rows are inserted.
                string znums = summary.GetString("znums");
                if (string.IsNullOrEmpty(znums))
                {
                    dataentity.Success = true;
                    dataentity.MessageInfo = "暂无可调拨数据，无需处理!";
                    dbbase.Rollback();
                    return dataentity;
                }
                string userid = summary.GetString("cr_user");
                string username = summary.GetString("cr_name");
                string comment = summary.GetString("comment");
                string id = self.NewId;
                // The document code is drawn for form type 1016 under the calling user, while the
                // header's creator fields and the later confirmations use the summary's cr_user
                // and cr_name.
                string code = set.GetID(dbbase, EnumFormType.enum_form1016, self.UserId, id);

                // Totals start at zero because they are recomputed from the inserted detail rows
                // and written back once all lines exist.
                var objut_movparams = new {
                    id = id,//id,
                    isacc = 0,//isacc,
                    code = code,//code,
                    bill = summary.GetValue("selltype"),//bill,
                    salestype = summary.GetValue("salestype"),//salestype,
                    selltype = summary.GetValue("selltype"),//selltype,
                    yymfd = enum_u_move_d_type.enum_u_move_d_type_ALL,//yymfd,
                    setmerchant_id = summary.GetValue("setmerchant_id"),//setmerchant_id,
                    setdepot_id = summary.GetValue("setdepot_id"),//setdepot_id,
                    merchant_id = summary.GetString("merchant_id"),//merchant_id,
                    depot_id = summary.GetValue("depot_id"),//depot_id,
                    set_date = summary.GetValue("set_date"),//set_date,
                    get_date = summary.GetValue("set_date"),//get_date,
                    In_date = self.GetDate,//In_date,
                    comment = summary.GetString("comment"),//comment,
                    znums = 0,//znums,
                    spsums = 0,//spsums,
                    jcsums = 0,//jcsums,
                    xpsums = 0,//xpsums,
                    jpsums = 0,//jpsums,
                    cr_date = self.GetDate,//cr_date,
                    cr_user = userid,//cr_user,
                    cr_name = username//cr_name
                    };
                self.TableInsert(dbbase, "u_move", objut_movparams);


                //款式明细信息
                var style = daMessage.GetMoveSellStyle(dbbase, "");
                // StyleIDs maps each style_id to the id of the u_movestyle row created for it; the
                // SKU loop reads this map, so styles must be inserted before SKUs.
                DbObject StyleIDs = new DbObject();
                int boxid = 1;
                // If the style query returns nothing the run fails, and the rollback also removes
                // the header already inserted.
                if (style == null || style.Count <= 0)
                {
                    dataentity.Success = false;
                    dataentity.MessageInfo = "获取自动调拨款式数据获取失败!";
                    dbbase.Rollback();
                    return dataentity;
                }

                foreach (var item in style)
                {
                    string u_movestyleid = self.NewId;
                    StyleIDs.Set(item.GetString("style_id"), u_movestyleid);
                    // Box ids are numbered in query order: boxid 1 gives "L00001" and 12 gives
                    // "L00012"; PadLeft never truncates, so a 100000th style would give "L100000".
                    var objs = new {
                        id = u_movestyleid,//id,
                        MasterID = id,//MasterID,
                        boxid = "L"+boxid.ToString().PadLeft(5,'0'),//boxid,
                        style_id = item.GetString("style_id"),//style_id,
                        nums = item.GetInt32("dbnum"),//nums,
                        j_cost = item.GetValue("j_cost"),//j_cost,
                        j_price = item.GetValue("j_price"),//j_price,
                        x_price = item.GetValue("x_price"),//x_price,
                        s_price = item.GetValue("s_price"),//s_price,
                        Discount = item.GetValue("discount"),//Discount,
                        comment = item.GetString("comment"),//comment,
                        };
                    self.TableInsert(dbbase, "u_movestyle", objs);
                    boxid++;
                }


                //SKU明细信息
                var sku = daMessage.GetMoveSellSku(dbbase, "");

                // An empty SKU result fails the run, and the rollback removes the header and the
                // style rows inserted above.
                if (sku == null || sku.Count <= 0)
                {
                    dataentity.Success = false;
                    dataentity.MessageInfo = "获取自动调拨SKU数据获取失败!";
                    dbbase.Rollback();
                    return dataentity;
                }

                foreach (var item in sku)
                {
                    // Each SKU row stores the header id as code and, as boxid, the u_movestyle row
                    // id of its style taken from StyleIDs.
                    var objs = new {
                        id = self.NewId,//id,	
                        code = id,//code,	
                        boxid = StyleIDs.GetValue(item.GetString("style_id")),//boxid,	
                        clothing_id = item.GetString("clothing_id"),//clothing_id,	
                        nums = item.GetInt32("dbnum"),//nums,	
                        j_cost = item.GetValue("j_cost"),//j_cost,	
                        j_price = item.GetValue("j_price"),//j_price,	
                        x_price = item.GetValue("x_price"),//x_price,	
                        s_price = item.GetValue("s_price"),//s_price,	
                        discount = item.GetValue("discount"),//discount,	
                        comment = item.GetString("comment"),//comment
                       };
                    self.TableInsert(dbbase, "u_movesub", objs);
                }

                // Totals are read back for the new id from the rows just inserted in this
                // transaction and then written onto the header.
                var summanySet = daMessage.GetMoveSummany(dbbase, id);
                var summanyobjSet = new {
                           znums = summanySet.GetValue("znums"),
                           spsums = summanySet.GetValue("spsums"),
                           jcsums = summanySet.GetValue("jcsums"),
                           xpsums = summanySet.GetValue("xpsums"),
                           jpsums = summanySet.GetValue("jpsums")
                           };
                daMessage.UpdateMoveSummany(dbbase, summanyobjSet, id);

                //计算所有金额值
                BLStylePriceRefreshPublic refreshPrice = new BLStylePriceRefreshPublic(this.self.Params);
                // Prices are refreshed for the new document inside the same transaction, before
                // any confirmation step runs.
                refreshPrice.RefreshPricePublic(dbbase, id, 1022003);

                // The confirmations run under the summary's cr_user and cr_name, with the new
                // document id set as the id parameter.
                CloudParamEntity enti = new CloudParamEntity();
                enti.UserId = userid;
                enti.UserName = username;
                enti.Set("id", id, CloudDataType.CloudTypeString);
                BLFormSureDomain formDomain = new BLFormSureDomain(enti, dbbase);
                // The check, acc, out and get steps run in sequence on the same transaction, each
                // against the same id, with DateTime.Now and the summary comment.
                formDomain.ChkSureMove(EnumFormSureType.enum_form_sure_check, id, DateTime.Now, comment);

                //重新new 避免self值重复使用
                formDomain = new BLFormSureDomain(enti, dbbase);
                formDomain.ChkSureMove(EnumFormSureType.enum_form_sure_acc, id, DateTime.Now, comment);

                //重新new 避免self值重复使用
                formDomain = new BLFormSureDomain(enti, dbbase);
                formDomain.ChkSureMove(EnumFormSureType.enum_form_sure_out, id, DateTime.Now, comment);

                formDomain = new BLFormSureDomain(enti, dbbase);
                formDomain.ChkSureMove(EnumFormSureType.enum_form_sure_get, id, DateTime.Now, comment);

                // Data carries the generated document code, which GyMovByBand copies into the
                // progress record's ZhxOrder.
                dataentity.Data = code;
                dataentity.MessageInfo = "调拨单" + code + "按品牌自动调拨处理完成，共处理调拨数量" + znums;

                dataentity.Success = true;//表示处理成功
                // Commit happens only after all inserts and all four confirmation steps have
                // returned.
                dbbase.Commit();

            }

            return dataentity;
        }

    }
}
