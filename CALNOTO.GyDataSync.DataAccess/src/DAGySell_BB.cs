/*
 * Turns pending e-commerce delivery orders from BRILARO_GY_Sell into sales bills and, where
 * needed, transfer bills. Sel_GYSellSource picks eligible orders and locks them by setting issell
 * to 10. Per order, the header, style and SKU queries read the source order, its detail lines and
 * the depot, clothing and style tables, and the Add methods hand the rows to u_sell, u_sellstyle
 * and u_sellsub, or to the u_msell tables in the M-store region. The summary queries total the
 * inserted detail rows and the Update methods copy those totals to the header. The Edit methods
 * write issell, sellid and move results back to the source order, which ends its lock.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Cloud.Public;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// Holds no fields. Every method gets its connection object as an argument and runs one SQL
    /// statement or batch, so any transaction around a sequence of calls belongs to the caller.
    /// </summary>
    public class DAGySell_BB
    {
        /// <summary>
        /// 查询新的发货单配置单据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DataTable Sel_GYSellSource(DbBase db)
        {
            // The batch runs as one statement, so the stale-lock reset comes first and orders it
            // frees can be picked in the same pass. Only rows with issell 10 and no sellid are
            // reset, and only when the lock, stamped in selldate when the order is picked, is more
            // than three hours old (delivery_date is used if no stamp exists). An order with any
            // detail line lacking sku_code is skipped and stays at 0 for a later run. Picked
            // orders are set to 10 before they are returned. A second caller therefore cannot
            // select the same order again until the lock expires or the order is written back.
            string sql = 
			@"
			                IF OBJECT_ID('tempdb..#GY_Sell')<>0 drop table #GY_Sell;

                            --将超过3个小时[正在生成中]的单据状态恢复成未生成状态
                            UPDATE [dbo].[BRILARO_GY_Sell] SET [issell]=0, [selldate]=NULL 
                            WHERE ISNULL(issell, 0)=10 
                            AND ISNULL([sellid],'')=''
                            AND DATEDIFF(HOUR,ISNULL([selldate],[delivery_date]),GETDATE())>3 ;

			                --生成发货单
                            SELECT
				                a.[order_key],
                                A.code ,
                                A.warehouse_code ,
                                A.shop_code,
                                --(CASE WHEN C.[d_type] =6 THEN (CASE WHEN ISNULL( C.st_bank_account,'') !='' THEN '唯品发货' ELSE '总仓发货' END) ELSE '店铺发货' END ) AS SellDepot,
                                (CASE WHEN B.[d_type] IN (0,1) THEN (CASE WHEN ISNULL( B.st_bank_account,'') !='' THEN '唯品发货' ELSE '总仓发货' END) ELSE '店铺发货' END ) AS SellDepot,
                                (CASE WHEN B.[d_type] NOT IN (0,1) THEN (CASE WHEN B.[parentid]=C.[parentid] THEN '同区调拨' ELSE '跨区调拨' END)  ELSE '' END) AS MoveType                               
                            INTO #GY_Sell
                            FROM
                                [dbo].BRILARO_GY_Sell A
                                INNER JOIN [dbo].[b_depot] B ON A.[warehouse_code] = B.[depotid] 
                                INNER JOIN [dbo].[b_depot] C ON A.[shop_code]=C.[depotid]
                            WHERE
                                ISNULL(A.issell, 0) = 0
                                AND NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[BRILARO_GY_SellSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.sku_code,'') ='' )
                            ORDER BY
                                A.[crdate];
                
                            --将单据状态锁定，避免生成的过程中重复下载
                            UPDATE BRILARO_GY_Sell SET issell=10, [selldate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_Sell B WHERE B.[order_key]=BRILARO_GY_Sell.[order_key] AND B.[code]=BRILARO_GY_Sell.[code]);
                            SELECT * FROM #GY_Sell ";

            // Each returned row carries order_key, code, both depot codes, SellDepot and MoveType.
            // SellDepot comes from the warehouse depot. If its d_type is 0 or 1, the value is
            // '唯品发货' when st_bank_account is non-empty and '总仓发货' otherwise. Any other d_type
            // gives '店铺发货'. MoveType is set only for those other d_types: '同区调拨' when warehouse
            // and shop share a parentid, else '跨区调拨'. An order whose warehouse or shop code
            // matches no b_depot row is neither returned nor locked, so it is found again on every
            // run.
            return db.QueryTable(sql);
        }
        /// <summary>
        /// 获取Gy_Sell主表的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <returns></returns>
        public DbObject GetGySell(DbBase db, string order_key, string gy_code, int issell)
        {
            // Reads one order header shaped as a sales bill. The warehouse depot (C) becomes the
            // setdepot and merchant, and the shop depot (D) becomes depot_id and merchant_id. The
            // issell filter treats NULL as 0, so the caller must pass the state the row is really
            // in: 10 for a row locked by Sel_GYSellSource, 0 for one that is still unpicked.
            // set_date, get_date and cr_date fall back to the current time when delivery_date is
            // NULL. backdate is delivery_date plus 30 with no fallback, so it is NULL then.
            // cr_user and cr_name come from a LEFT JOIN and are NULL when zhx_user matches no
            // plat_user.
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
							[dbo].BRILARO_GY_Sell A
							INNER JOIN [dbo].[b_depot] C ON A.[warehouse_code]=C.[depotid]
							INNER JOIN [dbo].[b_depot] D ON A.shop_code=D.[depotid]
							LEFT JOIN plat_user U ON A.zhx_user=U.[userid]
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ";
            // The member names of the anonymous object, order_key, gy_code and issell, must match
            // the @ parameters in the SQL. The selltype rule above works this way: when the shop's
            // s_name contains '唯品' and platform_code is 'ABC@@1234567890', selltype is the last 10
            // characters, '1234567890'. Without '@@' it is '管易唯品发货'. For any other shop it is
            // '管易电商发货'.
            return db.Single(sql, new
            {
                order_key,
                gy_code,
                issell
            });
        }
        /// <summary>
        /// 写入销售单(主表)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGySell(DbBase db, object data)
        {
            // u_sell.id is the key that later queries join to u_sellsub.code and u_movesub-related
            // lookups, so the id in data must be the value later passed as code or u_sell_id.
            db.Insert("u_sell", data);
        }
        /// <summary>
        /// 获取s_sellstyle款式颜色的款式数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <returns></returns>
        public DbArray GetGySellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Aggregates the order's detail lines per style. nums is the total qty. s_price is
            // (sum of amount_after, plus sum of post_fee only when Post_feeCheck > 0) divided by
            // total qty, cast to DECIMAL(18,6). For example, lines with qty 2 and 3, amount_after
            // 100 and 200, post_fee 10 and 0, and Post_feeCheck 1 give (300+10)/5 = 62. discount
            // divides that by the clothing x_price, where 0 or NULL is replaced by 1, so an
            // x_price of 124 gives 0.5. The list prices j_cost, j_price and x_price come from
            // b_style instead.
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
					[dbo].BRILARO_GY_Sell A
					INNER JOIN [dbo].[BRILARO_GY_SellSub] B ON A.[order_key] = B.[order_key]
					--INNER JOIN [dbo].[BRILARO_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]
					INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
					INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";
            // Detail lines whose sku_code matches no B_clothing.oldclothing, or whose style has no
            // b_style row, are dropped by the INNER JOINs. Those quantities are then missing from
            // nums and the price averages. comment keeps the first 297 characters of the largest
            // memo, because SUBSTRING starting at 0 with length 298 loses one character before
            // position 1.
            return db.Query(sql, new
            {
                order_key,
                gy_code,
                Post_feeCheck
            });
        }
        /// <summary>
        /// 写入款式数据(s_sellstyle)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGySellStyle(DbBase db, object data)
        {
            // Each row's code must point at the u_sell header it belongs to.
            db.Insert("u_sellstyle", data);
        }
        /// <summary>
        /// 获取下发的款式颜色明细(u_sellsub)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <returns></returns>
        public DbArray GetGySellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Uses the same s_price and discount arithmetic as GetGySellStyle, but groups per
            // clothing id (SKU), so several source lines for one SKU merge into one row. For
            // example, two lines of qty 1 give nums 2 and average their amounts. style_id is
            // wrapped in MAX only to satisfy the GROUP BY, because each clothing id has one style.
            // Rows are ordered by item code and then SKU code, not by clothing id.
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
							[dbo].BRILARO_GY_Sell A
							INNER JOIN [dbo].[BRILARO_GY_SellSub] B ON A.[order_key] = B.[order_key]
							--INNER JOIN [dbo].[BRILARO_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]
							INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
							INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
							--LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code]);
                ";
            // Pass the same Post_feeCheck as for the style query, so style and SKU prices are
            // worked out on the same basis.
            return db.Query(sql, new
            {
                order_key,
                gy_code,
                Post_feeCheck
            });
        }
        /// <summary>
        /// 写入u_sellsub(发货SKU明细数据)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGySellSub(DbBase db, object data)
        {
            // GetGySellSummany and ExistsMove read these rows through code = u_sell.id. They must
            // therefore all be inserted before those calls.
            db.Insert("u_sellsub", data);
        }
        /// <summary>
        /// s_sell的汇总语句
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Totals the bill's SKU rows by multiplying each nums by each unit price. For example,
            // rows (nums 2, s_price 62) and (nums 3, s_price 50) give znums 5 and spsums 274. If
            // no rows exist, the query still returns one row, but every SUM is NULL.
            string sql = @"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_sellsub
                                WHERE
                                    code = @code ";
            // code is the u_sell id that the detail rows were written under.
            return db.Single(sql, new { code });
        }
        /// <summary>
        /// s_sell汇总更新
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void UpdateGySummany(DbBase db, object data, string id)
        {
            // The anonymous object's id member becomes the row key, so only the header with that
            // id receives the totals in data.
            db.Update("u_sell", data, new { id });
        }
        /// <summary>
        /// 从明细表(u_sellsub)中查询TMID序列
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <returns></returns>
        public DbArray GetGySellSubUnique(DbBase db, string order_key)
        {
            // Lists the per-unit barcodes of an order, one row per unique_code, ordered by that
            // code. It filters by order_key only, not by code. The LEFT JOIN keeps a barcode whose
            // sku_code matches no b_clothing row, with clothingid and clothing_id left NULL.
            string sql = @"
                        SELECT
                            --A.item_code ,
                            --A.sku_code ,
                            A.unique_code  AS tmid,
                            B.[clothingid],
                            B.[id] AS clothing_id,
                            A.qty AS nums
                        FROM
                            [BRILARO_GY_SellSubUnique] A
                            LEFT JOIN [dbo].[b_clothing] B ON A.[sku_code]=B.[oldclothing]
                        WHERE 
	                        A.[order_key]=@order_key
                        ORDER BY A.[unique_code]
                ";
            // Only order_key is bound. Callers that also hold a gy_code cannot narrow the result
            // here.
            return db.Query(sql, new
            {
                order_key
            });
        }
        /// <summary>
        /// 写入s_sellsubtmform条码数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGySellSubFormlist(DbLabel db, object data)
        {
            // Takes a DbLabel rather than a DbBase, so barcode rows go through whatever connection
            // object the caller supplies for that type, not through the one used for the bill.
            db.Insert("tm_formlist", data);
        }
        /// <summary>
        /// 回写已生成发货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGySellState(DbBase db, object data)
        {
            // data must expose ISSell, sellid, order_key and gy_code. selldate is stamped again on
            // every call. Writing a non-empty sellid keeps the row out of Sel_GYSellSource's
            // three-hour reset. Writing 10 with an empty sellid only restarts that reset clock.
            db.Execute(@"UPDATE [dbo].BRILARO_GY_Sell SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }
        /// <summary>
        /// 配销仓库是否有对账银行
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool ExistsSetdepotBankName(DbFactory db,string id)
        {
            // True only when the depot with this id has a non-empty st_bank_name. The move queries
            // join st_bank_name to b_depot.depotid to find the depot that stock is moved from. A
            // non-empty value that names no depot still passes this check.
            string sql = @"SELECT TOP 1 1 FROM [dbo].[b_depot] A WHERE A.ID=@id AND ISNULL(A.st_bank_name,'')!='' ";
            // id is the b_depot.id, not its depotid code.
            return db.ExistsSql(sql, new { id });
        }
        /// <summary>
        /// 发货单是否存在调拨的SKU
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_sell_id"></param>
        /// <returns></returns>
        public bool ExistsMove(DbFactory db,string u_sell_id)
        {
            // True when at least one SKU line of the bill needs more than the set depot holds. A
            // line with no view_b_stock row counts as stock 0. For example, nums 3 with k_num 2
            // qualifies, but nums 3 with k_num 3 does not.
            string sql = @"SELECT TOP 1 1
                            FROM
                                u_sell t1
                                INNER JOIN u_sellsub t2 ON t1.id = t2.code
                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] 
                            WHERE
                                1 = 1 
                                AND t1.[id]=@u_sell_id
                                AND ISNULL(C.[k_num],0)<T2.[nums] ";
            // u_sell_id is matched against u_sell.id, and through it against u_sellsub.code.
            return db.ExistsSql(sql, new {u_sell_id });
        }
        /// <summary>
        /// 获取调拨单主表的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_sell_id"></param>
        /// <returns></returns>
        public DbObject GetMoveSellMain(DbFactory db,string u_sell_id)
        {
            // Builds a transfer header from a sales bill. The bill's setdepot (B) becomes the
            // receiving depot_id and merchant_id. The depot named by B.st_bank_name (C) becomes
            // the sending setdepot. Because C is LEFT JOINed, setdepot_id and setmerchant_id are
            // NULL when that name matches no depot, while the row is still returned. code, cz_id,
            // bill, selltype, salestype and set_date are copied from the bill.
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
            // u_sell_id is the bill's u_sell.id.
            return db.QueryItem(sql, new { u_sell_id });
        }
        /// <summary>
        /// 查询调拨单款式表(s_movestyle)的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_sell_id"></param>
        /// <returns></returns>
        public DbArray GetMoveSellStyle(DbFactory db, string u_sell_id)
        {
            // dbnum is the shortfall for each style, summed per SKU: nums - k_num where k_num is
            // positive, otherwise the full nums. For example, nums 5 and k_num 2 give 3. nums 5
            // and k_num -1 give 5, not 6, because stock that is not positive is ignored. Only rows
            // with stock below nums are included. The INNER JOINs drop the order when the set
            // depot's st_bank_name matches no depot.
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
            // sell_nums and stock_nums are plain per-style sums, with a missing stock row counted
            // as 0. The price columns take the MAX over the style's SKU rows, so SKUs of one style
            // with different prices report only the highest.
            return db.Query(sql, new { u_sell_id });
        }
        /// <summary>
        /// 获取调拨单款式颜色明细表(u_movesub)的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_sell_id"></param>
        /// <returns></returns>
        public DbArray GetMoveSellSku(DbFactory db,string u_sell_id)
        {
            // Returns one transfer line per short SKU row, with no grouping. setdepot_id and
            // depotid come from the depot named by st_bank_name, and getdepot_id is the bill's own
            // setdepot. dbnum uses the same rule as the style query, so nums 4 with no stock row
            // gives 4. Unlike GetMoveSellStyle there is no join to b_style, so a SKU whose style
            // has no b_style row appears here but not in the style totals.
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
            // Rows are ordered by the clothing's clothingid, not by the source SKU order used for
            // u_sellsub.
            return db.Query(sql, new { u_sell_id });
        }
        /// <summary>
        /// 调拨单汇总语句
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetMoveSummany(DbBase db, string id)
        {
            // Same totals as GetGySellSummany, but read from u_movesub rows whose code equals id.
            // An id with no rows gives one row of NULL sums.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ", new { id });
        }
        /// <summary>
        /// 更新调拨单汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="code"></param>
        public void UpdateMoveSummany(DbBase db, object data, string code)
        {
            // The code argument is used as the u_move id key, so callers must pass the transfer
            // header's id.
            db.Update("u_move", data, new { id = code });
        }
        /// <summary>
        /// 回写已生成调拨单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGyMoveSellState(DbBase db, object data)
        {
            // Writes the sell result and the move result to the source order in one statement.
            // selldate and movedate both take the current time. data must expose ISSell, sellid,
            // ismove, moveid, order_key and gy_code.
            string sql = @"
                        UPDATE
                            [dbo].BRILARO_GY_Sell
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
            // A non-empty sellid here also removes the order from Sel_GYSellSource's stale-lock
            // reset.
            db.Execute(sql, data);
        }


        /// <summary>
        /// 更新发货单（u_sell）的吊牌单主表编号（cz_code）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditSell_CZ(DbBase db, object data)
        {
            // Appends @comment to the bill's existing comment and keeps the first 498 characters,
            // because SUBSTRING starts at 0 with length 499. For example, 'P123' plus ' X' gives
            // 'P123 X'. If the stored comment is NULL, the concatenation is NULL under default
            // string settings, so comment becomes NULL.
            string sql = @"
                        UPDATE
                            [dbo].[u_sell]
                        SET
                            cz_code = @cz_code,
                            comment = SUBSTRING(comment+@comment,0,499)
                        WHERE
                            [id] = @id
                        ";
            // data must expose cz_code, comment and id.
            db.Execute(sql, data);
        }
         

        #region M店发货
        /// <summary>
        /// 获取Gy_Sell主表的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <returns></returns>
        public DbObject GetGyMSell(DbBase db, string order_key, string gy_code, int issell)
        {
            // This is the same as GetGySell except for selltype. Here selltype takes up to 12
            // characters starting just after '@@'. When '@@' is absent, it is
            // '管易唯品发货'.
            string sql =
                        @"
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
							[dbo].BRILARO_GY_Sell A
							INNER JOIN [dbo].[b_depot] C ON A.[warehouse_code]=C.[depotid]
							INNER JOIN [dbo].[b_depot] D ON A.shop_code=D.[depotid]
							LEFT JOIN plat_user U ON A.zhx_user=U.[userid]
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ";
            // The returned columns match GetGySell's. Only the selltype rule differs, so a row
            // from either query fits the same header shape.
            return db.Single(sql, new
            {
                order_key,
                gy_code,
                issell
            });
        }
        /// <summary>
        /// 写入M发货单(主表)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGyMSell(DbBase db, object data)
        {
            // u_msell.id is what GetGyMSellSummany and UpdateGyMSellSummany later use as code and
            // id.
            db.Insert("u_msell", data);
        }
        /// <summary>
        /// 获取s_sellstyle款式颜色的款式数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <returns></returns>
        public DbArray GetGyMSellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // For the same inputs this gives the same columns and values as GetGySellStyle. A
            // pricing change made in one must be made in the other to keep the two paths in step.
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
					[dbo].BRILARO_GY_Sell A
					INNER JOIN [dbo].[BRILARO_GY_SellSub] B ON A.[order_key] = B.[order_key]
					--INNER JOIN [dbo].[BRILARO_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]
					INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
					INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";
            // Post_feeCheck > 0 adds the summed post_fee to amount_after before dividing by the
            // total qty.
            return db.Query(sql, new
            {
                order_key,
                gy_code,
                Post_feeCheck
            });
        }
        /// <summary>
        /// 写入款式数据(m_sellstyle)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGyMSellStyle(DbBase db, object data)
        {
            // Each row's code must point at its u_msell header.
            db.Insert("u_msellstyle", data);
        }
        /// <summary>
        /// 获取下发的款式颜色明细(u_msellsub)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <returns></returns>
        public DbArray GetGyMSellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Gives the same per-SKU values and ordering as GetGySellSku for the same order.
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
							[dbo].BRILARO_GY_Sell A
							INNER JOIN [dbo].[BRILARO_GY_SellSub] B ON A.[order_key] = B.[order_key]
							--INNER JOIN [dbo].[BRILARO_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]
							INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
							INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
							--LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code]);
                ";
            // The same INNER JOIN rules apply, so SKUs with no B_clothing or b_style match are
            // left out.
            return db.Query(sql, new
            {
                order_key,
                gy_code,
                Post_feeCheck
            });
        }
        /// <summary>
        /// 写入u_msellsub(发货SKU明细数据)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGyMSellSub(DbBase db, object data)
        {
            // GetGyMSellSummany reads these rows by code, so they must be inserted before it runs.
            db.Insert("u_msellsub", data);
        }
        /// <summary>
        /// s_sell的汇总语句
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject GetGyMSellSummany(DbBase db, string code)
        {
            // Totals u_msellsub rows for one M-store header the same way GetGySellSummany totals
            // u_sellsub: znums is the sum of nums and each other total is the sum of nums times
            // one unit price.
            string sql = @"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_msellsub
                                WHERE
                                    code = @code ";
            // When no detail rows exist yet, every total comes back NULL.
            return db.Single(sql, new { code });
        }
        /// <summary>
        /// m_sell汇总更新
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void UpdateGyMSellSummany(DbBase db, object data, string id)
        {
            // Only the u_msell row whose id equals id is updated.
            db.Update("u_msell", data, new { id });
        }
        /// <summary>
        /// 回写已生成发货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGyMSellState(DbBase db, object data)
        {
            // The SQL is identical to EditGyMoveSellState's: it stamps selldate and movedate,
            // records sellid and moveid, and ends the issell lock through @ISSell.
            string sql = @"
                        UPDATE
                            [dbo].BRILARO_GY_Sell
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
            // data must expose ISSell, sellid, ismove, moveid, order_key and gy_code.
            db.Execute(sql, data);
        }
        #endregion
    
    }
}
