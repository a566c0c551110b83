/*
 * Moves staged sales orders from BRILARO_GY_Sell and BRILARO_GY_SellSub into shipment documents:
 * u_sell with u_sellstyle and u_sellsub lines, or u_msell with u_msellstyle and u_msellsub lines.
 * It also reads the data for transfer documents (u_move) when the shipping depot lacks stock.
 * Sel_GYSellSource claims pending orders by setting issell to 10. The Get methods then read one
 * order's header and its lines, grouped by style and by SKU and matched on order_key and code, and
 * the Add methods insert the rows the caller builds from them. The issell, sellid, ismove and
 * moveid columns on BRILARO_GY_Sell carry the state between calls, and the Edit methods write them
 * back. The summary queries read only lines already inserted, and the move queries compare
 * u_sellsub quantities with view_b_stock at the sell's setdepot_id.
 */
using System;
using System.Linq;
using Cloud.Public;
using System.Data;
using System.Security.Cryptography;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// 管易销售单数据操作类（中台）
    /// </summary>
    public class DAGySell_HR
    {
        #region 销售单数据同步
        /// <summary>
        /// 读取待同步的销售单
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DataTable Sel_GYSellSource(DbBase db)
        {
            // Runs as one batch, so the steps must stay in this order. The temp table is dropped
            // first so that repeated calls on the same connection can recreate #GY_Sell. Orders
            // stuck at issell=10 with no sellid are released back to 0 once the lock is more
            // than 3 hours old. The time is measured from selldate, which is stamped when the lock
            // is taken. Only orders at issell=0 are picked, and only those where every line has a
            // sku_code; an order with any blank sku line is skipped. The picked rows are then set
            // to 10, so a second run cannot pick them again, and the locked rows are returned
            // oldest crdate first.
            string strSql = @"
			                IF OBJECT_ID('tempdb..#GY_Sell')<>0 drop table #GY_Sell;

                            --将超过3个小时[正在生成中]的单据状态恢复成未生成状态
                            UPDATE [dbo].[BRILARO_GY_Sell] SET [issell]=0 
                            WHERE ISNULL(issell, 0)=10 
                            AND ISNULL([sellid],'')=''
                            AND DATEDIFF(HOUR,ISNULL([selldate],[delivery_date]),GETDATE())>3 ;

			                --生成发货单
                            SELECT
				                a.[order_key],
                                A.code ,
                                A.warehouse_code ,
                                A.shop_code,
                                C.d_type,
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
                            UPDATE BRILARO_GY_Sell SET issell=10,[selldate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_Sell B WHERE B.[order_key]=BRILARO_GY_Sell.[order_key] AND B.[code]=BRILARO_GY_Sell.[code]);
                            SELECT * FROM #GY_Sell ";
            // SellDepot comes from the warehouse depot. A d_type of 0 or 1 gives one of two
            // labels, chosen by whether st_bank_account is blank; any other d_type gives '店铺发货'.
            // MoveType is filled only for that third case: for example, warehouse d_type 2 whose
            // parentid equals the shop's parentid gives '同区调拨', otherwise '跨区调拨'. The inner joins
            // on b_depot mean an order whose warehouse_code or shop_code has no depot row is
            // neither returned nor locked, so it stays at issell 0.
            return db.QueryTable(strSql);
        }

        /// <summary>
        /// Reads the header fields for one staged order, ready to be inserted by AddGySell. The
        /// issell argument must equal the row's current state exactly, with NULL counted as 0. To
        /// read an order locked by Sel_GYSellSource, the caller passes 10; any other value returns
        /// no matching row.
        /// </summary>
        public DbObject GetGySell(DbBase db, string order_key, string gy_code, int issell)
        {
            // When the shop name holds the marker and platform_code contains '@@', selltype is the
            // last 10 characters of platform_code. For example, 'X@@1234567890' gives
            // '1234567890'. set_date, get_date and cr_date fall back to the current time when
            // delivery_date is NULL, but backdate (delivery_date plus 30 days) does not, so it
            // stays NULL. d_type is always 0. cr_user and cr_name are NULL when zhx_user matches
            // no plat_user row.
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
							[dbo].BRILARO_GY_Sell A
							INNER JOIN [dbo].[b_depot] C ON A.[warehouse_code]=C.[depotid]
							INNER JOIN [dbo].[b_depot] D ON A.shop_code=D.[depotid]
							LEFT JOIN plat_user U ON A.zhx_user=U.[userid]
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ",
                    new
                    {
                        order_key = order_key,
                        gy_code = gy_code,
                        issell = issell
                    });
        }
        /// <summary>
        /// 写入u_sell
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGySell(DbBase db, object data)
        {
            // Inserts one u_sell header. Its id is the value later matched by u_sellsub.code in
            // GetGySellSummany and the move queries, and by UpdateGySummany.
            db.Insert("u_sell", data);

        }
        /// <summary>
        /// 获取发货按款汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <returns></returns>
        public DbArray GetGySellStyle(DbBase db, string order_key, string gy_code,int Post_feeCheck)
        {
            // Groups the order's lines by style. s_price is (sum of amount_after, plus sum of
            // post_fee when the flag is on) divided by total qty. discount is s_price divided by
            // the largest B_clothing x_price in the group, with NULL or 0 prices treated as 1.
            // Example: amount_after 180, post_fee 20, qty 2, x_price 200 gives s_price 100 and
            // discount 0.5 with the flag on, and 90 and 0.45 with it off.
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
					INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
					INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";
            // Post_feeCheck is only compared with 0, so any positive value adds post_fee and 0 or
            // a negative value leaves it out. boxid is always '00001'. The comment is the largest
            // memo in the group; because SUBSTRING starts at 0 in SQL Server, it is cut to at most
            // 297 characters.
            return db.Query(sql, new
            {
                order_key=order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck //0:物流费不进入折扣率，1、物流费进入折扣率
            });
        }
        /// <summary>
        /// 将数据写入u_sellstyle
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGySellStyle(DbBase db, object data)
        {
            // Inserts one per-style row; the caller supplies the columns, including any link to
            // the u_sell header.
            db.Insert("u_sellstyle", data);

        }
        /// <summary>
        /// 获取发货按SKU汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="Post_feeCheck"></param>
        /// <returns></returns>
        public DbArray GetGySellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Same price formulas as GetGySellStyle, but with one row per B_clothing id. style_id
            // is wrapped in MAX only because it is not grouped; each clothing row has one style.
            // Lines whose sku_code has no B_clothing row, or whose style has no b_style row, are
            // dropped by the inner joins, so nums can total less than the order's qty.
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
							INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
							INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
							--LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code]);
                ";
            // The style-level s_price is a quantity-weighted average of these SKU prices. For
            // example, SKU1 with 2 units for 200 and SKU2 with 1 unit for 50 give 100 and 50 here,
            // and 250/3 = 83.333333 for their style.
            return db.Query(sql, new
            {
                order_key=order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck //0:物流费不进入折扣率，1、物流费进入折扣率
            });
        }
        /// <summary>
        /// 将数据写入u_sellsub
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGySellSub(DbBase db, object data)
        {
            // The row's code must be the u_sell id, because GetGySellSummany and the move queries
            // join on u_sellsub.code = u_sell.id.
            db.Insert("u_sellsub", data);
        }
        /// <summary>
        /// 获取发货单汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Totals only the u_sellsub rows already inserted under this code, so it has to run
            // after every AddGySellSub for the document. Example: lines (2 units, s_price 100,
            // j_cost 40) and (1 unit, 50, 20) give znums 3, spsums 250, jcsums 100. With no lines,
            // every sum is NULL.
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
                                    code = @code ",
                                    new
                                    {
                                        code = code
                                    });

        }
        /// <summary>
        /// 更新发货单单品汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void UpdateGySummany(DbBase db, object data, string id)
        {
            // Writes the totals from GetGySellSummany onto the u_sell row whose id matches.
            db.Update("u_sell", data, new
            {
                id = id
            });
        }
        /// <summary>
        /// 获取SKU明细,包含吊牌明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <returns></returns>
        public DbArray GetGySellSubUnique(DbBase db, string order_key)
        {
            // Lists each unique code staged for the order together with its quantity. This is
            // filtered by order_key only, not by the code used by the other Get methods.
            string strSql = @"
                        SELECT
                            --A.item_code ,
                            --A.sku_code ,
                            A.unique_code  AS tmid,
                            B.[clothingid],
                            B.[id] AS clothing_id,
                            A.qty AS nums
                        FROM
                            [BRILARO_GY_SellSubUnique] A
                            LEFT JOIN [dbo].[b_clothing] B ON A.[sku_code]=B.[clothingid]
                        WHERE 
	                        A.[order_key]=@order_key
                        ORDER BY A.[unique_code]
                ";
            // Because of the LEFT JOIN, a unique code whose sku_code matches no b_clothing row is
            // still returned, with NULL clothingid and clothing_id. Rows come back in unique_code
            // order.
            return db.Query(strSql, new
            {
                order_key = order_key
            });
        }

        /// <summary>
        /// Writes one tm_formlist row; unlike the other writers it takes a DbLabel, not a DbBase.
        /// </summary>
        public void AddGySellSubFormlist(DbLabel db, object data)
        {
            // The row is passed through unchanged, so the caller must build every tm_formlist
            // column, for example from GetGySellSubUnique.
            db.Insert("tm_formlist", data);
        }

        /// <summary>
        /// 修改单据生成状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGySellState(DbBase db, object data)
        {           
            // data must provide ISSell, sellid, order_key and gy_code, and selldate is re-stamped
            // with the current time. The 3-hour release in Sel_GYSellSource only touches rows with
            // a blank sellid. Once a sellid is written here, that release never moves the row back
            // to 0, even if ISSell stays 10.
            db.Execute("UPDATE [dbo].BRILARO_GY_Sell SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }
        /// <summary>
        /// 判断指定发货归属店铺设库信息是否存在
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool ExistsSetdepotBankName(DbFactory db, string id)
        {
            // A depot id with a NULL or blank st_bank_name, or an id with no b_depot row, returns
            // false.
            string strSql = @"SELECT TOP 1 1 FROM [dbo].[b_depot] A WHERE A.ID=@id AND ISNULL(A.st_bank_name,'')!='' ";
            // true as soon as one row matches.
            return db.ExistsSql(strSql, new
            {
                id = id
            });
        }
        /// <summary>
        /// 判断发货单相关商品是否有不足，如果不足，调拨单中心库需要进行库存调整
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_sell_id"></param>
        /// <returns></returns>
        public bool ExistsMove(DbFactory db, string u_sell_id)
        {
            // true when any line of the sell needs more units than the setdepot holds. Missing
            // stock rows count as 0. Example: nums 5 with k_num 3, or with no view_b_stock row,
            // makes this true.
            string strSql = @"SELECT TOP 1 1
                            FROM
                                u_sell t1
                                INNER JOIN u_sellsub t2 ON t1.id = t2.code
                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] 
                            WHERE
                                1 = 1 
                                AND t1.[id]=@u_sell_id
                                AND ISNULL(C.[k_num],0)<T2.[nums] ";
            // The id is the u_sell id written by AddGySell, not the staged order_key.
            return db.ExistsSql(strSql, new
            {
                u_sell_id = u_sell_id
            });
        }
        /// <summary>
        /// 调拨单主表数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_sell_id"></param>
        /// <returns></returns>
        public DbObject GetMoveSellMain(DbFactory db, string u_sell_id)
        {
            // Builds the transfer header from the u_sell row. The sell's setdepot becomes depot_id
            // and merchant_id, and the depot whose depotid equals that depot's st_bank_name
            // becomes setdepot_id and setmerchant_id. bill, selltype, salestype and set_date are
            // copied across.
            string strSql = @"SELECT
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
            // Because the second b_depot join is a LEFT JOIN, setdepot_id and setmerchant_id come
            // back NULL when st_bank_name matches no depot. ExistsSetdepotBankName only checks
            // that the name is not blank.
            return db.QueryItem(strSql, new
            {
                u_sell_id = u_sell_id
            });
        }
        /// <summary>
        /// ，通过发货单ID
        /// 发货单款式数据,【用户发货单据ID过滤】；发货款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_sell_id"></param>
        /// <returns></returns>
        public DbArray GetMoveSellStyle(DbFactory db, string u_sell_id)
        {
            // Covers only the lines that pass the shortfall test in ExistsMove, grouped by style.
            // dbnum per line is nums minus k_num when k_num is above 0, otherwise the whole nums.
            // Example: nums 5, k_num 3 gives 2; k_num 0 or -2 gives 5. Prices are the largest
            // values among the style's sell lines.
            string strSql = @"SELECT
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

            // The inner join on the st_bank_name depot means a sell whose depot name matches no
            // depot returns no style rows, even though GetMoveSellMain still returns a header.
            return db.Query(strSql, new
            {
                u_sell_id= u_sell_id
            });
        }
        /// <summary>
        /// 调拨单单品数据
        /// 调拨单要向中心库调货
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_sell_id"></param>
        /// <returns></returns>
        public DbArray GetMoveSellSku(DbFactory db, string u_sell_id)
        {
            // One row per short line, with the same dbnum rule as GetMoveSellStyle. setdepot_id is
            // the st_bank_name depot, which is the source, and getdepot_id is the sell's own
            // setdepot, which receives the goods. Prices are copied from the u_sellsub line.
            string strSql = @"SELECT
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

            // Rows come back in clothingid order.
            return db.Query(strSql, new
            {
                u_sell_id =u_sell_id
            });
        }

        /// <summary>
        /// 调货单汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetMoveSummany(DbBase db, string id)
        {
            // Totals the u_movesub rows whose code equals the given id, in the same way
            // GetGySellSummany does, so it must run after those lines exist. With no lines every
            // sum is NULL.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ",
                            new
                            {
                                id = id
                            });
        }
        /// <summary>
        /// 更新调货单汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="code"></param>
        public void UpdateMoveSummany(DbBase db, object data, string code)
        {
            // The code argument is matched against the id column of u_move.
            db.Update("u_move", data, new
            {
                id = code
            });
        }
        #endregion

        #region 无需发货单据转调拨单处理

        /// <summary>
        /// 调拨处理；修改单据生成状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGyMoveSellState(DbBase db, object data)
        {
            // Records both results on the staged row in one statement. data must provide ISSell,
            // sellid, ismove, moveid, order_key and gy_code, and selldate and movedate are both
            // set to the current time.
            string strSql = @"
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
            // A row is updated only if both order_key and code match. Any other pair is a no-op.
            db.Execute(strSql, data);
        }

        /// <summary>
        /// 将调拨单据号更新至发货单据备注
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditSell_CZ(DbBase db,object data)
        {
            // Appends @comment to the existing comment. Starting SUBSTRING at 0 keeps at most 498
            // characters. Under SQL Server's default null concatenation, a NULL on either side
            // makes the new comment NULL.
            string strSql = @"
                        UPDATE
                            [dbo].[u_sell]
                        SET
                            cz_code = @cz_code,
                            comment = SUBSTRING(comment+@comment,0,499)
                        WHERE
                            [id] = @id
                        ";
            // data must provide cz_code, comment and id, where id is the u_sell id.
            db.Execute(strSql, data);
        }
        #endregion

        #region 无需发货单据转销售出库处理
        /// <summary>
        /// 读取待生成的管易销售单主表信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="issell"></param>
        /// <returns></returns>
        public DbObject GetGyMSell(DbBase db, string order_key, string gy_code, int issell)
        {
            // Same as GetGySell except for selltype. When the shop's s_name contains the marker,
            // selltype is the 12 characters after '@@'. If there is no '@@', selltype is
            // '管易唯品发货'.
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
								  THEN (CASE WHEN CHARINDEX('@@',A.[platform_code])>0 THEN (CASE WHEN CHARINDEX('@@',A.[platform_code])>0 THEN SUBSTRING(A.[platform_code],CHARINDEX('@@',A.[platform_code])+2,12) ELSE '管易唯品发货' END) ELSE '管易唯品发货' END)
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
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ",
                    new
                    {
                        order_key = order_key,
                        gy_code = gy_code,
                        issell = issell
                    });
        }
        /// <summary>
        /// 写入u_msell
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGyMSell(DbBase db, object data)
        {
            // Inserts one u_msell header. GetGyMSellSummany and UpdateGyMSellSummany match its id.
            db.Insert("u_msell", data);
        }
        /// <summary>
        /// 获取发货按款汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <returns></returns>
        public DbArray GetGyMSellStyle(DbBase db, string order_key, string gy_code,int Post_feeCheck)
        {
            // Same grouping and price rules as GetGySellStyle, read from the same staged tables.
            // Only the target tables differ, so the same order gives the same style rows on either
            // path.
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
					INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
					INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";
            // As in GetGySellStyle, only a positive Post_feeCheck adds post_fee to s_price and
            // discount.
            return db.Query(sql, new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck //0:物流费不进入折扣率，1、物流费进入折扣率
            });
        }
        /// <summary>
        /// 将数据写入u_msellstyle
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGyMSellStyle(DbBase db, object data)
        {
            // Inserts one per-style row for the u_msell document.
            db.Insert("u_msellstyle", data);
        }
        /// <summary>
        /// 获取发货按SKU汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="Post_feeCheck"></param>
        /// <returns></returns>
        public DbArray GetGyMSellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Same per-SKU grouping, price rules and ordering as GetGySellSku. Lines without a
            // B_clothing or b_style match are dropped in the same way.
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
							INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
							INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
							--LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code]);
                ";
            // Example: 3 units with amount_after 270 and post_fee 30 give s_price 100 with the
            // flag on and 90 with it off.
            return db.Query(sql, new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck //0:物流费不进入折扣率，1、物流费进入折扣率
            });
        }
        /// <summary>
        /// 将数据写入u_msellsub
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGyMSellSub(DbBase db, object data)
        {
            // The row's code must be the u_msell id, because GetGyMSellSummany totals u_msellsub
            // rows by code.
            db.Insert("u_msellsub", data);
        }
        /// <summary>
        /// 获取发货单汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject GetGyMSellSummany(DbBase db, string code)
        {
            // Totals only the u_msellsub rows already inserted under this code, so it runs after
            // the line inserts. With no lines every sum is NULL.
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
                                    code = @code ",
                                    new
                                    {
                                        code = code
                                    });

        }
        /// <summary>
        /// 更新发货单单品汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void UpdateGyMSellSummany(DbBase db, object data, string id)
        {
            // Writes the totals onto the u_msell row whose id matches.
            db.Update("u_msell", data, new
            {
                id = id
            });
        }

        /// <summary>
        /// 修改单据生成状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGyMSellState(DbBase db, object data)
        {
            // Runs the same statement as EditGyMoveSellState, so data needs the same six values,
            // and selldate and movedate are both re-stamped.
            string strSql = @"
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
            // A non-blank sellid here also keeps the row out of the 3-hour release in
            // Sel_GYSellSource.
            db.Execute(strSql, data);
        }
        #endregion
    }
}
