/*
 * Reads pending orders from the BRILARO_GY_Sell staging tables, shapes them into header, per-style
 * and per-sku rows, writes those into u_sell, u_msell and their line tables, totals the written
 * lines and stamps status back onto the staging rows. The class holds no fields; every method
 * takes the connection to use, so the caller sets the order of calls. The SQL links them:
 * Sel_GYSellSource locks rows at issell 10, the header and line queries read them by order_key and
 * code, the summary queries total lines whose code is the new header id, and the Edit methods set
 * issell and sellid.
 */
using System;
using System.Data;
using Cloud.Public;


namespace CALNOTO.GyDataSync.DataAccess {
    /// <summary>
    /// Sell容器
    /// </summary>
    public class DAGySell_SM {

        /// <summary>
        /// 查询要生成的主档或分销单
        /// </summary>
        /// <param name="db">数据库源</param>
        /// <returns></returns>
        public DataTable Sel_GYSellSource(DbBase db) {
            // Three steps run as one batch. First, any row locked as 10 for more than 3 hours by
            // lock time (selldate) that still has no sellid is reset to 0, so it can be picked up again.
            // Then the candidate rows go into #GY_Sell. Then those same rows are locked. The temp
            // table is dropped at the start so a reused connection does not fail on the SELECT
            // INTO.
            var strSql = @"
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

            // The batch's only result set is the final SELECT, so the table holds order_key, code,
            // warehouse_code, shop_code, SellDepot and MoveType for each locked row. SellDepot is
            // 唯品发货 or 总仓发货 when the warehouse depot has d_type 0 or 1 (chosen by whether
            // st_bank_account is filled), else 店铺发货; MoveType is filled only in that last case, by
            // comparing the parentid of the warehouse and shop depots. Rows whose warehouse or
            // shop code matches no b_depot are neither returned nor locked.
            return db.QueryTable(strSql);
        }


        /// <summary>
        /// 获取管易的销售单主表
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="order_key">订单id</param>
        /// <param name="gy_code">单据号</param>
        /// <param name="issell">是否已生成销售单，0--否，1--是</param>
        /// <returns></returns>
        public DbObject GetGySell(DbBase db, string order_key, string gy_code, int issell) {
			// One header row for an order and code, found only while the staging status equals
			// issell. Dates fall back to the current time when delivery_date is null, but backdate
			// is delivery_date plus 30 days and stays null then. d_type is fixed at 0. For
			// selltype, when the shop depot name contains 唯品 and platform_code contains @@, the
			// value is the last 10 characters, e.g. 'AB@@0123456789' gives '0123456789'; without
			// @@ it is 管易唯品发货, and any other shop gives 管易电商发货. cr_user and cr_name are null when
			// zhx_user matches no plat_user.
			var strSql = @"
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
			// The warehouse depot becomes setdepot_id and the shop depot becomes depot_id; these
			// aliases, with bill, selltype, salestype and set_date, are the u_sell columns
			// GetMoveSellMain reads back later.
			return db.Single(strSql, new { order_key, gy_code, issell });
        }
        /// <summary>
        /// 增加管易的销售单主表
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据模型</param>
        public void AddGySell(DbBase db, object data) {
			// Writes a header into u_sell; its id is what u_sellsub rows carry as code and what
			// GetGySellSummany, UpdateGySummany, ExistsMove and the GetMoveSell queries look up.
			db.Insert("u_sell", data);
		}

        /// <summary>
        /// 查询款式
        /// </summary>
        /// <param name="db">数据</param>
        /// <param name="order_key">订单id</param>
        /// <param name="gy_code">单据号</param>
        /// <returns>遍历体</returns>
        public DbArray GetGySellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck) {
			// Lines are grouped by style through B_clothing, matched on sku_code = oldclothing; a
			// line whose sku has no B_clothing or b_style match drops out of every total. s_price
			// is (sum of amount_after, plus sum of post_fee only when Post_feeCheck > 0) over the
			// total qty, with a null total replaced by 1. Example: amount_after 180, post_fee 20,
			// qty 2 gives 100 with the check on and 90 with it off. discount divides s_price by
			// the group's largest clothing x_price, null or 0 counted as 1: x_price 125 gives 0.8.
			var strSql = @"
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
			// The returned j_cost, j_price and x_price come from b_style, while the discount
			// divisor uses the clothing-level x_price, so the two can differ. boxid is fixed at
			// '00001', and comment keeps the largest memo, which SUBSTRING from position 0 cuts to
			// at most 297 characters.
			return db.Query(strSql, new { order_key, gy_code, Post_feeCheck });
		}

        /// <summary>
        /// 增加管易的销售单款式
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据模型</param>
        public void AddGySellStyle(DbBase db, object data) {
			// The style query returns no id or code, so any such values in data come from the
			// caller.
			db.Insert("u_sellstyle", data);
		}

        /// <summary>
        /// 查询SKU
        /// </summary>
        /// <param name="db">数据</param>
        /// <param name="order_key">订单id</param>
        /// <param name="gy_code">单据号</param>
        /// <returns>遍历体</returns>
        public DbArray GetGySellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck) {
			// Same price rules as GetGySellStyle, but grouped per clothing id, so each sku gets
			// its own nums, s_price and discount, and the divisor is that sku's own x_price.
			// Example: two staging lines of one sku with qty 1 and 3 and amount_after 40 and 120
			// merge into nums 4 and s_price 40 when post_fee is left out. Rows are ordered by
			// item_code, then sku_code.
			var strSql = @"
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
			// Each row carries style_id so the caller can relate it to the style lines; nothing
			// here links it to a u_sellstyle id.
			return db.Query(strSql, new { order_key, gy_code, Post_feeCheck });
		}

        /// <summary>
        /// 增加管易的销售单SKU
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据模型</param>
        public void AddGySellSub(DbBase db, object data) {
			// GetGySellSummany totals these lines by code, so each line's code has to equal the
			// u_sell id being totalled.
			db.Insert("u_sellsub", data);
		}

        /// <summary>
        /// 汇总管易的销售单
        /// </summary>
        /// <param name="db">数据</param>
        /// <param name="code">单据id</param>
        /// <returns></returns>
        public DbObject GetGySellSummany(DbBase db, string code) {
			// Totals the u_sellsub lines whose code is the given header id: znums is the quantity,
			// and each *sums column is quantity times the matching unit price. Example: lines
			// (nums 2, s_price 100) and (nums 1, s_price 50) give znums 3 and spsums 250. With no
			// lines, every column is null.
			var strSql = @"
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
			// An aggregate without GROUP BY always yields exactly one row, so a result comes back
			// even for an unknown code.
			return db.Single(strSql, new { code });
		}

        /// <summary>
        /// 汇总更新管易的销售单
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据模型</param>
        /// <param name="id">单据id</param>
        public void UpdateGySummany(DbBase db, object data, string id) {
			// Writes the totals back onto u_sell, picking the row through an anonymous object
			// whose only member is id.
			db.Update("u_sell", data, new { id });
		}

        /// <summary>
        /// 查询管易的唯一码
        /// </summary>
        /// <returns></returns>
        public DbArray GetGySellSubUnique(DbBase db, string order_key) {
			// Lists the unique codes stored for the order, filtered by order_key alone with no
			// code check. The left join keeps codes whose sku has no b_clothing match, with
			// clothingid and clothing_id null for them. nums is the stored qty, not a count of
			// codes.
			var strSql = @"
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
			return db.Query(strSql, new { order_key });
		}

        /// <summary>
        /// 管易的唯一码插入ERP表里
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据模型</param>
        public void AddGySellSubFormlist(DbLabel db, object data) {
			// Unlike the other inserts, this goes through a DbLabel connection rather than a
			// DbBase, so the row is written wherever that connection points.
			db.Insert("tm_formlist", data);
		}

        /// <summary>
        /// 编辑管易的单据状态
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据</param>
        public void EditGySellState(DbBase db, object data) {
			// Moves the staging row off the lock value 10 to @ISSell, stamps selldate and stores
			// sellid; once sellid is filled, the three-hour reset in Sel_GYSellSource skips the
			// row. data must supply ISSell, sellid, order_key and gy_code.
			db.Execute(@"UPDATE [dbo].BRILARO_GY_Sell SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and [code] = @gy_code", data);
		}

        /// <summary>
        /// 判断单据中的收货仓是否真实门店仓
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="id">单据id</param>
        /// <returns>true:存在；false:不存在</returns>
        public bool ExistsSetdepotBankName(DbFactory db, string id) {
			// True when the depot has a non-empty st_bank_name. GetMoveSellStyle and
			// GetMoveSellSku inner-join on that value as another depot's depotid and return
			// nothing without it; GetMoveSellMain left-joins it and leaves that depot's fields
			// null.
			var strSql = "SELECT TOP 1 1 FROM [dbo].[b_depot] A WHERE A.ID=@id AND ISNULL(A.st_bank_name,'')!='' ";
			return db.ExistsSql(strSql, new { id });
		}

        /// <summary>
        /// 判断是否存在调拨
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="u_sell_id">单据号id</param>
        /// <returns>true:存在；false:不存在</returns>
        public bool ExistsMove(DbFactory db, string u_sell_id) {
			// True when any line of the u_sell header asks for more than the stock at its
			// setdepot, with a missing view_b_stock row counted as 0. Example: a line of nums 5
			// qualifies with k_num 3 but not with k_num 5. The same shortfall filter drives
			// GetMoveSellStyle and GetMoveSellSku.
			var strSql = @"SELECT TOP 1 1
                            FROM
                                u_sell t1
                                INNER JOIN u_sellsub t2 ON t1.id = t2.code
                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] 
                            WHERE
                                1 = 1 
                                AND t1.[id]=@u_sell_id
                                AND ISNULL(C.[k_num],0)<T2.[nums] ";
			return db.ExistsSql(strSql, new { u_sell_id });
        }

        /// <summary>
        /// 获取验收单的主表
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="u_sell_id">单据id</param>
        /// <returns>对象</returns>
        public DbObject GetMoveSellMain(DbFactory db, string u_sell_id) {
			// B is the sell's setdepot and C is the depot whose depotid equals B.st_bank_name. The
			// roles swap: C becomes setdepot_id and B becomes depot_id. C's columns are null when
			// no depot matches.
			var strSql = @"SELECT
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
			return db.QueryItem(strSql, new { u_sell_id });
        }

        /// <summary>
        /// 获取款式
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="u_sell_id">单据id</param>
        /// <returns>遍历体</returns>
        public DbArray GetMoveSellStyle(DbFactory db, string u_sell_id) {
			// dbnum is the shortfall summed per sku: nums - k_num where the sku's stock is
			// positive, otherwise the full quantity. Example: one sku with nums 5 and k_num 2
			// gives dbnum 3. The inner joins on D and E drop every row whose setdepot has no
			// matching st_bank_name depot.
			var strSql = @"SELECT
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
			// Price columns take the largest per-line value in each style group, not an average;
			// sell_nums and stock_nums add up only the short lines, and a line with no stock row
			// adds 0 to stock_nums.
			return db.Query(strSql, new { u_sell_id });
        }

        /// <summary>
        /// 获取验收单的SKU
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="u_sell_id">单据id</param>
        /// <returns></returns>
        public DbArray GetMoveSellSku(DbFactory db, string u_sell_id) {
			// One row per short u_sellsub line, with E (the st_bank_name depot) as setdepot_id and
			// the sell's own setdepot as getdepot_id. Stock of zero or below counts as none: nums
			// 4 with k_num -2 gives dbnum 4, not 6. Unlike GetMoveSellStyle it does not join
			// b_style, so a clothing whose style row is missing appears here but not in the style
			// rows.
			var strSql = @"SELECT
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
			// Rows follow the clothing code f.clothingid rather than the sell line order.
			return db.Query(strSql, new { u_sell_id });
        }

        /// <summary>
        /// 汇总管易的调拨单
        /// </summary>
        /// <param name="db">数据</param>
        /// <param name="id">单据id</param>
        /// <returns></returns>
        public DbObject GetMoveSummany(DbBase db, string id) {
			// Same totals as GetGySellSummany, but over u_movesub lines whose code is the move id;
			// with no lines, every column is null.
			var strSql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ";
			return db.Single(strSql, new { id });
        }

        /// <summary>
        /// 汇总更新管易的调拨单
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据模型</param>
        /// <param name="code">单据id</param>
        public void UpdateMoveSummany(DbBase db, object data, string code) {
			// The code argument is passed as id, so it selects the u_move row whose id equals it.
			db.Update("u_move", data, new { id = code });
		}

        /// <summary>
        /// 编辑管易的调拨单状态
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据</param>
        public void EditGyMoveSellState(DbBase db, object data) {
			// Writes both the sell and the move outcome onto the staging row: issell, selldate and
			// sellid as EditGySellState does, plus ismove, movedate and moveid. data must supply
			// ISSell, sellid, ismove, moveid, order_key and gy_code.
			var strSql = @"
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
			db.Execute(strSql, data);
        }

        /// <summary>
        /// 更新唯品的发货单箱唯一码(u_sell.cz_code)
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据</param>
        public void EditSell_CZ(DbBase db, object data) {
			// Sets cz_code and appends @comment to the existing comment; SUBSTRING from position 0
			// for 499 keeps at most the first 498 characters of the joined text.
			var strSql = @"
                        UPDATE
                            [dbo].[u_sell]
                        SET
                            cz_code = @cz_code,
                            comment = SUBSTRING(comment+@comment,0,499)
                        WHERE
                            [id] = @id
                        ";
			db.Execute(strSql, data);
		}


        /// <summary>
        /// 获取管易的调拨单主表
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="order_key">订单id</param>
        /// <param name="gy_code">单据号</param>
        /// <param name="issell">是否已生成销售单，0--否，1--是</param>
        /// <returns></returns>
        public DbObject GetGyMSell(DbBase db, string order_key, string gy_code, int issell) {
            // This differs from GetGySell only in selltype. Here it takes 12 characters after the
            // first @@. When @@ is absent, it is
            // '管易唯品发货'.
            var strSql = @"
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
            // As in GetGySell, a row comes back only while the staging status equals issell.
            // Example of selltype here: 'AB@@0123456789XYZ' gives '0123456789XY', the 12
            // characters after @@, where GetGySell would give the last 10, '3456789XYZ'.
            return db.Single(strSql, new { order_key, gy_code, issell });
        }

        /// <summary>
        /// 增加管易的调拨单主表
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据模型</param>
        public void AddGyMSell(DbBase db, object data) {
            // Inserts the header into u_msell; GetGyMSellSummany and UpdateGyMSellSummany key on
            // its id.
            db.Insert("u_msell", data);
        }

        /// <summary>
        /// 查询款式
        /// </summary>
        /// <param name="db">数据</param>
        /// <param name="order_key">订单id</param>
        /// <param name="gy_code">单据号</param>
        /// <returns>遍历体</returns>
        public DbArray GetGyMSellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck) {
            // Returns the same columns by the same rules as GetGySellStyle, where the price
            // example is worked: one row per style, a fixed boxid and the largest memo cut to 297
            // characters.
            var strSql = @"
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
            return db.Query(strSql, new { order_key, gy_code, Post_feeCheck });
        }

        /// <summary>
        /// 增加管易的调拨单款式
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据模型</param>
        public void AddGyMSellStyle(DbBase db, object data) {
            // The style query returns no id or code, so any such values in data come from the
            // caller.
            db.Insert("u_msellstyle", data);
        }

        /// <summary>
        /// 查询SKU
        /// </summary>
        /// <param name="db">数据</param>
        /// <param name="order_key">订单id</param>
        /// <param name="gy_code">单据号</param>
        /// <returns>遍历体</returns>
        public DbArray GetGyMSellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck) {
            // Same SQL as GetGySellSku: one row per clothing id with its own nums, s_price and
            // discount, ordered by item_code, then sku_code.
            var strSql = @"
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
            return db.Query(strSql, new { order_key, gy_code, Post_feeCheck });
        }

        /// <summary>
        /// 增加管易的调拨单SKU
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据模型</param>
        public void AddGyMSellSub(DbBase db, object data) {
            // GetGyMSellSummany totals these lines by code, so each line's code has to equal the
            // u_msell id.
            db.Insert("u_msellsub", data);
        }

        /// <summary>
        /// 汇总管易的调拨单
        /// </summary>
        /// <param name="db">数据</param>
        /// <param name="code">单据id</param>
        /// <returns></returns>
        public DbObject GetGyMSellSummany(DbBase db, string code) {
            // Totals u_msellsub lines by code the same way GetGySellSummany does; lines (nums 2,
            // j_cost 30) and (nums 3, j_cost 30) give znums 5 and jcsums 150.
            var strSql = @"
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
            return db.Single(strSql, new { code });
        }

        /// <summary>
        /// 汇总更新管易的调拨单
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据模型</param>
        /// <param name="id">单据id</param>
        public void UpdateGyMSellSummany(DbBase db, object data, string id) {
            // Writes the totals onto the u_msell row whose id matches.
            db.Update("u_msell", data, new { id });
        }

        /// <summary>
        /// 编辑管易的调拨单状态
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="data">数据</param>
        public void EditGyMSellState(DbBase db, object data) {
			// Same statement as EditGyMoveSellState: it updates the sell and move fields together,
			// so data must supply ISSell, sellid, ismove, moveid, order_key and gy_code even when
			// only one part changes.
			var strSql = @"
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
             db.Execute(strSql, data);
        }
    }
}
