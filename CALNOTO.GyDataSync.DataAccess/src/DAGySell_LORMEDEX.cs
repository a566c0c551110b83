/*
 * Copies staged shipment orders from LZJ_GY_Sell and LZJ_GY_SellSub into local sell documents
 * (u_sell, u_sellstyle, u_sellsub), and into a parallel u_msell set built from the same staged
 * rows. Sel_GYSellSource claims pending orders by setting issell to 10. For each order, a header
 * query feeds an insert, style and SKU aggregations feed the line inserts, and a summary over the
 * inserted SKU lines updates the header. The summaries read rows already written, so they only
 * give totals after the line inserts. ExistsMove and the GetMove queries compare sold quantities
 * with stock at the sell warehouse, and the Edit methods write state back to the staged order.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Data;
using System.Linq;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// Holds no state. Every method works on the DbBase, DbFactory or DbLabel passed in, and no
    /// method opens or commits anything itself.
    /// </summary>
    public class DAGySell_LORMEDEX
    {
        /// <summary>
        /// 获取管易发货单据
        /// </summary>
        public DataTable Sel_GYSellSource(DbBase db)
        {
            // The batch runs in order: drop any leftover temp table, release stale claims, pick
            // pending orders, claim them, and return them. Running the release first lets rows
            // freed by it be picked in the same run. DATEDIFF(HOUR) counts hour boundaries, so a
            // row claimed at 08:00 is still held at 11:59 (3) and is released at 12:00 (4). Inside
            // NOT EXISTS the alias C names LZJ_GY_SellSub, not the shop depot. So an order is
            // picked only when none of its lines has a blank sku_code. Orders whose warehouse or
            // shop code matches no b_depot row are left out.
            var sql = $@"
			                IF OBJECT_ID('tempdb..#GY_Sell')<>0 drop table #GY_Sell;

                            --将超过3个小时[正在生成中]的单据状态恢复成未生成状态
                            UPDATE [dbo].[LZJ_GY_Sell] SET [issell]=0 
                            WHERE ISNULL(issell, 0)=10 
                            AND ISNULL([sellid],'')=''
                            AND DATEDIFF(HOUR,ISNULL([selldate],[delivery_date]),GETDATE())>3 ;

			                --生成发货单
                            SELECT
				                a.[order_key],
                                A.code ,
                                A.warehouse_code ,
                                A.shop_code,
                                (CASE WHEN B.[d_type] IN (0,1) THEN (CASE WHEN ISNULL( B.st_bank_account,'') !='' THEN '唯品发货' ELSE '总仓发货' END) ELSE '店铺发货' END ) AS SellDepot,
                                (CASE WHEN B.[d_type] NOT IN (0,1) THEN (CASE WHEN B.[parentid]=C.[parentid] THEN '同区调拨' ELSE '跨区调拨' END)  ELSE '' END) AS MoveType                               
                            INTO #GY_Sell
                            FROM
                                [dbo].LZJ_GY_Sell A
                                INNER JOIN [dbo].[b_depot] B ON A.[warehouse_code] = B.[depotid] 
                                INNER JOIN [dbo].[b_depot] C ON A.[shop_code]=C.[depotid]
                            WHERE
                                ISNULL(A.issell, 0) = 0
                                AND NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[LZJ_GY_SellSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.sku_code,'') ='' )
                            ORDER BY
                                A.[crdate];
                
                            --将单据状态锁定，避免生成的过程中重复下载
                            UPDATE LZJ_GY_Sell SET issell=10,[selldate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_Sell B WHERE B.[order_key]=LZJ_GY_Sell.[order_key] AND B.[code]=LZJ_GY_Sell.[code]);
                            SELECT * FROM #GY_Sell ";
            // The rows come from #GY_Sell after the claim step. The selldate written by that claim
            // is what the three-hour release measures on a later run, unless a sellid has been
            // stored by then.
            return db.QueryTable(sql);
        }

        /// <summary>
        /// Reads the u_sell header fields for one staged order, matched on order_key, code and
        /// issell. A NULL issell counts as 0, so the row matches only if it is still in the state
        /// the caller passes.
        /// </summary>
        public DbObject GetGySell(DbBase db, string order_key, string gy_code, int issell)
        {
            // The warehouse depot (C) supplies setdepot_id and setmerchant_id, and the shop depot
            // (D) supplies depot_id and merchant_id. The dates fall back to the current time when
            // delivery_date is NULL, but backdate stays NULL then, because NULL+30 is NULL.
            // Otherwise it is 30 days after delivery. cr_user and cr_name come through a LEFT JOIN
            // and are NULL when zhx_user matches no plat_user. For a shop whose s_name contains
            // '唯品' and a platform_code holding '@@', selltype is the last 10 characters of
            // platform_code.
            return db.Single(@"
                        SELECT
							--@sellid AS id,
							--0 AS states,
							--@newcode AS code,
							A.CODE AS bill,
							--NULL AS cz_id,

							--NULL AS  [cz_code] ,
							--NULL AS [type_id] ,
							--C.D_TYPE AS [d_type] ,
                            0 AS d_type,
							C.merchant_id AS [setmerchant_id] ,
							C.ID AS [setdepot_id] ,
							
							D.ID AS   [depot_id] ,
							D.merchant_id AS [merchant_id] ,
							ISNULL(A.[delivery_date],GETDATE()) AS [set_date] ,
							ISNULL(A.[delivery_date],GETDATE()) AS [get_date] ,
							--0 AS [znums] ,
          
							--0 AS  [spsums] ,
							--0 AS  [xpsums] ,
							--0 AS  [jcsums] ,
							--0 AS  [jpsums] ,
							--GETDATE() AS [crdate] ,

							A.platform_code AS  [comment] ,--平台单号
							--0 AS [chk_sure] ,
							--NULL AS [chk_date] ,
							--NULL AS [chk_user] ,
							--NULL AS [chk_name] ,
							
							--NULL AS [chk_comment] ,
							--0 AS [sure] ,
							--NULL AS [sure_date] ,
							--NULL AS [sure_user] ,
							--NULL AS [sure_name] ,
							
							ISNULL(A.[delivery_date],GETDATE()) AS   [cr_date] ,
							U.userid AS [cr_user] ,
							U.username AS [cr_name] ,
							--NULL AS [sure_comment] ,
							--NULL AS [update_name] ,
							
							--NULL AS [update_date] ,
							--NULL AS [backrate] ,
							A.[delivery_date]+30 AS backdate,

							--(CASE WHEN CHARINDEX('唯品',D.[s_name])>0 
							--	  THEN SUBSTRING(A.[platform_code],CHARINDEX('@@',A.[platform_code])+2,12)
							 --     ELSE '管易电商发货' END) AS selltype,

                            (CASE WHEN CHARINDEX('唯品',D.[s_name])>0 
								  THEN (CASE WHEN CHARINDEX('@@',A.[platform_code])>0 THEN RIGHT(A.[platform_code],10) ELSE '管易唯品发货' END)
								  --SUBSTRING([platform_code],CHARINDEX('@@',A.[platform_code])+2,12)
							      ELSE '管易电商发货' END) AS selltype,

                            '管易销售' AS salestype

							--0 AS [byref],
							
							--0 AS [refnums] ,
							--0 AS [refstates] ,
							--0 AS [reftype] ,
							--NULL AS [getcr_date] ,
							--NULL AS [getcr_name] ,

							--0 AS [getchk_sure] ,
							--NULL AS [getchk_date] ,
							--NULL AS [getchk_user] ,
							--NULL AS [getchk_name] ,
							--NULL AS [getchk_comment] ,
							
							--0 AS [get_sure] ,
							--NULL AS [getsure_date] ,
							--NULL AS [getsure_user] ,
							--NULL AS [getsure_name] ,
							--NULL AS [getsure_comment] ,
							
							--0 AS [getref] ,
							--0 AS [getstates] ,
							--NULL AS [comment1] ,
							--NULL AS [bypick] ,
							--NULL AS [pick_states] ,
							
							--NULL AS [pick_name] ,
							--NULL AS [pick_date] ,
							--NULL AS [pick_comment] ,
							--NULL AS [cybill_id] ,
							--NULL AS [cybill_code] ,

							--NULL AS [wms_states] ,
							--NULL AS  [salestype]
						FROM
							[dbo].LZJ_GY_Sell A
							INNER JOIN [dbo].[b_depot] C ON A.[warehouse_code]=C.[depotid]
							INNER JOIN [dbo].[b_depot] D ON A.shop_code=D.[depotid]
							LEFT JOIN plat_user U ON A.zhx_user=U.[userid]
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ", new { order_key, gy_code, issell });
        }

        /// <summary>
        /// 添加销售订单
        /// </summary>
        public void AddGySell(DbBase db, object data)
        {
            // The id in this row is what u_sellsub.code later refers to. ExistsMove and the
            // GetMove queries join on t1.id = t2.code.
            db.Insert("u_sell", data);
        }

        /// <summary>
        /// 取得管易销售详情[按款式]
        /// </summary>
        public DbArray GetGySellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Groups the staged lines by style through the clothing table. Lines whose sku_code
            // has no B_clothing row, or whose style has no b_style row, drop out. s_price is (sum
            // of amount_after, plus sum of post_fee when Post_feeCheck > 0) divided by total qty.
            // For example, amounts of 180 and 120, post_fee of 10, qty 3 and flag 1 give 310/3 =
            // 103.333333. discount divides s_price by the clothing x_price, with 0 or NULL read as
            // 1, while the x_price column itself comes from b_style. So x_price 200 gives a
            // discount of 0.516667. SUBSTRING from 0 with length 298 keeps the first 297
            // characters of the largest memo.
            var sql = $@"
				SELECT
					--dbo.func_id() AS id,
					--@sellid AS code,--发货单主表单据编号
					'00001' AS boxid,
					D.style_id,--款式ID
					SUM(b.[qty]) AS nums,
					
					MAX(ISNULL(E.[J_cost],0)) AS j_cost,
					MAX(ISNULL(E.[J_price],0)) AS j_price,
					MAX(ISNULL(E.[x_price],0)) AS x_price,
					CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
					CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
					
					SUBSTRING(MAX(B.memo),0,298) AS comment
				FROM
					[dbo].LZJ_GY_Sell A
					INNER JOIN [dbo].[LZJ_GY_SellSub] B ON A.[order_key] = B.[order_key]
					--INNER JOIN [dbo].[LZJ_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]
					INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
					INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";
            // Post_feeCheck only switches shipping fees in or out. Any value above 0 adds post_fee
            // into s_price and discount.
            return db.Query(sql, new { order_key, gy_code, Post_feeCheck });
        }

        /// <summary>
        /// 添加销售订单详情[款式]
        /// </summary>
        public void AddGySellStyle(DbBase db, object data)
        {
            // Writes one style row. Its columns are whatever the caller's data object carries,
            // such as the fields from GetGySellStyle.
            db.Insert("u_sellstyle", data);
        }

        /// <summary>
        /// 取得管易销售详情[按sku]
        /// </summary>
        public DbArray GetGySellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Uses the same price and discount rule as GetGySellStyle, but groups by clothing id.
            // One row is produced per SKU, with its qty summed across staged lines.
            // MAX(D.style_id) only carries the single style of that clothing row through the
            // grouping. Rows sort by staged item_code and then sku_code, not by clothing id.
            var sql = $@"
                        SELECT
							--dbo.func_id() AS id,
							--@sellid AS code,--发货单主表单据编号
							--MAX(F.[id]) AS style_code,--发货款式表单据编号
							D.[id] AS clothing_id,
                            MAX(D.style_id) AS style_id,
							SUM(b.[qty]) AS nums,

							MAX(ISNULL(E.[J_cost],0)) AS j_cost,
							MAX(ISNULL(E.[J_price],0)) AS j_price,
							MAX(ISNULL(E.[x_price],0)) AS x_price,
							CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
							
							CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
							SUBSTRING(MAX(B.memo),0,298) AS comment
						FROM
							[dbo].LZJ_GY_Sell A
							INNER JOIN [dbo].[LZJ_GY_SellSub] B ON A.[order_key] = B.[order_key]
							--INNER JOIN [dbo].[LZJ_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]
							INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
							INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
							--LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code]);
                ";
            // Returns one row per clothing id found in the order. SKUs without a B_clothing or
            // b_style match do not appear.
            return db.Query(sql, new { order_key, gy_code, Post_feeCheck });
        }

        /// <summary>
        /// 添加销售订单详情[SKU]
        /// </summary>
        public void AddGySellSub(DbBase db, object data)
        {
            // The rows written here are the input for GetGySellSummany. They are also read, by
            // code, clothing_id and nums, in ExistsMove and the GetMove queries.
            db.Insert("u_sellsub", data);
        }

        /// <summary>
        /// 取得汇总
        /// </summary>
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Totals quantity and quantity times each price across the u_sellsub rows of one
            // header. For example, lines (nums 2, s_price 100) and (nums 1, s_price 50) give znums
            // 3 and spsums 250. With no lines, the query still returns one row, and every SUM in
            // it is NULL.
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
                                    code = @code ", new { code });
        }

        /// <summary>
        /// 更新汇总
        /// </summary>
        public void UpdateGySummany(DbBase db, object data, string id)
        {
            // Updates the u_sell row whose id equals the id argument, so the header must already
            // exist from AddGySell.
            db.Update("u_sell", data, new { id });
        }

        /// <summary>
        /// 获取管易销售明细（序列号）
        /// </summary>
        public DbArray GetGySellSubUnique(DbBase db, string order_key)
        {
            // Lists the unique codes of an order as tmid, filtered by order_key alone, with no
            // staged code. The clothing join is a LEFT JOIN, so a code whose sku_code matches no
            // b_clothing row still appears, with NULL clothingid and clothing_id. Rows come back
            // in unique_code order.
            var sql = $@"
                        SELECT
                            --A.item_code ,
                            --A.sku_code ,
                            A.unique_code  AS tmid,
                            B.[clothingid],
                            B.[id] AS clothing_id,
                            A.qty AS nums
                        FROM
                            [LZJ_GY_SellSubUnique] A
                            LEFT JOIN [dbo].[b_clothing] B ON A.[sku_code]=B.[clothingid]
                        WHERE 
	                        A.[order_key]=@order_key
                        ORDER BY A.[unique_code]
                ";
            return db.Query(sql, new { order_key });
        }

        /// <summary>
        /// 插入销售条码绑定明细
        /// </summary>
        public void AddGySellSubFormlist(DbLabel db, object data)
        {
            // Goes through a DbLabel, not the DbBase used for the sell tables. So these rows are
            // written through a different database object than the sell document.
            db.Insert("tm_formlist", data);
        }


        /// <summary>
        /// 回写管易销售单【生成本地发货资料后状态要同步更改】
        /// </summary>
        public void EditGySellState(DbBase db, object data)
        {
            // The data object must carry ISSell, sellid, order_key and gy_code. Storing a
            // non-empty sellid also takes the row out of the three-hour release in
            // Sel_GYSellSource, which only resets rows whose sellid is blank.
            db.Execute(@"UPDATE [dbo].LZJ_GY_Sell SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// 判断是否把吊牌中心的仓库作为销售仓库
        /// </summary>
        public bool ExistsSetdepotBankName(DbFactory db, string id)
        {
            // Returns true only when the depot with this id has a non-blank st_bank_name. That
            // name is what the GetMove queries match against b_depot.depotid to find the depot
            // stock comes from.
            var sql = $@"SELECT TOP 1 1 FROM [dbo].[b_depot] A WHERE A.ID=@id AND ISNULL(A.st_bank_name,'')!='' ";
            return db.ExistsSql(sql, new { id });
        }

        /// <summary>
        /// 检查有无调拨
        /// </summary>
        public bool ExistsMove(DbFactory db, string u_sell_id)
        {
            // Returns true when at least one SKU line of the header needs more than the sell
            // warehouse holds. Stock is read from view_b_stock, and a missing row counts as 0. For
            // example, nums 5 against k_num 2 matches, and so does nums 5 with no stock row.
            // Unlike the GetMoveSell queries, this check doesn't need st_bank_name to resolve to a
            // depot. So it can return true while they return no rows.
            string sql = $@"SELECT TOP 1 1
                            FROM
                                u_sell t1
                                INNER JOIN u_sellsub t2 ON t1.id = t2.code
                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] 
                            WHERE
                                1 = 1 
                                AND t1.[id]=@u_sell_id
                                AND ISNULL(C.[k_num],0)<T2.[nums] ";
            // ExistsSql receives only the u_sell id, and all of the stock comparison is done in
            // the SQL above.
            return db.ExistsSql(sql, new { u_sell_id });
        }

        /// <summary>
        /// 取得调拨表头
        /// </summary>
        public DbObject GetMoveSellMain(DbFactory db, string u_sell_id)
        {
            // Builds the transfer header from the sell header. The sell warehouse (B) becomes
            // depot_id and merchant_id. The depot whose depotid equals B.st_bank_name (C) becomes
            // setdepot_id and setmerchant_id. C is LEFT JOINed, so those two columns are NULL when
            // st_bank_name is blank or unmatched. code, cz_id, bill, selltype, salestype and
            // set_date are copied from u_sell.
            string sql = $@"SELECT
	                            a.[code],
	                            a.[cz_id],
                                A.[bill],
                                A.selltype,
                                A.salestype,
                                C.[merchant_id] AS setmerchant_id,
                                C.ID AS setdepot_id,
                                B.ID AS depot_id,
                                B.[merchant_id],
                                A.set_date
                            FROM
                                [dbo].[u_sell] A
                                INNER JOIN [dbo].[b_depot] B ON A.[setdepot_id] = B.[id]
                                LEFT JOIN [dbo].[b_depot] C ON B.[st_bank_name]=C.[depotid]
                            WHERE A.id=@u_sell_id ";
            // Returns at most the single header row for this id, since the query filters on
            // u_sell.id.
            return db.QueryItem(sql, new { u_sell_id });
        }

        /// <summary>
        /// 取得调拨内容[按款式]
        /// </summary>
        public DbArray GetMoveSellStyle(DbFactory db, string u_sell_id)
        {
            // Only lines whose stock falls short are included. Rows drop out if st_bank_name
            // matches no depot. dbnum is the quantity to move, summed per line. Where a line's
            // stock is above 0, it is sell minus stock: selling 5 with 2 in stock moves 3. Otherwise
            // the line's full sell quantity moves.
            string sql = $@"SELECT
	                            --'00001' AS boxid,
                                F.[style_id],
                                SUM(ISNULL(T2.[nums],0)) as sell_nums,
                                SUM(ISNULL(C.[k_num],0)) as stock_nums,
                                SUM(CASE WHEN ISNULL(C.[k_num],0)>0 THEN ISNULL(T2.[nums],0)-ISNULL(C.[k_num],0) ELSE ISNULL(T2.[nums],0) END) AS dbnum,
                                MAX(T2.j_cost) AS j_cost,
                                MAX(T2.j_price) AS j_price,
                                MAX(T2.x_price) AS x_price,
                                MAX(T2.s_price) AS s_price,
                                MAX(T2.discount) AS discount
                            FROM
                                u_sell t1
                                INNER JOIN u_sellsub t2 ON t1.id = t2.code
                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] 
                                INNER JOIN [dbo].[b_depot] D ON T1.[setdepot_id]=D.[id]
                                INNER JOIN [dbo].[b_depot] E ON D.[st_bank_name]=E.[depotid]
                                INNER JOIN [dbo].[B_clothing] F ON T2.[clothing_id]=F.ID
	                            INNER JOIN [dbo].[b_style] G ON F.[style_id]=G.[id]
                            WHERE
                                1 = 1 
                                AND t1.id =@u_sell_id
                                AND ISNULL(C.[k_num],0)<T2.[nums]
                            GROUP BY F.[style_id]
                            ORDER BY F.[style_id] ";
            // The price columns are MAX over the style's short lines. If those SKUs carry
            // different s_price or discount values, the highest is reported for the style.
            return db.Query(sql, new { u_sell_id });
        }

        /// <summary>
        /// 取得调拨内容[按SKU]
        /// </summary>
        public DbArray GetMoveSellSku(DbFactory db, string u_sell_id)
        {
            // Gives the per-SKU version of GetMoveSellStyle, with the same shortfall filter and
            // dbnum rule, and no grouping. setdepot_id and depotid belong to the depot named by
            // st_bank_name, and getdepot_id is the sell warehouse. Stock at or below 0 moves the
            // whole line. For example, nums 4 with k_num -1 gives dbnum 4, not 5. Rows sort by the
            // clothing code.
            string sql = $@"SELECT
	                            E.[depotid],
	                            E.ID AS setdepot_id,
                                t1.setdepot_id AS getdepot_id,
                                F.[style_id],
                                t2.clothing_id,
                                ISNULL(T2.[nums],0) AS sell_nums,
                                ISNULL(C.[k_num],0) AS stock_nums,
                                (CASE WHEN ISNULL(C.[k_num],0)>0 THEN ISNULL(T2.[nums],0)-ISNULL(C.[k_num],0) ELSE ISNULL(T2.[nums],0) END) AS dbnum,
                                T2.j_cost,
                                T2.j_price,
                                T2.x_price,
                                T2.s_price,
                                T2.discount
                            FROM
                                u_sell t1
                                INNER JOIN u_sellsub t2 ON t1.id = t2.code
                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] 
                                INNER JOIN [dbo].[b_depot] D ON T1.[setdepot_id]=D.[id]
                                INNER JOIN [dbo].[b_depot] E ON D.[st_bank_name]=E.[depotid]
                                INNER JOIN [dbo].[B_clothing] F ON T2.[clothing_id]=F.ID
                            WHERE
                                1 = 1 
                                AND t1.id =@u_sell_id
                                AND ISNULL(C.[k_num],0)<T2.[nums]
                            ORDER BY f.[clothingid]
                            ";
            // Each row is one u_sellsub line that needs a transfer, so one SKU can appear more
            // than once if the header holds several lines for it.
            return db.Query(sql, new { u_sell_id });
        }

        /// <summary>
        /// 获取汇总
        /// </summary>
        public DbObject GetMoveSummany(DbBase db, string id)
        {
            // Uses the same totals as GetGySellSummany, but over u_movesub rows whose code equals
            // the transfer id. No rows gives a single row of NULLs.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ", new { id });
        }

        /// <summary>
        /// 更新汇总
        /// </summary>
        public void UpdateMoveSummany(DbBase db, object data, string code)
        {
            // The argument named code is matched against the id column of u_move.
            db.Update("u_move", data, new { id = code });
        }

        /// <summary>
        /// 回写管易销售单【生成本地发货&amp;调拨资料后状态要同步更改】
        /// </summary>
        public void EditGyMoveSellState(DbBase db, object data)
        {
            // Writes the sell and transfer results in one statement, and both dates get the
            // current time. The data object must carry ISSell, sellid, ismove, moveid, order_key
            // and gy_code.
            var sql = $@"
                        UPDATE
                            [dbo].LZJ_GY_Sell
                        SET
                            issell = @ISSell ,
                            [selldate] = GETDATE() ,
                            [sellid] = @sellid ,
                            ismove = @ismove,
                            movedate= GETDATE() ,
                            moveid = @moveid
                        WHERE
                            [order_key] = @order_key AND [code] = @gy_code 
                        ";
            // Execute binds the data object to the @ parameters above, so a missing property
            // leaves its parameter unbound.
            db.Execute(sql, data);
        }


        /// <summary>
        /// 将需要调拨的点货单号写入到发货单表头
        /// </summary>
        public void EditSell_CZ(DbBase db, object data)
        {
            // Sets cz_code and appends @comment to the existing comment, keeping the first 498
            // characters, since SUBSTRING from 0 returns one fewer than the length given. When the
            // stored comment is NULL, the concatenation is NULL under the default
            // CONCAT_NULL_YIELDS_NULL setting, so the column stays NULL.
            var sql = $@"
                        UPDATE
                            [dbo].[u_sell]
                        SET
                            cz_code = @cz_code,
                            comment = SUBSTRING(comment+@comment,0,499)
                        WHERE
                            [id] = @id
                        ";
            // Only the u_sell row whose id matches is changed. The staged order is not touched
            // here.
            db.Execute(sql, data);
        }


        /// <summary>
        /// 根据具体的单据编号作为唯一键取得管易退货单信息
        /// </summary>
        public DbObject GetGyMSell(DbBase db, string order_key, string gy_code, int issell)
        {
            // The same header shape as GetGySell, for returns. Here selltype takes 12 characters
            // starting just after '@@' in platform_code, or '管易唯品发货' when '@@' is absent.
            return db.Single(@"
                        SELECT
							--@sellid AS id,
							--0 AS states,
							--@newcode AS code,
							A.CODE AS bill,
							--NULL AS cz_id,

							--NULL AS  [cz_code] ,
							--NULL AS [type_id] ,
							--C.D_TYPE AS [d_type] ,
                            0 AS d_type,
							C.merchant_id AS [setmerchant_id] ,
							C.ID AS [setdepot_id] ,
							
							D.ID AS   [depot_id] ,
							D.merchant_id AS [merchant_id] ,
							ISNULL(A.[delivery_date],GETDATE()) AS [set_date] ,
							ISNULL(A.[delivery_date],GETDATE()) AS [get_date] ,
							--0 AS [znums] ,
          
							--0 AS  [spsums] ,
							--0 AS  [xpsums] ,
							--0 AS  [jcsums] ,
							--0 AS  [jpsums] ,
							--GETDATE() AS [crdate] ,

							A.platform_code AS  [comment] ,--平台单号
							--0 AS [chk_sure] ,
							--NULL AS [chk_date] ,
							--NULL AS [chk_user] ,
							--NULL AS [chk_name] ,
							
							--NULL AS [chk_comment] ,
							--0 AS [sure] ,
							--NULL AS [sure_date] ,
							--NULL AS [sure_user] ,
							--NULL AS [sure_name] ,
							
							ISNULL(A.[delivery_date],GETDATE()) AS   [cr_date] ,
							U.userid AS [cr_user] ,
							U.username AS [cr_name] ,
							--NULL AS [sure_comment] ,
							--NULL AS [update_name] ,
							
							--NULL AS [update_date] ,
							--NULL AS [backrate] ,
							A.[delivery_date]+30 AS backdate,
							(CASE WHEN CHARINDEX('唯品',D.[s_name])>0 
								  THEN (CASE WHEN CHARINDEX('@@',A.[platform_code])>0 THEN SUBSTRING(A.[platform_code],CHARINDEX('@@',A.[platform_code])+2,12) ELSE '管易唯品发货' END)
							      ELSE '管易电商发货' END) AS selltype,

                            '管易销售' AS salestype

							--0 AS [byref],
							
							--0 AS [refnums] ,
							--0 AS [refstates] ,
							--0 AS [reftype] ,
							--NULL AS [getcr_date] ,
							--NULL AS [getcr_name] ,

							--0 AS [getchk_sure] ,
							--NULL AS [getchk_date] ,
							--NULL AS [getchk_user] ,
							--NULL AS [getchk_name] ,
							--NULL AS [getchk_comment] ,
							
							--0 AS [get_sure] ,
							--NULL AS [getsure_date] ,
							--NULL AS [getsure_user] ,
							--NULL AS [getsure_name] ,
							--NULL AS [getsure_comment] ,
							
							--0 AS [getref] ,
							--0 AS [getstates] ,
							--NULL AS [comment1] ,
							--NULL AS [bypick] ,
							--NULL AS [pick_states] ,
							
							--NULL AS [pick_name] ,
							--NULL AS [pick_date] ,
							--NULL AS [pick_comment] ,
							--NULL AS [cybill_id] ,
							--NULL AS [cybill_code] ,

							--NULL AS [wms_states] ,
							--NULL AS  [salestype]
						FROM
							[dbo].LZJ_GY_Sell A
							INNER JOIN [dbo].[b_depot] C ON A.[warehouse_code]=C.[depotid]
							INNER JOIN [dbo].[b_depot] D ON A.shop_code=D.[depotid]
							LEFT JOIN plat_user U ON A.zhx_user=U.[userid]
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ", new { order_key, gy_code, issell });
        }

        /// <summary>
        /// 增加管易退货资料
        /// </summary>
        public void AddGyMSell(DbBase db, object data)
        {
            // This is the u_msell header that GetGyMSellSummany and UpdateGyMSellSummany work on,
            // keyed by the id given in data.
            db.Insert("u_msell", data);
        }

        /// <summary>
        /// 取得管易退货资料详情[按款式]
        /// </summary>
        public DbArray GetGyMSellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Uses the same style grouping and price rule as GetGySellStyle, including the
            // 297-character memo cut. The rows feed u_msellstyle instead of u_sellstyle.
            var sql = $@"
				SELECT
					--dbo.func_id() AS id,
					--@sellid AS code,--发货单主表单据编号
					'00001' AS boxid,
					D.style_id,--款式ID
					SUM(b.[qty]) AS nums,
					
					MAX(ISNULL(E.[J_cost],0)) AS j_cost,
					MAX(ISNULL(E.[J_price],0)) AS j_price,
					MAX(ISNULL(E.[x_price],0)) AS x_price,
					CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
					CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
					
                    --MAX(ISNULL(E.[x_price],0)) AS get_x_price,
					--CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS get_discount,
					--CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS get_s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
					SUBSTRING(MAX(B.memo),0,298) AS comment
				FROM
					[dbo].LZJ_GY_Sell A
					INNER JOIN [dbo].[LZJ_GY_SellSub] B ON A.[order_key] = B.[order_key]
					--INNER JOIN [dbo].[LZJ_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]
					INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
					INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";
            // Post_feeCheck above 0 adds shipping fees into s_price and discount, as in the sell
            // queries.
            return db.Query(sql, new { order_key, gy_code, Post_feeCheck });
        }

        /// <summary>
        /// 添加退货资料详情[款式]
        /// </summary>
        public void AddGyMSellStyle(DbBase db, object data)
        {
            // Writes one style row for the u_msell header, with columns from the caller's data
            // object.
            db.Insert("u_msellstyle", data);
        }

        /// <summary>
        /// 取得管易退货详情[按sku]
        /// </summary>
        public DbArray GetGyMSellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Uses the same per-SKU aggregation as GetGySellSku, one row per clothing id sorted by
            // staged item_code and sku_code. The rows feed u_msellsub.
            var sql = $@"
                        SELECT
							--dbo.func_id() AS id,
							--@sellid AS code,--发货单主表单据编号
							--MAX(F.[id]) AS style_code,--发货款式表单据编号
							D.[id] AS clothing_id,
                            MAX(D.style_id) AS style_id,
							SUM(b.[qty]) AS nums,

							MAX(ISNULL(E.[J_cost],0)) AS j_cost,
							MAX(ISNULL(E.[J_price],0)) AS j_price,
							MAX(ISNULL(E.[x_price],0)) AS x_price,
							CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
							
							CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
							SUBSTRING(MAX(B.memo),0,298) AS comment
						FROM
							[dbo].LZJ_GY_Sell A
							INNER JOIN [dbo].[LZJ_GY_SellSub] B ON A.[order_key] = B.[order_key]
							--INNER JOIN [dbo].[LZJ_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]
							INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
							INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
							--LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code]);
                ";
            // SKUs without a B_clothing or b_style match drop out here too, so their quantities
            // are missing from the later totals.
            return db.Query(sql, new { order_key, gy_code, Post_feeCheck });
        }

        /// <summary>
        /// 添加退货资料详情[SKU]
        /// </summary>
        public void AddGyMSellSub(DbBase db, object data)
        {
            // These rows are what GetGyMSellSummany totals, so they must be inserted before that
            // call.
            db.Insert("u_msellsub", data);
        }

        /// <summary>
        /// 获取管易退货明细汇总
        /// </summary>
        public DbObject GetGyMSellSummany(DbBase db, string code)
        {
            // Uses the same totals as GetGySellSummany, but over u_msellsub rows for one header.
            // With no lines, a single row of NULLs comes back.
            return db.Single(@"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_msellsub
                                WHERE
                                    code = @code ", new { code });
        }

        /// <summary>
        /// 更新管易退货资料汇总
        /// </summary>
        public void UpdateGyMSellSummany(DbBase db, object data, string id)
        {
            // Updates the u_msell row whose id matches, so AddGyMSell must have run first.
            db.Update("u_msell", data, new { id });
        }


        /// <summary>
        /// 回写管易销售单
        /// </summary>
        public void EditGyMSellState(DbBase db, object data)
        {
            // Uses the same statement as EditGyMoveSellState, so the data object must also carry
            // ismove and moveid. Both selldate and movedate are set to the current time.
            var sql = $@"
                        UPDATE
                            [dbo].LZJ_GY_Sell
                        SET
                            issell = @ISSell ,
                            [selldate] = GETDATE() ,
                            [sellid] = @sellid ,
                            ismove = @ismove,
                            movedate= GETDATE() ,
                            moveid = @moveid
                        WHERE
                            [order_key] = @order_key AND [code] = @gy_code 
                        ";
            // Only the staged row matching both order_key and gy_code is updated. Other rows that
            // share the order_key keep their state.
            db.Execute(sql, data);
        }
    }
}
