/*
 * Turns shipped orders in LZJ_LM_Order into retail documents on SQL Server. Sel_GYRetailSource
 * selects orders that have a sell document but no retail document yet, and marks them isretail=10
 * in the same batch. The other methods read a sell document's header, style lines and size lines,
 * and insert rows into u_retail, u_retailstyle and u_retailsub. updatesummany copies totals from
 * u_retailsub onto the u_retail header, and UpdateSkfs upserts payment-method rows.
 * EditGYRetailState writes the final retail state back to the order; BackGYRetailState resets it
 * to 0.
 */
using Cloud.Public;
using System;
using System.Data;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    ///     零售单数据访问层
    /// </summary>
    public class DALmRetail
    {
        /// <summary>
        ///     获取工艺数据
        /// </summary>
        public DataTable Sel_GYRetailSource(DbBase db)
        {
            // The temp table is dropped first so a second run on the same connection does not fail
            // on an existing #LM_Retail. The inner joins drop orders whose WarehouseID has no
            // b_depot row or whose sellid has no u_Sell row. Setting isretail to 10 makes later
            // calls skip these orders, because the filter only accepts isretail 0. The UPDATE
            // matches on both order_key and orderSn.
            string sql = @"
IF OBJECT_ID('tempdb..#LM_Retail')<>0 drop table #LM_Retail;

SELECT 
    a.[order_key],
    A.[orderSn] AS code ,
    a.[sellid] AS u_sell_code,
    A.WarehouseID AS warehouse_code ,
    A.DepotID AS shop_code,
    C.[selltype]
into #LM_Retail
FROM
    [dbo].LZJ_LM_Order A
    INNER JOIN [dbo].[b_depot] B ON A.WarehouseID = B.[depotid] 
    --AND B.[d_type] IN (0, 1 )
    INNER JOIN [dbo].[u_Sell] C ON A.[sellid]=C.code
WHERE
    ISNULL(A.issell, 0) = 1 --已生成发货单
    AND ISNULL(a.[isretail],0)=0 --未生成零售单
    AND ISNULL(A.sellid,'')!=''
ORDER BY
    A.[crdate]

--将单据状态锁定，避免生成重复
UPDATE LZJ_LM_Order SET isretail=10 WHERE EXISTS (SELECT TOP 1 1 FROM #LM_Retail B WHERE B.[order_key]=LZJ_LM_Order.[order_key] AND B.[code]=LZJ_LM_Order.orderSn);

SELECT * FROM #LM_Retail;
";
            // The final SELECT is the only statement in the batch that returns rows, so the result
            // holds exactly the orders this call just locked.
            return db.QueryTable(sql);
        }

        /// <summary>
        ///     获取发货单
        /// </summary>
        public DbObject Get_u_sell(DbBase db, object data)
        {
            // Only sell documents with get_sure = 1 are returned, and d_type is always the
            // constant 1. data must carry a u_sell_code value.
            return db.Single(@"
                            SELECT
                                A.id as u_sell_id,
                                A.[code] as u_sell_code ,
                                A.selltype ,
                                A.salestype ,
                                1 AS [d_type] ,
                                A.[depot_id] ,
                                A.set_date ,
                                A.comment ,
                                A.cr_name ,
                                A.cr_user ,
                                A.cr_date
                            FROM
                                [dbo].[u_sell] A
                                INNER JOIN [dbo].[b_depot] B ON A.[depot_id] = B.[id]
                            WHERE A.[code]=@u_sell_code and isnull(A.get_sure,0)=1
                            ", data);
        }

        /// <summary>
        ///     添加零售单
        /// </summary>
        public void AddSellRetail(DbBase db, object data)
        {
            db.Insert("u_retail", data);
        }

        /// <summary>
        ///     获取发货单明细
        /// </summary>
        public DbArray Get_u_sellstyle(DbBase db, object data)
        {
            // Style lines are matched by u_sellstyle.code against the sell document's id, not its
            // code, so data must carry u_sell_id. states is always returned as 0.
            string sql = @"
	                    SELECT
                            [id] ,
                            0 AS states,
                            --[code] ,
                            [boxid] ,
                            [style_id] ,
                            [nums] ,
                            [j_cost] ,
                            [j_price] ,
                            [x_price] ,
                            [discount] ,
                            [s_price] ,
                            [comment]
                        FROM
                            [dbo].[u_sellstyle] A
                        WHERE
                            A.[code]=@u_sell_id
                ";
            return db.Query(sql, data);
        }

        /// <summary>
        ///     添加零售单明细
        /// </summary>
        public void Add_u_retailstyle(DbBase db, object data)
        {
            db.Insert("u_retailstyle", data);
        }

        /// <summary>
        ///     获取配码
        /// </summary>
        public DbArray Get_u_sellsub(DbBase db, object data)
        {
            // The join with b_clothing supplies style_id for each size line; lines whose
            // clothing_id has no b_clothing row are left out.
            string sql = @"
                    SELECT
                        --[id] ,
                        --[code] ,
                        --[style_code] ,
                        B.[style_id],
                        A.[clothing_id] ,
                        A.[nums] ,
                        A.[j_cost] ,
                        A.[j_price] ,
                        A.[x_price] ,
                        A.[discount] ,
                        A.[s_price] ,
                        A.[comment]
                    FROM
                        [dbo].[u_sellsub] A
                        INNER JOIN [dbo].[b_clothing] b ON A.[clothing_id] = b.[id]
                    WHERE
                        A.[code] = @u_sell_id
                ";
            return db.Query(sql, data);
        }

        /// <summary>
        ///     添加零售单配码
        /// </summary>
        public void Add_u_retailsub(DbBase db, object data)
        {
            db.Insert("u_retailsub", data);
        }

        #region 更新单据统计

        /// <summary>
        ///     获取发货单统计
        /// </summary>
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Without GROUP BY this always returns one row; when the sell has no size lines, every
            // sum is NULL.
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
                        code = @code ", new
            {
                code
            });
        }

        /// <summary>
        ///     更新零售单汇总(直接)
        /// </summary>
        public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {
            // The retail id serves both as u_retailsub.code for the sums and as u_retail.id for
            // the update.
            updatesummany(db, u_retail_id);
        }
        public DataTable GetSummany(DbBase db, string code)
        {
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new { code });
        }
        #endregion

        #region 获取零售单统计
        /// <summary>
        /// Gives the same sums as GetSummany, returned as a single object instead of a table.
        /// </summary>
        public DbObject GetRetailSummany(DbBase db, string main_id)
        {
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@main_id
             ", new { main_id });
        }
        #endregion

        #region 收款方式设置

        public DbObject GetXjSkfs(DbBase db)
        {
            // Finds the cash payment method by its name and returns the id cast to text.
            return db.QueryItem("SELECT cast(id as varchar(36)) as id,lookid,name,bysys,value_bit AS byfcalc FROM view_skfs WHERE name='现金'", new { });
        }
        /// <summary>
        ///     获取积分支付以外的数据
        /// </summary>
        public DbObject GetSkfsOtherSums(DbBase db, string code, string skfs_id)
        {
            // Adds up the payments of this retail document for every method except skfs_id; gives
            // NULL when there are none.
            return db.QueryItem(@"select SUM(sums) as sums from u_retailskfs where code=@code AND skfs_id!=@skfs_id", new { code, skfs_id });
        }

        /// <summary>
        ///     更新付款方式
        /// </summary>
        public void UpdateSkfs(DbBase db, object p)
        {
            // The source is the existing row for code and skfs_id if there is one, because aa=1
            // sorts first; otherwise it is the placeholder with an empty id. Only the existing row
            // matches and has its sums overwritten (50 becomes 80). The placeholder matches no
            // row, so a new row is inserted with an id from dbo.func_id(). p must supply code,
            // skfs_id, sums, byfcalc, cr_name, cr_date and comment.
            db.Execute(@"MERGE INTO dbo.u_retailskfs AS bb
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
    VALUES(dbo.func_id(), @code, @skfs_id, @sums, @byfcalc, @cr_name, @cr_date, @comment);",p);
        }
        #endregion

        #region 根据总单统计信息更新
        public void updatesummany(DbBase db, string code)
        {
            // Rows[0] always exists because the aggregate returns one row even with no lines; in
            // that case the values are DBNull.
            DataTable dt = GetSummany(db, code);
            var p = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"],
                skfssums = dt.Rows[0]["spsums"]
            };
            db.Update("u_retail", p, new { id = code });
        }
        #endregion

        #region 更新工艺单零售状态
        public void EditGYRetailState(DbBase db, object data)
        {
            // isretail takes the caller's value and retaildate takes the server time; the row is
            // updated only when both order_key and orderSn match.
            db.Execute(@"UPDATE [dbo].LZJ_LM_Order SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [orderSn] = @gy_code", data);
        }
        /// <summary>
        /// --回滚状态
        /// </summary>
        public void BackGYRetailState(DbBase db, object data) {
            // Resetting isretail to 0 lets Sel_GYRetailSource select this order again.
            db.Execute(@"UPDATE [dbo].LZJ_LM_Order SET isretail =0 WHERE [order_key]=@order_key and [orderSn] = @gy_code", data);
        }
        #endregion
    }
}
