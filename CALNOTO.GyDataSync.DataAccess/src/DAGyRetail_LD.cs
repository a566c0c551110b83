/*
 * Builds retail documents from staged order rows in LZJ_GY_Sell and LZJ_GY_SellSub, writing them
 * to u_retail, u_retailstyle and u_retailsub. Sel_GYRetailSource picks the pending orders and
 * flags them. The header lookups (Get_u_sell, Get_u_MoveOrMsell) and the line queries supply the
 * values that the Add methods insert. updatesummany then totals the lines onto the header, and
 * EditGYRetailState or BackGYRetailState sets the final flag on the source row. No method keeps
 * state; each runs on the DbBase it is given, so transactions and the order of calls belong to the
 * caller.
 */
namespace CALNOTO.GyDataSync.DataAccess
{
    using Cloud.Public;
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Holds no fields, so one instance can serve any number of orders or connections.
    /// </summary>
    public class DAGyRetail_LD
    {
        /// <summary>
        /// 查询原始数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public System.Data.DataTable Sel_GYRetailSource(DbBase db)
        {
            // SellDepot and MoveType depend on the warehouse depot B. When B.d_type is 0 or 1,
            // SellDepot picks between two labels by whether st_bank_account is empty, and MoveType
            // is empty. Otherwise MoveType compares the parentid of the warehouse depot with that
            // of the shop depot C. For selltype, if the shop name contains the marker and
            // platform_code contains '@@', up to 12 characters after '@@' are taken. For example,
            // 'X@@ABC' gives 'ABC'; without '@@' a fixed label is used.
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

            // The batch copies pending rows into #GY_Retail, sets isretail=10 on exactly those
            // order_key/code pairs, and then returns the copy. Pending means issell or ismove is
            // 1, isretail is 0 or null, and sellid or moveid is non-empty. Because of the flag, a
            // second call skips these rows until BackGYRetailState sets isretail back to 0.
            return db.QueryTable(sql);
        }

        /// <summary>
        /// 获得主表信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbObject Get_u_sell(DbBase db, object data)
        {
            // Returns a header only for a confirmed document (get_sure = 1) whose code equals the
            // u_sell_code property of data. d_type is always the literal 1, and the id is exposed
            // as u_sell_id for the style and SKU queries.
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
        /// 写入零售主单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddSellRetail(DbBase db, object data)
        {
            // Totals are later summed from u_retailsub by code and written back to u_retail by id,
            // so the id of this row must be the code stored on its line rows.
            db.Insert("u_retail", data);
        }



        /// <summary>
        /// 获得款式信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbArray Get_u_sellstyle(DbBase db, object data)
        {
            // Filters the style rows on the code column using the parent id (u_sell_id), not the
            // document code. Each row is returned with states = 0.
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
            return db.Query(sql, data);
        }

        public DbArray GetGySellStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Lines are grouped by style. nums is the summed qty, and s_price is (sum of
            // amount_after, plus the summed post_fee when Post_feeCheck > 0) divided by nums.
            // discount divides s_price by the largest clothing x_price, with 0 or null read as 1.
            // For example, amounts 180 plus post fee 20 over qty 2 give s_price 100; with x_price
            // 200, discount is 0.5. The cost and price columns come from b_style, not from the
            // clothing row.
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
            // The anonymous object supplies @order_key, @gy_code and @Post_feeCheck by property
            // name.
            return db.Query(sql, new { order_key, gy_code, Post_feeCheck });
        }


        /// <summary>
        /// 新增款式数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void Add_u_retailstyle(DbBase db, object data)
        {
            // Rows are expected in the shape produced by GetGySellStyle or Get_u_sellstyle.
            db.Insert("u_retailstyle", data);
        }

        public DbArray Get_u_sellsub(DbBase db, object data)
        {
            // Joins b_clothing only to add each line's style_id; a line whose clothing_id has no
            // b_clothing row is dropped by the inner join.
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
            return db.Query(sql, data);
        }


        public DbArray GetGySellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Uses the same price and discount formulas as GetGySellStyle, but groups by clothing
            // id, giving one row per SKU. Rows are ordered by item and SKU code.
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
            return db.Query(sql, new { order_key, gy_code, Post_feeCheck });
        }



        public void Add_u_retailsub(DbBase db, object data)
        {
            // updatesummany totals these rows by their code column, so they must be inserted
            // before it runs.
            db.Insert("u_retailsub", data);
        }

        #region 更新表头汇总

        /// <summary>
        /// 获得表头汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Sums the u_sellsub lines for a code. With no matching lines, the single row holds
            // nulls.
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
        /// 更新表头汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_retail_id"></param>
        public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {
            // The retail id serves as the code filter on u_retailsub and as the id of the u_retail
            // row to update.
            updatesummany(db, u_retail_id);
        }
        public System.Data.DataTable GetSummany(DbBase db, string code)
        {
            // An aggregate with no GROUP BY always returns exactly one row, so Rows[0] exists even
            // with no lines; its values are then DBNull.
            return db.QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,\r\nsum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new { code });
        }
        public void updatesummany(DbBase db, string code)
        {
            System.Data.DataTable dt = GetSummany(db, code);
            // s_price is set to the same total as spsums, the sum of nums × s_price.
            var uData = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"],
                s_price = dt.Rows[0]["spsums"],
            };

            // Overwrites the five totals and s_price on the u_retail row whose id equals code.
            db.Update("u_retail", uData, new { id = code });
        }
        #endregion

        /// <summary>
        /// 修改订单状态
        /// </summary>
        /// <param name="db"></param>
        public void EditGYRetailState(DbBase db, object data)
        {
            // data needs isretail, retailid, order_key and gy_code. retaildate is set to the
            // database server's current time.
            db.Execute(@"UPDATE [dbo].LZJ_GY_Sell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        //回写
        /// <summary>
        /// 修改订单状态
        /// </summary>
        /// <param name="db"></param>
        public void BackGYRetailState(DbBase db, object data)
        {
            // Resetting isretail to 0 makes the row match Sel_GYRetailSource's filter again, so
            // the next run picks it up.
            db.Execute(@"UPDATE [dbo].LZJ_GY_Sell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }



        /// <summary>
        /// 获得主表信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbObject Get_u_MoveOrMsell(DbBase db, string tablename, object data)
        {
            // The table name is spliced into the SQL after CheckTableName, because it cannot be
            // passed as a parameter. Columns are aliased u_msell_* so the same data shape drives
            // Get_u_msellstyle and Get_u_msellsub.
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
                                " + CheckTableName(tablename) + @" A
                                INNER JOIN [dbo].[b_depot] B ON A.[depot_id] = B.[id]
                            WHERE A.[code]=@u_msell_code and isnull(A.get_sure,0)=1
                            ", data);
        }


        /// <summary>
        /// 获得款式信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbArray Get_u_msellstyle(DbBase db, String tablenameSty, object data)
        {
            // tablenameSty must pass CheckTableName; the rows are matched on code = @u_msell_id.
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
                            " + CheckTableName(tablenameSty) + @" A
                        WHERE
                            A.[code]=@u_msell_id
                ";
            return db.Query(sql, data);
        }


        /// <summary>
        /// SKU
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbArray Get_u_msellsub(DbBase db, String tablenameSub, object data)
        {
            // tablenameSub goes through CheckTableName. As in Get_u_sellsub, the join to
            // b_clothing adds style_id and drops lines without a clothing row.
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
                        " + CheckTableName(tablenameSub) + @" A
                        INNER JOIN [dbo].[b_clothing] b ON A.[clothing_id] = b.[id]
                    WHERE
                        A.[code] = @u_msell_id
                ";
            return db.Query(sql, data);
        }

        private static string CheckTableName(string tablename)
        {
            // Accepts only letters, digits, underscore, dot, square brackets and '#', so names
            // such as dbo.[u_msell] or #temp pass. Anything with spaces, quotes or semicolons
            // throws. A null or empty name is returned unchanged.
            if (!string.IsNullOrEmpty(tablename) && !Regex.IsMatch(tablename, @"^[A-Za-z0-9_\.\[\]#]+$"))
            {
                throw new ArgumentException("Invalid table name.", "tablename");
            }
            return tablename;
        }
    }

}
