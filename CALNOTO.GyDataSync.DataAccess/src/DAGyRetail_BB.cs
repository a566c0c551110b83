/*
 * Data access that turns synced records carrying a sell or transfer code into retail-out
 * documents, with isretail as the progress flag: 0 pending, 10 locked, then a caller-chosen value
 * or back to 0. The selection query locks its rows as it returns them. Header lookups return the
 * id that keys the style and detail lookups. The u_retail, u_retailstyle and u_retailsub inserts
 * take those rows, and totals are recomputed from the stored retail lines. The class holds no
 * fields, so every call shares only the DbBase passed in.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Cloud.Public;
using CALNOTO.GyDataSync.Model;

namespace CALNOTO.GyDataSync.DataAccess
{
    public class DAGyRetail_BB
    {
        #region 根据管易已生成发货单的信息获取出齐的零售单基本信息
        /// <summary>
        /// Selects unprocessed rows that already have a sell or transfer document and sets their
        /// isretail to 10 in the same batch. Overlapping runs therefore do not pick up a row twice
        /// once the update has run.
        /// </summary>
        public DataTable Sel_GYRetailSource(DbBase db)
        {
            // Shipping source: warehouse types 0 and 1 get one of two labels depending on whether
            // st_bank_account is filled, and any other or NULL type gets the store label. MoveType
            // is set only for other types, as same-region or cross-region by comparing parentid.
            // For shops whose name holds the marker text, selltype is the text after '@@' in
            // platform_code, capped at 12 characters: 'AB@@XYZ' gives start 5, result 'XYZ'.
            // Otherwise selltype is a fixed label.
            string Sql = @"
			                IF OBJECT_ID('tempdb..#GY_Retail')<>0 drop table #GY_Retail;

                            SELECT 
				                a.[order_key],
                                A.code ,
                                a.[sellid] AS u_sell_code,
                                a.[moveid] AS u_msell_code,
                                A.warehouse_code ,
                                A.shop_code,
                                --C.[selltype],
                                --(CASE WHEN C.[d_type] = 6 THEN (CASE WHEN ISNULL( C.st_bank_account,'') !='' THEN '唯品发货' ELSE '总仓发货' END) ELSE '店铺发货' END ) AS SellDepot,
                                (CASE WHEN B.[d_type] IN (0,1) THEN (CASE WHEN ISNULL( B.st_bank_account,'') !='' THEN '唯品发货' ELSE '总仓发货' END) ELSE '店铺发货' END ) AS SellDepot,
                                (CASE WHEN B.[d_type] NOT IN (0,1) THEN (CASE WHEN B.[parentid]=C.[parentid] THEN '同区调拨' ELSE '跨区调拨' END)  ELSE '' END) AS MoveType,
                                (CASE WHEN CHARINDEX('唯品',C.[s_name])>0 
									  THEN (CASE WHEN CHARINDEX('@@',A.[platform_code])>0 THEN SUBSTRING(A.[platform_code],CHARINDEX('@@',A.[platform_code])+2,12) ELSE '管易唯品发货' END)
									      ELSE '管易电商发货' END) AS selltype  
                            into #GY_Retail
                            FROM
                                [dbo].BRILARO_GY_Sell A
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
                            UPDATE BRILARO_GY_Sell SET isretail=10 WHERE EXISTS (SELECT TOP 1 1 FROM #GY_Retail B WHERE B.[order_key]=BRILARO_GY_Sell.[order_key] AND B.[code]=BRILARO_GY_Sell.[code]);
                            SELECT * FROM #GY_Retail ";
            // Because of the inner joins, rows whose warehouse or shop code has no b_depot entry
            // are skipped and left at 0.
            return db.QueryTable(Sql);
        }
        #endregion

        #region 根据单据号去查询对应的出库单的基本信息
        /// <summary>
        /// Reads the header of a confirmed (get_sure = 1) sell document by u_sell_code, with d_type
        /// fixed at 1. A document whose depot_id has no b_depot row is not found.
        /// </summary>
        public DbObject Get_u_sell(Cloud.Public.DbBase db, object data)
        {
            string sql = @"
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
            return db.Single(sql, new object[] { data });
        }
        #endregion
        #region 新增零售出库主表
        public void AddSellRetail(DbBase db, object data)
        {
            db.Insert("u_retail", data);
        }
        #endregion

        #region 根据发货单的Id去查询对应的属性信息
        /// <summary>
        /// Reads style rows keyed by the sell header id, not the code, so this takes the u_sell_id
        /// returned by Get_u_sell. Each row carries states = 0.
        /// </summary>
        public DbArray Get_u_sellstyle(DbBase db, object data)
        {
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
            return db.Query(sql, new object[] { data });
        }

        public void Add_u_retailstyle(DbBase db, object data)
        {
            db.Insert("u_retailstyle", data);
        }
        #endregion
        #region 根据发货单的Id去查询对应的明细信息
        /// <summary>
        /// Reads detail lines keyed by the sell header id, with style_id from b_clothing. The inner
        /// join drops lines whose clothing_id has no match.
        /// </summary>
        public DbArray Get_u_sellsub(DbBase db, object data)
        {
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
            return db.Query(sql, new object[] { data });
        }

        public void Add_u_retailsub(DbBase db, object data)
        {
            db.Insert("u_retailsub", data);
        }
        #endregion
        #region 获取管易发货单的合计

        /// <summary>
        /// Sums a sell document's lines. Two lines with nums 3 and j_cost 10, and nums 1 and j_cost
        /// 20, give znums 4 and jcsums 50. No matching lines give one row of NULLs.
        /// </summary>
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
                        code = @code ", new object[] { new { code = code } });
        }
        #endregion

        #region 修改零售出库的合计
        /// <summary>
        /// Recomputes the header totals from the retail lines whose code equals this id. Call it
        /// after all lines are inserted, or later lines are missing from the totals.
        /// </summary>
        public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {
            updatesummany(db, u_retail_id);
        }
        #endregion

        #region 修改零售出库的汇总
        /// <summary>
        /// 修改零售出库的合计
        /// </summary>
        public System.Data.DataTable GetSummany(DbBase db, string code)
        {
            // Being an aggregate without GROUP BY, this returns exactly one row even when nothing
            // matches, so Rows[0] is present.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new object[] { new { code = code } });

        }

        public void updatesummany(DbBase db, string code)
        {
            System.Data.DataTable dt = GetSummany(db, code);
            // rpsums is copied from spsums. Only the u_retail row whose id equals code is updated,
            // and with no lines each value written is DBNull.
            db.Update("u_retail", new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"],
                rpsums = dt.Rows[0]["spsums"]
            }, new { id = code });
        }
        #endregion

        #region 回写管易状态发货单的零售单已生成，生成时间为当前时间
        /// <summary>
        /// Records completion on the sync row matched by order_key and code: isretail takes the
        /// caller's value, retaildate is set from GETDATE, and retailid is stored. data must supply
        /// isretail, retailid, order_key and gy_code.
        /// </summary>
        public void EditGYRetailState(DbBase db, object data)
        {
            db.Execute(@"UPDATE [dbo].BRILARO_GY_Sell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code", new object[] { data });
        }
        #endregion

        #region 回写管易状态发货单的零售单为未生成
        /// <summary>
        /// Puts the row back to isretail 0 so the next selection picks it up again. Without it a
        /// row locked at 10 stays out of every later run.
        /// </summary>
        public void BackGYRetailState(DbBase db, object data)
        {
            db.Execute(@"UPDATE [dbo].BRILARO_GY_Sell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code", new object[] { data });
        }
        #endregion

        #region 根据单据号去查询对应的调拨出库单的基本信息
        /// <summary>
        /// Reads a confirmed transfer-out header by u_msell_code, with d_type fixed at 1.
        /// u_msell_id keys the transfer style and detail queries.
        /// </summary>
        public DbObject Get_u_msell(Cloud.Public.DbBase db, object data)
        {
            string sql = @"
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
            return db.Single(sql, new object[] { data });
        }
        #endregion
        #region 根据调拨出库的调拨单ID去查询对应的属性信息
        /// <summary>
        /// Reads transfer style rows whose code holds the u_msell_id, each with states = 0.
        /// </summary>
        public DbArray Get_u_msellstyle(DbBase db, object data)
        {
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
            return db.Query(sql, new object[] { data });
        }
        #endregion
        #region 根据发货单的Id去查询对应的调拨单明细信息
        /// <summary>
        /// Reads transfer detail lines by u_msell_id, with style_id from b_clothing. Lines whose
        /// clothing_id has no match are dropped.
        /// </summary>
        public DbArray Get_u_msellsub(DbBase db, object data)
        {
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
            return db.Query(sql, new object[] { data });
        }
        #endregion
    }
}
