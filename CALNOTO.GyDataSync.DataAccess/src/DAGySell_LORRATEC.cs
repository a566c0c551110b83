/*
 * Turns order rows staged in LZJ_GY_Sell and its sub tables into delivery documents and, where
 * stock runs short, into transfer data. Sel_GYSellSource picks eligible orders and marks them in
 * progress by setting issell to 10. For each order, the Get methods return rows whose column
 * aliases match the target tables, and the Add methods insert them. The summary methods total the
 * sub table, so they only give complete figures after every sub row is in, and Update methods
 * write those totals back to the header. The Edit state methods finally stamp the source row; the
 * M variants repeat this flow against the u_msell tables, with receiver and express fields added.
 */
using System;
using System.Linq;
using System.Data;
using Cloud.Public;

namespace CALNOTO.GyDataSync.DataAccess {
    /// <summary>
    /// Stateless data-access class: each method builds one SQL statement and runs it through the
    /// DbBase, DbFactory or DbLabel passed in, so the transaction and connection scope belong to
    /// the caller.
    /// </summary>
    public class DAGySell_LORRATEC {

        /// <summary>
        /// Returns the batch of orders to generate. Every returned row has already been moved from
        /// issell 0 to 10, so a second call before the state is written back will not return the
        /// same order again.
        /// </summary>
        public DataTable Sel_GYSellSource(DbBase db) {
            // The script runs in a fixed order. It first resets stale locks, then selects into
            // #GY_Sell, then locks exactly the selected rows and returns them. The temp table is
            // dropped first so that reruns on the same connection do not fail. For the reset,
            // DATEDIFF(HOUR) counts hour boundaries crossed: a row locked at 09:00 is not released
            // at 12:30 (3 is not > 3) but is released at 13:00 (4). Only rows with an empty sellid
            // are reset. Inside the NOT EXISTS subquery the alias C means LZJ_GY_SellSub, not the
            // outer depot, so an order with any sub line lacking sku_code is skipped. A NULL
            // d_type fails both IN and NOT IN, so that row falls to the ELSE branch of each CASE.
            string sql = @"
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
                                --A.warehouse_code ,
                                b.depotid as warehouse_code,
                                --A.shop_code,
                                c.depotid as shop_code,
                                (CASE WHEN B.[d_type] IN (0,1) THEN (CASE WHEN ISNULL( B.st_bank_account,'') !='' THEN '唯品发货' ELSE '总仓发货' END) ELSE '店铺发货' END ) AS SellDepot,
                                (CASE WHEN B.[d_type] NOT IN (0,1) THEN (CASE WHEN B.[parentid]=C.[parentid] THEN '同区调拨' ELSE '跨区调拨' END)  ELSE '' END) AS MoveType                               
                            INTO #GY_Sell
                            FROM
                                [dbo].LZJ_GY_Sell A
                                INNER JOIN [dbo].[b_depot] B ON A.[warehouse_code] = B.[ec_depotid] 
                                INNER JOIN [dbo].[b_depot] C ON A.[shop_code]=C.[ec_depotid]
                            WHERE
                                ISNULL(A.issell, 0) = 0
                                AND ISNULL(B.[ec_depotid],'') !=''
                                AND ISNULL(C.[ec_depotid],'') !=''
                                AND NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[LZJ_GY_SellSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.sku_code,'') ='' )
                            ORDER BY
                                A.[crdate];
                
                            --将单据状态锁定，避免生成的过程中重复下载
                            UPDATE LZJ_GY_Sell SET issell=10,[selldate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_Sell B WHERE B.[order_key]=LZJ_GY_Sell.[order_key] AND B.[code]=LZJ_GY_Sell.[code]);
                            SELECT * FROM #GY_Sell ";

            // The DataTable holds the order_key, code, mapped depot ids and the two label columns
            // from #GY_Sell. It is in crdate order, and it is empty when nothing qualifies.
            DataTable dt = db.QueryTable(sql);
            return dt;
        }

        #region 单据生成
        //获取客户单据表数据
        public DbObject GetGySell(DbBase db, string order_key, string gy_code, int issell) {
            // Reads one header row for u_sell. The setdepot columns come from the depot mapped by
            // warehouse_code and the depot columns from the depot mapped by shop_code. The dates
            // fall back to GETDATE() when delivery_date is NULL, but backdate, which is
            // delivery_date plus 30 days, stays NULL in that case. cr_user and cr_name come from a
            // LEFT JOIN and can be NULL. When the shop name contains the marker and platform_code
            // has '@@', selltype is the last 10 characters of platform_code: 'X@@123456789012'
            // gives '3456789012', where GetGyMSell would give '123456789012'.
            string sql = @"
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
							INNER JOIN [dbo].[b_depot] C ON A.[warehouse_code]=C.[ec_depotid]
							INNER JOIN [dbo].[b_depot] D ON A.shop_code=D.[ec_depotid]
							LEFT JOIN plat_user U ON A.zhx_user=U.[userid]
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ";

            // issell is matched after ISNULL(…, 0), so passing 0 also matches rows whose state is
            // NULL. Passing 10 matches rows locked by Sel_GYSellSource.
            var param = new { order_key, gy_code, issell };
            var result = db.Single(sql, param);
            return result;
        }

        //添加客户单据表数据
        public void AddGySell(DbBase db, object data) {
            // The property names of data must match u_sell columns. GetGySell's aliases follow
            // those names, but id and code are not part of that row.
            db.Insert("u_sell", data);
        }
        #endregion


        /// <summary>
        /// 获取客户单据款式表数据
        /// </summary>
        public DbArray GetGySellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // One row per style for the order. Sub lines whose sku_code has no B_clothing row, or
            // whose style has no b_style row, are dropped by the inner joins and so never reach
            // nums or prices. s_price = (sum of amount_after + sum of post_fee when Post_feeCheck
            // > 0) / sum of qty. For example, 200 + 20 over 4 pieces gives 55. The discount
            // divides that by the clothing record's x_price, with NULL or 0 treated as 1, so a
            // price of 100 gives 0.55. The x_price column returned, however, comes from b_style.
            // Post_feeCheck is a scalar, so MAX only wraps it to fit the aggregate. The memo is
            // cut with SUBSTRING starting at 0, which keeps at most 297 characters.
            string sql = @"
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
            // Parameter names in the anonymous object must match the @names in the SQL, including
            // the case of Post_feeCheck.
            var param = new { order_key, gy_code, Post_feeCheck };
            var result = db.Query(sql, param);
            return result;

        }

        //添加客户单据表数据
        public void AddGySellStyle(DbBase db, object data) {
            // Inserts one style row; style rows carry no link to their header until the caller
            // adds one.
            db.Insert("u_sellstyle", data);
        }

        /// <summary>
        /// 获取客户单据明细表数据
        /// </summary>
        public DbArray GetGySellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Same pricing rules as GetGySellStyle, grouped per clothing id instead of per style.
            // The s_price and discount here are therefore per SKU, and they can differ from the
            // style-level averages. Rows are ordered by the source item_code and then sku_code.
            string sql = @"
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
            var param = new { order_key, gy_code, Post_feeCheck };
            var result = db.Query(sql, param);
            return result;
        }

        /// <summary>
        /// 添加客户单据明细表数据
        /// </summary>
        public void AddGySellSub(DbBase db, object data) {
            // The code column of each u_sellsub row links it to the u_sell id; GetGySellSummany
            // and the transfer queries join on it.
            db.Insert("u_sellsub", data);
        }

        /// <summary>
        /// 获取客户单汇总数
        /// </summary>
        public DbObject GetGySellSummany(DbBase db, string code) {
            // Totals per header id over the u_sellsub rows whose code equals the given value. Each
            // amount is nums times the unit price, so 3 at 55 adds 165 to spsums. With no sub
            // rows, every SUM is NULL rather than 0.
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
        /// 编辑发货单上的汇总数
        /// </summary>
        public void UpdateGySummany(DbBase db, object data, string id) {
            // Updates the u_sell row with this id; the columns set are the properties of data,
            // typically the five totals from GetGySellSummany.
            db.Update("u_sell", data, new { id });
        }

        /// <summary>
        /// 获取单据明细表的SKU清单
        /// </summary>
        public DbArray GetGySellSubUnique(DbBase db, string order_key)
        {
            // Lists the unique-code rows for an order, keyed only by order_key and not by code.
            // The LEFT JOIN keeps codes whose sku_code has no clothing record, with clothing_id
            // NULL.
            var sql = @"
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
            var param = new { order_key };
            DbArray result = db.Query(sql, param);
            return result;
        }

        /// <summary>
        /// 添加SKU清单到基础表
        /// </summary>
        public void AddGySellSubFormlist(DbLabel db, object data) {
            // Takes a DbLabel instead of DbBase, so these rows go through whatever connection that
            // object targets.
            db.Insert("tm_formlist", data);
        }

        /// <summary>
        /// 回写源表的生成状态和发货单号
        /// </summary>
        public void EditGySellState(DbBase db, object data) {

            // data must expose ISSell, sellid, order_key and gy_code. Setting ISSell to a value
            // other than 0 or 10 keeps the row out of both the batch select and the stale-lock
            // reset.
            string sql = @"UPDATE [dbo].LZJ_GY_Sell SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and [code] = @gy_code";
            db.Execute(sql, data);
        }






        /// <summary>
        /// 判断订单仓库是否唯品仓，唯品调拨指定必要条件就是仓库有唯品仓库号
        /// </summary>
        public bool ExistsSetdepotBankName(DbFactory db, string id)
        {
            // True when the depot has a non-empty st_bank_name. That value is matched against
            // another depot's depotid in the transfer queries, so without it GetMoveSellStyle and
            // GetMoveSellSku return nothing.
            string sql = "SELECT TOP 1 1 FROM [dbo].[b_depot] A WHERE A.ID=@id AND ISNULL(A.st_bank_name,'')!='' ";

            return db.ExistsSql(sql, new { id });
        }

        /// <summary>
        /// 判断订单调拨
        /// </summary>
        public bool ExistsMove(DbFactory db, string u_sell_id)
        {
            // True when at least one sub line of this delivery needs more than the stock at its
            // setdepot. A missing stock row counts as 0 through the LEFT JOIN and ISNULL.
            string sql = @"SELECT TOP 1 1
                            FROM
                                u_sell t1
                                INNER JOIN u_sellsub t2 ON t1.id = t2.code
                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] 
                            WHERE
                                1 = 1 
                                AND t1.[id]=@u_sell_id
                                AND ISNULL(C.[k_num],0)<T2.[nums] ";

            return db.ExistsSql(sql, new { u_sell_id });
        }


        /// <summary>
        /// 调拨单主体数据
        /// </summary>
        public DbObject GetMoveSellMain(DbFactory db, string u_sell_id)
        {
            // In the transfer header, the destination depot_id is the delivery's setdepot. The
            // source setdepot_id is the depot whose depotid equals that setdepot's st_bank_name.
            // Because that is a LEFT JOIN, the source columns are NULL when no such depot exists.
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

            return db.QueryItem(sql, new { u_sell_id });
        }

        /// <summary>
        /// 调拨单款式数据
        /// </summary>
        public DbArray GetMoveSellStyle(DbFactory db, string u_sell_id)
        {
            // Shortfall per style, counting only lines where stock is below demand. dbnum is nums
            // minus k_num when k_num is positive, otherwise the full nums. So 5 needed with 2 in
            // stock gives 3, and with -1 in stock gives 5. The inner join to depot E drops every
            // line when st_bank_name matches no depotid. The prices are MAX values over the
            // style's sub rows.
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

            return db.Query(sql, new { u_sell_id });
        }

        /// <summary>
        /// 调拨单SKU数据
        /// </summary>
        public DbArray GetMoveSellSku(DbFactory db, string u_sell_id)
        {
            // Per-line version of the shortfall with the same dbnum rule and filter. It returns
            // both depot ids: setdepot_id is the source named by st_bank_name and getdepot_id is
            // the delivery's setdepot. It is ordered by clothingid.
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

            return db.Query(sql, new { u_sell_id });
        }

        /// <summary>
        /// 获取调拨单汇总数
        /// </summary>
        public DbObject GetMoveSummany(DbBase db, string id)
        {
            // Same totals as GetGySellSummany, taken from u_movesub rows whose code equals the
            // transfer id. An empty transfer gives NULL for each total.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ", new { id });
        }

        /// <summary>
        /// 编辑调拨单上的汇总数
        /// </summary>
        public void UpdateMoveSummany(DbBase db, object data, string code)
        {
            // The parameter is named code but is matched against the id column of u_move.
            db.Update("u_move", data, new { id = code });
        }


        /// <summary>
        /// 回写源表的生成状态、发货单号和调拨单号
        /// </summary>
        public void EditGyMoveSellState(DbBase db, object data) {
            // Writes back the sell and transfer results in one statement. Both selldate and
            // movedate are set to the current time, and data must supply ISSell, sellid, ismove,
            // moveid, order_key and gy_code.
            string sql = @"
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

            db.Execute(sql, data);
        }

        /// <summary>
        /// 编辑发货单上的cz_code和备注
        /// </summary>
        public void EditSell_CZ(DbBase db, object data)
        {
            // Appends @comment to the existing comment and keeps at most 498 characters, because
            // SUBSTRING starts at 0.
            string sql = @"
                        UPDATE
                            [dbo].[u_sell]
                        SET
                            cz_code = @cz_code,
                            comment = SUBSTRING(comment+@comment,0,499)
                        WHERE
                            [id] = @id
                        ";

            db.Execute(sql, data);
        }




        //获取客户单据表数据
        public DbObject GetGyMSell(DbBase db, string order_key, string gy_code, int issell) {
            // selltype for marker shops takes 12 characters after the first '@@'. When '@@' is
            // absent, it is '管易唯品发货'.
            string sql = @"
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

                            '管易销售' AS salestype,

                            d.s_name as get_company,
                            isnull(receiver_name,'') as get_name,
                            --isnull(receiver_phone,'') as get_phone,
                            isnull(receiver_mobile,isnull(receiver_phone,'')) as get_phone,
                            isnull(receiver_address,'') as get_address,

                            isnull(express_name,'') as exp_name,
                            isnull(express_no,'') as exp_number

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
							INNER JOIN [dbo].[b_depot] C ON A.[warehouse_code]=C.[ec_depotid]
							INNER JOIN [dbo].[b_depot] D ON A.shop_code=D.[ec_depotid]
							LEFT JOIN plat_user U ON A.zhx_user=U.[userid]
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ";

            // Same state matching as GetGySell. The extra receiver columns come from the source
            // row: get_phone uses receiver_mobile, then receiver_phone, then an empty string.
            var param = new { order_key, gy_code, issell };
            var result = db.Single(sql, param);
            return result;
        }

        //添加客户单据表数据
        public void AddGyMSell(DbBase db, object data) {
            // Inserts the header into u_msell, the table used by the M flow.
            db.Insert("u_msell", data);
        }

        /// <summary>
        /// 获取客户单据款式表数据
        /// </summary>
        public DbArray GetGyMSellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Identical grouping and pricing to GetGySellStyle, so a change to one formula has to
            // be made in both to keep the two flows in step.
            string sql = @"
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
            var param = new { order_key, gy_code, Post_feeCheck };
            var result = db.Query(sql, param);
            return result;

        }

        //添加客户单据表数据
        public void AddGyMSellStyle(DbBase db, object data) {
            // Inserts one style row into u_msellstyle.
            db.Insert("u_msellstyle", data);
        }

        /// <summary>
        /// 获取客户单据明细表数据
        /// </summary>
        public DbArray GetGyMSellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Identical to GetGySellSku; the result feeds the u_msellsub rows that
            // GetGyMSellSummany later totals.
            string sql = @"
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
            var param = new { order_key, gy_code, Post_feeCheck };
            var result = db.Query(sql, param);
            return result;
        }

        /// <summary>
        /// 添加客户单据明细表数据
        /// </summary>
        public void AddGyMSellSub(DbBase db, object data) {
            // Inserts into u_msellsub; its code column is what GetGyMSellSummany filters on.
            db.Insert("u_msellsub", data);
        }

        /// <summary>
        /// 判断物流单是否已存在
        /// </summary>
        public bool existsItem(DbFactory db, string id) {
            // Checks by code only, so the caller can skip addLogistics when a record for that id
            // already exists.
            return db.ExistsSql("select 1 from u_logistics where code = @id", new { id });
        }

        /// <summary>
        /// 添加物流单数据
        /// </summary>
        public void addLogistics(DbFactory db, object data) {
            // Inserts data as a u_logistics row; nothing here guards against a duplicate code.
            db.Insert("u_logistics", data);
        }

        /// <summary>
        /// 获取客户单汇总数
        /// </summary>
        public DbObject GetGyMSellSummany(DbBase db, string code) {
            // Totals over u_msellsub by code, following the same rules as GetGySellSummany, with
            // NULL totals when there are no rows.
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
        /// 编辑发货单上的汇总数
        /// </summary>
        public void UpdateGyMSellSummany(DbBase db, object data, string id) {
            // Updates the u_msell row with this id using the properties of data.
            db.Update("u_msell", data, new { id });
        }


        /// <summary>
        /// 回写源表的生成状态、发货单号和调拨单号
        /// </summary>
        public void EditGyMSellState(DbBase db, object data) {
            // Same statement as EditGyMoveSellState, so both paths leave the source row in the
            // same shape.
            string sql = @"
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

            db.Execute(sql, data);
        }
    }
}
