/*
 * Builds retail documents from LZJ_GY_Sell orders that already have a delivery note (sellid) or a
 * move (moveid), copying that document's existing rows instead of repricing raw order lines.
 * Sel_GYRetailSource locks candidates by setting isretail to 10. Get_u_sell or Get_u_msell then
 * loads the confirmed source header by code and returns its id, which keys the style and sub
 * readers whose rows the Add methods insert. updatesummany then writes the u_retailsub totals onto
 * the u_retail header matched by id, and EditGYRetailState or BackGYRetailState settles the lock.
 */
using Cloud.Public;
using System.Data;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// 管易零售单DataAccess类
    /// </summary>
    public class DAGyRetail_SM
    {
        /// <summary>
        /// Candidates have issell 1 or ismove 1 with sellid or moveid filled. Both warehouse_code
        /// and shop_code must match a b_depot row, otherwise the order is neither returned nor
        /// locked. sellid and moveid come back as u_sell_code and u_msell_code. The lock sets
        /// isretail to 10 but leaves retaildate unchanged, and this batch releases no stale locks.
        /// </summary>
        public DataTable Sel_GYRetailSource(DbBase db)
        {
            // SellDepot depends on the warehouse depot: d_type 0 or 1 counts as a central
            // warehouse, split by whether st_bank_account is set. MoveType is filled only for
            // other depot types, comparing the parentid of the warehouse with that of the shop.
            // For shops whose name contains the marker text, selltype is the 12 characters after
            // '@@' in platform_code. When '@@' is absent, it is
            // '管易唯品发货'.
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
            return db.QueryTable(sql);
        }

        /// <summary>
        /// Loads a confirmed delivery note (get_sure 1) by code and returns its id as u_sell_id,
        /// which keys Get_u_sellstyle and Get_u_sellsub. An unconfirmed note, or one whose depot is
        /// missing, gives no row.
        /// </summary>
        public DbObject Get_u_sell(DbBase db, object data)
        {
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
        /// updatesummany here finds the header by its id column, so that id must equal the code
        /// stored on its u_retailsub lines.
        /// </summary>
        public void AddSellRetail(DbBase db, object data)
        {
            db.Insert("u_retail", data);
        }

        /// <summary>
        /// Copies the note's style rows, prices and discount included, with states fixed at 0. Rows
        /// match on code = u_sell_id, the parent's id.
        /// </summary>
        public DbArray Get_u_sellstyle(DbBase db, object data)
        {
            string sqlstring = @"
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
            return db.Query(sqlstring, data);
        }
        public void Add_u_retailstyle(DbBase db, object data)
        {
            db.Insert("u_retailstyle", data);
        }

        /// <summary>
        /// Copies the note's SKU rows and adds style_id from b_clothing; a clothing_id with no
        /// b_clothing row drops that line.
        /// </summary>
        public DbArray Get_u_sellsub(DbBase db, object data)
        {
            string sqlstring = @"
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
            return db.Query(sqlstring, data);
        }
        public void Add_u_retailsub(DbBase db, object data)
        {
            db.Insert("u_retailsub", data);
        }

        /// <summary>
        /// Quantity and nums-weighted price sums over u_sellsub for one code.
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
                        code = @code ", new { code = code });
        }

        /// <summary>
        /// Forwards to updatesummany, so u_retail_id must match both u_retailsub.code and
        /// u_retail.id.
        /// </summary>
        public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {
            updatesummany(db, u_retail_id);
        }

        /// <summary>
        /// Sums the retail lines; with no lines, the single result row holds nulls.
        /// </summary>
        public DataTable GetSummany(DbBase db, string code)
        {
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new { code = code });
        }

        /// <summary>
        /// Works like the write-back in DAGyRetail_MM, except that the header is matched on id
        /// rather than retailid.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            DataTable dt = GetSummany(db, code);
            object data = new { nums = dt.Rows[0]["znums"], total = dt.Rows[0]["spsums"], j_cost = dt.Rows[0]["jcsums"], x_price = dt.Rows[0]["xpsums"], j_price = dt.Rows[0]["jpsums"], after_amount = dt.Rows[0]["spsums"] };
            db.Update("u_retail", data, new { id = code });
        }

        /// <summary>
        /// Sets the given isretail and retailid and stamps retaildate. The candidate query here
        /// accepts only isretail 0, so a row moved off 0 is not picked again.
        /// </summary>
        public void EditGYRetailState(DbBase db, object data)
        {
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// Resets only isretail. The candidate query here ignores retailid, so the order qualifies
        /// on the next run as long as its other conditions still hold.
        /// </summary>
        public void BackGYRetailState(DbBase db, object data)
        {
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// Loads a confirmed move document by code; its id keys the two readers below.
        /// </summary>
        public DbObject Get_u_msell(DbBase db, object data)
        {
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
        /// Move style rows matched by the parent id, with states fixed at 0.
        /// </summary>
        public DbArray Get_u_msellstyle(DbBase db, object data)
        {
            string sqlstring = @"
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
            return db.Query(sqlstring, data);
        }

        /// <summary>
        /// Move SKU rows with style_id from b_clothing; lines without a clothing row are dropped.
        /// </summary>
        public DbArray Get_u_msellsub(DbBase db, object data)
        {
            string sqlstring = @"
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
            return db.Query(sqlstring, data);
        }
    }
}
