/*
 * Turns downloaded orders held in LZJ_GY_Sell and LZJ_GY_SellSub into local documents, and into
 * transfer data where the settling depot lacks stock, using raw SQL on a connection the caller
 * passes in. Sel_GYSellSource picks eligible orders and marks them in progress. For each order a
 * header is read (GetGySell or GetGyMSell) and inserted, then per-style and per-SKU rows are
 * queried from the same order and inserted. Totals are summed back from the stored SKU rows and
 * written onto the header, so they must be read after the SKU inserts. The source row then gets
 * its state and the new document id. The Move methods check the stored u_sell lines against
 * view_b_stock and size a transfer from the depot named in st_bank_name.
 */
using System;
using System.Linq;
using System.Data;
using Cloud.Public.Entity;
using Cloud.Public;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// The class has no fields, so each call stands alone, and the connection, transaction scope
    /// and order of calls belong to the caller. Most methods take DbBase. The stock and transfer
    /// readers take DbFactory, and the barcode insert takes DbLabel, so a caller may need more than
    /// one handle.
    /// </summary>
    public class DAGySell_MIRARA
    {
        /// <summary>
        /// 获取发货单来源数据集
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DataTable Sel_GYSellSource(DbBase db)
        {
            #region 获取发货单来源数据集
            // Each run first resets stale locks, then picks the orders to convert, then locks
            // them, all in one batch. The temp table is dropped first so a rerun on the same
            // connection does not fail on an existing #GY_Sell. Status rule: issell 0 means
            // waiting and 10 means being built. A row left at 10 with no sellid for more than 3
            // hours after it was locked (selldate) goes back to 0 so it is picked up again. Without the
            // reset, an order from a crashed run would never be processed. Orders with any sub
            // line whose sku_code is empty or null are skipped until every line has a SKU. Both
            // depots must exist in b_depot, or the order is not selected. Rows are returned oldest
            // crdate first.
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
                                (CASE WHEN C.[d_type] =6 THEN (CASE WHEN ISNULL( C.st_bank_account,'') !='' THEN '唯品发货' ELSE '总仓发货' END) ELSE '店铺发货' END ) AS SellDepot,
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
            // QueryTable sends the whole batch at once. Only the final SELECT yields rows, so the
            // table holds the rows picked before the lock UPDATE ran. In that SELECT, B is the
            // warehouse depot and C is the shop depot. MoveType compares parentid, and a NULL on
            // either side falls to the inner ELSE label, because NULL equality is never true.
            // DATEDIFF(HOUR) counts hour boundaries crossed, so locks taken at 10:00 and at 10:59
            // are both reset from 14:00 on.
            return db.QueryTable(sql);
            #endregion
        }

        /// <summary>
        /// 获取当前的口岸或发货仓对应的管易管易发货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="issell"></param>
        /// <returns></returns>
        public DbObject GetGySell(DbBase db, string order_key, string gy_code, int issell)
        {
            #region 获取当前的口岸或发货仓对应的管易管易发货单
            // Builds one u_sell header row from the source order. The aliases differ from
            // Sel_GYSellSource: here C is the warehouse and fills setdepot_id and setmerchant_id,
            // and D is the shop and fills depot_id and merchant_id. The dates fall back to the
            // current time when delivery_date is NULL. backdate adds 30 days with no fallback, so
            // it is NULL in that case. For a marked shop, selltype is the last 10 characters of
            // platform_code, for example 'AB@@0123456789' gives '0123456789'. A row is found only
            // while its issell, with NULL read as 0, equals the argument.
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
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ",
                    new
                    {
                        order_key = order_key,
                        gy_code = gy_code,
                        issell = issell
                    });
            #endregion
        }

        /// <summary>
        /// 添加管易发货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGySell(DbBase db, object data)
        {
            #region 添加管易发货单
            // The Move queries join u_sell.id to u_sellsub.code. The SKU rows must therefore carry
            // this header's id as their code, or the stock check and the transfer reads will not
            // find them.
            db.Insert("u_sell", data);
            #endregion
        }

        /// <summary>
        /// 获取当前管易发货单的款式数据集
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="Post_feeCheck"></param>
        /// <returns></returns>
        public DbArray GetGySellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            #region 获取当前管易发货单的款式数据集
            // Groups the order's lines by style. Lines are matched on order_key alone. A line
            // whose sku_code has no B_clothing.oldclothing match, or whose style is missing from
            // b_style, drops out of the inner joins, so nums can be below the order total. s_price
            // is the summed amount_after, plus the summed post_fee when Post_feeCheck > 0, divided
            // by the summed qty. Example: qty 1 and 2, amount_after 90 and 180, post_fee 10 and
            // 20, and Post_feeCheck 1 give (270+30)/3 = 100. With a B_clothing x_price of 200,
            // discount is 0.5.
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
            // The returned x_price comes from b_style, but discount divides by B_clothing.x_price
            // (with 0 or NULL read as 1), so the two can differ. MAX(@Post_feeCheck) wraps a
            // constant in an aggregate so it can stand beside GROUP BY. SUBSTRING with start 0 and
            // length 298 keeps at most 297 characters of the largest memo.
            return db.Query(sql, new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck
            });
            #endregion
        }

        /// <summary>
        /// 添加管易发货单款式数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGySellStyle(DbBase db, object data)
        {
            #region 添加管易发货单款式数据
            // Inserts one style row into u_sellstyle. The query that feeds it returns boxid
            // '00001' but no id or document code column.
            db.Insert("u_sellstyle", data);
            #endregion
        }

        /// <summary>
        /// 获取当前管易发货单的Sku数据集
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="Post_feeCheck"></param>
        /// <returns></returns>
        public DbArray GetGySellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            #region 获取当前管易发货单的Sku数据集
            // Uses the same pricing as GetGySellStyle but groups per B_clothing id. A SKU that
            // appears on several order lines becomes one row with summed qty and amounts. For
            // example, two lines of qty 1 with amount_after 50 and 70 and Post_feeCheck 0 give
            // nums 2 and s_price 60. MAX lets style_id stand beside GROUP BY D.[id].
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
            // The joins and filter match the style query. Summing nums here per style_id therefore
            // gives the nums that GetGySellStyle returns for that style.
            return db.Query(sql, new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck
            });
            #endregion
        }

        /// <summary>
        /// 添加管易发货单Sku数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGySellSub(DbBase db, object data)
        {
            #region 添加管易发货单Sku数据
            // Inserts one SKU row into u_sellsub. GetGySellSummany finds these rows by their code
            // column, and the Move queries compare that column with u_sell.id.
            db.Insert("u_sellsub", data);
            #endregion
        }

        /// <summary>
        /// 获取指定管易发货单的数值类型汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            #region 获取指定管易发货单的数值类型汇总数据
            // Totals the SKU rows already stored under a document code, so it must run after every
            // AddGySellSub for that document. Each price is weighted by nums: lines of 3 at
            // s_price 100 and 1 at 50 give znums 4 and spsums 350. When no rows carry the code,
            // SUM returns NULL in every column rather than 0.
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
            #endregion
        }

        /// <summary>
        /// 更新发货单汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void UpdateGySummany(DbBase db, object data, string id)
        {
            #region 更新发货单汇总数据
            // The u_sell row is picked by the id argument alone. The values to write come from
            // data, usually the totals read by GetGySellSummany.
            db.Update("u_sell", data, new { id = id });
            #endregion
        }

        /// <summary>
        /// 获取指定管易发货单唯一码数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <returns></returns>
        public DbArray GetGySellSubUnique(DbBase db, string order_key)
        {
            #region 获取指定管易发货单唯一码数据
            // Lists the unique codes of an order for the barcode rows. Unlike the style and SKU
            // reads, it filters by order_key only, not by code. Because of the LEFT JOIN, a unique
            // code whose sku_code matches no b_clothing row is still returned, with clothingid and
            // clothing_id NULL. Rows come in unique_code order.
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
            // nums is the stored qty of each unique-code row. It is not summed or grouped.
            return db.Query(sql, new
            {
                order_key = order_key
            });
            #endregion
        }

        /// <summary>
        /// 添加管易发货单条码数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGySellSubFormlist(DbLabel db, object data)
        {
            #region 添加管易发货单条码数据
            // Inserts into tm_formlist through DbLabel. It is the one method here that takes that
            // handle type instead of DbBase.
            db.Insert("tm_formlist", data);
            #endregion
        }

        /// <summary>
        /// 将管易发货单状态设置为管易已生成发货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGySellState(DbBase db, object data)
        {
            #region 将管易发货单状态设置为管易已生成发货单
            // data must expose ISSell, sellid, order_key and gy_code. Matching on order_key and
            // code touches the same row that Sel_GYSellSource locked. selldate is stamped again.
            // Once sellid is non-empty, the stale-lock reset no longer matches the row, even if
            // ISSell stays 10.
            db.Execute(@"UPDATE [dbo].LZJ_GY_Sell SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and [code] = @gy_code", data);
            #endregion
        }

        /// <summary>
        /// 判断发货门店的结算门店是否设置过名称
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public bool ExistsSetdepotBankName(DbFactory db, string id)
        {
            #region 判断发货门店的结算门店是否设置过名称
            // True when the depot with this id has a non-empty st_bank_name. GetMoveSellStyle and
            // GetMoveSellSku inner-join st_bank_name to b_depot.depotid and return nothing without
            // it. GetMoveSellMain then leaves the settling fields NULL.
            string sql = @"SELECT TOP 1 1 FROM [dbo].[b_depot] A WHERE A.ID=@id AND ISNULL(A.st_bank_name,'')!='' ";
            // ExistsSql only needs one row to exist, and SELECT TOP 1 1 stops at the first match.
            return db.ExistsSql(sql, new
            {
                id = id
            });
            #endregion
        }

        /// <summary>
        /// 判断管易零售单创建跨区调拨单时是否可以生成调拨单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_sell_id"></param>
        public bool ExistsMove(DbFactory db, string u_sell_id)
        {
            #region 判断管易零售单创建跨区调拨单时是否可以生成调拨单
            // True when any SKU line of the given u_sell needs more than its setdepot_id holds.
            // The LEFT JOIN turns a missing stock row into 0. So a line of 5 with no stock record
            // counts as short, 5 with 3 in stock counts as short, and 5 with 5 in stock does not.
            // Each line is compared on its own, not summed per clothing id.
            string sql = @"SELECT TOP 1 1
                            FROM
                                u_sell t1
                                INNER JOIN u_sellsub t2 ON t1.id = t2.code
                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] 
                            WHERE
                                1 = 1 
                                AND t1.[id]=@u_sell_id
                                AND ISNULL(C.[k_num],0)<T2.[nums] ";
            // The parameter is the u_sell primary id, not the source order code or order_key.
            return db.ExistsSql(sql, new
            {
                u_sell_id = u_sell_id
            });
            #endregion
        }

        /// <summary>
        /// 获取指定零售单号的依据单据信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_sell_id"></param>
        /// <returns></returns>
        public DbObject GetMoveSellMain(DbFactory db, string u_sell_id)
        {
            #region 获取指定零售单号的依据单据信息
            // Builds the transfer header from a u_sell. B is the u_sell's setdepot and becomes
            // depot_id, the receiving side. C is the depot whose depotid equals B.st_bank_name and
            // becomes setdepot_id. Because that join is LEFT, a missing or unmatched st_bank_name
            // still returns the row, with setdepot_id and setmerchant_id NULL. code, cz_id, bill,
            // selltype, salestype and set_date are copied from the u_sell.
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
            // Reads through QueryItem on DbFactory. The DbBase methods in this class use Single
            // for their one-row reads.
            return db.QueryItem(sql, new
            {
                u_sell_id = u_sell_id
            });
            #endregion
        }

        /// <summary>
        /// 获取指定零售单号的调拨款式数据集
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_sell_id"></param>
        /// <returns></returns>
        public DbArray GetMoveSellStyle(DbFactory db, string u_sell_id)
        {
            #region 获取指定零售单号的调拨款式数据集
            // Only SKUs short of stock are included, with the same filter as ExistsMove. dbnum is
            // the quantity to transfer, summed per SKU. With positive stock it is sales minus stock,
            // for example 5 sold and 2 in stock give 3. With zero or negative stock it is the full sale. The
            // settling depot's st_bank_name must match a depotid, or rows drop out through the
            // inner join. Prices are the maximum over the style's SKU lines.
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
            // Grouping by style sums each SKU line's dbnum. A style's dbnum therefore equals the
            // sum of its rows from GetMoveSellSku, except that this query also needs a b_style
            // match and drops SKUs whose style is missing.
            return db.Query(sql, new
            {
                u_sell_id = u_sell_id
            });
            #endregion
        }

        /// <summary>
        /// 获取指定零售单号的调拨Sku数据集
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_sell_id"></param>
        /// <returns></returns>
        public DbArray GetMoveSellSku(DbFactory db, string u_sell_id)
        {
            #region 获取指定零售单号的调拨Sku数据集
            // Returns one row per short u_sellsub line, with no grouping. E is the depot named by
            // the setdepot's st_bank_name: E.ID is the sending setdepot_id and E.depotid is its
            // code, while the u_sell's setdepot_id becomes getdepot_id. For example, 5 sold with 2
            // in stock gives dbnum 3, and 5 sold with -1 in stock gives 5. Prices are copied as
            // stored on the u_sellsub line.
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
            // Rows come ordered by B_clothing.clothingid, while GetMoveSellStyle orders by
            // style_id.
            return db.Query(sql, new
            {
                u_sell_id = u_sell_id
            });
            #endregion
        }

        /// <summary>
        /// 根据指定调拨单的code号获取数值类型汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetMoveSummany(DbBase db, string id)
        {
            #region 根据指定调拨单的code号获取数值类型汇总数据
            // Uses the same nums weighting as GetGySellSummany but over u_movesub. For example, 3
            // at j_cost 40 give jcsums 120. The id is matched to u_movesub.code here and to
            // u_move.id in UpdateMoveSummany. Call it after all transfer lines are stored, since a
            // code with no rows gives NULL totals.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ", new
             {
                 id = id
             });
            #endregion
        }

        /// <summary>
        /// 更新调拨单的数值类型汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void UpdateMoveSummany(DbBase db, object data, string code)
        {
            #region 更新调拨单的数值类型汇总数据
            // The argument named code is matched to u_move.id, the same value GetMoveSummany
            // compares with u_movesub.code.
            db.Update("u_move", data, new { id = code });
            #endregion
        }

        /// <summary>
        /// 将管易发货单状态更新为已经产生了调拨单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGyMoveSellState(DbBase db, object data)
        {
            #region 将管易发货单状态更新为已经产生了调拨单
            // Records both the sell document and the transfer on the source row in one UPDATE.
            // data must expose ISSell, sellid, ismove, moveid, order_key and gy_code. selldate and
            // movedate are both stamped with the current time, and a non-empty sellid takes the
            // row out of the stale-lock reset.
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
            // The SQL text is the same as in EditGyMSellState, so both methods write identical
            // columns on the same key.
            db.Execute(sql, data);
            #endregion
        }

        /// <summary>
        /// 将管易零售单状态信息反写到管易零售单主表中
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditSell_CZ(DbBase db, object data)
        {
            #region 将管易零售单状态信息反写到管易零售单主表中
            // Sets cz_code and appends @comment to the existing comment. SUBSTRING from 0 with
            // length 499 keeps at most 498 characters, so a 490-character comment plus 20 new
            // characters is cut to 498. Under the default null concatenation setting, a NULL
            // comment or @comment makes the joined text NULL.
            string sql = @"
                        UPDATE
                            [dbo].[u_sell]
                        SET
                            cz_code = @cz_code,
                            comment = SUBSTRING(comment+@comment,0,499)
                        WHERE
                            [id] = @id
                        ";
            // data must expose cz_code, comment and id. The row is picked by u_sell.id.
            db.Execute(sql, data);
            #endregion
        }


        /// <summary>
        /// 获取当前的口岸或发货仓对应的管易管易发货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="issell"></param>
        /// <returns></returns>
        public DbObject GetGyMSell(DbBase db, string order_key, string gy_code, int issell)
        {
            #region 获取当前的口岸或发货仓对应的管易管易发货单
            // This differs from GetGySell only in selltype. When the shop name contains the
            // marker, selltype is up to 12 characters after the first '@@'. If there is no '@@',
            // it is '管易唯品发货'.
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
						WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ",
                    new
                    {
                        order_key = order_key,
                        gy_code = gy_code,
                        issell = issell
                    });
            #endregion
        }

        /// <summary>
        /// 添加管易零售单生成的调拨单主表数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGyMSell(DbBase db, object data)
        {
            #region 添加管易零售单生成的调拨单主表数据
            // Inserts a header into u_msell. The u_msell totals are read and written by
            // GetGyMSellSummany and UpdateGyMSellSummany.
            db.Insert("u_msell", data);
            #endregion
        }

        /// <summary>
        /// 获取当前管易零售单生成的调拨单的款式数据集
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="Post_feeCheck"></param>
        /// <returns></returns>
        public DbArray GetGyMSellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            #region 获取当前管易零售单生成的调拨单的款式数据集
            // The SQL matches GetGySellStyle apart from commented-out lines, so the same
            // order_key-only join, the same inner-join drops and the same pricing example hold
            // here.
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
            // When Post_feeCheck > 0, post_fee is folded into s_price and discount. When it is 0
            // or less, they rest on amount_after alone.
            return db.Query(sql, new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck
            });
            #endregion
        }

        /// <summary>
        /// 添加管易零售单生成的调拨单款式数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGyMSellStyle(DbBase db, object data)
        {
            #region 添加管易零售单生成的调拨单款式数据
            // Inserts one style row into u_msellstyle. The feeding query returns boxid '00001' but
            // no id or code.
            db.Insert("u_msellstyle", data);
            #endregion
        }

        /// <summary>
        /// 获取当前管易零售单生成的调拨单的Sku数据集
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="Post_feeCheck"></param>
        /// <returns></returns>
        public DbArray GetGyMSellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            #region 获取当前管易零售单生成的调拨单的Sku数据集
            // Same query as GetGySellSku: one row per clothing id with summed qty and amounts,
            // ordered by the source item code, then SKU code.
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
            // Summed per style_id, these rows give the nums that GetGyMSellStyle returns for the
            // same order.
            return db.Query(sql, new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck
            });
            #endregion
        }

        /// <summary>
        /// 添加管易零售单生成的调拨单Sku数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGyMSellSub(DbBase db, object data)
        {
            #region 添加管易零售单生成的调拨单Sku数据
            // Inserts one SKU row into u_msellsub, the table that GetGyMSellSummany totals by
            // code.
            db.Insert("u_msellsub", data);
            #endregion
        }

        /// <summary>
        /// 获取指定管易零售单生成的调拨单的数值类型汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject GetGyMSellSummany(DbBase db, string code)
        {
            #region 获取指定管易发货单的数值类型汇总数据
            // Totals the u_msellsub rows for a code the same way GetGySellSummany does. For
            // example, 2 at x_price 99 give xpsums 198. Call it after the last AddGyMSellSub,
            // since a code with no rows gives NULL totals.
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
            #endregion
        }

        /// <summary>
        /// 更新管易零售单生成的调拨单的数值类型汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void UpdateGyMSellSummany(DbBase db, object data, string id)
        {
            #region 更新管易零售单生成的调拨单的数值类型汇总数据
            // The u_msell row is picked by the id argument alone, and data carries the totals to
            // write.
            db.Update("u_msell", data, new { id = id });
            #endregion
        }

        /// <summary>
        /// 将管易发货单状态设置为管易已生成调拨单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGyMSellState(DbBase db, object data)
        {
            #region 将管易发货单状态设置为管易已生成调拨单
            // Same UPDATE as EditGyMoveSellState. data needs ISSell, sellid, ismove, moveid,
            // order_key and gy_code, and a non-empty sellid takes the row out of the stale-lock
            // reset.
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
            // Execute updates only the row matching both order_key and gy_code. If no row matches
            // that pair, nothing changes.
            db.Execute(sql, data);
            #endregion
        }
    }
}
