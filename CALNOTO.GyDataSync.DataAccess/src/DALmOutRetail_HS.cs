/*
 * Turns refund records that already have a return outbound set into retail documents.
 * Sel_GYOutRetailSource picks eligible LZJ_LM_Rrefund rows and locks them. The read methods load a
 * confirmed u_outindentset header and its style and size lines, with quantities negated, in the
 * shape the Add methods insert into u_retail, u_retailstyle and u_retailsub. updatesummany
 * recomputes the u_retail totals from u_retailsub, and the payment helpers find the cash method
 * and upsert rows in u_retailskfs. The refund's isretail column holds the state: 0 is free, 10 is
 * locked, EditGYOutRetailState writes the final value and BackGYRetailState returns it to 0.
 */
using System;
using System.Linq;
using Cloud.Public;

namespace CALNOTO.GyDataSync.DataAccess
{
    public class DALmOutRetail_HS
    {

        /// <summary>
        /// 获取可用的退款单列表(原单退货服务)
        /// </summary>
        public System.Data.DataTable Sel_GYOutRetailSource(DbBase db)
        {
            // The temp table is dropped first so a second run on the same connection does not fail
            // at SELECT INTO. A refund qualifies only when isout is 1, isretail is 0 and outsetid
            // is not empty. Its WarehouseID must also match a b_depot.depotid. The same batch sets
            // isretail to 10 on exactly those rows, so a later call skips them until
            // BackGYRetailState or EditGYOutRetailState changes the value.
            string sql = @"
IF OBJECT_ID('tempdb..#LM_RetRetail')<>0 drop table #LM_RetRetail;

--生成零售单
SELECT 
    a.[order_key],
    A.returnSn AS code ,
    a.outsetid,
    A.WarehouseID AS warehousein_code ,
    A.DepotID AS shop_code
into #LM_RetRetail
FROM
    [dbo].LZJ_LM_Rrefund A
    INNER JOIN [dbo].[b_depot] B ON A.WarehouseID = B.[depotid] 
    --AND B.[d_type] IN (0, 1 )
WHERE
    ISNULL(A.isout, 0) = 1 --已生成退货发货单
    AND ISNULL(a.[isretail],0)=0 --未生成零售单
    AND ISNULL(outsetid,'') !=''
ORDER BY
    A.[crdate]

--将单据状态锁定，避免生成重复
UPDATE LZJ_LM_Rrefund SET isretail=10 WHERE EXISTS (SELECT TOP 1 1 FROM #LM_RetRetail B WHERE B.[order_key]=LZJ_LM_Rrefund.[order_key] AND B.[code]=LZJ_LM_Rrefund.returnSn);
SELECT * FROM #LM_RetRetail; ";

            return db.QueryTable(sql);
        }

        //生成零售管理
        public DbObject Get_u_outindentset(DbBase db, object data)
        {
            // Only confirmed headers (sure = 1) whose depot_id exists in b_depot are returned.
            // d_type is fixed at 1, and the header's setdepot_id is renamed depot_id, so the
            // retail document takes the set depot as its own.
            return db.Single(@"
                            SELECT
                                A.id as u_outset_id,
                                A.[code] as u_outset_code ,
                                A.selltype ,
                                A.salestype ,
                                1 AS [d_type] ,
                                A.[setdepot_id] AS depot_id,
                                A.set_date ,
                                A.comment ,
                                A.cr_name ,
                                A.cr_user ,
                                A.cr_date
                            FROM
                                [dbo].[u_outindentset] A
                                INNER JOIN [dbo].[b_depot] B ON A.[depot_id] = B.[id]
                            WHERE A.[code]=@u_outset_code and isnull(A.sure,0)=1
                            ", data);
        }
        public void AddSellRetail(DbBase db, Object data)
        {
            db.Insert("u_retail", data);
        }
        public DbArray Get_u_outindentset_style(DbBase db, Object data)
        {
            // Lines are found by the header id passed as @u_outset_id, not by its code. nums is
            // multiplied by -1, so a return quantity of 3 becomes -3 on the retail line. states is
            // always 0.
            var sql = $@"
	                    SELECT
                            [id] ,
                            0 AS states,
                            --[code] ,
                            [boxid] ,
                            [style_id] ,
                            [nums]*-1 AS nums,
                            [j_cost] ,
                            [j_price] ,
                            [x_price] ,
                            [discount] ,
                            [s_price] ,
                            [comment]
                        FROM
                            [dbo].[u_outindentsetstyle] A
                        WHERE
                            A.[code]=@u_outset_id
                ";
            return db.Query(sql, data);
        }
        public void Add_u_retailstyle(DbBase db, Object data)
        {
            db.Insert("u_retailstyle", data);
        }

        public DbArray Get_u_outindentset_sub(DbBase db, Object data)
        {
            // Same negation as the style lines. The inner join to b_clothing supplies style_id for
            // each size line and drops any line whose clothing_id has no b_clothing row.
            var sql = $@"
                    SELECT
                        --[id] ,
                        --[code] ,
                        --[style_code] ,
                        B.[style_id],
                        A.[clothing_id] ,
                        A.[nums]*-1 AS nums,
                        A.[j_cost] ,
                        A.[j_price] ,
                        A.[x_price] ,
                        A.[discount] ,
                        A.[s_price] ,
                        A.[comment]
                    FROM
                        [dbo].[u_outindentsetsub] A
                        INNER JOIN [dbo].[b_clothing] b ON A.[clothing_id] = b.[id]
                    WHERE
                        A.[code] = @u_outset_id
                ";
            return db.Query(sql, data);
        }
        public void Add_u_retailsub(DbBase db, Object data)
        {
            db.Insert("u_retailsub", data);
        }

        /// <summary>
        /// 加载主表统计
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Sums are taken over u_sellsub rows with the given code. For lines (nums 2, s_price
            // 50) and (nums 1, s_price 30), znums is 3 and spsums is 130.
            return db.Single(@"
                    SELECT
                        SUM(nums) AS znums ,
                        SUM(nums * s_price) AS spsums ,
                        SUM(nums * j_cost) AS jcsums ,
                        SUM(nums * x_price) AS xpsums ,
                        SUM(nums * j_price) AS jpsums
                    FROM
                        u_sellsub
                    WHERE
                        code = @code ", new { code = code });
        }

        public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {

            // Delegates to updatesummany, so u_retail_id is used both as the u_retailsub code and
            // as the u_retail id.
            updatesummany(db, u_retail_id);
        }

        public System.Data.DataTable GetSummany(DbBase db, string code)
        {
            // An aggregate without GROUP BY always yields one row, so Rows[0] exists even for a
            // code with no lines; its sums are then NULL.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new { code = code });
        }

        //执行表次统计
        public DbObject GetRetailSummany(DbBase db, string main_id)
        {
            // Same totals as GetSummany, returned as a single object instead of a table. For
            // negated lines (-2 at 50, -1 at 30), spsums is -130.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@main_id
             ", new { main_id = main_id });
        }

        //先找收款方式中现金的id
        public DbObject GetXjSkfs(DbBase db)
        {
            // Looks up the cash payment method by its name in view_skfs. The id is cast to
            // varchar(36), and value_bit is exposed as byfcalc.
            return db.QueryItem(@"SELECT cast(id as varchar(36)) as id,lookid,name,bysys,value_bit AS byfcalc FROM view_skfs WHERE name='现金'", new { });
        }

        public DbObject GetSkfsOtherSums(DbBase db, string code, string skfs_id)
        {
            // Totals every payment row of the document except the given method, typically the cash
            // id. The sum is NULL when no other rows exist.
            return db.QueryItem("select SUM(sums) as sums from u_retailskfs where code=@code AND skfs_id!=@skfs_id", new { code = code, skfs_id = skfs_id });
        }
        public void UpdateSkfs(DbBase db, Object p)
        {
            // The source is always one row. If a u_retailskfs row already exists for code and
            // skfs_id, that row sorts first (aa = 1), matches on id, and only sums is updated.
            // Otherwise the fallback row with an empty id matches nothing, and a new row is
            // inserted with an id from dbo.func_id().
            var sql = $@"MERGE INTO dbo.u_retailskfs AS bb
USING
(
	SELECT TOP 1 * FROM (
		SELECT 1 AS aa,id FROM dbo.u_retailskfs WHERE code = @code AND skfs_id = @skfs_id
		UNION ALL
		SELECT 2 AS aa,'' AS id
    ) AS a
    ORDER BY aa
) AS aa ON aa.id = bb.id
WHEN MATCHED THEN
    UPDATE SET bb.sums = @sums
WHEN NOT MATCHED THEN
    INSERT(id, code, skfs_id, sums, byfcalc, cr_name, cr_date, comment)
    VALUES(dbo.func_id(), @code, @skfs_id, @sums, @byfcalc, @cr_name, @cr_date, @comment);";
            db.Execute(sql, p);
        }

        /// <summary>
        /// 修改主表统计
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void updatesummany(DbBase db, string code)
        {
            // The whole totals row is read before the update, so every total written comes from
            // the same u_retailsub snapshot.
            var ds = GetSummany(db, code);
            // ssums is set to the same value as spsums, the sum of nums × s_price.
            var sum = new
            {
                znums = ds.Rows[0]["znums"],
                spsums = ds.Rows[0]["spsums"],
                jcsums = ds.Rows[0]["jcsums"],
                xpsums = ds.Rows[0]["xpsums"],
                jpsums = ds.Rows[0]["jpsums"],
                ssums = ds.Rows[0]["spsums"]
            };
            db.Update("u_retail", sum, new { id = code });

        }

        /// <summary>
        /// 退单下载完成后修改状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGYOutRetailState(DbBase db, object data)
        {
            // Writes the final isretail value, the creation time and the resulting retail id. Only
            // the row matching both order_key and returnSn is changed.
            db.Execute("UPDATE [dbo].LZJ_LM_Rrefund SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [returnSn] = @gy_code", data);
        }

        /// <summary>
        /// 当退单生成失败后需要将单据状态修改成未生成
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void BackGYRetailState(DbBase db, object data)
        {
            // Resets only isretail to 0, which makes the refund eligible again for the next
            // Sel_GYOutRetailSource run.
            db.Execute("UPDATE [dbo].LZJ_LM_Rrefund SET isretail =0 WHERE [order_key]=@order_key and [returnSn] = @gy_code", data);
        }


    }
}
