/*
 * Reads LZJ_GY_Sell order rows that already carry a shipping (u_sell) or transfer (u_msell)
 * document and provides the reads and writes that turn them into u_retail documents.
 * Sel_GYRetailSource returns the pending rows and in the same batch sets isretail to 10, so a
 * repeated read skips them. EditGYRetailState later stores the final state and retail id, while
 * BackGYRetailState returns a row to 0. Line readers key on the header id, and updatesummany
 * totals u_retailsub rows onto the u_retail header whose u_retail_id equals the given code.
 */
using System;
using System.Linq;
using Cloud.Public.Entity;
using Cloud.Public;
using System.Data;
using System.Data.SqlClient;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// DAGyRetail_LORMEDEX
    /// </summary>
    public class DAGyRetail_LORMEDEX
    {
        #region 读取待同步的管易数据

        /// <summary>
        /// 读取待同步的管易数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DataTable Sel_GYRetailSource(DbBase db)
        {
            // Depots are joined on depotid with no d_type condition, so every CASE branch can
            // occur. A warehouse with d_type 0 or 1 gives 唯品发货 or 总仓发货, depending on whether
            // st_bank_account is filled, and its MoveType is empty. Any other d_type gives 店铺发货,
            // with MoveType 同区调拨 when warehouse and shop share a parentid and 跨区调拨 otherwise. Rows
            // with no matching depot for either code are neither returned nor claimed.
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
            // Only rows with issell or ismove at 1, isretail at 0 and a non-empty sellid or moveid
            // are taken; NULLs count as 0 or empty. The UPDATE marks exactly those (order_key,
            // code) pairs with 10 before the final SELECT returns them. When the shop's s_name
            // contains 唯品, platform_code 'ABC@@XYZ123' gives the up to 12 characters after '@@',
            // here 'XYZ123'; without '@@' it gives 管易唯品发货.
            return db.QueryTable(sql);
        }

        #endregion 读取待同步的管易数据

        #region 读取u_sell

        /// <summary>
        /// 读取u_sell
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbObject Get_u_sell(DbBase db, object data)
        {
            // Finds the u_sell header by the u_sell_code property of data, and returns it only
            // when get_sure is 1 and depot_id exists in b_depot. The id comes back as u_sell_id,
            // the name the line readers bind to, and d_type is fixed at 1.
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
		/// 插入零售单
		/// </summary>
		/// <param name="db"></param>
		public void AddSellRetail(DbBase db, object data)
        {
            // updatesummany replaces the header's total columns, so totals inserted here hold only
            // until Update_u_retail_Summany is called.
            db.Insert("u_retail", data);
        }

        /// <summary>
        /// 读取u_sellstyle：T(M、R、H_wt_t、H_Style)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbArray Get_u_sellstyle(DbBase db, object data)
        {
            // u_sellstyle rows belong to a header through a code column holding the header id, and
            // every row gets states 0.
            var sql = @"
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

        /// <summary>
        /// 插入零售单商品
        /// </summary>
        /// <param name="db"></param>
        public void Add_u_retailstyle(DbBase db, object data)
        {
            db.Insert("u_retailstyle", data);
        }

        /// <summary>
        /// 读取u_sellsub：S(M、R、S_style)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbArray Get_u_sellsub(DbBase db, object data)
        {
            // style_id comes from b_clothing through an inner join, so an item whose clothing_id
            // is missing there is not returned.
            var sql = @"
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

        /// <summary>
        /// 插入零售单商品
        /// </summary>
        /// <param name="db"></param>
        public void Add_u_retailsub(DbBase db, object data)
        {
            // GetSummany totals the inserted rows, selecting them by their code column.
            db.Insert("u_retailsub", data);
        }

        /// <summary>
		/// 汇总
		/// </summary>
		/// <param name="db"></param>
		/// <param name="code">编码</param>
		/// <returns></returns>
		public DbObject GetGySellSummany(DbBase db, string code)
        {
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
		/// 更新主表数据
		/// </summary>
		/// <param name="db"></param>
		public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {
            // The same value serves as the u_retailsub code that is totalled and as the
            // u_retail_id that selects the header row.
            updatesummany(db, u_retail_id);
        }
        /// <summary>
        /// 汇总金额与数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code">编码</param>
        /// <returns></returns>
        public DataTable GetSummany(DbBase db, string code)
        {
            // Totals the inserted retail lines; an aggregate without GROUP BY returns one row even
            // when no line has this code.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new { code = code });
        }

        /// <summary>
		/// 汇总到主表
		/// </summary>
		/// <param name="db"></param>
		/// <param name="code">编码</param>
		public void updatesummany(DbBase db, string code)
        {
            // For that reason Rows[0] is always present, and with no lines each total is DBNull.
            System.Data.DataTable dt = GetSummany(db, code);
            // pfsums and sjsums both receive spsums, and the header is matched on u_retail_id
            // rather than on id.
            db.Update("u_retail", new
            {
                znums = dt.Rows[0]["znums"],
                pfsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"],
                sjsums = dt.Rows[0]["spsums"]
            }, new
            {
                u_retail_id = code
            });
        }

        /// <summary>
        /// 修改管易单状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGYRetailState(DbBase db, object data)
        {
            // Needs isretail, retailid, order_key and gy_code in data and stamps retaildate with
            // the server time. Sel_GYRetailSource reads only rows at 0, so the isretail written
            // here decides whether the row is picked up again.
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// 回滚管易单状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void BackGYRetailState(DbBase db, object data)
        {
            // Puts a claimed row back to 0 so the next Sel_GYRetailSource call takes it again;
            // retailid and retaildate are not cleared.
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        #endregion

        #region 读取u_msell

        /// <summary>
        /// 读取u_msell
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbObject Get_u_msell(DbBase db, object data)
        {
            // Transfer version of Get_u_sell: reads u_msell by u_msell_code, with the same
            // get_sure and b_depot conditions, and returns the id as u_msell_id.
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
        /// 读取u_msellstyle：T(M、R、D)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbArray Get_u_msellstyle(DbBase db, object data)
        {
            // Transfer style lines are keyed by header id through u_msell_id, and every row gets
            // states 0.
            var sql = @"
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
            return db.Query(sql, data);
        }

        /// <summary>
        /// 读取u_msellsub：S(M、R、S_style)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbArray Get_u_msellsub(DbBase db, object data)
        {
            // Transfer item lines have the same column set as Get_u_sellsub, and items without a
            // b_clothing row are dropped.
            var sql = @"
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
            return db.Query(sql, data);

        }

        #endregion
    }
}
