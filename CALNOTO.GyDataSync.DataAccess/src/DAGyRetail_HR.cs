/*
 * Reads pending ship records from the LZJ_GY_Sell table and turns them into retail documents
 * (u_retail, u_retailstyle, u_retailsub). Sel_GYRetailSource picks the records and locks them with
 * isretail=10. The header lookups (Get_u_sell, Get_u_msell) and the line queries supply the data
 * that the Add methods insert. Update_u_retail_Summany then writes line totals back onto the
 * header, and EditGYRetailState or BackGYRetailState releases the lock. The methods keep no state
 * of their own; each one works through the DbBase it is handed, so they share a transaction only
 * if the caller passes the same one.
 */
using System;
using System.Linq;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;


namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// 零售同步数据层
    /// </summary>
    public class DAGyRetail_HR
    {
        /// <summary>
        /// 获取来源零售（发货单)
        /// </summary>
        /// <param name="db">DB参数</param>
        /// <returns></returns>
        public DataTable Sel_GYRetailSource(DbBase db)
        {
            // The temp table is dropped first so the batch can be run again on the same
            // connection. A row qualifies when it has a sell or move document, has isretail 0 or
            // null, and has a non-empty sellid or moveid. SellDepot depends on the warehouse
            // d_type: 0 or 1 gives 唯品发货 if st_bank_account is non-empty and 总仓发货 otherwise, and
            // any other d_type gives 店铺发货. MoveType is filled only for that shop case, by
            // comparing the parentid of the warehouse and the shop. When the shop name contains
            // 唯品, selltype takes up to 12 characters after '@@' in platform_code, so 'X@@ABC'
            // gives 'ABC'.
            string sql = @"
			                IF OBJECT_ID('tempdb..#GY_Retail')<>0 drop table #GY_Retail;

                            SELECT 
				                a.[order_key],
                                A.code ,
                                a.[sellid] AS u_sell_code,
                                a.[moveid] AS u_msell_code,
                                A.warehouse_code ,
                                A.shop_code,
                                --C.[selltype],
                                (CASE WHEN B.[d_type] IN (0,1) THEN (CASE WHEN ISNULL( B.st_bank_account,'') !='' THEN '唯品发货' ELSE '总仓发货' END) ELSE '店铺发货' END ) AS SellDepot,
                                (CASE WHEN B.[d_type] NOT IN (0,1) THEN (CASE WHEN B.[parentid]=C.[parentid] THEN '同区调拨' ELSE '跨区调拨' END)  ELSE '' END) AS MoveType,
                                (CASE WHEN CHARINDEX('唯品',C.[s_name])>0 
								  THEN (CASE WHEN CHARINDEX('@@',A.[platform_code])>0 THEN SUBSTRING(A.[platform_code],CHARINDEX('@@',A.[platform_code])+2,12) ELSE '管易唯品发货' END)
							      ELSE '管易电商发货' END) AS selltype  
                            into #GY_Retail
                            FROM
                                [dbo].LZJ_GY_Sell A
                                INNER JOIN [dbo].[b_depot] B ON A.[warehouse_code] = B.[depotid]
                                INNER JOIN [dbo].[b_depot] C ON A.[shop_code]=C.[depotid]
                                --INNER JOIN [dbo].[u_Sell] C ON A.[sellid]=C.code
                            WHERE
                                (ISNULL(A.issell, 0) = 1 OR ISNULL(A.ismove, 0) = 1) --已生成发货单或者调拨单
                                AND ISNULL(a.[isretail],0)=0 --未生成零售单
                                AND (ISNULL(A.sellid,'')!='' or ISNULL(A.moveid,'')!='')
                            ORDER BY
                                A.[crdate]
                
                            --将单据状态锁定，避免生成重复
                            UPDATE LZJ_GY_Sell SET isretail=10 WHERE EXISTS (SELECT TOP 1 1 FROM #GY_Retail B WHERE B.[order_key]=LZJ_GY_Sell.[order_key] AND B.[code]=LZJ_GY_Sell.[code]);
                            SELECT * FROM #GY_Retail ";
            // The batch ends with SELECT * FROM #GY_Retail, so the rows come from that statement,
            // and the rows it returns have already been set to isretail=10. They stay at 10, and
            // so are skipped by later runs, until EditGYRetailState or BackGYRetailState changes
            // them.
            return db.QueryTable(sql);
        }

        /// <summary>
        /// 根据发货单编号 获取发货家数数据
        /// </summary>
        /// <param name="db">DB参数</param>
        /// <param name="data">实体对象</param>
        /// <returns></returns>
        public DbObject Get_u_sell(DbBase db, object data)
        {
            // Only a u_sell header with get_sure = 1 matches, and the inner join also requires its
            // depot_id to exist in b_depot. d_type is the constant 1 for every row. The u_sell_id
            // alias is the key that Get_u_sellstyle and Get_u_sellsub expect in their own data
            // argument.
            return db.Single(@"
                            SELECT
                                A.id as u_sell_id,
                                A.[code] as u_sell_code ,
                                A.selltype ,
                                A.salestype ,
                                1 AS [d_type] ,
                                A.[depot_id] ,
                                A.set_date ,
                                A.comment ,
                                A.cr_name ,
                                A.cr_user ,
                                A.cr_date
                            FROM
                                [dbo].[u_sell] A
                                INNER JOIN [dbo].[b_depot] B ON A.[depot_id] = B.[id]
                            WHERE A.[code]=@u_sell_code and isnull(A.get_sure,0)=1
                            ", data);
        }


        /// <summary>
        /// 新增零售单家数数据
        /// </summary>
        /// <param name="db">DB参数</param>
        /// <param name="data">实体对象</param>
        /// <returns></returns>
        public void AddSellRetail(DbBase db, object data)
        {
            // The properties of data are written to u_retail. The id stored here is the value that
            // later goes to Update_u_retail_Summany as u_retail_id.
            db.Insert("u_retail", data);
        }

        /// <summary>
        /// 按款式获取明细表数据
        /// </summary>
        /// <param name="db">db参数</param>
        /// <param name="data">实体对象</param>
        /// <returns></returns>
        public DbArray Get_u_sellstyle(DbBase db, object data)
        {
            // u_sellstyle.code is matched against @u_sell_id, so data must carry the header id
            // returned by Get_u_sell, not its code. states is always returned as 0.
            string sql = @"
	                    SELECT
                            [id] ,
                            0 AS states,
                            --[code] ,
                            [boxid] ,
                            [style_id] ,
                            [nums] ,
                            [j_cost] ,
                            [j_price] ,
                            [x_price] ,
                            [discount] ,
                            [s_price] ,
                            [comment]
                        FROM
                            [dbo].[u_sellstyle] A
                        WHERE
                            A.[code]=@u_sell_id
                ";
            // Returns one element per u_sellstyle row of that header, with the stored prices
            // copied unchanged.
            return db.Query(sql, data);
        }
        /// <summary>
        /// 获取管易发货款式明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key">管易订单主键</param>
        /// <param name="gy_code">管易发货编号</param>
        /// <param name="Post_feeCheck">大于0时单价含物流费用</param>
        /// <returns></returns>
        public DbArray GetGySellStyle(DbBase db, String order_key, string gy_code, int Post_feeCheck)
        {
            // Builds style-level lines from the GY sub rows, summing qty per style_id and setting
            // boxid to the constant '00001'. Costs and list prices come from b_style. s_price is
            // amount_after, plus post_fee when @Post_feeCheck > 0, divided by total qty. discount
            // is s_price divided by the SKU x_price, where a zero or null x_price is treated as 1.
            // For example, amount_after 200, post_fee 20 and qty 4 give s_price 55 with the check
            // on and 50 with it off; with x_price 100 the discount is 0.55 or 0.5. SUBSTRING from
            // position 0 keeps at most the first 297 characters of the largest memo.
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
            // The anonymous object names its properties after the SQL parameters @order_key,
            // @gy_code and @Post_feeCheck.
            return db.Query(sql, new { order_key, gy_code, Post_feeCheck });
        }

        /// <summary>
        /// 按款式添加零售明细
        /// </summary>
        /// <param name="db">db参数</param>
        /// <param name="data">实体对象</param>
        public void Add_u_retailstyle(DbBase db, object data)
        {
            // Each inserted row should correspond to one element from Get_u_sellstyle or
            // GetGySellStyle, with the retail header id supplied by the caller.
            db.Insert("u_retailstyle", data);
        }


        /// <summary>
        /// 按SKU获取明细表数据
        /// </summary>
        /// <param name="db">db参数</param>
        /// <param name="data">实体对象</param>
        /// <returns></returns>
        public DbArray Get_u_sellsub(DbBase db, object data)
        {
            // The style_id of each line is looked up through b_clothing, because u_sellsub stores
            // only clothing_id. A line whose clothing_id has no b_clothing row is dropped by the
            // inner join.
            string sql = @"
                    SELECT
                        --[id] ,
                        --[code] ,
                        --[style_code] ,
                        B.[style_id],
                        A.[clothing_id] ,
                        A.[nums] ,
                        A.[j_cost] ,
                        A.[j_price] ,
                        A.[x_price] ,
                        A.[discount] ,
                        A.[s_price] ,
                        A.[comment]
                    FROM
                        [dbo].[u_sellsub] A
                        INNER JOIN [dbo].[b_clothing] b ON A.[clothing_id] = b.[id]
                    WHERE
                        A.[code] = @u_sell_id
                ";
            // As with the style query, @u_sell_id is compared to u_sellsub.code.
            return db.Query(sql, data);
        }
        /// <summary>
        /// 获取管易发货SKU明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key">管易订单主键</param>
        /// <param name="gy_code">管易发货编号</param>
        /// <param name="Post_feeCheck">大于0时单价含物流费用</param>
        /// <returns></returns>
        public DbArray GetGySellSku(DbBase db, String order_key, string gy_code, int Post_feeCheck)
        {
            // The price arithmetic is the same as in GetGySellStyle, but grouped per b_clothing
            // id, so style_id comes through MAX, which is exact because a clothing id has one
            // style. Rows are sorted by item_code and then sku_code so that the lines follow the
            // GY item order.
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
            // A GY sub row whose sku_code is missing from B_clothing, or whose style is missing
            // from b_style, is left out by the inner joins, and its qty and amount are lost.
            return db.Query(sql, new { order_key, gy_code, Post_feeCheck });
        }

        /// <summary>
        /// 按SKU添加零售明细
        /// </summary>
        /// <param name="db">db参数</param>
        /// <param name="data">实体对象</param>
        public void Add_u_retailsub(DbBase db, object data)
        {
            // Writes one SKU line to u_retailsub. The code column of these rows must hold the
            // retail header id for GetSummany to total them.
            db.Insert("u_retailsub", data);
        }

        /// <summary>
        /// 获取汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Totals the source u_sellsub lines of a sell document: quantity and the
            // quantity-weighted s_price, j_cost, x_price and j_price amounts. Because there is no
            // GROUP BY, the query always returns one row, with null sums when nothing matches.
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
        /// 更新零售明细汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_retail_id">零售主表ID</param>
        public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {
            // The retail header id is also the code that its u_retailsub lines carry, so one value
            // serves both the select and the update.
            updatesummany(db, u_retail_id);
        }

        //获取汇总
        public DataTable GetSummany(DbBase db, string code)
        {
            // This query returns exactly one row even for an unknown code, which lets
            // updatesummany read Rows[0] without checking.
            return db.QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums," +
                "sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new { code });
        }

        //更新汇总
        public void updatesummany(DbBase db, string code)
        {
            // Recomputes totals from the u_retailsub lines already inserted, so it must run after
            // every Add_u_retailsub call for this header.
            DataTable dt = GetSummany(db, code);
            // The mapping is: amtsum and skuamt both take the s_price total, t_amtsum takes the
            // j_cost total, skuordamt takes the x_price total and costsum takes the j_price total.
            // With no lines, every field receives DBNull.
            var retail = new
            {
                qtysum = dt.Rows[0]["znums"],
                amtsum = dt.Rows[0]["spsums"],
                t_amtsum = dt.Rows[0]["jcsums"],
                skuordamt = dt.Rows[0]["xpsums"],
                costsum = dt.Rows[0]["jpsums"],
                skuamt = dt.Rows[0]["spsums"]
            };
            // The update is keyed by u_retail.id, so code must be the header id, not a document
            // number.
            db.Update("u_retail", retail, new
            {
                id = code
            });
        }

        /// <summary>
        /// 更新管易发货表  已经生成零售状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGYRetailState(DbBase db, object data)
        {
            // data must provide isretail, retailid, order_key and gy_code. retaildate is set from
            // the database server clock. Any isretail value other than 0 or null keeps the record
            // out of Sel_GYRetailSource.
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code",
                data);
        }

        /// <summary>
        /// 更新管易发货表  生成零售失败
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void BackGYRetailState(DbBase db, object data)
        {
            // Setting isretail back to 0 puts the record back into the pending set, so the next
            // Sel_GYRetailSource call selects it again.
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code",
                data);
        }

        #region 获取调拨单明细
        /// <summary>
        /// 根据调拨单编号 获取调拨单家数数据
        /// </summary>
        /// <param name="db">DB参数</param>
        /// <param name="data">实体对象</param>
        /// <returns></returns>
        public DbObject Get_u_msell(DbBase db, object data)
        {
            // This mirrors Get_u_sell for u_msell headers: only rows with get_sure = 1 and a
            // matching b_depot are returned, d_type is again the constant 1, and u_msell_id feeds
            // the two move-line queries.
            return db.Single(@"
                            SELECT
                                A.id as u_msell_id,
                                A.[code] as u_msell_code ,
                                A.selltype ,
                                A.salestype ,
                                1 AS [d_type] ,
                                A.[depot_id] ,
                                A.set_date ,
                                A.comment ,
                                A.cr_name ,
                                A.cr_user ,
                                A.cr_date
                            FROM
                                [dbo].[u_msell] A
                                INNER JOIN [dbo].[b_depot] B ON A.[depot_id] = B.[id]
                            WHERE A.[code]=@u_msell_code and isnull(A.get_sure,0)=1
                            ", data);
        }

        /// <summary>
        /// 按款式获取调拨单明细表数据
        /// </summary>
        /// <param name="db">db参数</param>
        /// <param name="data">实体对象</param>
        /// <returns></returns>
        public DbArray Get_u_msellstyle(DbBase db, object data)
        {
            // u_msellstyle.code is matched against @u_msell_id, the header id from Get_u_msell,
            // and states is always returned as 0.
            string sql = @"
	                    SELECT
                            [id] ,
                            0 AS states,
                            --[code] ,
                            [boxid] ,
                            [style_id] ,
                            [nums] ,
                            [j_cost] ,
                            [j_price] ,
                            [x_price] ,
                            [discount] ,
                            [s_price] ,
                            [comment]
                        FROM
                            [dbo].[u_msellstyle] A
                        WHERE
                            A.[code]=@u_msell_id
                ";
            // The result has the same columns as Get_u_sellstyle, so Add_u_retailstyle can take
            // elements from either query.
            return db.Query(sql, data);
        }

        /// <summary>
        /// 按SKU获取调拨单明细表数据
        /// </summary>
        /// <param name="db">db参数</param>
        /// <param name="data">实体对象</param>
        /// <returns></returns>
        public DbArray Get_u_msellsub(DbBase db, object data)
        {
            // The style_id of each line comes through b_clothing, and move lines whose clothing_id
            // has no b_clothing row are excluded.
            string sql = @"
                    SELECT
                        --[id] ,
                        --[code] ,
                        --[style_code] ,
                        B.[style_id],
                        A.[clothing_id] ,
                        A.[nums] ,
                        A.[j_cost] ,
                        A.[j_price] ,
                        A.[x_price] ,
                        A.[discount] ,
                        A.[s_price] ,
                        A.[comment]
                    FROM
                        [dbo].[u_msellsub] A
                        INNER JOIN [dbo].[b_clothing] b ON A.[clothing_id] = b.[id]
                    WHERE
                        A.[code] = @u_msell_id
                ";
            // The result has the same columns as Get_u_sellsub, so it can feed Add_u_retailsub in
            // the same way.
            return db.Query(sql, data);
        }
        #endregion
    }
}
