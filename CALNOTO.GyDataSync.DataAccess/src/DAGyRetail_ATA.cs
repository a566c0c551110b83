/*
 * Turns synced shipping and transfer records into retail-out documents and keeps the sync table's
 * isretail flag in step. Sel_GYRetailSource picks pending rows and sets them to 10 in the same
 * batch. Each row's sell or transfer code goes to Get_u_sell or Get_u_msell, whose returned id
 * keys the style and detail queries that feed the u_retail, u_retailstyle and u_retailsub inserts.
 * Totals are computed from inserted lines, so Update_u_retail_Summany comes after the line
 * inserts. EditGYRetailState or BackGYRetailState then sets the final flag. No state is kept;
 * every call runs on the connection object the caller passes.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Cloud.Public;
using CALNOTO.GyDataSync.Model;

namespace CALNOTO.GyDataSync.DataAccess
{
    public class DAGyRetail_ATA
    {
        #region 根据管易已生成发货单的信息获取出齐的零售单基本信息
        /// <summary>
        /// Returns the rows ready for retail generation and locks them in one batch. A later run
        /// that starts after the update sees isretail 10 instead of 0 and skips those rows.
        /// </summary>
        public DataTable Sel_GYRetailSource(DbBase db)
        {
            // SellDepot: a warehouse depot with d_type 0 or 1 gets one of two labels, chosen by
            // whether st_bank_account is filled; any other type gets the store label. A NULL
            // d_type fails IN (0,1) and also gets the store label, while NOT IN turns unknown, so
            // MoveType is ''. Otherwise MoveType compares the parentid of the warehouse and shop
            // depots. selltype: when the shop name holds the marker text and platform_code
            // contains '@@', up to 12 characters after '@@' are kept, e.g. 'X@@ABC' gives
            // CHARINDEX 2, start 4, result 'ABC'.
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
            // Rows whose warehouse_code or shop_code match no b_depot.depotid are dropped by the
            // inner joins. They are neither returned nor locked, so they stay at isretail 0 on
            // every run.
            return db.QueryTable(Sql);
        }
        #endregion

        #region 根据单据号去查询对应的发货单的基本信息
        /// <summary>
        /// Loads the header of a confirmed (get_sure = 1) sell document by its code. Unconfirmed
        /// documents, and those whose depot_id has no b_depot row, give no match. d_type is
        /// returned as the constant 1 whatever the depot is.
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
            // data must expose u_sell_code. The u_sell_id it returns is the key that
            // Get_u_sellstyle and Get_u_sellsub expect.
            return db.Single(sql, new object[] { data });
        }
        #endregion
        #region 新增零售出库主表
        /// <summary>
        /// Inserts one retail header, with data supplying the column values.
        /// </summary>
        public void AddSellRetail(DbBase db, object data)
        {
            db.Insert("u_retail", data);
        }
        #endregion

        #region 根据发货单的Id去查询对应的属性信息
        /// <summary>
        /// Reads u_sellstyle rows whose code column holds the sell header id rather than the
        /// document code, so the parameter is u_sell_id from Get_u_sell. states is returned as a
        /// constant 0 for each row.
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
        /// Reads the sell document's detail lines by header id. The inner join to b_clothing adds
        /// style_id and drops any line whose clothing_id has no b_clothing row, so the result can
        /// hold fewer lines than the document.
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
        /// Totals a sell document's detail lines: the quantity, and the quantity times each price.
        /// For lines (nums 2, s_price 50) and (nums 1, s_price 30), spsums is 2*50 + 1*30 = 130.
        /// With no matching lines the aggregate still yields one row, with all values NULL.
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
        /// Recomputes header totals from u_retailsub. The id passed must equal the code column of
        /// the inserted retail lines. Lines inserted after this call are not counted.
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
            // An aggregate without GROUP BY always returns exactly one row, which updatesummany
            // relies on when it reads Rows[0].
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new object[] { new { code = code } });

        }

        public void updatesummany(DbBase db, string code)
        {
            System.Data.DataTable dt = GetSummany(db, code);
            // rpsums gets the same value as spsums. With no retail lines every total is DBNull,
            // and that value is what the update receives. Only the u_retail row whose id equals
            // code is changed.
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
        /// Marks the sync row finished: isretail takes the caller's value, retaildate the server
        /// time, and retailid the new document id. data must supply isretail, retailid, order_key
        /// and gy_code. The row is matched on order_key plus code, the same pair the lock in
        /// Sel_GYRetailSource uses.
        /// </summary>
        public void EditGYRetailState(DbBase db, object data)
        {
            db.Execute(@"UPDATE [dbo].BRILARO_GY_Sell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code", new object[] { data });
        }
        #endregion

        #region 回写管易状态发货单的零售单为未生成
        /// <summary>
        /// Resets the flag to 0 so the row qualifies again at the next Sel_GYRetailSource. A row
        /// left at 10 is never picked again.
        /// </summary>
        public void BackGYRetailState(DbBase db, object data)
        {
            db.Execute(@"UPDATE [dbo].BRILARO_GY_Sell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code", new object[] { data });
        }
        #endregion

        #region 根据单据号去查询对应的调拨出库单的基本信息
        /// <summary>
        /// Counterpart of Get_u_sell for transfer-out documents: reads the confirmed u_msell header
        /// by u_msell_code, again with a constant d_type of 1. The returned u_msell_id keys both
        /// transfer line queries.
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
        /// Reads u_msellstyle rows whose code holds the transfer header id. states is a constant 0.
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
        /// Reads transfer detail lines with style_id taken from b_clothing. Lines with no clothing
        /// match are dropped by the inner join.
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

        /// <summary>
        /// Looks up a d_type 4 price row for one depot, style and color whose begdate to enddate
        /// range contains today. The cast drops the time part, so a row ending today still applies.
        /// The query has no ORDER BY to choose among overlapping rows.
        /// </summary>
        public DbObject getStylecolorTjPricejg(Cloud.Public.DbFactory db, string depot_id, string style_id, string color_id)
        {
            string sql = @"select * from s_followpricestyc where depot_id=@depot_id and style_id=@style_id 
and color_id=@color_id and cast(GETDATE() as date) between begdate and enddate and d_type=4;";
            return db.QueryItem(sql, new object[] { new { depot_id = depot_id, style_id = style_id, color_id = color_id } });
        }

        /// <summary>
        /// Reads the cost coefficient of the style's year, using only coefficient rows with states
        /// &gt; 0. The WHERE on b.id discards rows the LEFT JOIN leaves unmatched, so it acts as an
        /// inner join, and a style with no matching year gives no row.
        /// </summary>
        public DbObject QueryXs(Cloud.Public.DbFactory db, string style_id)
        {
            string sql = @"SELECT costxs FROM dbo.c_oefficientyear a
LEFT JOIN dbo.b_style b ON a.year=b.st_year
WHERE a.states>0 AND b.id=@style_id";
            return db.QueryItem(sql, new object[] { new  { style_id = style_id} });
        }

        /// <summary>
        /// Reads the lines of one retail document with their current j_cost. style_id and color_id
        /// come from b_clothing and match the parameters that getStylecolorTjPricejg takes.
        /// </summary>
        public DbArray GetRetailSub(Cloud.Public.DbBase db, string id)
        {
            string sql = @"SELECT a.clothing_id,b.style_id,b.color_id,a.j_cost
FROM dbo.u_retailsub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id";
            return db.Query(sql, new object[]{ new { id=id } });
        }

        /// <summary>
        /// Updates the u_retailsub rows chosen by where with the values in data, and returns the
        /// int from db.Update. This method runs on a DbFactory, not the DbBase the insert methods
        /// use.
        /// </summary>
        public int EditRetailSub(Cloud.Public.DbFactory db, object data, object where)
        {
            return db.Update("dbo.u_retailsub", data, where);
        }

    }
}
