/*
 * Builds retail documents from returns that already have an out-set document.
 * Sel_GYOutRetailSource picks the pending returns and marks them as in progress. For each return,
 * the caller can read the confirmed u_outindentset header, copy its style and sub lines or rebuild
 * them from the return's own lines, insert them into u_retail, u_retailstyle and u_retailsub, and
 * then total them with updatesummany. EditGYOutRetailState records the final state and retail id,
 * while BackGYRetailState puts a return back to pending. The last region reads a return price, a
 * cost factor by style year and the retail lines, so those lines can be rewritten with
 * EditRetailSub.
 */
using System;
using System.Linq;
using Cloud.Public;
using System.Data;

namespace CALNOTO.GyDataSync.DataAccess
{
    public class DAGyOutRetail
    {
        /// <summary>
        /// Picks returns whose LZJ_GY_RetSell row has isout 1, isretail 0 and a non-empty outsetid,
        /// received into a depot of d_type 0 or 1. The three statements run as one batch: the temp
        /// table is filled, the picked rows get isretail 10 so a later run skips them, and the same
        /// rows are returned. A row left at 10 is picked again only after BackGYRetailState or
        /// EditGYOutRetailState changes it; unlike Sel_GYOutindentSource, this method has no timed
        /// reset.
        /// </summary>
        public DataTable Sel_GYOutRetailSource(DbBase db)
        {
            var sql = @"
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
                                [dbo].LZJ_GY_RetSell A
                                INNER JOIN [dbo].[b_depot] B ON A.[warehousein_code] = B.[depotid] AND B.[d_type] IN (0, 1 )
                            WHERE
                                ISNULL(A.isout, 0) = 1 --已生成退货发货单
                                AND ISNULL(a.[isretail],0)=0 --未生成零售单
                                AND ISNULL(outsetid,'') !=''
                            ORDER BY
                                A.[crdate]
                
                            --将单据状态锁定，避免生成重复
                            UPDATE LZJ_GY_RetSell SET isretail=10 WHERE EXISTS (SELECT TOP 1 1 FROM #GY_Retail B WHERE B.[order_key]=LZJ_GY_RetSell.[order_key] AND B.[code]=LZJ_GY_RetSell.[code]);
                            SELECT * FROM #GY_Retail ";

            return db.QueryTable(sql);
        }

        /// <summary>
        /// Reads the out-set header whose code is u_outset_code in data, and only if sure is 1. The
        /// row is shaped for u_retail: id and code are renamed u_outset_id and u_outset_code,
        /// d_type is fixed at 1, and the out-set's setdepot_id becomes depot_id. The inner join to
        /// b_depot drops a header whose depot_id matches no depot.
        /// </summary>
        public DbObject Get_u_outindentset(DbBase db, object data)
        {
            return db.Single(@"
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
                            ", data);
        }
        /// <summary>
        /// Inserts data as one u_retail row, so its property names must be u_retail columns.
        /// </summary>
        public void AddSellRetail(DbBase db, object data)
        {
            db.Insert("u_retail", data);
        }

        /// <summary>
        /// Copies the out-set style lines whose code equals u_outset_id in data, with nums negated:
        /// a line of 3 becomes -3, so the retail lines run opposite to the out-set. states is fixed
        /// at 0, and each line keeps its original id.
        /// </summary>
        public DbArray Get_u_outindentset_style(DbBase db, object data)
        {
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
        /// Rebuilds style lines straight from the return. It works like
        /// DAGyOutindent.GetGYOutindentStyle, but nums is negated and sku_code is matched to
        /// b_clothing.clothingid rather than oldclothing. s_price is amount_after over real_in: 180
        /// over 2 gives 90, and with a clothing x_price of 100 the discount is 0.9. j_cost, j_price
        /// and x_price come from the style, not the clothing item.
        /// </summary>
        public DbArray GetGYOutindentStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            string sql = @"
                SELECT 
	                   '00001' AS boxid,
	                   D.style_id,--款式ID
	                   SUM(ISNULL(B.real_in,0))*-1 AS nums,
	   
		                MAX(ISNULL(E.[J_cost],0)) AS j_cost,
		                MAX(ISNULL(E.[J_price],0)) AS j_price,
		                MAX(ISNULL(E.[x_price],0)) AS x_price,
						
	                   CAST(ISNULL(SUM(B.amount_after),0)/ISNULL(SUM(B.real_in),1)/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END))  AS DECIMAL(18,6)) AS discount,
	                   CAST(ISNULL(SUM(B.amount_after),0)/ISNULL(SUM(B.real_in),1)  AS DECIMAL(18,6)) AS s_price,
	   
	                   SUBSTRING(MAX(B.[note]),0,298) AS comment
                FROM dbo.LZJ_GY_RetSell A
	                INNER JOIN dbo.[LZJ_GY_RetSellSub] B ON A.[order_key] = B.[order_key]
	                --INNER JOIN [dbo].[LZJ_GY_ProductSku] C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.colorsize
	                INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
	                INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
                    AND ISNULL(b.[real_in],0)<>0
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";
            return db.Query(sql, new
            {
                order_key,
                gy_code,
                Post_feeCheck
            });
        }

        /// <summary>
        /// Inserts one u_retailstyle row from data.
        /// </summary>
        public void Add_u_retailstyle(DbBase db, object data)
        {
            db.Insert("u_retailstyle", data);
        }

        /// <summary>
        /// Copies the out-set sub lines for u_outset_id in data with nums negated, and adds
        /// style_id from b_clothing. A line whose clothing_id has no b_clothing row is dropped by
        /// the inner join.
        /// </summary>
        public DbArray Get_u_outindentset_sub(DbBase db, object data)
        {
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
        /// Works as the per-item form of GetGYOutindentStyle in this class. It returns one row per
        /// b_clothing id, with the same negated nums and price rules, ordered by the return's
        /// item_code and then sku_code.
        /// </summary>
        public DbArray GetGYOutindentSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            string sql = @"
                        SELECT 
	                        '00001' AS boxid,
	                        D.[id] AS clothing_id,
	                        MAX(D.style_id) AS style_id,
	                        SUM(ISNULL(B.real_in,0))*-1 AS nums,

	                        MAX(ISNULL(E.[J_cost],0)) AS j_cost,
	                        MAX(ISNULL(E.[J_price],0)) AS j_price,
	                        MAX(ISNULL(E.[x_price],0)) AS x_price,

	                        CAST(ISNULL(SUM(B.amount_after),0)/ISNULL(SUM(B.real_in),1)/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END))  AS DECIMAL(18,6)) AS discount,
	                        CAST(ISNULL(SUM(B.amount_after),0)/ISNULL(SUM(B.real_in),1)  AS DECIMAL(18,6)) AS s_price,

	                        SUBSTRING(MAX(B.[note]),0,298) AS comment
                        FROM dbo.LZJ_GY_RetSell A
	                        INNER JOIN dbo.[LZJ_GY_RetSellSub] B ON A.[order_key] = B.[order_key]
	                        --INNER JOIN [dbo].[LZJ_GY_ProductSku] C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.colorsize
	                        INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
	                        INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                            AND ISNULL(b.[real_in],0)<>0
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code])
                ";
            return db.Query(sql, new
            {
                order_key,
                gy_code,
                Post_feeCheck
            });
        }

        /// <summary>
        /// Inserts one u_retailsub row from data.
        /// </summary>
        public void Add_u_retailsub(DbBase db, object data)
        {
            db.Insert("u_retailsub", data);
        }

        /// <summary>
        /// Totals u_sellsub, not u_retailsub, for the code; the retail totals come from GetSummany
        /// instead.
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
                        code = @code ", new
            {
                code = code
            });
        }

        /// <summary>
        /// Delegates to updatesummany. The argument serves both as the u_retail id and as the code
        /// of its sub lines.
        /// </summary>
        public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {
            updatesummany(db, u_retail_id);
        }

        /// <summary>
        /// Totals u_retailsub for the code. The query has no GROUP BY, so it always returns exactly
        /// one row, with NULL in each column when there are no lines.
        /// </summary>
        public DataTable GetSummany(DbBase db, string code)
        {
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new
            {
                code = code
            });
        }

        /// <summary>
        /// Writes GetSummany's totals onto the u_retail row whose id is code; reading Rows[0] is
        /// safe only because the aggregate always returns one row. ystsums gets the same value as
        /// spsums: lines of -2 at 90 and -1 at 50 give znums -3 and both sums -230. Call this after
        /// the sub lines are inserted, or the header gets NULL totals.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            var u_retail = GetSummany(db, code);
            var data = new
            {
                znums = u_retail.Rows[0]["znums"],
                spsums = u_retail.Rows[0]["spsums"],
                jcsums = u_retail.Rows[0]["jcsums"],
                xpsums = u_retail.Rows[0]["xpsums"],
                jpsums = u_retail.Rows[0]["jpsums"],
                ystsums = u_retail.Rows[0]["spsums"],
            };
            db.Update("u_retail", data, new { id = code });
        }

        /// <summary>
        /// Sets isretail, retaildate and retailid on the return matching order_key and gy_code.
        /// data must carry isretail, retailid, order_key and gy_code.
        /// </summary>
        public void EditGYOutRetailState(DbBase db, object data)
        {
            string sql = "UPDATE [dbo].LZJ_GY_RetSell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code";

            db.Execute(sql, data);
        }

        /// <summary>
        /// Puts isretail back to 0, so the next Sel_GYOutRetailSource run picks the return up
        /// again.
        /// </summary>
        public void BackGYRetailState(DbBase db, object data)
        {
            string sql = "UPDATE [dbo].LZJ_GY_RetSell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code";
            db.Execute(sql, data);
        }

        #region 2019-9-25  添加退货专属定价取值和 系数版

        /// <summary>
        /// Reads a return-specific price (d_type 4) for the depot, style and colour, valid today
        /// with the bounds inclusive. It gives an empty row when no price applies.
        /// </summary>
        public DbObject getStylecolorTjPricejg(DbFactory db, string depot_id, string style_id, string color_id)
        {
            string sql = @"select * from s_followpricestyc where depot_id=@depot_id and style_id=@style_id 
and color_id=@color_id and cast(GETDATE() as date) between begdate and enddate and d_type=4;";
            return db.QueryItem(sql, new
            {
                depot_id = depot_id,
                style_id = style_id,
                color_id = color_id
            });
        }

        /// <summary>
        /// Reads costxs from the c_oefficientyear rows with states above 0 whose year equals the
        /// style's st_year. The WHERE on b.id turns the left join into an inner one, so a style
        /// with no matching year row gives no row.
        /// </summary>
        public DbObject QueryXs(DbFactory db, string style_id)
        {
            string sql = @"SELECT costxs FROM dbo.c_oefficientyear a
LEFT JOIN dbo.b_style b ON a.year=b.st_year
WHERE a.states>0 AND b.id=@style_id";
            return db.QueryItem(sql, new
             {
                 style_id = style_id
             });
        }

        /// <summary>
        /// Supplies the clothing, style and colour ids needed for the price and factor lookups
        /// above, together with the current j_cost and nums per retail line.
        /// </summary>
        public DbArray GetRetailSub(DbBase db, string id)
        {
            string sql = @"SELECT a.clothing_id,b.style_id,b.color_id,a.j_cost,a.nums
FROM dbo.u_retailsub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id";
            return db.Query(sql, new
              {
                  id = id
              });
        }

        /// <summary>
        /// Updates the u_retailsub rows chosen by where with the columns in data, and returns what
        /// db.Update returns.
        /// </summary>
        public int EditRetailSub(DbFactory db, object data, object where)
        {
            return db.Update("dbo.u_retailsub", data, where);
        }
        #endregion
    }
}
