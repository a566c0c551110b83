/*
 * Turns downloaded e-commerce sales orders into shipment documents, stock transfers and barcode
 * records by running SQL through the database handle passed to each method. Sel_GYSellSource picks
 * pending orders and locks them by setting issell to 10. For each picked order, a header query,
 * style-level rows and SKU-level rows are read from LZJ_GY_Sell and LZJ_GY_SellSub and inserted
 * into u_sell, u_sellstyle and u_sellsub, or into the u_msell family for the brand-company
 * variant. Totals are then summed back from the inserted detail rows and written onto the header,
 * so the summary read must come after the detail inserts. The transfer methods compare each
 * shipped line with stock at the shipping depot to size u_move and u_movesub. The state updates
 * write the result back to LZJ_GY_Sell, keyed by order_key and code.
 */
using System;
using System.Linq;
using Cloud.Public;
using System.Data;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// Holds no fields or state of its own; every method works only through the db handle and
    /// arguments it is given, so one instance can serve any number of orders.
    /// </summary>
    public class DAGySell_CYMELIN
    {
        /// <summary>
        /// 获取管易销售__电商数据
        /// </summary>
        public DataTable Sel_GYSellSource(DbBase db)
        {
            // Runs as a single batch in four steps. It releases stale locks, snapshots the
            // eligible orders into #GY_Sell, marks those orders issell=10, and returns the
            // snapshot. An order qualifies only with issell 0 or NULL, with a warehouse_code that
            // matches a depot of d_type 0 or 1, with a shop_code that matches a depot of any other
            // d_type, and with no sub line whose sku_code is empty. SellDepot is '唯品发货' when the
            // warehouse depot has a non-empty st_bank_account, otherwise '总仓发货'. A lock counts as
            // stale when issell is 10, sellid is still empty, and more than 3 hours have passed
            // since selldate, or since delivery_date if selldate is NULL.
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
                                INNER JOIN [dbo].[b_depot] B ON A.[warehouse_code] = B.[ec_depotid] AND B.[d_type] IN (0,1)
                                INNER JOIN [dbo].[b_depot] C ON A.[shop_code]=C.[ec_depotid]  AND C.[d_type] NOT IN (0,1)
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
            // The returned rows carry order_key and code, which are the two keys every later
            // per-order method takes as order_key and gy_code. Right after this batch those orders
            // hold issell 10, so a lookup that filters on issell must pass 10 to find them.
            return db.QueryTable(sql);

        }


        //获取管易销售__品牌公司数据
        public DbObject GetGySell(DbBase db,string order_key,string gy_code,int issell)
        {
            // Builds one u_sell header from an order. The setdepot columns come from the warehouse
            // depot C (d_type 0 or 1), and the depot and merchant columns come from the shop depot
            // D (any other d_type). set_date, get_date and cr_date fall back to the current time
            // when delivery_date is NULL, but backdate is delivery_date plus 30 days and stays
            // NULL in that case. For a shop whose s_name contains '唯品', selltype is the last 10
            // characters of platform_code when it holds '@@'; for example 'X@@1234567890' gives
            // '1234567890'. Without '@@' the value is '管易唯品发货', and any other shop gets '管易电商发货'.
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
							INNER JOIN [dbo].[b_depot] C ON A.[warehouse_code]=C.[ec_depotid]  AND C.[d_type] IN (0,1)
							INNER JOIN [dbo].[b_depot] D ON A.shop_code=D.[ec_depotid]  AND D.[d_type] NOT IN (0,1)
							LEFT JOIN plat_user U ON A.zhx_user=U.[userid]
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ";
            // The issell argument must equal the order's current status, with NULL counting as 0.
            // cr_user and cr_name come through a LEFT JOIN on zhx_user, so they are NULL when no
            // plat_user matches.
            return db.Single(sql, new { order_key = order_key, gy_code = gy_code, issell = issell });
        }

        //增加发货单主表
        public void AddGySell(DbBase db, object data)
        {
            // Writes the header row built from GetGySell. Its id is what later identifies the
            // detail rows, because u_sellsub.code is joined to u_sell.id elsewhere in this class.
            db.Insert("u_sell", data);
        }

        //获取销售款式
        public DbArray GetGySellStyle(DbBase db,string order_key,string gy_code,int Post_feeCheck)
        {
            // Groups the order's lines by style, and every style is placed in box '00001'. s_price
            // is (sum of amount_after, plus sum of post_fee when Post_feeCheck is above 0) divided
            // by the summed qty. discount divides that by the SKU's x_price from B_clothing, with
            // 0 or NULL treated as 1. For example, qty 2, amount_after 180, post_fee 10 and flag 1
            // give s_price 95, and with x_price 100 the discount is 0.95. With flag 0 they become
            // 90 and 0.9. Lines whose sku_code has no B_clothing or b_style match drop out of the
            // result.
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
            // The rows carry no id or header code of their own, so the caller has to attach the
            // u_sell header identifiers before inserting them with AddGySellStyle.
            return db.Query(sql, new { order_key = order_key, gy_code = gy_code, Post_feeCheck = Post_feeCheck });
        }

        //增加销售款式
        public void AddGySellStyle(DbBase db, object data)
        {
            // Inserts one style row. The data object must already link the row to the header
            // created by AddGySell.
            db.Insert("u_sellstyle", data);
        }

        //获取销售明细
        public DbArray GetGySellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Uses the same pricing formula as GetGySellStyle but groups by the B_clothing id,
            // giving one row per SKU with its style_id kept via MAX. Rows are ordered by item_code
            // and then sku_code. The x_price, j_cost and j_price columns come from the style
            // record, so SKUs of one style share them. The comment column takes the largest memo,
            // cut by SUBSTRING starting at position 0 with length 298, which keeps at most 297
            // characters.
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
            // Because these rows lack a code, the caller must set code to the header's id before
            // inserting them. GetGySellSummany and the transfer queries find lines only through
            // that link.
            return db.Query(sql, new { order_key = order_key, gy_code = gy_code, Post_feeCheck = Post_feeCheck });
        }

        //增加销售明细
        public void AddGySellSub(DbBase db, object data)
        {
            // Inserts one SKU line into u_sellsub. These rows are the source that
            // GetGySellSummany, ExistsMove and the GetMoveSell queries later read.
            db.Insert("u_sellsub", data);
        }


        //获取销售发货单总数量，总金额
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Totals the lines of one header, where code is the u_sell id stored on each line. For
            // example, lines of 2 at s_price 95 and 1 at s_price 50 give znums 3 and spsums 240.
            // It has to run after all AddGySellSub calls for that header, or the totals miss
            // lines.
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
            // With no matching lines every SUM is NULL, so a header with no detail rows would
            // receive NULL totals.
            return db.Single(sql, new { code = code});
        }

        //销售完成后更新发货主表的箱号，数量，金额
        public void UpdateGySummany(DbBase db, object data, string id)
        {
            // Writes the totals from GetGySellSummany onto the header row whose id matches. Only
            // the columns present in data are set.
            db.Update("u_sell", data, new { id = id });
        }

        //获取完成后单据的明细，准备生成条码拣配单
        public DbArray GetGySellSubUnique(DbBase db,string order_key)
        {
            // Lists the barcode rows of an order in unique_code order, each as a tmid with
            // quantity. The LEFT JOIN keeps a barcode even when its sku_code has no b_clothing
            // row, in which case clothingid and clothing_id are NULL. Unlike the other reads it
            // filters only by order_key, not by code.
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
                            LEFT JOIN [dbo].[b_clothing] B ON A.[sku_code]=B.[clothingid]
                        WHERE 
	                        A.[order_key]=@order_key
                        ORDER BY A.[unique_code]
                ";
            // The rows feed AddGySellSubFormlist, one barcode record per unique code.
            return db.Query(sql, new { order_key = order_key });
        }

        //生成的单据对应的条码表
        public void AddGySellSubFormlist(DbLabel db, object data)
        {
            // Takes a DbLabel rather than a DbBase, so barcode records go through a different
            // handle than the sales document tables.
            db.Insert("tm_formlist", data);
        }

        //更新电商订单状态
        public void EditGySellState(DbBase db, object data)
        {
            // Finishes the order by setting its status, the current time as selldate, and the new
            // sellid. The data object must supply ISSell, sellid, order_key and gy_code. Setting a
            // non-empty sellid also keeps the row out of Sel_GYSellSource's stale-lock reset,
            // which only touches rows with an empty sellid.
            db.Execute(@"UPDATE [dbo].LZJ_GY_Sell SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// Returns true when the depot with this id has a non-empty st_bank_name. That value names
        /// the depot, by depotid, that GetMoveSellMain and the transfer detail queries use as the
        /// transfer source.
        /// </summary>
        public bool ExistsSetdepotBankName(DbFactory db, string id)
        {
            // TOP 1 1 only tests for existence, so which row matches does not matter.
            string sql = @"SELECT TOP 1 1 FROM [dbo].[b_depot] A WHERE A.ID=@id AND ISNULL(A.st_bank_name,'')!='' ";
            return db.ExistsSql(sql, new { id = id});
        }

        /// <summary>
        /// Returns true when at least one line of the given u_sell has less stock at the header's
        /// setdepot than the line ships. A missing stock row counts as 0. For example, a line of 3
        /// with k_num 1 makes the result true.
        /// </summary>
        public bool ExistsMove(DbFactory db, string u_sell_id)
        {
            // Stock is matched per depot and clothing_id through view_b_stock. The condition is on
            // each line separately, not on totals across lines.
            string sql = @"SELECT TOP 1 1
                            FROM
                                u_sell t1
                                INNER JOIN u_sellsub t2 ON t1.id = t2.code
                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] 
                            WHERE
                                1 = 1 
                                AND t1.[id]=@u_sell_id
                                AND ISNULL(C.[k_num],0)<T2.[nums] ";
            // The u_sell_id argument is the header id, the same value the lines hold in their code
            // column.
            return db.ExistsSql(sql, new { u_sell_id = u_sell_id});
        }

        //获取调拨主表数据
        public DbObject GetMoveSellMain(DbFactory db, string u_sell_id)
        {
            // Reads the transfer header for a shipment. The receiving side, depot_id and
            // merchant_id, is the shipment's own setdepot B. The sending side, setdepot_id and
            // setmerchant_id, is depot C, whose depotid equals B's st_bank_name.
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
            // C is LEFT JOINed, so when st_bank_name matches no depot the row still returns, with
            // NULL sending-side columns. The detail queries use INNER JOINs there and would return
            // nothing in that case.
            return db.QueryItem(sql, new { u_sell_id = u_sell_id });
        }

        //获取调拨款式数据
        public DbArray GetMoveSellStyle(DbFactory db, string u_sell_id)
        {
            // Groups the short lines by style, using the same per-line test as ExistsMove. dbnum
            // is the shortfall: nums minus k_num when k_num is positive, otherwise the full nums.
            // For example, nums 5 with k_num 2 gives 3, and k_num 0 or a negative value gives 5.
            // Prices are MAX over the style's lines, taken from the u_sellsub values already
            // stored.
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
            // Returns nothing when the header's depot has no st_bank_name that matches a depot,
            // because of the INNER JOINs on D and E.
            return db.Query(sql, new { u_sell_id = u_sell_id});
        }

        //获取调拨明细数据
        public DbArray GetMoveSellSku(DbFactory db, string u_sell_id)
        {
            // Gives one row per short line, with the same dbnum rule as GetMoveSellStyle.
            // getdepot_id is the shipment's setdepot and setdepot_id is the st_bank_name depot, so
            // the goods move from E into the shipping depot, matching GetMoveSellMain. Rows are
            // ordered by the SKU's clothingid code.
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
            // The rows carry stock_nums and sell_nums next to dbnum, so the caller can see how
            // each shortfall was worked out.
            return db.Query(sql, new { u_sell_id = u_sell_id });
        }

        //获取调拨发货单总数量，总金额
        public DbObject GetMoveSummany(DbBase db, string id)
        {
            // Totals a transfer's lines in u_movesub by their code, which holds the u_move id,
            // just as GetGySellSummany does for u_sellsub. Lines of 3 at s_price 95 give znums 3
            // and spsums 285.
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ";
            // With no u_movesub lines for the id, every total comes back NULL.
            return db.Single(sql, new { id = id});
        }

        //调拨完成后更新调拨发货主表的箱号，数量，金额
        public void UpdateMoveSummany(DbBase db, object data, string code)
        {
            // The code argument is used as the u_move id, so it must be the value the u_movesub
            // lines carry in their code column.
            db.Update("u_move", data, new { id = code });
        }

        //调拨生成后更新下载的销售单状态
        public void EditGyMoveSellState(DbBase db, object data)
        {
            // Records both outcomes on the downloaded order at once: the shipment through issell
            // and sellid, and the transfer through ismove and moveid. selldate and movedate are
            // both stamped with the current time. The data object must supply ISSell, sellid,
            // ismove, moveid, order_key and gy_code.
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
            // Only the row with this order_key and code changes. If the pair matches nothing, the
            // statement updates no rows without signalling it here.
            db.Execute(sql, data);
        }

        //更新到调拨表的销售单
        public void EditSell_CZ(DbBase db, object data)
        {
            // Links a shipment to its transfer by setting cz_code. It also appends @comment to the
            // existing comment, and SUBSTRING from position 0 with length 499 keeps at most 498
            // characters. For example, a 490-character comment plus a 20-character note is cut to
            // 498.
            string sql = @"
                        UPDATE
                            [dbo].[u_sell]
                        SET
                            cz_code = @cz_code,
                            comment = SUBSTRING(comment+@comment,0,499)
                        WHERE
                            [id] = @id
                        ";
            // The data object must supply cz_code, comment and id, where id is the u_sell id.
            db.Execute(sql, data);
        }


        //获取管易销售M__品牌公司数据
        public DbObject GetGyMSell(DbBase db, string order_key, string gy_code, int issell)
        {
            // This is the brand-company variant. Here the warehouse must be a non-warehouse depot
            // (d_type not in 0,1), and the shop depot is not filtered by type. Unlike GetGySell,
            // selltype takes 12 characters after the first '@@'. If '@@' is absent, it is
            // '管易唯品发货'. Receiver and express fields are
            // added. The phone uses receiver_mobile and falls back to receiver_phone, and then to
            // an empty string.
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
							INNER JOIN [dbo].[b_depot] C ON A.[warehouse_code]=C.[ec_depotid] AND C.[d_type] NOT IN (0,1)
							INNER JOIN [dbo].[b_depot] D ON A.shop_code=D.[ec_depotid]
							LEFT JOIN plat_user U ON A.zhx_user=U.[userid]
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ";
            // The row carries the receiver and express columns that GetGySell lacks. It is meant
            // for AddGyMSell, and the same issell matching rule applies as in GetGySell.
            return db.Single(sql, new { order_key = order_key, gy_code = gy_code, issell = issell });
        }

        //增加销售M__品牌公司发货单主表
        public void AddGyMSell(DbBase db, object data)
        {
            // Inserts the brand-company header into u_msell. Its id becomes the code that the
            // u_msellsub lines and GetGyMSellSummany use.
            db.Insert("u_msell", data);
        }

        //获取销售款式
        public DbArray GetGyMSellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Computes the same per-style rows and pricing as GetGySellStyle, including the
            // post-fee flag, the box '00001' and the B_clothing x_price divisor. Only the target
            // tables that the caller writes to differ.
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
            // Rows lack the header id, which the caller has to add before AddGyMSellStyle.
            return db.Query(sql, new { order_key = order_key, gy_code = gy_code, Post_feeCheck = Post_feeCheck });
        }

        //增加销售M__品牌公司款式
        public void AddGyMSellStyle(DbBase db, object data)
        {
            // Inserts one style row for the brand-company document into u_msellstyle.
            db.Insert("u_msellstyle", data);
        }

        //获取销售明细
        public DbArray GetGyMSellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Computes the same per-SKU rows as GetGySellSku, grouped by the B_clothing id and
            // ordered by item_code and sku_code, for the u_msellsub lines.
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
            // As with GetGySellSku, the caller sets code to the u_msell id so that
            // GetGyMSellSummany can find the lines afterwards.
            return db.Query(sql, new { order_key = order_key, gy_code = gy_code, Post_feeCheck = Post_feeCheck });
        }

        //增加销售M__品牌公司明细
        public void AddGyMSellSub(DbBase db, object data)
        {
            // Inserts one SKU line into u_msellsub. GetGyMSellSummany sums these lines later.
            db.Insert("u_msellsub", data);
        }

        /// <summary>
        /// Reports whether u_logistics already has a row whose code equals id. It pairs with
        /// addLogistics, so a caller can check before inserting.
        /// </summary>
        public bool existsItem(DbFactory db, string id)
        {

            // Any matching row makes the result true, however many rows there are.
            return db.ExistsSql("select 1 from u_logistics where code = @id", new { id = id });
        }

        /// <summary>
        /// Inserts a logistics row as given, with no duplicate check of its own, so any check has
        /// to come from existsItem first.
        /// </summary>
        public void addLogistics(DbFactory db, object data)
        {
            // The data object must contain the code that existsItem looks up.
            db.Insert("u_logistics", data);
        }

        //获取管易销售M__品牌公司发货单总数量，总金额
        public DbObject GetGyMSellSummany(DbBase db, string code)
        {
            // Totals a brand-company document from its u_msellsub lines, in the same way as
            // GetGySellSummany. It must follow all AddGyMSellSub calls for that code.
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
            // If the document has no lines, every total is NULL.
            return db.Single(sql, new { code = code });
        }

        //管易销售M__品牌公司完成后更新发货主表的箱号，数量，金额
        public void UpdateGyMSellSummany(DbBase db, object data, string id)
        {
            // Writes the totals onto the u_msell row with the given id. Only the columns present
            // in data are set.
            db.Update("u_msell", data, new { id = id });
        }

        //管易销售__品牌公司生成后更新下载的销售单状态
        public void EditGyMSellState(DbBase db, object data)
        {
            // Runs the same update as EditGyMoveSellState: it sets issell, sellid, ismove and
            // moveid, and stamps both dates with the current time.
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
            // The data object must supply ISSell, sellid, ismove, moveid, order_key and gy_code. A
            // missing member leaves a parameter unbound for Execute.
            db.Execute(sql, data);
        }
    }
}
