/*
 * Turns staged sell orders held in LZJ_GY_Sell and LZJ_GY_SellSub into local sell documents, then
 * reads back the lines that need a stock move. Sel_GYSellSource picks ready orders and locks them.
 * The Get methods read one order shaped as a header, style rows and sku rows, and the Add methods
 * insert those shapes into u_sell, u_sellstyle and u_sellsub. GetGySellSummany and UpdateGySummany
 * then total the inserted lines onto the header, and the Edit methods write the outcome back to
 * the staging row. The move methods start from an inserted u_sell id and list every line whose
 * stock at the sending depot is below the sold quantity. No method opens a transaction itself, so
 * any grouping of these writes is left to the caller.
 */
namespace CALNOTO.GyDataSync.DataAccess
{
    using Cloud.Public;
    using System;
    using System.Data;

    /// <summary>
    /// Holds no fields, so all state lives in the database and one instance can serve any number of
    /// calls.
    /// </summary>
    public class DAGySell
    {
        /// <summary>
        /// 获取管易销售油单来源
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DataTable Sel_GYSellSource(DbBase db)
        {
            // The batch runs in a fixed order. Rows left at issell=10 for more than 3 hours after
            // the lock (selldate) with no sellid go back to 0 first, so the same pass can pick them up
            // again. Orders then qualify only at issell=0, and only when every LZJ_GY_SellSub line
            // has a sku_code. They are locked to 10 before being returned, so a second download
            // never sees them at 0.
            string select_sql = @"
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
                                A.shop_code
                            INTO #GY_Sell
                            FROM
                                [dbo].LZJ_GY_Sell A
                                INNER JOIN [dbo].[b_depot] B ON A.[warehouse_code] = B.[depotid] AND B.[d_type] IN (0, 1 )
                            WHERE
                                ISNULL(A.issell, 0) = 0
                                AND NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[LZJ_GY_SellSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.sku_code,'') ='' )
                            ORDER BY
                                A.[crdate];
                
                            --将单据状态锁定，避免生成的过程中重复下载
                            UPDATE LZJ_GY_Sell SET issell=10,[selldate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_Sell B WHERE B.[order_key]=LZJ_GY_Sell.[order_key] AND B.[code]=LZJ_GY_Sell.[code]);
                            SELECT * FROM #GY_Sell ";

            // The returned rows are already locked at issell=10. A caller that fails on one of
            // them leaves it at 10 until the next call more than 3 hours after the lock
            // resets it.
            return db.QueryTable(select_sql);

        }


        /// <summary>
        /// Reads the header for one staged order, matched on order_key, code and the expected
        /// issell value. When the row is in any other state, nothing matches; after
        /// Sel_GYSellSource the expected value is 10. Both depot joins are inner joins, so an
        /// unknown warehouse_code or shop_code also yields no row. The warehouse depot becomes
        /// setdepot_id and the shop depot becomes depot_id.
        /// </summary>
        public DbObject GetGySell(DbBase db, string order_key, string gy_code, int issell )
        {
            // When delivery_date is null, the three dates fall back to the current time, and
            // backdate (delivery_date plus 30 days) is null. selltype takes the last 10 characters
            // of platform_code only when the shop name matches and platform_code contains '@@'.
            // For example, 'ABC@@1234567890' gives '1234567890'. cr_user and cr_name are null when
            // zhx_user has no plat_user row.
            string sqlText = @"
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
								  --THEN SUBSTRING(A.[platform_code],CHARINDEX('@@',A.[platform_code])+2,12)
							      --ELSE '管易电商发货' END) AS selltype,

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
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ";
            // The anonymous object's member names must match the @ parameter names in the SQL
            // text.
            return db.Single(sqlText, new { order_key = order_key, gy_code = gy_code, issell= issell });
        }


        /// <summary>
        /// Passes the whole object to db.Insert for u_sell, so its members have to line up with
        /// that table's columns.
        /// </summary>
        public void AddGySell(DbBase db, object data)
		{
			db.Insert("u_sell", data);
		}

        /// <summary>
        /// Reads the order's lines grouped into one row per style. Lines are linked to B_clothing
        /// through sku_code = oldclothing, so a line whose sku has no match is dropped from the
        /// result. No issell filter is applied here.
        /// </summary>
        public DbArray GetGySellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
		{
			// s_price is (sum of amount_after plus sum of post_fee, the fee only when
			// Post_feeCheck > 0) divided by total qty, and discount is s_price divided by the
			// clothing x_price. Example: lines of 100 for qty 2 and 50 for qty 1, with a fee of 6,
			// give s_price (150+6)/3 = 52, and x_price 65 gives discount 0.8. With Post_feeCheck
			// 0, s_price is 50. A null or zero x_price becomes 1, so discount then equals s_price.
			string sqlText = @"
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
					INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
					INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";
            // Post_feeCheck goes through MAX() in the SQL only because it appears inside an
            // aggregate query; it is a single value.
            return db.Query(sqlText, new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck
            });
		}


		/// <summary>
		/// Inserts one style row; the object's members must match the u_sellstyle columns.
		/// </summary>
		public void AddGySellStyle(DbBase db, object data)
		{
			db.Insert("u_sellstyle", data);
		}


        /// <summary>
        /// Uses the same pricing as GetGySellStyle, grouped per clothing id instead of per style.
        /// style_id is taken with MAX because each clothing id carries one style. Rows come back in
        /// item_code then sku_code order.
        /// </summary>
        public DbArray GetGySellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
		{
			// SUBSTRING with start 0 and length 298 returns at most 297 characters of the largest
			// memo. The zero start position uses up one of the 298.
			string sqlText = @"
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
							INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
							INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
							--LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code]);
                ";

            return db.Query(sqlText, new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck
            });
		}


        /// <summary>
        /// Inserts one sku row into u_sellsub; the object's members must match that table's
        /// columns.
        /// </summary>
        public void AddGySellSub(DbBase db, object data)
    	{
    		db.Insert("u_sellsub", data);
    	}



        /// <summary>
        /// The code argument is the u_sellsub.code value, which the move queries join to u_sell.id.
        /// Example: lines of qty 2 at s_price 50 and qty 1 at 30 give znums 3 and spsums 130. With
        /// no lines, every total is null.
        /// </summary>
        public DbObject GetGySellSummany(DbBase db, string code)
        {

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

        /// <summary>
        /// Writes the totals onto the u_sell row whose id equals the given id.
        /// </summary>
        public void UpdateGySummany(DbBase db, object data, string id)
        {
            db.Update("u_sell", data, new { id = id });
        }

        /// <summary>
        /// Maps each unique code of the order to a clothing item by matching sku_code against
        /// b_clothing.oldclothing. Because of the LEFT JOIN, a code with no match is still
        /// returned, with null clothingid and clothing_id. There is one row per
        /// LZJ_GY_SellSubUnique row, ordered by unique_code.
        /// </summary>
        public DbArray GetGySellSubUniqueOld(DbBase db, string order_key)
        {
            string select_sql = @"
                        SELECT
                            --A.item_code ,
                            --A.sku_code ,
                            A.unique_code  AS tmid,
                            B.[clothingid],
                            B.[id] AS clothing_id,
                            A.qty AS nums
                        FROM
                            [LZJ_GY_SellSubUnique] A
                            LEFT JOIN [dbo].[b_clothing] B ON A.[sku_code]=B.[oldclothing]
                        WHERE 
	                        A.[order_key]=@order_key
                        ORDER BY A.[unique_code]
                ";
            return db.Query(select_sql, new { order_key = order_key });
        }


        /// <summary>
        /// Same as GetGySellSubUniqueOld, except that sku_code is matched against
        /// b_clothing.clothingid rather than oldclothing.
        /// </summary>
        public DbArray GetGySellSubUniqueNew(DbBase db, string order_key)
        {
            string select_sql = @"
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
            return db.Query(select_sql, new { order_key = order_key });
        }




        /// <summary>
        /// Takes a DbLabel connection rather than DbBase, so tm_formlist is written through a
        /// different connection type than the other tables here.
        /// </summary>
        public void AddGySellSubFormlist(DbLabel db, object data)
        {
            db.Insert("tm_formlist", data);
        }


        #region
        /// <summary>
        /// 更改管易端的发货单的状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGySellState(DbBase db, object data)
        {
            // data must expose ISSell, sellid, order_key and gy_code. Setting a non-empty sellid
            // keeps the three-hour reset in Sel_GYSellSource from sending the order back to 0.
            db.Execute(@"UPDATE [dbo].LZJ_GY_Sell SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and [code] = @gy_code",data);
        }
        #endregion
        #region

        /// <summary>
        /// Returns true when at least one line of the sell has less stock at the sell's setdepot
        /// than its nums. A line with no view_b_stock row counts as stock 0.
        /// </summary>
        public bool ExistsMove(DbFactory db, string u_sell_id) 
        {

            string sql = @"SELECT TOP 1 1
                            FROM
                                u_sell t1
                                INNER JOIN u_sellsub t2 ON t1.id = t2.code
                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] 
                            WHERE
                                1 = 1 
                                AND t1.[id]=@u_sell_id
                                AND ISNULL(C.[k_num],0)<T2.[nums] ";
            return db.ExistsSql(sql, new { u_sell_id = u_sell_id });
        }
        /// <summary>
        /// Reads the move header for a sell. B is the sell's own setdepot, and C is the depot whose
        /// depotid equals B.st_bank_name.
        /// </summary>
        public DbObject GetMoveSellMain(DbFactory db, string u_sell_id)
        {

            // In the result, setdepot_id and setmerchant_id come from the linked depot C, while
            // depot_id and merchant_id come from the sell's depot B. When st_bank_name has no
            // match, C's columns are null.
            string sql = @"SELECT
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
            return db.QueryItem(sql, new { u_sell_id = u_sell_id });
        }
        /// <summary>
        /// Only lines with stock below nums pass the WHERE clause, so every line adds a positive
        /// amount. Stock of -2 against nums 5 adds 5, not 7. The price columns are the largest
        /// values among the style's lines.
        /// </summary>
        public DbArray GetMoveSellStyle(DbFactory db, string u_sell_id)
        {

            // dbnum is the shortfall for the style, summed per sku. Where a sku's stock is positive,
            // it adds nums minus k_num. For example, sell 5 against stock 2 gives 3. Where a sku's
            // stock is 0 or below, its full sell quantity is moved.
            string sql = @"SELECT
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
            // Rows are dropped when the sell's depot has no st_bank_name match, because the join
            // to E is an inner join.
            return db.Query(sql, new { u_sell_id = u_sell_id });
        }
        /// <summary>
        /// Per-line version of GetMoveSellStyle. setdepot_id and depotid name the depot linked
        /// through st_bank_name, and getdepot_id is the sell's own setdepot. Rows come in
        /// clothingid order.
        /// </summary>
        public DbArray GetMoveSellSku(DbFactory db, string u_sell_id)
        {

            // dbnum follows the same rule as in GetMoveSellStyle: nums minus k_num when stock is
            // positive, otherwise the full nums.
            string sql = @"SELECT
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
            return db.Query(sql, new { u_sell_id = u_sell_id });
        }

        //更新表头数量和金额信息
        public DbObject GetMoveSummany(DbBase db, string id)
        {

            // Totals u_movesub lines whose code equals the given id. Uses the same sums as
            // GetGySellSummany, so an empty move gives null totals.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ", new { id = id });
        }

        //更新表头数量和金额信息
        public void UpdateMoveSummany(DbBase db, object data, string code)
        {

            // The code argument is matched against u_move.id, not against a code column.
            db.Update("u_move", data, new { id = code });
        }
        #endregion
        #region

        /// <summary>
        /// 更改管易端的发货单的状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGyMoveSellState(DbBase db, object data)
        {
            // data must expose ISSell, sellid, ismove, moveid, order_key and gy_code. The sell and
            // move states and their times are written in one statement.
            string s_e_t = @"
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
            db.Execute(s_e_t, data);

        }
        #endregion 


        #region 付款类型回写

        /// <summary>
        /// Writes cz_code and extends the comment of the u_sell row with the given id.
        /// </summary>
        public void EditSell_CZ(DbBase db, object data)
        {
            // The new text is appended after the old comment, and SUBSTRING from 0 with length 499
            // keeps at most the first 498 characters. Any overflow is cut from the end of the
            // appended text.
            string s_e_t = @"
                        UPDATE
                            [dbo].[u_sell]
                        SET
                            cz_code = @cz_code,
                            comment = SUBSTRING(comment+@comment,0,499)
                        WHERE
                            [id] = @id
                        ";
            // data must expose cz_code, comment and id.
            db.Execute(s_e_t, data);
        }

        #endregion

    }
}
