/*
 * Moves staged orders from LZJ_GY_Sell and LZJ_GY_SellSub into sell documents (u_sell,
 * u_sellstyle, u_sellsub) and, when the shipping depot is short of stock, into transfer data.
 * Sel_GYSellSource picks eligible orders and locks them by setting issell to 10. Per order, the
 * Get… queries build header, style and detail rows for the caller to insert, and the totals are
 * then read back from the inserted detail rows and written onto the header. The transfer queries
 * read u_sell and u_sellsub by id, so they only see a document after its rows are inserted. The
 * issell, sellid, ismove and moveid columns of LZJ_GY_Sell carry each order's progress between
 * calls.
 */
using System;
using System.Linq;
using Cloud.Public;
using System.Data;


namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// Has no fields and no state between calls. Every method runs on the handle it is given, so
    /// any transaction that groups these calls belongs to the caller.
    /// </summary>
    public class DAGySell_LD
    {

        /// <summary>
        /// Returns a DataTable, while the other reads return DbObject or DbArray. Each row's
        /// order_key and code are the keys that GetGySell, GetGySellStyle and GetGySellSku take as
        /// order_key and gy_code.
        /// </summary>
        public DataTable Sel_GYSellSource(DbBase db)
        {
            // Runs as one batch. It first releases orders stuck in state 10 (being built) for more
            // than 3 hours with no sellid, so a crashed run does not keep them locked forever. It
            // then takes orders in state 0 whose every line has a sku_code, tags each with a
            // SellDepot and MoveType text, and sets them to 10 before returning them, so another
            // run does not pick up the same orders. Orders whose depot codes match no b_depot row
            // are left untouched in state 0. The 3-hour age is measured from selldate, stamped when
            // the order is locked, or from delivery_date when selldate is NULL; if both are NULL the
            // order is never released.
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
                                A.warehouse_code ,
                                A.shop_code,
                                (CASE WHEN b.[d_type] IN (0,1) THEN (CASE WHEN ISNULL( C.st_bank_account,'') !='' THEN '唯品发货' ELSE '总仓发货' END) ELSE '店铺发货' END ) AS SellDepot,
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
            // SELECT … INTO sends nothing back and the UPDATEs return no rows, so the batch's only
            // result set is the final SELECT * FROM #GY_Sell. Inside NOT EXISTS the alias C means
            // LZJ_GY_SellSub and hides the outer depot C. An order with no SellSub lines at all
            // passes that test. If the warehouse d_type is NULL, both IN and NOT IN are unknown,
            // so SellDepot takes its ELSE text and MoveType is ''.
            return db.QueryTable(sql);

        }


        /// <summary>
        /// 发货单表头数据源
        /// </summary>
        public DbObject GetGySell(DbBase db, string order_key, string gy_code, Int32 issell)
        {
            // Header for one staged order whose ISNULL(issell,0) equals @issell, so passing 0 also
            // matches NULL. The warehouse depot (C) supplies setdepot_id and setmerchant_id; the
            // shop depot (D) supplies depot_id and merchant_id. Both joins are INNER, so an
            // unmatched depot code gives no row. The LEFT JOIN to plat_user leaves cr_user and
            // cr_name NULL when zhx_user has no match. set_date, get_date and cr_date fall back to
            // the current time, but backdate is NULL when delivery_date is NULL. For those shops,
            // platform_code 'X@@1234567890' gives selltype '1234567890', its last 10 characters.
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
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ", new { order_key = order_key, gy_code = gy_code, issell = issell });
        }



        /// <summary>
        /// 添加发货单
        /// </summary>
        public void AddGySell(DbBase db, object data)
        {
            // Inserts data as one u_sell row. The id of that row is what UpdateGySummany,
            // GetGySellSummany's code argument and the transfer queries use later.
            db.Insert("u_sell", data);
        }


        /// <summary>
        /// 发货单款式表数据源
        /// </summary>
        public DbArray GetGySellStyle(DbBase db, string order_key, string gy_code, Int32 Post_feeCheck)
        {
            // One row per style. All SellSub lines of order_key are summed, because B joins on
            // order_key only, and lines whose sku_code has no B_clothing or b_style match drop
            // out. With Post_feeCheck > 0, amount_after 300, post_fee 20 and qty 3: s_price =
            // 320/3 = 106.666667. If the largest clothing x_price in the style is 200, discount =
            // 106.666667/200 = 0.533333. A NULL or 0 clothing x_price counts as 1. With
            // Post_feeCheck <= 0, s_price is 100. The returned x_price, j_cost and j_price are the
            // style's values from E, not the clothing's values.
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
					INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
					INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";

            // The memo is cut by SUBSTRING(…,0,298), which in SQL Server returns at most the first
            // 297 characters.
            return db.Query(sql, new { order_key = order_key, gy_code = gy_code, Post_feeCheck = Post_feeCheck });
        }

        /// <summary>
        /// 添加发货单款
        /// </summary>
        public void AddGySellStyle(DbBase db, object data)
        {
            // Inserts one style row into u_sellstyle. The row's link to its header comes from
            // data.
            db.Insert("u_sellstyle", data);
        }


        /// <summary>
        /// 发货单明细表数据源
        /// </summary>
        public DbArray GetGySellSku(DbBase db, string order_key, string gy_code, Int32 Post_feeCheck)
        {
            // Same pricing as GetGySellStyle, but grouped by clothing id, so several GY lines with
            // the same sku_code merge into one detail row and their qty, amount and post_fee are
            // summed. Example: two lines of qty 1 and 2 with amount_after 100 and 180 give nums 3
            // and s_price 280/3 = 93.333333 when fees are off. Rows are ordered by item_code, then
            // sku_code.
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
							INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
							INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
							--LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code]);
                ";
            // Pass the same Post_feeCheck here as for the style query, so style and detail prices
            // use the same basis.
            return db.Query(sql, new { order_key = order_key, gy_code = gy_code, Post_feeCheck = Post_feeCheck });
        }

        /// <summary>
        /// 添加发货单明细
        /// </summary>
        public void AddGySellSub(DbBase db, object data)
        {
            // Inserts one detail row into u_sellsub. GetGySellSummany and ExistsMove find these
            // rows by their code column, which is matched to the header id.
            db.Insert("u_sellsub", data);
        }


        /// <summary>
        /// 统计发货单信息
        /// </summary>
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Reads the totals back from u_sellsub, so it must run after every detail row for the
            // header is inserted. Example: rows (nums 2, s_price 50) and (nums 1, s_price 30) give
            // znums 3 and spsums 130. With no detail rows, every total is NULL.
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
        /// 更新发货单统计信息
        /// </summary>
        public void UpdateGySummany(DbBase db, object data, string id)
        {
            // Writes the totals from GetGySellSummany onto the u_sell row whose id matches.
            db.Update("u_sell", data, new { id = id });
        }

        /// <summary>
        /// 发货单明细表数据源-唯一码表
        /// </summary>
        public DbArray GetGySellSubUnique(DbBase db, string order_key)
        {
            // Filters on order_key only, not on code. The LEFT JOIN keeps unique codes whose
            // sku_code has no b_clothing match, with clothingid and clothing_id NULL. Each row
            // maps unique_code to tmid and qty to nums.
            string sql = @"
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
            // Rows come out sorted by unique code.
            return db.Query(sql, new { order_key = order_key });

        }


        /// <summary>
        /// 添加发货单唯一码
        /// </summary>
        public void AddGySellSubFormlist(DbLabel db, object data)
        {
            // Takes a DbLabel handle, unlike the other inserts, so this row goes through a
            // separate handle from the one the u_sell rows are written on.
            db.Insert("tm_formlist", data);
        }


        /// <summary>
        /// 更改管易发货单状态
        /// </summary>
        public void EditGySellState(DbBase db, object data)
        {
            // Records the result for one order: the new status, the u_sell id in sellid and the
            // current time in selldate. A row locked at 10 with a sellid set is no longer released
            // by Sel_GYSellSource after 3 hours. data must carry ISSell, sellid, order_key and
            // gy_code.
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and [code] = @gy_code", data);

        }

        /// <summary>
        /// 判断是否存在结算店铺银行名称
        /// </summary>
        public Boolean ExistsSetdepotBankName(DbFactory db, string id)
        {
            // True only when the depot with this id has a non-blank st_bank_name. The transfer
            // queries use that value as the depotid of the depot that supplies missing stock.
            string sql = "SELECT TOP 1 1 FROM [dbo].[b_depot] A WHERE A.ID=@id AND ISNULL(A.st_bank_name,'')!='' ";
            // A blank or missing st_bank_name gives false here, and the INNER JOIN in
            // GetMoveSellStyle and GetMoveSellSku would then return no rows.
            return db.ExistsSql(sql, new { id = id });
        }


        #region 生成调拨单  

        /// <summary>
        /// 判断是否存在库存不足状态
        /// </summary>
        public Boolean ExistsMove(DbFactory db, string u_sell_id)
        {
            // True when any detail line of the u_sell document asks for more than the stock of
            // that clothing at the shipping depot (setdepot_id). A missing view_b_stock row counts
            // as zero stock. Example: nums 5 with k_num 4 is short; nums 5 with k_num 5 is not.
            string sql = @"SELECT TOP 1 1
                            FROM
                                u_sell t1
                                INNER JOIN u_sellsub t2 ON t1.id = t2.code
                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] 
                            WHERE
                                1 = 1 
                                AND t1.[id]=@u_sell_id
                                AND ISNULL(C.[k_num],0)<T2.[nums] ";

            // Reads u_sellsub, so it must run after AddGySellSub has written the document's lines.
            return db.ExistsSql(sql, new { u_sell_id = u_sell_id });

        }


        /// <summary>
        /// 获取调拨头信息
        /// </summary>
        public DbObject GetMoveSellMain(DbFactory db, string u_sell_id)
        {
            // B is the shipping depot of the u_sell document. C is the depot whose depotid equals
            // B's st_bank_name, and it is returned as setdepot_id and setmerchant_id. B is
            // returned as depot_id. Because C is LEFT JOINed, those two columns are NULL when no
            // depot matches, but the row still comes back.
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
            // Returns a single item; if no u_sell row has this id, there is nothing to read.
            return db.QueryItem(sql, new { u_sell_id = u_sell_id });
        }

        /// <summary>
        /// 获取调拨款信息
        /// </summary>
        public DbArray GetMoveSellStyle(DbFactory db, string u_sell_id)
        {
            // Style-level rows for the transfer, limited to the same shortage lines as ExistsMove.
            // dbnum per style is the sum of the per-line dbnum used by GetMoveSellSku, so a line
            // with negative stock adds only its ordered quantity. The INNER JOIN to E drops every
            // row when the shipping depot has no st_bank_name match, so an empty result means no
            // supplying depot was found.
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
            // Shortage is judged per clothing line before grouping. A style is listed only when at
            // least one of its lines is short, and sell_nums and stock_nums include only those
            // short lines.
            return db.Query(sql, new { u_sell_id = u_sell_id });
        }

        /// <summary>
        /// 获取调拨单sku表
        /// </summary>
        public DbArray GetMoveSellSku(DbFactory db, string u_sell_id)
        {
            // One row per short detail line. The supplying depot E becomes setdepot_id and the
            // document's shipping depot becomes getdepot_id. Example of dbnum: nums 5 with k_num 2
            // gives 3; k_num 0 or no stock row gives 5; k_num -1 also gives 5, not 6. Prices are
            // copied from u_sellsub unchanged. Rows are sorted by the clothing's clothingid.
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
            // Unlike GetMoveSellStyle, this has no join to b_style, so a clothing whose style has
            // no b_style row can appear here but not in the style result.
            return db.Query(sql, new { u_sell_id = u_sell_id });
        }

        /// <summary>
        /// 获取统计生成信息
        /// </summary>
        public DbObject GetMoveSummany(DbBase db, string id)
        {
            // Same totals as GetGySellSummany, read from u_movesub. The argument named id is
            // matched against the code column, so it must be the u_move header id. With no rows,
            // all totals are NULL.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ", new { id = id });
        }

        /// <summary>
        /// 更新调拨单统计信息
        /// </summary>
        public void UpdateMoveSummany(DbBase db, object data, string code)
        {
            // The argument named code is used as the u_move id key.
            db.Update("u_move", data, new { id = code });
        }


        #endregion

        /// <summary>
        /// 更改管易调拨单状态
        /// </summary>
        public void EditGyMoveSellState(DbBase db, object data)
        {
            // Stamps the sell result and the transfer result in one statement, with selldate and
            // movedate both set to the current time. data must also carry ismove and moveid
            // besides the fields used by EditGySellState.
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
            // The statement is the same as in EditGyMSellState.
            db.Execute(sql, data);
        }



        /// <summary>
        /// 更新生成单的承运商
        /// </summary>
        public void EditSell_CZ(DbBase db, object data)
        {
            // Sets the u_sell cz_code and appends @comment to the existing comment. SUBSTRING with
            // start 0 and length 499 keeps at most the first 498 characters, so a long append is
            // cut.
            string sql = @"
                        UPDATE
                            [dbo].[u_sell]
                        SET
                            cz_code = @cz_code,
                            comment = SUBSTRING(comment+@comment,0,499)
                        WHERE
                            [id] = @id
                        ";

            // data must carry cz_code, comment and id.
            db.Execute(sql, data);

        }






        #region 调拨单生成

        /// <summary>
        /// 发货单表头数据源
        /// </summary>
        public DbObject GetGyMoveOrMSell(DbBase db, string order_key, string gy_code, Int32 issell)
        {
            // Same as GetGySell except selltype for those shops is the 12 characters after '@@'.
            // When there is no '@@', it is '管易唯品发货'.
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
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ", new { order_key = order_key, gy_code = gy_code, issell = issell });
        }




        /// <summary>
        /// 统计发货单或调拨单头
        /// </summary>
        /// <param name="tablename">主表</param>
        public void AddMoveMSell(DbBase db, string tablename, object data)
        {
            // Inserts the header into whichever table the caller names. This lets one path write
            // either a sell or a transfer header from the same GetGyMoveOrMSell row.
            db.Insert(tablename, data);
        }


        /// <summary>
        /// 发货单款式表数据源
        /// </summary>
        public DbArray GetGyMSellStyle(DbBase db, string order_key, string gy_code, Int32 Post_feeCheck)
        {
            // Returns the same columns and values as GetGySellStyle. The get_ price columns stay
            // commented out, so the same style rows serve whichever table AddMoveMSellStyle is
            // given.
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
					INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
					INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";

            // Post_feeCheck > 0 adds post_fee into s_price and discount, exactly as in
            // GetGySellStyle.
            return db.Query(sql, new { order_key = order_key, gy_code = gy_code, Post_feeCheck = Post_feeCheck });
        }


        /// <summary>
        /// 统计发货单或调拨单款
        /// </summary>
        public void AddMoveMSellStyle(DbBase db, string tablename, object data)
        {
            // The target style table is the caller's choice and must accept the columns of
            // GetGyMSellStyle plus the header link the caller adds.
            db.Insert(tablename, data);
        }


        /// <summary>
        /// 发货单明细表数据源
        /// </summary>
        public DbArray GetGyMSellSku(DbBase db, string order_key, string gy_code, Int32 Post_feeCheck)
        {
            // Returns the same columns and values as GetGySellSku: one row per clothing id, with
            // prices spread over the summed qty.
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
							INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
							INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
							--LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code]);
                ";
            // Called with the same Post_feeCheck as GetGyMSellStyle, it keeps detail prices
            // consistent with the style rows.
            return db.Query(sql, new { order_key = order_key, gy_code = gy_code, Post_feeCheck = Post_feeCheck });
        }


        /// <summary>
        /// 统计发货单或调拨单明细
        /// </summary>
        public void AddMoveMSellSub(DbBase db, string tablename, object data)
        {
            // Inserts one detail row into the named table. GetMoveMSellSummany later reads that
            // table by code, so the insert must come first.
            db.Insert(tablename, data);
        }


        /// <summary>
        /// 统计发货单或调拨单信息
        /// </summary>
        /// <param name="tablenameSub">明细表</param>
        public DbObject GetMoveMSellSummany(DbBase db, string tablenameSub, string code)
        {
            // tablenameSub is spliced into the statement text rather than passed as a parameter,
            // so it must name a table with nums, s_price, j_cost, x_price, j_price and code
            // columns. Example: rows (2, 50) and (1, 30) give znums 3 and spsums 130.
            return db.Single(@"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    " + tablenameSub + @"
                                WHERE
                                    code = @code ", new { code = code });
        }


        /// <summary>
        /// 更新发货单统计信息
        /// </summary>
        public void UpdateMoveMSellSummany(DbBase db, string tablename, object data, string id)
        {
            // Writes the totals onto the row of the named header table whose id matches. Use the
            // header table that pairs with the detail table passed to GetMoveMSellSummany.
            db.Update(tablename, data, new { id = id });
        }


        /// <summary>
        /// 更改管易发货单状态
        /// </summary>
        public void EditGyMSellState(DbBase db, object data)
        {
            // Same update as EditGyMoveSellState. It sets the sell and transfer status, ids and
            // timestamps for one order_key and code pair.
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
            // data must carry ISSell, sellid, ismove, moveid, order_key and gy_code.
            db.Execute(sql, data);

        }

        #endregion

    }
}
