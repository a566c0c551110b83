/*
 * Builds retail records (a u_retail header with style and size lines) directly from GY refunds
 * marked isout -2, with no return document in between. Sel_GYOutRetailSource first releases stale
 * locks, then selects qualifying refunds and locks them at isretail 10 with a retaildate stamp.
 * Get_GY_RetSell, Get_GY_RetSellStyle and Get_GY_RetSellSku shape the refund and its
 * BRILARO_GY_RetSellSub lines into u_retail rows with quantities negated, and the Add methods
 * insert them. ChkSubSku reports lines whose sku_code has no b_clothing match, which the line
 * queries' inner joins would drop. updatesummany and EditGYOutRetailState write the totals and the
 * final state, or BackGYRetailState undoes the lock.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.Entity;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// 管易销售生成零售单(MM)
    /// </summary>
    public class DAGyOutRetail_MM
    {
        /// <summary>
        /// 获取管易销售零售单源数据
        /// </summary>
        public DataTable Sel_GYOutRetailSource(DbBase db)
        {
            // A record at 10 that still has no retailid is released when DATEDIFF(HOUR) from
            // retaildate (or receive_date if that is null) exceeds 3. DATEDIFF counts hour
            // boundaries, so a lock taken at 10:59 is released at 14:01 (4) but not at 13:59 (3).
            // Refunds qualify by shop_code matching a depot's depotid, with no d_type filter.
            // outsetid is filled from the refund's own code, and the lock stamps retaildate so the
            // release step can time it.
            string sql = @"
			                IF OBJECT_ID('tempdb..#GY_RetRetail')<>0 drop table #GY_RetRetail;

                            --将超过3小时[正在生成中]的单据状态恢复成未生成状态
                            UPDATE [dbo].[BRILARO_GY_RetSell] SET [isretail]=0 
                            WHERE ISNULL(isretail, 0)=10 
                            AND ISNULL([retailid],'')=''
                            AND DATEDIFF(HOUR,ISNULL([retaildate],[receive_date]),GETDATE())>3 ;

                            --生成零售单
                            SELECT 
	                            a.[order_key],
                                A.code ,
                                a.code AS outsetid,
                                A.warehousein_code ,
                                A.shop_code,
	                            a.shop_name
                            into #GY_RetRetail
                            FROM
                                [dbo].BRILARO_GY_RetSell A
                                INNER JOIN [dbo].[b_depot] B ON A.shop_code = B.[depotid] 
                            WHERE
                                ISNULL(A.isout, 0) = -2 --无需生成退货发货单
                                AND ISNULL(a.[isretail],0)=0 --未生成零售单
                            ORDER BY
                                A.[crdate]
                
                            --将单据状态锁定，避免生成重复
                            UPDATE BRILARO_GY_RetSell SET isretail=10,[retaildate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_RetRetail B WHERE B.[order_key]=BRILARO_GY_RetSell.[order_key] AND B.[code]=BRILARO_GY_RetSell.[code]);
                            SELECT * FROM #GY_RetRetail ";
            return db.QueryTable(sql);
        }
        /// <summary>
        /// 获取管易销售零售单
        /// </summary>
        public DbObject Get_GY_RetSell(DbBase db, object data)
        {
            // data must carry order_key, gy_code and isretail. A refund whose isretail no longer
            // equals that value, such as one released by the stale-lock step, yields no row. The
            // header is built from the refund itself: selltype and salestype are fixed texts and
            // depot_id is the shop's depot. cr_name and cr_user are null when zhx_user matches no
            // plat_user.
            return db.Single
            (@"
                         SELECT
                                --A.id as u_outset_id,
                                    A.[code] AS u_outset_code ,
                                    '管易电商退货' AS selltype ,
                                    '管易电商销售' AS salestype ,
                                    1 AS [d_type] ,
                                    B.id AS depot_id ,
                                    a.shop_name,
                                    A.receive_date AS set_date ,
                                    A.platform_code AS comment ,
                                    U.username AS cr_name ,
                                    U.userid AS cr_user
                            FROM [dbo].[BRILARO_GY_RetSell] A
                                    INNER JOIN [dbo].[b_depot] B ON A.[shop_code] = B.[depotid]
                                    LEFT JOIN plat_user U ON A.zhx_user = U.[userid]
                            WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.isretail, 0) = @isretail
                            "
            , data);
        }
        /// <summary>
        /// 保存零售单
        /// </summary>
        public void AddSellRetail(DbBase db, object data)
        {
            db.Insert("u_retail", data);
        }
        /// <summary>
        /// 获取零售单款式明细
        /// </summary>
        public DbArray Get_GY_RetSellStyle(DbBase db, object data)
        {
            // Gives one line per style, with nums negated: real_in of 2 and 1 gives -3. s_price is
            // the summed amount_after divided by the summed real_in. discount also divides by the
            // clothing x_price, with 0 treated as 1: amount_after 240 for 2 units at x_price 150
            // gives s_price 120 and discount 0.8, both positive while nums is negative. Lines with
            // zero real_in are excluded, so the quantity divisor is not zero.
            string sql = @"
                SELECT 
	                   '00001' AS boxid,
	                   D.style_id,--款式ID
	                   SUM(ISNULL(B.real_in,0))*-1 AS nums,
	   
		                MAX(ISNULL(E.[J_cost],0)) AS j_cost,
		                MAX(ISNULL(E.[J_price],0)) AS j_price,
		                MAX(ISNULL(E.[x_price],0)) AS x_price,
					
	                   CAST(ISNULL(SUM(B.amount_after),0)/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END))/ISNULL(SUM(B.real_in),1)  AS DECIMAL(18,6)) AS discount,
	                   CAST(ISNULL(SUM(B.amount_after),0)/ISNULL(SUM(B.real_in),1)  AS DECIMAL(18,6)) AS s_price,
	   
	                   SUBSTRING(MAX(B.[note]),0,298) AS comment
                FROM dbo.BRILARO_GY_RetSell A
	                INNER JOIN dbo.[BRILARO_GY_RetSellSub] B ON A.[order_key] = B.[order_key]
	                --INNER JOIN [dbo].[BRILARO_GY_ProductSku] C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.colorsize
	                INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
	                INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
                    AND ISNULL(b.[real_in],0)<>0
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";
            return db.Query(sql, data);
        }
        /// <summary>
        /// 保存零售单款式明细
        /// </summary>
        public void Add_u_retailstyle(DbBase db, object data)
        {
            db.Insert("u_retailstyle", data);
        }
        /// <summary>
        /// 获取零售单SKU数量明细
        /// </summary>
        public DbArray Get_GY_RetSellSku(DbBase db, object data)
        {
            // Same figures as the style query, but one line per B_clothing id, ordered by
            // item_code then sku_code. MAX(style_id) is just that clothing's style. The comment
            // keeps at most 297 characters of the greatest note in the group, because SUBSTRING
            // from position 0 with length 298 returns one character fewer.
            string sql = @"
                   SELECT 
	                        '00001' AS boxid,
	                        D.[id] AS clothing_id,
	                        MAX(D.style_id) AS style_id,
	                        SUM(ISNULL(B.real_in,0))*-1 AS nums,

	                        MAX(ISNULL(E.[J_cost],0)) AS j_cost,
	                        MAX(ISNULL(E.[J_price],0)) AS j_price,
	                        MAX(ISNULL(E.[x_price],0)) AS x_price,

	                        CAST(ISNULL(SUM(B.amount_after),0)/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END))/ISNULL(SUM(B.real_in),1)  AS DECIMAL(18,6)) AS discount,
	                        CAST(ISNULL(SUM(B.amount_after),0)/ISNULL(SUM(B.real_in),1)  AS DECIMAL(18,6)) AS s_price,

	                        SUBSTRING(MAX(B.[note]),0,298) AS comment
                        FROM dbo.BRILARO_GY_RetSell A
	                        INNER JOIN dbo.[BRILARO_GY_RetSellSub] B ON A.[order_key] = B.[order_key]
	                        --INNER JOIN [dbo].[BRILARO_GY_ProductSku] C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.colorsize
	                        INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
	                        INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                            AND ISNULL(b.[real_in],0)<>0
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code])
                ";
            // data must carry order_key and gy_code.
            return db.Query(sql, data);
        }
        /// <summary>
        /// 保存零售单数量明细
        /// </summary>

        public void Add_u_retailsub(DbBase db, object data)
        {
            db.Insert("u_retailsub", data);
        }

        /// <summary>
        /// 获取汇总信息
        /// </summary>
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Sums u_sellsub rather than u_retailsub; a code with no lines gives one row of NULL
            // sums.
            return db.Single
            (@"
                    SELECT
                        SUM(nums) AS znums ,
                        SUM(nums * s_price) AS spsums ,
                        SUM(nums * j_cost) AS jcsums ,
                        SUM(nums * x_price) AS xpsums ,
                        SUM(nums * j_price) AS jpsums
                    FROM
                        u_sellsub
                    WHERE
                        code = @code "
            , new { code = code });
        }
        /// <summary>
        /// 更新零售单汇总信息
        /// </summary>
        public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {
            updatesummany(db, u_retail_id);
        }
        /// <summary>
        /// 获取零售单汇总信息
        /// </summary>
        /// <param name="code">零售单Retail_code</param>
        public DataTable GetSummany(DbBase db, string code)
        {
            // The line queries negate quantities, so a refund of 2 units at s_price 100 sums to
            // znums -2 and spsums -200.
            return db.QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,\r\n"
                + "sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new { code = code });
        }
        /// <summary>
        /// GetSummany always returns one aggregate row, so Rows[0] exists; on a record with no
        /// lines every value is DBNull. ysum copies spsums. The lines are matched by code and the
        /// header by id, so the argument must be the retail id.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            DataTable dt = GetSummany(db, code);
            var data = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"],
                ysum = dt.Rows[0]["spsums"]
            };
            // spsums and ysum are written with the sign of the negated lines, for example -200.
            db.Update("u_retail", data, new { id = code });
        }
        /// <summary>
        /// 更新管易零售单状态
        /// </summary>
        public void EditGYOutRetailState(DbBase db, object data)
        {
            // Stamps retaildate again and stores retailid. Once retailid is non-empty, the
            // stale-lock step in Sel_GYOutRetailSource no longer resets the record, even while
            // isretail is 10.
            db.Execute("UPDATE [dbo].BRILARO_GY_RetSell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }
        /// <summary>
        /// 还原管易零售单状态
        /// </summary>
        public void BackGYRetailState(DbBase db, object data)
        {
            // Puts isretail back to 0 without clearing retailid or retaildate. The refund is
            // selected again only while isout is still -2.
            db.Execute("UPDATE [dbo].BRILARO_GY_RetSell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }
        /// <summary>
        /// 生成销售单前检查货号合法性
        /// </summary>
        public bool ChkSubSku(DbBase db, object data)
        {
            // Returns true when at least one line of the refund has a sku_code absent from
            // b_clothing.clothingid. A null sku_code never compares equal, so it counts too. The
            // check uses order_key alone, while the line queries also match the refund code.
            return db.ExistsSql(@"
                            SELECT 1 FROM BRILARO_GY_RetSellSub A
                            WHERE NOT EXISTS (SELECT 1 FROM dbo.b_clothing B WHERE A.sku_code=B.clothingid)
                            AND A.order_key=@order_key
                            ", data);
        }
    }
}
