/*
 * Builds retail records (a u_retail header with style and size lines) from GY refunds that already
 * have a return document. Sel_GYOutRetailSource picks refunds with isout 1, a non-empty outsetid
 * and isretail 0, and locks them at isretail 10. The Get_ methods read the linked u_outindentset
 * header and its lines, already shaped as u_retail rows with quantities negated, and the Add
 * methods insert those rows. Update_u_retail_Summany sums the u_retailsub lines onto the header.
 * EditGYOutRetailState records the result on the refund, or BackGYRetailState returns the refund
 * to isretail 0.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.Entity;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// 管易销售生成零售单(CYMELIN)
    /// </summary>
    public class DAGyOutRetail_CYMELIN
    {
        /// <summary>
        /// 获取管易销售零售单源数据
        /// </summary>
        public DataTable Sel_GYOutRetailSource(DbBase db)
        {
            // Only refunds whose warehousein_code matches a depot's ec_depotid (not depotid) with
            // d_type 0 or 1 qualify. Setting isretail to 10 after the select keeps a later run
            // from picking the same rows, because it asks for isretail 0. This query neither
            // stamps retaildate nor releases old 10 values; within this class, BackGYRetailState
            // is what puts such a record back to 0.
            string sql = @"
			                IF OBJECT_ID('tempdb..#GY_Retail')<>0 drop table #GY_Retail;

                            --生成零售单
                            SELECT 
				                a.[order_key],
                                A.code ,
                                a.outsetid,
                                A.warehousein_code ,
                                A.shop_code
                            into #GY_Retail
                            FROM
                                [dbo].BRILARO_GY_RetSell A
                                INNER JOIN [dbo].[b_depot] B ON A.[warehousein_code] = B.[ec_depotid] AND B.[d_type] IN (0, 1 )
                            WHERE
                                ISNULL(A.isout, 0) = 1 --已生成退货发货单
                                AND ISNULL(a.[isretail],0)=0 --未生成零售单
                                AND ISNULL(outsetid,'') !=''
                            ORDER BY
                                A.[crdate]
                
                            --将单据状态锁定，避免生成重复
                            UPDATE BRILARO_GY_RetSell SET isretail=10 WHERE EXISTS (SELECT TOP 1 1 FROM #GY_Retail B WHERE B.[order_key]=BRILARO_GY_RetSell.[order_key] AND B.[code]=BRILARO_GY_RetSell.[code]);
                            SELECT * FROM #GY_Retail ";
            return db.QueryTable(sql);
        }

        /// <summary>
        /// 获取销售单主表数据
        /// </summary>
        public DbObject Get_u_outindentset(DbBase db, object data)
        {
            // Columns are aliased to u_retail names so the row can go to AddSellRetail. d_type is
            // fixed at 1 and depot_id comes from the header's setdepot_id. data must supply
            // u_outset_code, and a header is returned only when sure is 1 and its depot_id exists
            // in b_depot.
            return db.Single
            (@"
                            SELECT
                                A.id as u_outset_id,
                                A.[code] as u_outset_code ,
                                A.selltype ,
                                A.salestype ,
                                1 AS [d_type] ,
                                A.[setdepot_id] AS depot_id,
                                A.set_date ,
                                A.comment ,
                                A.cr_name ,
                                A.cr_user ,
                                A.cr_date
                            FROM
                                [dbo].[u_outindentset] A
                                INNER JOIN [dbo].[b_depot] B ON A.[depot_id] = B.[id]
                            WHERE A.[code]=@u_outset_code and isnull(A.sure,0)=1
                            "
            , data);
        }
        /// <summary>
        /// 将销售发货单的主表数据插到u_retail表里。
        /// </summary>
        public void AddSellRetail(DbBase db, object data)
        {
            // The same u_retail table is also filled by DAGyOutRetail_MM.AddSellRetail.
            db.Insert("u_retail", data);
        }
        /// <summary>
        /// 获取销售单款式明细
        /// </summary>
        public DbArray Get_u_outindentset_style(DbBase db, object data)
        {
            // Style lines are keyed by the header's id, not its code, so data must carry
            // u_outset_id. nums is negated, so a set line of 3 becomes -3 on the retail record.
            // Prices and discount are copied unchanged, and states starts at 0.
            string sql = @"
	                    SELECT
                            [id] ,
                            0 AS states,
                            --[code] ,
                            [boxid] ,
                            [style_id] ,
                            [nums]*-1 AS nums,
                            [j_cost] ,
                            [j_price] ,
                            [x_price] ,
                            [discount] ,
                            [s_price] ,
                            [comment]
                        FROM
                            [dbo].[u_outindentsetstyle] A
                        WHERE
                            A.[code]=@u_outset_id
                ";
            return db.Query(sql, data);
        }
        /// <summary>
        /// 将销售发货单的款式明细数据插入到u_retailstyle表里
        /// </summary>
        public void Add_u_retailstyle(DbBase db, object data)
        {
            db.Insert("u_retailstyle", data);
        }
        /// <summary>
        /// 获取销售单数量明细
        /// </summary>
        public DbArray Get_u_outindentset_sub(DbBase db, object data)
        {
            // Size lines are also keyed by the header id. style_id comes from b_clothing, so the
            // inner join drops a line whose clothing_id is not in b_clothing. nums is negated the
            // same way as on the style lines.
            string sql = @"
                    SELECT
                        --[id] ,
                        --[code] ,
                        --[style_code] ,
                        B.[style_id],
                        A.[clothing_id] ,
                        A.[nums]*-1 AS nums,
                        A.[j_cost] ,
                        A.[j_price] ,
                        A.[x_price] ,
                        A.[discount] ,
                        A.[s_price] ,
                        A.[comment]
                    FROM
                        [dbo].[u_outindentsetsub] A
                        INNER JOIN [dbo].[b_clothing] b ON A.[clothing_id] = b.[id]
                    WHERE
                        A.[code] = @u_outset_id
                ";
            return db.Query(sql, data);
        }
        /// <summary>
        /// 将销售发货单的sku数据插入u_retailsub表里
        /// </summary>
        public void Add_u_retailsub(DbBase db, object data)
        {
            db.Insert("u_retailsub", data);
        }


        /// <summary>
        /// 获取汇总信息
        /// </summary>
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Sums u_sellsub, not u_retailsub; a code with no lines still gives one row, with NULL
            // sums.
            return db.Single
            (@"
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
            , new { code = code });
        }

        /// <summary>
        /// 更新零售单汇总信息
        /// </summary>
        public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {
            updatesummany(db, u_retail_id);
        }
        /// <summary>
        /// 获取零售单汇总信息
        /// </summary>
        /// <param name="code">零售单Retail_code</param>
        public DataTable GetSummany(DbBase db, string code)
        {
            // Aggregates the u_retailsub lines whose code equals the argument. Example: lines of
            // -2 at s_price 50 and -1 at 80 give znums -3 and spsums -180.
            return db.QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,\r\n"
                + "sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new { code = code });
        }
        /// <summary>
        /// Same totals update as the MM class, and it must be given the retail id; a record with
        /// no lines gets DBNull totals.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            DataTable dt = GetSummany(db, code);
            // ysum is filled from spsums, so after the update it equals the summed nums times
            // s_price.
            var data = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"],
                ysum = dt.Rows[0]["spsums"]
            };
            // Only these six columns of the u_retail row with this id are overwritten.
            db.Update("u_retail", data, new { id = code });
        }

        /// <summary>
        /// 更新管易零售单状态
        /// </summary>
        public void EditGYOutRetailState(DbBase db, object data)
        {
            // data must carry isretail, retailid, order_key and gy_code. gy_code is matched
            // against the refund's code column, and retaildate is stamped with the server time.
            db.Execute("UPDATE [dbo].BRILARO_GY_RetSell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }
        /// <summary>
        /// 还原管易零售单状态
        /// </summary>
        public void BackGYRetailState(DbBase db, object data)
        {
            // Setting isretail to 0 lets Sel_GYOutRetailSource pick the refund again while isout
            // is still 1 and outsetid is set. retailid and retaildate are left as they are.
            db.Execute("UPDATE [dbo].BRILARO_GY_RetSell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }
    }
}
