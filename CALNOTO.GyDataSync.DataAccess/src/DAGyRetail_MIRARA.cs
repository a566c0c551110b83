/*
 * Turns staged order rows from LZJ_GY_Sell into retail documents by reading the staged rows and
 * the confirmed sell (u_sell) or move (u_msell) documents they point to, then writing u_retail
 * headers and lines. Sel_GYRetailSource picks the pending rows and sets their isretail to 10 in
 * the same batch, so a later pass skips them. Get_u_sell or Get_u_msell loads the header, and the
 * style and sub readers take its id, so the header must be read first. After the u_retail rows are
 * inserted, updatesummany writes the header totals, and EditGYRetailState or BackGYRetailState
 * records the result on the staging row.
 */
using System;
using System.Linq;
using Cloud.Public.Entity;
using System.Data;
using Cloud.Public;
using Cloud.Public.Interface;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// Holds no state: each method runs its SQL through the DbBase it is given, so transactions and
    /// connections belong to the caller.
    /// </summary>
    public class DAGyRetail_MIRARA
    {
        public DataTable Sel_GYRetailSource(DbBase db)
        {
            // A row qualifies when it has a sell or move flag set, a non-empty sellid or moveid,
            // and an isretail of 0 or NULL. Both depot joins are inner joins, so rows whose
            // warehouse or shop code has no b_depot row are dropped. B is the warehouse depot and
            // C is the shop depot. MoveType is an empty string when the warehouse d_type is 0 or
            // 1. Otherwise it is one of two labels, chosen by whether both depots share a
            // parentid. For selltype, platform_code 'X@@ABCDEFGHIJKLMNO' has '@@' at position 2,
            // so SUBSTRING starts at 4 and takes 12 characters, giving 'ABCDEFGHIJKL'.
            string cmdText = @"
			                IF OBJECT_ID('tempdb..#GY_Retail')<>0 drop table #GY_Retail;

                            SELECT 
				                a.[order_key],
                                A.code ,
                                a.[sellid] AS u_sell_code,
                                a.[moveid] AS u_msell_code,
                                A.warehouse_code ,
                                A.shop_code,
                                --C.[selltype],
                                (CASE WHEN C.[d_type] = 6 THEN (CASE WHEN ISNULL( C.st_bank_account,'') !='' THEN '唯品发货' ELSE '总仓发货' END) ELSE '店铺发货' END ) AS SellDepot,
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
            // The batch returns the rows captured in #GY_Retail before the UPDATE, so the result
            // still shows them as unprocessed even though the table now holds isretail 10.
            DataTable dt = db.QueryTable(cmdText);
            return dt;
        }


        #region 添加零售单
        /// <summary>
        /// data must carry u_sell_code. The header is returned only when get_sure is 1 and depot_id
        /// matches a b_depot row. d_type is fixed at 1 in the result.
        /// </summary>
        public DbObject Get_u_sell(DbBase db, object data)
        {
            string cmdText = @"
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
                            ";
            return db.Single(cmdText, data);
        }

        /// <summary>
        /// Inserts data as a u_retail row, so its property names must match that table's columns.
        /// </summary>
        public void AddSellRetail(DbBase db, object data)
        {
            db.Insert("u_retail", data);
        }

        public DbArray Get_u_sellstyle(DbBase db,object data)
        {
            string cmdText = @"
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
            return db.Query(cmdText, data);
        }

        public void Add_u_retailstyle(DbBase db,object data)
        {
            db.Insert("u_retailstyle", data);
        }

        /// <summary>
        /// style_id comes from b_clothing through the inner join, so any line whose clothing_id has
        /// no b_clothing row is left out.
        /// </summary>
        public DbArray Get_u_sellsub(DbBase db,object data)
        {
            string cmdText = @"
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
            return db.Query(cmdText, data);
        }

        public void Add_u_retailsub(DbBase db,object data)
        {
            db.Insert("u_retailsub",data);
        }

        /// <summary>
        /// Totals the u_sellsub lines with the given code. For example, lines (nums 2, s_price 50)
        /// and (nums 1, s_price 30) give znums 3 and spsums 130. If no line matches, the sums come
        /// back as NULL.
        /// </summary>
        public DbObject GetGySellSummany(DbBase db,string code)
        {
            return db.Single(
                @"
                    SELECT
                        SUM(nums) AS znums ,
                        SUM(nums * s_price) AS spsums ,
                        SUM(nums * j_cost) AS jcsums ,
                        SUM(nums * x_price) AS xpsums ,
                        SUM(nums * j_price) AS jpsums
                    FROM
                        u_sellsub
                    WHERE
                        code = @code "
                ,new {code=code});
        }

        /// <summary>
        /// Takes the u_retail header id, which is also the code that its u_retailsub lines carry.
        /// </summary>
        public void Update_u_retail_Summany(DbBase db,string u_retail_id)
        {
            updatesummany(db, u_retail_id);
        }

        /// <summary>
        /// An aggregate with no GROUP BY always returns one row, so Rows[0] exists in updatesummany
        /// even when there are no lines. In that case the values are NULL.
        /// </summary>
        public DataTable GetSummany(DbBase db,string code)
        {
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new { code = code });
        }

        public void updatesummany(DbBase db,string code)
        {
            // The same value is used as u_retailsub.code to sum the lines and as u_retail.id to
            // pick the header, so the lines must have been inserted with the header id as their
            // code.
            DataTable dy = GetSummany(db, code);
            var data = new
            {
                znums = dy.Rows[0]["znums"],
                spsums = dy.Rows[0]["spsums"],
                jcsums = dy.Rows[0]["jcsums"],
                xpsums = dy.Rows[0]["xpsums"],
                jpsums = dy.Rows[0]["jpsums"],
                jsums = dy.Rows[0]["spsums"]
            };
            var where = new
            {
                id = code
            };
            db.Update("u_retail", data, where);
        }

        /// <summary>
        /// data must carry isretail, retailid, order_key and gy_code. gy_code is matched against
        /// the code column, and retaildate is set to the server's current time.
        /// </summary>
        public void EditGYRetailState(DbBase db,object data)
        {
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code",data);
        }


        /// <summary>
        /// Setting isretail back to 0 makes the row eligible for Sel_GYRetailSource on a later run.
        /// retailid and retaildate are left as they are.
        /// </summary>
        public void BackGYRetailState(DbBase db,object data)
        {
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code", data);

        }
        #endregion

        #region 添加零售单
        /// <summary>
        /// Mirrors Get_u_sell for u_msell: data must carry u_msell_code, and only confirmed headers
        /// (get_sure 1) with an existing depot are returned.
        /// </summary>
        public DbObject Get_u_msell(DbBase db, object data)
        {
            string cmdText = @"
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
                            ";
            return db.Single(cmdText, data);
        }

        /// <summary>
        /// Filters u_msellstyle.code using the header id u_msell_id from Get_u_msell, and sets
        /// states to 0 like the sell version.
        /// </summary>
        public DbArray Get_u_msellstyle(DbBase db, object data)
        {
            string cmdText = @"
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
            return db.Query(cmdText, data);
        }

        /// <summary>
        /// As with Get_u_sellsub, style_id comes from b_clothing, so lines without a matching
        /// clothing row are dropped. This region has no insert or summary methods of its own, and
        /// the rows it returns match the column lists of the u_sell readers.
        /// </summary>
        public DbArray Get_u_msellsub(DbBase db, object data)
        {
            string cmdText = @"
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
            return db.Query(cmdText, data);
        }
        #endregion
    }

}
