/*
 * Turns LZJ_GY_Sell order rows that already have a shipping document (u_sell) or a transfer
 * document (u_msell) into retail documents. Sel_GYRetailSource picks the pending rows and claims
 * them in the same batch by setting isretail to 10. Claimed rows stay out of later reads until
 * EditGYRetailState writes a new state or BackGYRetailState puts them back to 0. The u_sell and
 * u_msell readers return a confirmed header and its style and item lines. The Add methods insert
 * into u_retail, u_retailstyle and u_retailsub, and updatesummany recomputes the header totals
 * from the u_retailsub rows.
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
    /// DAGyRetail_CYMELIN
    /// </summary>
    public class DAGyRetail_CYMELIN
    {
        /// <summary>
        /// 读取待同步的管易数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DataTable Sel_GYRetailSource(DbBase db)
        {
            // A row qualifies when issell or ismove is 1, isretail is 0, and sellid or moveid is
            // filled; NULL counts as 0 or empty. warehouse_code must match an ec_depotid with
            // d_type 0 or 1, and shop_code one with any other d_type. Rows failing either join are
            // neither returned nor claimed. B.d_type is always 0 or 1 after that join, so
            // SellDepot is 唯品发货 when st_bank_account is non-empty and 总仓发货 otherwise, and MoveType
            // is always the empty string.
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
                                INNER JOIN [dbo].[b_depot] B ON A.[warehouse_code] =B.[ec_depotid] AND B.[d_type] IN (0,1)
                                INNER JOIN [dbo].[b_depot] C ON A.[shop_code]=C.[ec_depotid] AND C.[d_type] NOT IN (0,1)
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
            // The batch returns #GY_Retail after its UPDATE has set isretail to 10 on each
            // matching (order_key, code) pair, so a second call skips them. selltype reads
            // platform_code only when the shop's s_name contains 唯品. For 'ABC@@XYZ123', CHARINDEX
            // finds '@@' at 4, and SUBSTRING starts at 6 and takes up to 12 characters, giving
            // 'XYZ123'. Without '@@' the value is 管易唯品发货, and any other shop gets 管易电商发货.
            return db.QueryTable(sql);
        }

        /// <summary>
        /// 读取u_sell
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbObject Get_u_sell(DbBase db, object data)
        {
            // Returns the u_sell header whose code equals the u_sell_code property of data, and
            // only if get_sure is 1 and depot_id exists in b_depot; NULL get_sure counts as
            // unconfirmed. The id comes back as u_sell_id, the key both line readers filter on,
            // and d_type is always the constant 1.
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
            // updatesummany overwrites znums and the sum columns, so totals inserted here last
            // only until Update_u_retail_Summany runs.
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
            // Style lines are matched by their code column against the header's id (u_sell_id),
            // not its code string, and every row gets states 0.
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
            // The inner join with b_clothing supplies style_id; an item whose clothing_id has no
            // b_clothing row is left out.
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
        /// GetSummany totals these rows by their code column, so that code must equal the value
        /// later passed to Update_u_retail_Summany.
        /// </summary>
        public void Add_u_retailsub(DbBase db, object data)
        {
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
            // Passes u_retail_id on as the code that updatesummany matches on in u_retailsub and
            // as the id of the u_retail header.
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
            // Gives the same five totals over the inserted u_retailsub rows, as a DataTable for
            // updatesummany.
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
            // An aggregate without GROUP BY always yields one row, so Rows[0] exists even when no
            // line matches; the totals are then DBNull.
            System.Data.DataTable dt = GetSummany(db, code);
            // spsums goes into both pfsums and sjsums. The header is found by its id column equal
            // to code, so retail lines must carry the header id as their code.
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
                id = code
            });
        }

        /// <summary>
        /// 修改管易单状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGYRetailState(DbBase db, object data)
        {
            // data must supply isretail, retailid, order_key and gy_code, and retaildate is taken
            // from the database server clock. Sel_GYRetailSource reads only rows at 0, so the
            // isretail written here decides whether the row is picked again.
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// 回滚管易单状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void BackGYRetailState(DbBase db, object data)
        {
            // Resets a claimed row to 0 so the next Sel_GYRetailSource call reads and claims it
            // again; retailid and retaildate are left unchanged.
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// 读取u_msell
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbObject Get_u_msell(DbBase db, object data)
        {
            // Transfer counterpart of Get_u_sell: reads u_msell by the u_msell_code property, with
            // the same get_sure and b_depot conditions, and returns the id as u_msell_id.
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
            // Transfer style lines are keyed by header id through u_msell_id.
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
            // Items get style_id from b_clothing, and those without a b_clothing row are dropped;
            // the columns match Get_u_sellsub, so both paths give rows of the same shape.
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
    }
}
