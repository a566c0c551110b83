/*
 * Prepares sales documents from pending rows in LZJ_LM_Order and writes back status.
 * Sel_GYSellSource claims orders by setting issell to 10. GetGySell, GetGySellStyle and
 * GetGySellSku then read the header, per-style and per-item rows for each order, and the matching
 * Add methods insert them into u_sell, u_sellstyle and u_sellsub. GetGySellSummany reads
 * u_sellsub, so it only sees lines already inserted; its result goes back through UpdateGySummany.
 * ExistsMove and the GetMove methods then read the stored sell and stock to find lines short of
 * stock. No method keeps state; each runs one statement on the db object passed in.
 */
using System;
using System.Linq;
using Cloud.Public;
using System.Data;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// Has no fields, so any grouping of these calls into one unit of work depends on the db
    /// objects passed in.
    /// </summary>
    public class DALmSell_HS
    {
        /// <summary>
        ///*********************获取【销售】来源单据*********************
        /// </summary>
        public DataTable Sel_GYSellSource(DbBase db)
        {
            // The batch does four things in order: reopen stale claims, collect candidates, claim
            // them, return them. A claim is stale when issell is 10, sellid is still empty, and
            // more than 3 hour boundaries have passed since selldate, or since modifyTime if
            // selldate is null. For example, selldate 09:00 gives 3 at 12:30 and stays claimed,
            // but gives 4 at 13:00 and goes back to 0. An order is a candidate only if its
            // WarehouseID exists in b_depot and none of its sub lines has an empty sku. Claiming
            // sets issell to 10, so the next run's candidate filter skips these orders.
            string strsql = @"
			                IF OBJECT_ID('tempdb..#LM_Sell')<>0 drop table #LM_Sell;

                            --将超过3小时[正在生成中]的单据状态恢复成未生成状态
                            UPDATE [dbo].[LZJ_LM_Order] SET [issell]=0 
                            WHERE ISNULL(issell, 0)=10 
                            AND ISNULL([sellid],'')=''
                            AND DATEDIFF(HOUR,ISNULL([selldate],CONVERT(DATETIME,[modifyTime])),GETDATE())>3 ;

			                --生成发货单
                            SELECT
				                a.[order_key],
                                A.orderSn AS code ,
                                A.WarehouseID AS warehouse_code ,
                                A.DepotID AS shop_code
                            INTO #LM_Sell
                            FROM
                                [dbo].LZJ_LM_Order A
                                INNER JOIN [dbo].[b_depot] B ON A.[WarehouseID] = B.[depotid] 
                                --AND B.[d_type] IN (0, 1 )
                            WHERE
                                ISNULL(A.issell, 0) = 0
                                AND NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[LZJ_LM_OrderSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.sku,'') ='' )
                            ORDER BY
                                A.[crdate];
                
                            --将单据状态锁定，避免生成的过程中重复下载
                            UPDATE LZJ_LM_Order SET issell=10,[selldate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #LM_Sell B WHERE B.[order_key]=LZJ_LM_Order.[order_key] AND B.[code]=LZJ_LM_Order.[orderSn]);
                            SELECT * FROM #LM_Sell ";

            // Each returned row carries order_key and code; code is the orderSn that the other
            // methods take as gy_code.
            return db.QueryTable(strsql);
        }

        //获取发货主表数据
        public DbObject GetGySell(DbBase db, string order_key, string gy_code, int issell)
        {
            var entity = new
            {
                order_key = order_key,
                gy_code = gy_code,
                issell = issell
            };
            // C is the warehouse depot, and its ids become setdepot_id and setmerchant_id. D is
            // the shop depot, and its ids become depot_id and merchant_id. Both are inner joins,
            // so if either depot is missing from b_depot no row comes back. The user join is a
            // left join, so cr_user and cr_name can be null. The three dates fall back to now when
            // modifyTime is null. backdate is modifyTime plus 30 days and has no fallback, so it
            // is null in that case. selltype and salestype are fixed literals. An order claimed by
            // Sel_GYSellSource has issell 10, so only @issell = 10 finds it until its status
            // changes.
            return db.Single(@"
                            SELECT
							--@sellid AS id,
							--0 AS states,
							--@newcode AS code,
							A.orderSn AS bill,
							--NULL AS cz_id,

							--NULL AS  [cz_code] ,
							--NULL AS [type_id] ,
							--C.D_TYPE AS [d_type] ,
                            0 AS d_type,
							C.merchant_id AS [setmerchant_id] ,
							C.ID AS [setdepot_id] ,
							
							D.ID AS   [depot_id] ,
							D.merchant_id AS [merchant_id] ,
							ISNULL(CONVERT(DATETIME,A.[modifyTime]),GETDATE()) AS [set_date] ,
							ISNULL(CONVERT(DATETIME,A.[modifyTime]),GETDATE()) AS [get_date] ,
							--0 AS [znums] ,
          
							--0 AS  [spsums] ,
							--0 AS  [xpsums] ,
							--0 AS  [jcsums] ,
							--0 AS  [jpsums] ,
							--GETDATE() AS [crdate] ,

							A.orderOriginSn AS  [comment] ,--平台单号
							--0 AS [chk_sure] ,
							--NULL AS [chk_date] ,
							--NULL AS [chk_user] ,
							--NULL AS [chk_name] ,
							
							--NULL AS [chk_comment] ,
							--0 AS [sure] ,
							--NULL AS [sure_date] ,
							--NULL AS [sure_user] ,
							--NULL AS [sure_name] ,
							
							ISNULL(CONVERT(DATETIME,A.[modifyTime]),GETDATE()) AS   [cr_date] ,
							U.userid AS [cr_user] ,
							U.username AS [cr_name] ,
							--NULL AS [sure_comment] ,
							--NULL AS [update_name] ,
							
							--NULL AS [update_date] ,
							--NULL AS [backrate] ,
							CONVERT(DATETIME,A.[modifyTime])+30 AS backdate,

          --                  (CASE WHEN CHARINDEX('唯品',D.[s_name])>0 
						    --THEN (CASE WHEN CHARINDEX('@@',A.[platform_code])>0 THEN RIGHT(A.[platform_code],10) ELSE '示例店唯品发货' END)
						    ----SUBSTRING([platform_code],CHARINDEX('@@',A.[platform_code])+2,12)
						     --   ELSE '示例店电商发货' END) AS selltype,
							'能猫电商销售' AS selltype,
                            '能猫销售' AS salestype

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
							[dbo].LZJ_LM_Order A
							INNER JOIN [dbo].[b_depot] C ON A.[WarehouseID]=C.[depotid]
							INNER JOIN [dbo].[b_depot] D ON A.DepotID=D.[depotid]
							LEFT JOIN plat_user U ON A.zhx_user=U.[userid]
						WHERE A.[order_key]=@order_key AND A.[orderSn] = @gy_code
                        AND ISNULL(A.issell, 0) = @issell ", entity);
        }
        //单据主表新增
        public void AddGySell(DbBase db, object data)
        {
            db.Insert("u_sell", data);
        }

        //获取发货款式表数据
        public DbArray GetGySellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Groups the order's lines by style. The cost and price columns come from b_style and
            // are the same across a group, so MAX just picks that value. s_price is total
            // saleAmount divided by total qty; the +0 means no post fee is added. discount divides
            // s_price by the B_clothing x_price, with 0 or null treated as 1, while the returned
            // x_price column comes from b_style. For example, lines with qty 2 and 3 and
            // saleAmount 80 and 120 give s_price 200/5 = 40; a B_clothing x_price of 50 then gives
            // discount 0.8. A line whose sku has no B_clothing row, or whose style has no b_style
            // row, is left out.
            string strsql = @"
                SELECT
	                --dbo.func_id() AS id,
	                --@sellid AS code,--发货单主表单据编号
	                '00001' AS boxid,
	                D.style_id,--款式ID
	                SUM(b.[qty]) AS nums,
	
	                MAX(ISNULL(E.[J_cost],0)) AS j_cost,
	                MAX(ISNULL(E.[J_price],0)) AS j_price,
	                MAX(ISNULL(E.[x_price],0)) AS x_price,
	                --CAST(((ISNULL(SUM(B.saleAmount),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
	                --CAST((ISNULL(SUM(B.saleAmount),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--示例店按SKU汇总：(让利后金额+物流费用)/总数量
	                CAST(((ISNULL(SUM(B.saleAmount),0)+0)/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
	                CAST((ISNULL(SUM(B.saleAmount),0)+0)/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--示例店按SKU汇总：(让利后金额+物流费用)/总数量

	                --SUBSTRING(MAX(B.memo),0,298) AS comment
	                NULL AS comment
                FROM
	                [dbo].LZJ_LM_Order A
	                INNER JOIN [dbo].[LZJ_LM_OrderSub] B ON A.[order_key] = B.[order_key]
	                --INNER JOIN [dbo].[LZJ_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]
	                INNER JOIN [dbo].[B_clothing] D ON B.sku=D.[clothingid]
	                INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
                WHERE 1=1
					AND A.[order_key]=@order_key AND A.[orderSn] = @gy_code
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";

            var param = new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck
            };

            return db.Query(strsql, param);
        }
        //单据款式表新增
        public void AddGySellStyle(DbBase db, object data)
        {
            db.Insert("u_sellstyle", data);
        }

        //获取发货明细表数据
        public DbArray GetGySellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Uses the same pricing as GetGySellStyle but groups per item (D.id) and also returns
            // style_id. Rows are ordered by style number and then item number. Example: one line
            // with qty 1, saleAmount 99 and x_price 0 gives s_price 99 and discount 99, because
            // the 0 divisor becomes 1.
            string strsql = @"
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
	                    --CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
	                    CAST(((ISNULL(SUM(B.saleAmount),0)+0)/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,

	                    --CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--示例店按SKU汇总：(让利后金额+物流费用)/总数量
	                    CAST((ISNULL(SUM(B.saleAmount),0)+0)/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--示例店按SKU汇总：(让利后金额+物流费用)/总数量

	                    --SUBSTRING(MAX(B.memo),0,298) AS comment
	                    NULL AS comment
                    FROM
	                    [dbo].LZJ_LM_Order A
	                    INNER JOIN [dbo].[LZJ_LM_OrderSub] B ON A.[order_key] = B.[order_key]
	                    --INNER JOIN [dbo].[LZJ_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]
	                    INNER JOIN [dbo].[B_clothing] D ON B.[sku]=D.[clothingid]
	                    INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
	                    --LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]
                    WHERE 1=1
                       AND A.[order_key]=@order_key AND A.[orderSn] = @gy_code
                    GROUP BY D.[id]
                    ORDER BY MAX(D.[styleid]),MAX(D.[clothingid])
                ";

            var param = new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck
            };

            return db.Query(strsql, param);
        }
        //单据明细表新增
        public void AddGySellSub(DbBase db, object data)
        {
            db.Insert("u_sellsub", data);
        }

        //单据汇总信息
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Sums the u_sellsub lines whose code equals the given value; ExistsMove joins
            // u_sellsub.code to u_sell.id, so this is the sell id. Lines with nums 2 at s_price 40
            // and nums 1 at s_price 99 give znums 3 and spsums 179. With no lines, every sum is
            // null.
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

        //汇总回写
        public void UpdateGySummany(DbBase db, object data, string id)
        {
            // Writes the summary totals onto the u_sell row whose id matches.
            db.Update("u_sell", data, (object)new { id = id });
        }

        //获取单据明细表唯一码
        public DbArray GetGySellSubUnique(DbBase db, string order_key)
        {
            // Filters only on order_key, not orderSn. The left join on oldclothing keeps unique
            // codes whose sku_code matches no item, and their clothingid and clothing_id come back
            // null.
            string strsql = @"
                        SELECT
                            --A.item_code ,
                            --A.sku_code ,
                            A.unique_code  AS tmid,
                            B.[clothingid],
                            B.[id] AS clothing_id,
                            A.qty AS nums
                        FROM
                            [LZJ_LM_OrderSubUnique] A
                            LEFT JOIN [dbo].[b_clothing] B ON A.[sku_code]=B.[oldclothing]
                        WHERE 
	                        A.[order_key]=@order_key
                        ORDER BY A.[unique_code]
                ";

            var param = new
            {
                order_key = order_key
            };

            return db.Query(strsql, param);
        }
        //唯一码新增
        public void AddGySellSubFormlist(DbLabel db, object data)
        {
            // Takes a DbLabel instead of the DbBase the other inserts use, so these rows go
            // through a different connection object.
            db.Insert("tm_formlist", data);
        }

        //更新单据状态
        public void EditGySellState(DbBase db, object data)
        {
            // data must supply ISSell, sellid, order_key and gy_code. Once sellid is non-empty,
            // Sel_GYSellSource's stale-claim reset no longer reopens the order, even if issell is
            // still 10.
            string strsql = @"UPDATE [dbo].LZJ_LM_Order SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and [orderSn] = @gy_code";
            db.Execute(strsql, data);
        }

        //是否存在可用库存不足、需要调拨的明细
        public bool ExistsMove(DbFactory db, string u_sell_id)
        {
            // True when any line of the sell needs more than the stock available at its setdepot.
            // A missing view_b_stock row counts as 0, so a line with nums 3 and no stock row
            // qualifies.
            string strsql = @"SELECT TOP 1 1
                            FROM
                                u_sell t1
                                INNER JOIN u_sellsub t2 ON t1.id = t2.code
                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] 
                            WHERE
                                1 = 1 
                                AND t1.[id]=@u_sell_id
                                AND ISNULL(C.[k_num],0)<T2.[nums] ";
            return db.ExistsSql(strsql, new { u_sell_id = u_sell_id });
        }

        //获取调拨单主表
        public DbObject GetMoveSellMain(DbFactory db, string u_sell_id)
        {
            // B is the sell's setdepot and becomes depot_id. C is the depot whose depotid equals
            // B.st_bank_name and becomes setdepot_id, the depot the goods move from. C is a left
            // join, so its columns are null when no depot matches.
            string strsql = @"SELECT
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
            return db.QueryItem(strsql, new { u_sell_id = u_sell_id });
        }

        //获取调拨单款式表
        public DbArray GetMoveSellStyle(DbFactory db, string u_sell_id)
        {
            // dbnum is the shortfall per style, summed per item. When k_num is positive it is nums minus k_num, so
            // selling 5 with 2 in stock moves 3. Otherwise the whole nums is moved, so negative
            // stock never increases the transfer. Unlike GetMoveSellMain, the inner join on E
            // drops every row when there is no source depot.
            string strsql = @"SELECT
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
            // Keeps only lines that fail the same stock test as ExistsMove, so a style whose items
            // are all in stock does not appear. The inner join to b_style also drops items whose
            // style has no row.
            return db.Query(strsql, new { u_sell_id = u_sell_id });
        }

        //获取调拨单明细表
        public DbArray GetMoveSellSku(DbFactory db, string u_sell_id)
        {
            // Returns one row per short line. It reverses the depots: E, found through
            // st_bank_name, becomes setdepot_id, and the sell's setdepot becomes getdepot_id.
            // dbnum works as in GetMoveSellStyle; for example, k_num -2 with nums 3 gives 3. This
            // query has no b_style join, so an item whose style is missing from b_style appears
            // here but is absent from the style query.
            string strsql = @"SELECT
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
            return db.Query(strsql, new { u_sell_id = u_sell_id });
        }

        //调拨单汇总信息
        public DbObject GetMoveSummany(DbBase db, string id)
        {
            // Uses the same sum formulas as GetGySellSummany, applied to u_movesub lines whose
            // code equals the given id.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ", new { id = id });
        }

        //调拨单汇总回写
        public void UpdateMoveSummany(DbBase db, object data, string code)
        {
            // The code argument is matched against u_move.id.
            db.Update("u_move", data, (object)new { id = code });
        }

        #region 更新单据状态

        /// <summary>
        /// 更新单据状态
        /// </summary>
        public void EditGyMoveSellState(DbBase db, object data)
        {
            // This matches on [orderSn], like the other order updates.
            string strsql = @"
                        UPDATE
                            [dbo].LZJ_LM_Order
                        SET
                            issell = @ISSell ,
                            [selldate] = GETDATE() ,
                            [sellid] = @sellid ,
                            ismove = @ismove,
                            movedate= GETDATE() ,
                            moveid = @moveid
                        WHERE
                            [order_key] = @order_key AND [orderSn] = @gy_code 
                        ";
            // data must supply ISSell, sellid, ismove, moveid, order_key and gy_code. Both
            // selldate and movedate are set to the current time.
            db.Execute(strsql, data);
        }

        #endregion

        #region 修复单据信息

        //回调单号回写发货单
        public void EditSell_CZ(DbBase db, object data)
        {
            // Appends @comment to the existing comment. SQL Server's SUBSTRING counts start 0
            // against the length, so it keeps the first 498 characters; SUBSTRING('abc',0,2) gives
            // 'a'. Under default null concatenation, a null existing comment makes the result
            // null.
            string strsql = @"
                        UPDATE
                            [dbo].[u_sell]
                        SET
                            cz_code = @cz_code,
                            comment = SUBSTRING(comment+@comment,0,499)
                        WHERE
                            [id] = @id
                        ";
            db.Execute(strsql, data);
        }

        #endregion
    }
}
