/*
 * Turns return orders held in LZJ_GY_RetSell and LZJ_GY_RetSellSub into outbound-indent records
 * through SQL run on a DbBase that the caller passes in. Sel_GYOutindentSource claims orders by
 * setting isout to 10, and the three Get queries then return header, style and SKU rows for each
 * order_key and code pair; these fit the staging tables that the Add methods fill.
 * GetGYOutindentSummany and UpdateGySummany total the staged SKU rows onto the header,
 * SetOutindentsetSub copies staged rows into the final style and SKU tables, and
 * EditGYOutindentState writes the outcome back to the source order. Depots are matched on
 * b_depot.depotid and SKUs on B_clothing.oldclothing.
 */
using System;
using System.Linq;
using Cloud.Public;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// Has no fields; each method acts only through the DbBase argument.
    /// </summary>
    public class DAGyOutindent_SM
    {
        /// <summary>
        /// Releases rows held at isout 10 with an empty outsetid once DATEDIFF counts more than 3
        /// hour boundaries since outdate (or receive_date), then claims isout 0 orders. Claimed
        /// orders are set to 10 with outdate now and returned from #GY_RetSell.
        /// </summary>
        public System.Data.DataTable Sel_GYOutindentSource(DbBase db)
        {
            // Only the warehouse side is checked here: warehousein_code must match a depotid of
            // d_type 0 or 1, and shop_code is not tested. An order with any detail line lacking
            // sku_code is skipped. A warehouse code matching several such depots puts the order
            // into #GY_RetSell more than once.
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
                                INNER JOIN [dbo].[b_depot] B ON A.warehousein_code = B.[depotid] AND B.[d_type] IN (0, 1 )
                            WHERE
                                ISNULL(A.isout, 0) = 0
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
        /// Returns no row unless isout equals the value given; orders claimed by
        /// Sel_GYOutindentSource hold 10.
        /// </summary>
        public DbObject GetGYOutindent(DbBase db, string order_key,string gy_code, int isout)
        {
            // Both depots are joined on depotid with no d_type filter, so a claimed order whose
            // shop_code matches no depot gives no header here. sell_date is the delivery_date of a
            // BRILARO_GY_Sell row with the same order_key, or receive_date when there is none. TOP
            // 1 without ORDER BY takes any one of several such rows.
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
                            ISNULL((SELECT TOP 1 S.[delivery_date] FROM [dbo].[BRILARO_GY_Sell] S WHERE S.[order_key]=A.[order_key]),a.[receive_date]) AS sell_date,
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
                    ",new
                    {
                    order_key,gy_code,isout
                    });
        }

        public void AddGYOutindent(DbBase db, Object data)
        {
            db.Insert("u_outindentset", data);
        }

         /// <summary>
         /// One row per style. discount is amount per unit over the clothing x_price, with 0 or null
         /// x_price treated as 1, so 300 for 3 units over x_price 200 gives 0.5. s_price is amount
         /// over quantity, e.g. 300 / 3 = 100. Post_feeCheck is passed but the SQL does not read it.
         /// </summary>
         public DbArray GetGYOutindentStyle(DbBase db, string order_key, string gy_code, Int32 Post_feeCheck)
         {
             // Detail lines join on B_clothing.oldclothing, so a sku_code with no matching
             // oldclothing, or a zero or null real_in, leaves the line out. The output x_price
             // comes from b_style, while discount divides by the largest clothing x_price in the
             // style group. comment keeps at most 297 characters of the greatest note.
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
	                INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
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
        /// Stages one style row in u_outindentsetstyle for SetOutindentsetSub to copy by code.
        /// </summary>
        public void AddGYOutindentStyle(DbBase db, Object data)
        {
            db.Insert("u_outindentsetstyle", data);
        }
	
        /// <summary>
        /// One row per SKU; s_price follows the style query and discount is unit price over
        /// x_price; rows are ordered by item and SKU code so the detail lines come out in source
        /// order.
        /// </summary>
        public DbArray GetGYOutindentSku(DbBase db, string order_key, string gy_code, Int32 Post_feeCheck)
        {
            // Grouping by clothing id makes each MAX over style_id and the b_style prices a single
            // value. The casts round to six places, so 200 over 3 units gives s_price 66.666667.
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
	                        INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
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
 		/// Stages one SKU row in u_outindentsetsub, which the summary and SetOutindentsetSub read
 		/// by code.
 		/// </summary>
 		public void AddGYOutindentSub(DbBase db, Object data)
        {
            db.Insert("u_outindentsetsub", data);
        }

        /// <summary>
        /// Sums quantity and quantity-weighted prices over the staged SKU rows: 4 units at j_cost
        /// 30 give jcsums 120. An empty code still returns one row, with null sums.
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
		/// Applies data to the u_outindentset row whose id matches, through db.Update.
		/// </summary>
		public void UpdateGySummany(DbBase db, object data, string id)
		{
            db.Update("u_outindentset", data, new
            {
                id = id
            });
		}

        /// <summary>
        /// data has to carry isout, outsetid, outgetid, order_key and gy_code. A non-empty outsetid
        /// keeps the three-hour reset in Sel_GYOutindentSource from reopening the order.
        /// </summary>
        public void EditGYOutindentState(DbBase db, Object data)
        {
            db.Execute(@"UPDATE [dbo].LZJ_GY_RetSell SET isout =@isout,[outdate]=GETDATE(),[outsetid]=@outsetid,outgetid=@outgetid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// Fetches the u_outindentset row for this id.
        /// </summary>
        public DbObject getOutindentset(DbBase db, string id)
        {
            return db.QueryItem("select * from u_outindentset where id=@id", new
            {
                id
            });
        }

        /// <summary>
        /// Style rows staged under id are inserted under code first, since the SKU INSERT finds its
        /// style_code by joining the new u_outindentstyle rows on code and the clothing's style_id.
        /// SKU rows whose style has no row there are not copied, and every new row takes an id from
        /// dbo.func_newid.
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
