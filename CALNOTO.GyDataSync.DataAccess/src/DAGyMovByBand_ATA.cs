/*
 * Reads stock for a brand-to-depot move and totals its lines. GetMoveSellMain builds one header
 * row, GetMoveSellStyle builds one row per style and GetMoveSellSku builds one row per stock row.
 * All three use the same filter: stock in depot 99010001 whose style has st_brand VIMAGE and a
 * positive k_num. The target depot comes from the b_looksub row with code 1000 for the style's
 * brand, whose value_str is matched to b_depot.depotid. GetMoveSummany then sums the saved
 * u_movesub lines, and UpdateMoveSummany writes those totals to u_move.
 */
using Cloud.Public;
using System;

namespace CALNOTO.GyDataSync.DataAccess
{
    public class DAGyMovByBand_ATA
    {
        /// <summary>
        /// Returns a single header row. The query aggregates with no GROUP BY, so it yields one row
        /// even when nothing matches; in that case znums is NULL, since SUM over no rows is NULL,
        /// and every MAX column is NULL too. plat_user joins only on the given userid, so an
        /// unknown userid also leaves no joined rows and gives the same NULL result. The target
        /// merchant_id and depot_id come from the brand's lookup depot, so they are NULL when the
        /// brand has no lookup row.
        /// </summary>
        public DbObject GetMoveSellMain(DbFactory db, string userid)
        {
            string sql = @"
                           SELECT 
	                            MAX(P.[userid]) AS cr_user,
	                            MAX(P.[username]) AS cr_name,
	                            SUM(ISNULL(A.[k_num],0)) AS znums,
	                            '管易退货调拨' AS selltype,
	                            '管易销售' AS salestype,
                                MAX(D.[merchant_id]) AS setmerchant_id,
	                            MAX(A.[depot_id]) AS setdepot_id,
	                            MAX(E.merchant_id) AS merchant_id,
	                            MAX(E.[id]) AS depot_id,
	                            GETDATE() AS set_date ,
	                            '管易退货单按品牌自动调拨,把99010001仓库所有VIMAGE品牌有目前库存的商品,自动调拨到99010010仓库中并自动收货' AS comment
                            FROM
                                [dbo].[view_b_stock] A
                                INNER JOIN [dbo].[b_clothing] b ON A.[clothing_id] = b.id
                                LEFT JOIN b_style c ON b.[style_id] = c.id
                                LEFT JOIN [dbo].[b_looksub] L ON C.[brand_id]=L.[id] AND L.[code] = '1000'
                                INNER JOIN [dbo].[b_depot] D ON A.[depot_id]=D.[id]
                                LEFT JOIN [b_depot] E ON L.[value_str]=E.[depotid]
                                INNER JOIN [dbo].[plat_user] P ON 1=1 AND P.[userid]=@userid
                            WHERE
                                D.[depotid]='99010001'
                                AND c.[st_brand] = 'VIMAGE'
	                            AND ISNULL(A.[k_num],0)>0 ";

            return db.QueryItem(sql, new
            {
                userid
            });
        }


        /// <summary>
        /// Groups the same stock rows by style. dbnum sums k_num, so stock rows of 3 and 2 for one
        /// style give 5. s_price copies x_price and discount is fixed at 1, so the lines carry the
        /// list price unchanged. The comment text is joined with +, which under SQL Server's
        /// default null handling yields NULL when the brand has no lookup depot. Rows are ordered
        /// by styleid.
        /// </summary>
        public DbArray GetMoveSellStyle(DbFactory db, string u_sell_id)
        {
            string sql = @"SELECT
                                b.[style_id],
                                b.[style_id] AS style_code,
	                            SUM(A.[k_num]) AS dbnum,
	                            MAX(B.j_cost) AS j_cost,
	                            MAX(B.j_price) AS j_price,
	                            MAX(B.x_price) AS x_price,
	                            MAX(B.x_price) AS s_price,
	                            1 AS discount,
	                            MAX(D.[depotid])+'仓此款式品牌不一致，将目前库存'+CONVERT(VARCHAR(10),SUM(A.[k_num]))+'件，自动调拨至'+MAX(L.[value_str]) AS comment
                            FROM
                                [dbo].[view_b_stock] A
                                INNER JOIN [dbo].[b_clothing] b ON A.[clothing_id] = b.id
                                LEFT JOIN b_style c ON b.[style_id] = c.id
                                LEFT JOIN [dbo].[b_looksub] L ON C.[brand_id]=L.[id] AND L.[code] = '1000'
                                INNER JOIN [dbo].[b_depot] D ON A.[depot_id]=D.[id]
                                LEFT JOIN [b_depot] E ON L.[value_str]=E.[depotid]
                            WHERE
                                D.[depotid]='99010001'
                                AND c.[st_brand] = 'VIMAGE'
	                            AND ISNULL(A.[k_num],0)>0
                            GROUP BY b.[style_id]
                            ORDER BY MAX(b.[styleid]) ";

            return db.Query(sql, new
            {
                u_sell_id = u_sell_id
            });
        }

        /// <summary>
        /// Returns one row per stock row rather than per style, with the same price and comment
        /// rules as GetMoveSellStyle. Here dbnum is that row's own k_num, and the rows are ordered
        /// by styleid, then clothingid.
        /// </summary>
        public DbArray GetMoveSellSku(DbFactory db, string u_sell_id)
        {
            string sql = @"SELECT
	                            b.[style_id],
	                            a.[clothing_id],
	                            A.[k_num] AS dbnum,
	                            B.j_cost,
	                            B.j_price,
	                            B.x_price,
	                            B.x_price AS s_price,
	                            1 AS discount,
	                            D.[depotid]+'仓此款式品牌不一致，将目前库存'+CONVERT(VARCHAR(10),A.[k_num])+'件，自动调拨至'+L.[value_str] AS comment
                            FROM
                                [dbo].[view_b_stock] A
                                INNER JOIN [dbo].[b_clothing] b ON A.[clothing_id] = b.id
                                LEFT JOIN b_style c ON b.[style_id] = c.id
                                LEFT JOIN [dbo].[b_looksub] L ON C.[brand_id]=L.[id] AND L.[code] = '1000'
                                INNER JOIN [dbo].[b_depot] D ON A.[depot_id]=D.[id]
                                LEFT JOIN [b_depot] E ON L.[value_str]=E.[depotid]
                            WHERE
                                D.[depotid]='99010001'
                                AND c.[st_brand] = 'VIMAGE'
	                            AND ISNULL(A.[k_num],0)>0
                            ORDER BY 
	                            b.[styleid],
	                            b.[clothingid]
                            ";

            return db.Query(sql, new
            {
                u_sell_id = u_sell_id
            });
        }

        /// <summary>
        /// Totals the u_movesub lines whose code equals id. znums is the quantity sum, and each
        /// *sums column is nums times the matching price, summed: 2 units at s_price 50 plus 1 at
        /// 30 give spsums 130. With no lines, every column is NULL.
        /// </summary>
        public DbObject GetMoveSummany(DbBase db, string id)
        {
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ", new
            {
                id = id
            });
        }

        /// <summary>
        /// Writes the totals back to the u_move row matching the id. The column names in data
        /// must exist in u_move.
        /// </summary>
        public void UpdateMoveSummany(DbBase db, object data, string code)
        {
            db.Update("u_move", data, new { id = code });
        }
    }
}
