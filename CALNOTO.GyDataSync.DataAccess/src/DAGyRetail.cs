/*
 * Turns shipped sales orders into retail documents and tracks which source rows have been
 * converted, using the isretail column of BRILARO_GY_Sell as the shared state. Sel_GYRetailSource
 * selects eligible rows and sets them to 10 in the same batch. EditGYRetailState writes a
 * caller-chosen state, and BackGYRetailState resets a row to 0 so it can be selected again. The
 * other methods read sell headers and lines, insert them as retail rows, and recompute retail
 * totals from the inserted lines.
 */
using System;
using System.Linq;
using Cloud.Public;
using System.Data;

namespace CALNOTO.GyDataSync.DataAccess
{
    public class DAGyRetail
    {
        //读取供应链零售出库信息(主表)
        public DataTable Sel_GYRetailSource(DbBase db)
        {
            // The temp table is dropped first so that a second run on the same connection does not
            // fail on SELECT INTO. Rows qualify only when issell is 1, isretail is 0, sellid is
            // non-empty, the warehouse is a depot with d_type 0 or 1, and a u_Sell row has that
            // code. Setting isretail to 10 keeps these rows out of later calls until
            // BackGYRetailState sets them back to 0.
            string str = @"
			                IF OBJECT_ID('tempdb..#GY_Retail')<>0 drop table #GY_Retail;

                            SELECT 
				                a.[order_key],
                                A.code ,
                                a.[sellid] AS u_sell_code,
                                A.warehouse_code ,
                                A.shop_code,
                                C.[selltype]
                            into #GY_Retail
                            FROM
                                [dbo].BRILARO_GY_Sell A
                                INNER JOIN [dbo].[b_depot] B ON A.[warehouse_code] = B.[depotid] AND B.[d_type] IN (0, 1 )
                                INNER JOIN [dbo].[u_Sell] C ON A.[sellid]=C.code
                            WHERE
                                ISNULL(A.issell, 0) = 1 --已生成发货单
                                AND ISNULL(a.[isretail],0)=0 --未生成零售单
                                AND ISNULL(A.sellid,'')!=''
                            ORDER BY
                                A.[crdate]
                
                            --将单据状态锁定，避免生成重复
                            UPDATE BRILARO_GY_Sell SET isretail=10 WHERE EXISTS (SELECT TOP 1 1 FROM #GY_Retail B WHERE B.[order_key]=BRILARO_GY_Sell.[order_key] AND B.[code]=BRILARO_GY_Sell.[code]);
                            SELECT * FROM #GY_Retail ";
            return db.QueryTable(str);
        }
        //获取发货单详情
        public DbObject Get_u_sell(DbBase db, object data)
        {
            // The caller's data must supply u_sell_code. A header is matched only when get_sure is
            // 1 and its depot_id exists in b_depot. d_type is returned as the constant 1 rather
            // than read from b_depot.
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
        //生成零售单(主表)
        public void AddSellRetail(DbBase db, object data)
        {
            db.Insert("u_retail", data);
        }
        //获取发货单详情(字表)
        public DbArray Get_u_sellstyle(DbBase db, object data)
        {
            // @u_sell_id is compared with the code column, so style lines are keyed by the
            // header's id, not its code. states is a constant 0 on every row.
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
        //添加零售单详情
        public void Add_u_retailstyle(DbBase db, object data)
        {
            db.Insert("u_retailstyle", data);
        }

        public DbArray Get_u_sellsub(DbBase db, object data)
        {
            // Keyed by the header id in the same way as Get_u_sellstyle. style_id comes from
            // b_clothing, so a line whose clothing_id has no b_clothing row is dropped.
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
        //添加零售单
        public void Add_u_retailsub(DbBase db, object data)
        {
            db.Insert("u_retailsub", data);
        }
        //统计零售汇总
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            // Totals come from the source u_sellsub lines. For example, lines (nums 2, s_price 10)
            // and (nums 1, s_price 5) give znums 3 and spsums 25.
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
                        code = @code ",new { code = code });
        }
        //更新零售单统计信息
        public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {
            // The retail id is passed on both as the line code and as the header id used by
            // updatesummany.
            this.updatesummany(db, u_retail_id);
        }
        //零售汇总
        public DataTable GetSummany(DbBase db, string code)
        {
            // Same sums as GetGySellSummany, but taken over the retail lines already inserted into
            // u_retailsub.
            return db.QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,\r\n" +
           "sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code",new { code = code});
     
        }
        //统计更新零售单汇总数据
        public void updatesummany(DbBase db ,string code)
        {
            // An aggregate without GROUP BY returns exactly one row, so Rows[0] always exists.
            // When there are no lines, each sum is DBNull and that value is written to the header.
            DataTable dt = this.GetSummany(db,code);
            // totalsums is set equal to spsums. The update targets the u_retail row whose id
            // equals the code argument.
            db.Update("u_retail",new {
                znums =  dt.Rows[0]["znums"],
                spsums =  dt.Rows[0]["spsums"],
                jcsums =  dt.Rows[0]["jcsums"],
                xpsums =  dt.Rows[0]["xpsums"],
                jpsums =  dt.Rows[0]["jpsums"],
                totalsums=dt.Rows[0]["spsums"]
            },new {id=code});//增加总金额字段
        }
        //修改单据状态
        public void EditGYRetailState(DbBase db, object data)
        {
            // Records the caller's isretail value, the current server time and retailid, for the
            // row matching both order_key and gy_code.
            db.Execute("UPDATE [dbo].BRILARO_GY_Sell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }
        //回滚设置单据状态
        public void BackGYRetailState(DbBase db, object data)
        {
            // Returning isretail to 0 makes the row match Sel_GYRetailSource's filter again, so it
            // will be picked up on the next run.
            db.Execute("UPDATE [dbo].BRILARO_GY_Sell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }
    }
}
