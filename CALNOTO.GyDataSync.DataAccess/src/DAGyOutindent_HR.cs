/*
 * Turns return orders held in LZJ_GY_RetSell and LZJ_GY_RetSellSub into rows for the
 * u_outindentset tables, matching warehouse and shop codes to b_depot.depotid.
 * Sel_GYOutindentSource picks orders that are ready and locks them at isout=10. GetGYOutindent,
 * GetGYOutindentStyle and GetGYOutindentSku read one order's header, per-style rows and per-item
 * rows, and the Add methods write staged rows into u_outindentset, u_outindentsetstyle and
 * u_outindentsetsub. GetGYOutindentSummany totals the staged item rows for UpdateGySummany,
 * EditGYOutindentState records the outcome on the source order, and SetOutindentsetSub copies the
 * staged rows under a new code into u_outindentstyle and u_outindentsub. Each method runs only on
 * the DbBase passed in.
 */
using CALNOTO.GyDataSync.Common;
using System;
using System.Data;
using System.Linq;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// 管易电商销售出库
    /// </summary>
    public class DAGyOutindent_HR
    {
        /// <summary>
        /// 获取管易电商销售出库数据
        /// </summary>
        /// <returns></returns>
        public DataTable Sel_GYOutindentSource(Cloud.Public.DbBase db)
        {
            // Releases returns that stayed locked (isout=10) with no outsetid for more than three
            // hours after the lock (outdate), so a crashed run does not strand them, then picks those at
            // isout=0 whose items all carry a sku_code. Both depots must match depotid, and the
            // warehouse must have d_type 0 or 1. The picked rows are set to isout=10 before they
            // are returned, so a second run skips them.
            var sql = @"
			                IF OBJECT_ID('tempdb..#GY_RetSell')<>0 drop table #GY_RetSell;

                            --将超过3小时[正在生成中]的单据状态恢复成未生成状态
                            UPDATE [dbo].[LZJ_GY_RetSell] SET [isout]=0 
                            WHERE ISNULL(isout, 0)=10 
                            AND ISNULL([outsetid],'')=''
                            AND DATEDIFF(HOUR,ISNULL([outdate],[receive_date]),GETDATE())>3 ;

			                --生成退货退货单
                            SELECT 
				                a.[order_key],
                                A.code ,
                                A.warehousein_code ,
                                A.shop_code,
                                C.d_type
                            INTO #GY_RetSell
                            FROM
                                [dbo].LZJ_GY_RetSell A
                                INNER JOIN [dbo].[b_depot] B ON A.warehousein_code = B.[depotid] AND B.[d_type] IN (0, 1 )
                                INNER JOIN [dbo].[b_depot] C ON A.[shop_code]=C.[depotid]
                            WHERE
                                ISNULL(A.isout, 0) = 0
                                AND NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[LZJ_GY_RetSellSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.[sku_code],'') ='')
                            ORDER BY
                                A.[crdate];
            
                            --将单据状态锁定，避免生成的过程中重复下载
                            UPDATE LZJ_GY_RetSell SET isout=10,[outdate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_RetSell B WHERE B.[order_key]=LZJ_GY_RetSell.[order_key] AND B.[code]=LZJ_GY_RetSell.[code]);
                            SELECT * FROM #GY_RetSell;
            ";
            // The reset, pick and lock go in one batch string, and the final SELECT of #GY_RetSell
            // is what comes back; its d_type is the shop depot's, from alias C. DATEDIFF(HOUR)
            // counts clock-hour boundaries, so a lock taken at 10:59 is released from 14:00 on
            // (about three hours), while one taken at 10:00 also waits until 14:00 (four hours).
            return db.QueryTable(sql);
        }

        /// <summary>
        /// 查询代生成的订单
        /// </summary>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="isout"></param>
        /// <returns></returns>
        public Cloud.Public.DbObject GetGYOutindent(Cloud.Public.DbBase db, string order_key, string gy_code, int isout)
        {
            // Reads one order's header as a single row. The filter compares ISNULL(isout,0) with
            // the argument, so an order locked by Sel_GYOutindentSource is found only when 10 is
            // passed. C is the warehouse depot (depot_id, merchant_id) and D the shop depot
            // (setdepot_id, setmerchant_id). cr_user and cr_name are null when zhx_user matches no
            // plat_user, and cr_date falls back to now when receive_date is null.
            return db.Single(
                        @"
                        SELECT
                            --[order_key] ,
                            A.CODE AS bill,
                            '管易电商退货' AS selltype,
                            '管易销售' AS salestype,
                            0 AS d_type,
    
                            d.[merchant_id] AS setmerchant_id,
                            d.id AS setdepot_id,
                            c.id AS depot_id,
                            c.[merchant_id] AS merchant_id,
                            a.[receive_date] AS set_date,
    
                            a.[receive_date] AS get_date,
                            --[order_code] ,
	                        a.[platform_code] AS comment,
	                        U.userid AS [cr_user] ,
	                        U.username AS [cr_name],

                            ISNULL(A.[receive_date],GETDATE()) AS [cr_date]  
                        FROM
                            [dbo].[LZJ_GY_RetSell] A
                            INNER JOIN [dbo].[b_depot] C ON A.warehousein_code = C.[depotid]
                            INNER JOIN [dbo].[b_depot] D ON A.shop_code = D.[depotid]
                            LEFT JOIN plat_user U ON A.zhx_user = U.[userid]
                        WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.isout, 0) = @isout 
                    ",
                                    new
                                    {
                                        order_key = order_key,
                                        gy_code = gy_code,
                                        isout = isout
                                    }
                        );
        }

        /// <summary>
        /// 添加到u_outindentset
        /// </summary>
        public void AddGYOutindent(Cloud.Public.DbBase db, Object data)
        {
            // Writes the header row; getOutindentset and UpdateGySummany later find u_outindentset
            // rows by id.
            db.Insert("u_outindentset", data);
        }

        /// <summary>
        /// 查询代生成的数据
        /// </summary>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="Post_feeCheck"></param>
        /// <returns></returns>
        public Cloud.Public.DbArray GetGYOutindentStyle(Cloud.Public.DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Groups the item lines by style and skips lines whose real_in is 0 or null. discount
            // divides amount_after per unit by the clothing x_price, with 0 or null treated as 1. For
            // example, an amount of 180 on x_price 200 gives 0.9. s_price is the amount per unit,
            // so 180 over 2 units gives 90. The note is cut to 297 characters, and @Post_feeCheck
            // is passed in but not referenced.
            string Sql = @"
                SELECT 
	                   '00001' AS boxid,
	                   D.style_id,--款式ID
	                   SUM(ISNULL(B.real_in,0)) AS nums,
	   
		                MAX(ISNULL(E.[J_cost],0)) AS j_cost,
		                MAX(ISNULL(E.[J_price],0)) AS j_price,
		                MAX(ISNULL(E.[x_price],0)) AS x_price,
					
	                   CAST(ISNULL(SUM(B.amount_after),0)/ISNULL(SUM(B.real_in),1)/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END))  AS DECIMAL(18,6)) AS discount,
	                   CAST(ISNULL(SUM(B.amount_after),0)/ISNULL(SUM(B.real_in),1)  AS DECIMAL(18,6)) AS s_price,
	   
	                   SUBSTRING(MAX(B.[note]),0,298) AS comment
                FROM dbo.LZJ_GY_RetSell A
	                INNER JOIN dbo.[LZJ_GY_RetSellSub] B ON A.[order_key] = B.[order_key]
	                --INNER JOIN [dbo].[LZJ_GY_ProductSku] C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.colorsize
	                INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
	                INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
                    AND ISNULL(b.[real_in],0)<>0
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";

            // x_price in the result is the style's price from b_style, while discount divides by
            // the clothing price from B_clothing, where MAX takes the highest price among the
            // style's items.
            return db.Query(Sql,
                            new
                            {
                                order_key = order_key,
                                gy_code = gy_code,
                                Post_feeCheck = Post_feeCheck,
                            }
                        );
        }

        /// <summary>
        /// 添加到u_outindentsetstyle
        /// </summary>
        public void AddGYOutindentStyle(Cloud.Public.DbBase db, object data)
        {
            // SetOutindentsetSub copies rows of this table whose code equals the id it is given.
            db.Insert("u_outindentsetstyle", data);
        }

        /// <summary>
        /// Works like GetGYOutindentStyle but groups per B_clothing id, so MAX(D.x_price) is that
        /// item's own price. For example, lines with real_in 1 and 2 and amount_after 50 and 100
        /// give nums 3 and s_price 150/3 = 50, and with x_price 100, discount is 0.5.
        /// </summary>
        public Cloud.Public.DbArray GetGYOutindentSku(Cloud.Public.DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // style_id sits inside MAX only because it is not in GROUP BY; all lines of one
            // clothing id share one style.
            var sql = @"
                        SELECT 
	                        '00001' AS boxid,
	                        D.[id] AS clothing_id,
	                        MAX(D.style_id) AS style_id,
	                        SUM(ISNULL(B.real_in,0)) AS nums,

	                        MAX(ISNULL(E.[J_cost],0)) AS j_cost,
	                        MAX(ISNULL(E.[J_price],0)) AS j_price,
	                        MAX(ISNULL(E.[x_price],0)) AS x_price,

	                        CAST(ISNULL(SUM(B.amount_after),0)/ISNULL(SUM(B.real_in),1)/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END))  AS DECIMAL(18,6)) AS discount,
	                        CAST(ISNULL(SUM(B.amount_after),0)/ISNULL(SUM(B.real_in),1)  AS DECIMAL(18,6)) AS s_price,

	                        SUBSTRING(MAX(B.[note]),0,298) AS comment
                        FROM dbo.LZJ_GY_RetSell A
	                        INNER JOIN dbo.[LZJ_GY_RetSellSub] B ON A.[order_key] = B.[order_key]
	                        --INNER JOIN [dbo].[LZJ_GY_ProductSku] C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.colorsize
	                        INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
	                        INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                            AND ISNULL(b.[real_in],0)<>0
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code])
                ";

            // All the joins are inner, so the query yields no rows when no line has a non-zero
            // real_in and a sku_code found in B_clothing.
            return db.Query(sql,
                            new
                            {
                                order_key = order_key,
                                gy_code = gy_code,
                                Post_feeCheck = Post_feeCheck,
                            }
                        );
        }

        /// <summary>
        /// 添加到u_outindentsetsub
        /// </summary>
        public void AddGYOutindentSub(Cloud.Public.DbBase db, object data)
        {
            // GetGYOutindentSummany and SetOutindentsetSub both select rows here by code, so the
            // code in data decides which header a row counts toward.
            db.Insert("u_outindentsetsub", data);
        }

        /// <summary>
        /// 查询订单款式的统计数据
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public Cloud.Public.DbObject GetGYOutindentSummany(Cloud.Public.DbBase db, string code)
        {
            // Each sum except znums is quantity times a unit price. For example, rows of 3 at
            // s_price 50 and 2 at 40 give spsums 230. With no matching rows, SUM returns one row
            // of nulls, not zeros.
            return db.Single(@"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_outindentsetsub
                                WHERE
                                    code = @code ", new
                                {
                                    code = code
                                });
        }

        /// <summary>
        /// 更新订单统计
        /// </summary>
        public void UpdateGySummany(Cloud.Public.DbBase db, Object data, string id)
        {
            // The filter is on id only; data supplies the columns to change.
            db.Update("u_outindentset", data, new { id = id });
        }

        /// <summary>
        /// 修改管易电商销售出库单的生成状态
        /// </summary>
        /// <param name="data"></param>
        public void EditGYOutindentState(Cloud.Public.DbBase db, Object data)
        {
            // data must carry isout, outsetid, outgetid, order_key and gy_code. Once outsetid
            // holds a value, the three-hour release in Sel_GYOutindentSource never resets the
            // order, even while isout stays 10.
            db.Execute("UPDATE [dbo].LZJ_GY_RetSell SET isout =@isout,[outdate]=GETDATE(),[outsetid]=@outsetid,outgetid=@outgetid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// 查询原订单
        /// </summary>
        public Cloud.Public.DbObject getOutindentset(Cloud.Public.DbBase db, string id)
        {
            return db.QueryItem("select * from u_outindentset where id=@id", new { id = id });
        }

        /// <summary>
        /// 保存明细
        /// </summary>
        public void SetOutindentsetSub(Cloud.Public.DbBase db, string id, string code)
        {
            // The first statement must run before the second. It copies the staged style rows
            // whose code is @id under @code, with new ids from func_newid. Each staged item row
            // then finds its style through b_clothing and the u_outindentstyle row just written
            // for @code, and that row's id becomes style_code. An item with no matching style row
            // is dropped by the joins.
            var sql = @"--款式明细
INSERT INTO dbo.u_outindentstyle(id,code,boxid,style_id,nums,j_cost,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,boxid,style_id,a.nums,a.j_cost,
	a.x_price,a.discount,a.s_price,a.comment
FROM dbo.u_outindentsetstyle a
WHERE a.code=@id;

--数量明细
INSERT INTO u_outindentsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code,b.id,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM u_outindentsetsub a,dbo.b_clothing c,u_outindentstyle b
WHERE a.code=@id AND b.code=@code AND a.clothing_id=c.id AND c.style_id = b.style_id;";

            // id selects the staged rows and code labels the rows being created.
            db.Execute(sql, new { id = id, code = code });
        }

    }

}
