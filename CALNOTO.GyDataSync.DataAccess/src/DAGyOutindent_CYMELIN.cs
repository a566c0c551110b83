/*
 * Turns return orders held in LZJ_GY_RetSell and LZJ_GY_RetSellSub into outbound-indent records,
 * using plain SQL run on a DbBase that the caller passes in. Sel_GYOutindentSource claims eligible
 * orders by setting isout to 10 and returns their order_key and code pairs. GetGYOutindent,
 * GetGYOutindentStyle and GetGYOutindentSku take those pairs and return header, per-style and
 * per-SKU rows shaped for the u_outindentset staging tables that the Add methods fill.
 * GetGYOutindentSummany totals the staged SKU rows for UpdateGySummany, SetOutindentsetSub copies
 * staged rows into u_outindentstyle and u_outindentsub, and EditGYOutindentState records the
 * outcome on the source order. Depots are matched on b_depot.ec_depotid and SKUs on
 * B_clothing.clothingid.
 */
using System;
using System.Linq;
using Cloud.Public;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// Has no fields; each method works only through the DbBase it is given.
    /// </summary>
    public class DAGyOutindent_CYMELIN
    {
        /// <summary>
        /// Claims work in one batch. Rows stuck at isout 10 with no outsetid go back to 0 once
        /// DATEDIFF counts more than 3 hour boundaries since outdate, or since receive_date when
        /// outdate is null. Eligible isout 0 orders are then copied into #GY_RetSell, set to isout
        /// 10 with outdate now, and returned, so a row released by the first step can be claimed
        /// again in the same call.
        /// </summary>
        public System.Data.DataTable Sel_GYOutindentSource(DbBase db)
        {
            // An order qualifies only if its warehousein_code matches a depot of d_type 0 or 1,
            // its shop_code matches a depot of any other d_type (both by non-empty ec_depotid),
            // and none of its detail lines has a null or empty sku_code. The lock UPDATE matches
            // on both order_key and code, so only the selected orders move to 10.
            string sql = @"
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
                                A.shop_code
                            INTO #GY_RetSell
                            FROM
                                [dbo].LZJ_GY_RetSell A
                                INNER JOIN [dbo].[b_depot] B ON A.warehousein_code = B.[ec_depotid] AND B.[d_type] IN (0, 1 )
                                INNER JOIN [dbo].[b_depot] C ON A.[shop_code]=C.[ec_depotid]  AND C.[d_type] NOT IN (0,1)
                            WHERE
                                ISNULL(A.isout, 0) = 0
                                AND ISNULL(B.[ec_depotid],'') !=''
                                AND ISNULL(C.[ec_depotid],'') !=''
                                AND NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[LZJ_GY_RetSellSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.[sku_code],'') ='')
                            ORDER BY
                                A.[crdate];
            
                            --将单据状态锁定，避免生成的过程中重复下载
                            UPDATE LZJ_GY_RetSell SET isout=10,[outdate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_RetSell B WHERE B.[order_key]=LZJ_GY_RetSell.[order_key] AND B.[code]=LZJ_GY_RetSell.[code]);
                            SELECT * FROM #GY_RetSell;
            ";
            return db.QueryTable(sql);
        }

        /// <summary>
        /// Returns a header only while the order's isout equals the value given, so an order
        /// claimed by Sel_GYOutindentSource has to be read with 10. Any other state, or a depot
        /// that no longer matches, gives no row.
        /// </summary>
        public DbObject GetGYOutindent(DbBase db, string order_key,string gy_code, int isout)
        {
            // The warehouse depot (d_type 0 or 1) supplies depot_id and merchant_id, and the shop
            // depot supplies setdepot_id and setmerchant_id. set_date and get_date both come from
            // receive_date, and cr_date falls back to the current time. cr_user and cr_name are
            // null when zhx_user matches no plat_user row, and selltype, salestype and d_type are
            // fixed literals.
            return db.Single(@"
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
                            INNER JOIN [dbo].[b_depot] C ON A.warehousein_code = C.[ec_depotid]  AND C.[d_type] IN (0,1)
                            INNER JOIN [dbo].[b_depot] D ON A.shop_code = D.[ec_depotid] AND D.[d_type] NOT IN (0,1)
                            LEFT JOIN plat_user U ON A.zhx_user = U.[userid]
                        WHERE A.[order_key]=@order_key 
                            AND A.[code] = @gy_code 
                            AND ISNULL(A.isout, 0) = @isout 
                            AND ISNULL(c.[ec_depotid],'') !=''
                            AND ISNULL(d.[ec_depotid],'') !=''
                    ",new
                    {
                    order_key,gy_code,isout
                    });
        }

        /// <summary>
        /// Passes data straight to db.Insert for u_outindentset, with no checks here.
        /// </summary>
        public void AddGYOutindent(DbBase db, Object data)
        {
            db.Insert("u_outindentset", data);
        }

         /// <summary>
         /// One row per style. discount is amount per unit over the clothing x_price, with 0 or null
         /// treated as 1; s_price is amount per unit, e.g. 250 over 5 units gives 50. Post_feeCheck
         /// is not used by the SQL.
         /// </summary>
         public DbArray GetGYOutindentStyle(DbBase db, string order_key, string gy_code, Int32 Post_feeCheck)
         {
             // A detail line counts only when real_in is non-zero and its sku_code matches a
             // B_clothing.clothingid, so unmatched SKUs drop out without notice. The output
             // x_price comes from b_style, but discount divides by the largest B_clothing.x_price
             // in the style: SKUs priced 200 and 250 divide by 250. comment keeps at most 297
             // characters of the greatest note, because a SUBSTRING start of 0 sits one place
             // before the first character.
             string sql = @"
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
             return db.Query(sql, new
             {
                 order_key,
                 gy_code,
                 Post_feeCheck
             });
         }

        /// <summary>
        /// Stages one style row in u_outindentsetstyle, where SetOutindentsetSub later finds it by
        /// its code column.
        /// </summary>
        public void AddGYOutindentStyle(DbBase db, Object data)
        {
            db.Insert("u_outindentsetstyle", data);
        }
	
        /// <summary>
        /// Returns one row per B_clothing id, with the same price, discount and note rules as
        /// GetGYOutindentStyle, shaped for AddGYOutindentSub.
        /// </summary>
        public DbArray GetGYOutindentSku(DbBase db, string order_key, string gy_code, Int32 Post_feeCheck)
        {
            // Grouping by clothing id means each MAX over style_id and the b_style prices just
            // picks the single value. discount and s_price are cast to DECIMAL(18,6), so 100 over
            // 3 units gives s_price 33.333333. Rows sort by the greatest item_code, then sku_code,
            // of each group.
            string sql = @"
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
            return db.Query(sql, new
            {
                order_key,
                gy_code,
                Post_feeCheck
            });
        }

 		/// <summary>
 		/// Stages one SKU row in u_outindentsetsub, where GetGYOutindentSummany and
 		/// SetOutindentsetSub find it by code.
 		/// </summary>
 		public void AddGYOutindentSub(DbBase db, Object data)
        {
            db.Insert("u_outindentsetsub", data);
        }

        /// <summary>
        /// Totals the staged SKU rows for one code: the quantity, plus the quantity times s_price,
        /// j_cost, x_price and j_price. For 3 units at s_price 100 and 2 at 50, znums is 5 and
        /// spsums is 400. With no matching rows the query still returns one row, with every sum
        /// null.
        /// </summary>
        public DbObject GetGYOutindentSummany(DbBase db, string code)
		{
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
                code
            });
        }

		/// <summary>
		/// Writes data's values onto the u_outindentset row with this id through db.Update.
		/// </summary>
		public void UpdateGySummany(DbBase db, object data, string id)
		{
            db.Update("u_outindentset", data, new
            {
                id = id
            });
		}

        /// <summary>
        /// data must supply isout, outsetid, outgetid, order_key and gy_code, and outdate is set to
        /// now. Once outsetid is non-empty, the stale-lock reset in Sel_GYOutindentSource no longer
        /// returns the order to isout 0.
        /// </summary>
        public void EditGYOutindentState(DbBase db, Object data)
        {
            db.Execute(@"UPDATE [dbo].LZJ_GY_RetSell SET isout =@isout,[outdate]=GETDATE(),[outsetid]=@outsetid,outgetid=@outgetid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// Reads the u_outindentset row with this id as a DbObject.
        /// </summary>
        public DbObject getOutindentset(DbBase db, string id)
        {
            return db.QueryItem("select * from u_outindentset where id=@id", new
            {
                id
            });
        }

        /// <summary>
        /// Copies staged rows whose code equals id into the final tables under code, giving each a
        /// fresh id from dbo.func_newid. Style rows are inserted first because the second INSERT
        /// looks them up in u_outindentstyle by code and style_id to fill style_code. A SKU row
        /// whose clothing style has no such row is not copied, and j_price is left out of the style
        /// copy.
        /// </summary>
        public void SetOutindentsetSub(DbBase db, string id, string code)
        {
            string sql = @"--款式明细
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
            db.Execute(sql, new
            {
                id,code
            });
        }

    }
}
