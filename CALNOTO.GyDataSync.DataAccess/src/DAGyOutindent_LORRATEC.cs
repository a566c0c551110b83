/*
 * Stages return orders from LZJ_GY_RetSell and LZJ_GY_RetSellSub as outgoing documents in the
 * u_outindentset tables, matching warehouse and shop codes to b_depot.ec_depotid and skipping
 * depots whose ec_depotid is empty. Sel_GYOutindentSource locks ready orders at isout=10. The Get
 * methods read one order's header, style rows and item rows for the Add methods to stage, and
 * GetGYOutindentSummany and UpdateGySummany put the item totals on the header.
 * EditGYOutindentState writes the result back on the source order, and SetOutindentsetSub copies
 * the staged rows into u_outindentstyle and u_outindentsub under a new code.
 */
using System;
using System.Data;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// 管易电商销售出库
    /// </summary>
    public class DAGyOutindent_LORRATEC
    {
        /// <summary>
        /// 获取管易电商销售出库数据
        /// </summary>
        public DataTable Sel_GYOutindentSource(Cloud.Public.DbBase db)
        {
            // Orders are picked only when both warehouse and shop codes equal a non-empty
            // ec_depotid, the warehouse has d_type 0 or 1, and every item has a sku_code. Stale
            // locks are measured from ISNULL(outdate, receive_date), and DATEDIFF(HOUR) counts
            // hour boundaries, so a lock from 09:30 is released at 13:00.
            string sql = @"
			                IF OBJECT_ID('tempdb..#GY_RetSell')<>0 drop table #GY_RetSell;

                            --将超过3小时[正在生成中]的单据状态恢复成未生成状态
                            UPDATE [dbo].[LZJ_GY_RetSell] SET [isout]=0 
                            WHERE ISNULL(isout, 0)=10 
                            AND ISNULL([outsetid],'')=''
                            AND DATEDIFF(HOUR,ISNULL([outdate],[receive_date]),GETDATE())>3 ;

			                --生成退货退货单
                            SELECT 
				                a.[order_key],
                                A.code ,
                                A.warehousein_code ,
                                A.shop_code
                            INTO #GY_RetSell
                            FROM
                                [dbo].LZJ_GY_RetSell A
                                INNER JOIN [dbo].[b_depot] B ON A.warehousein_code = B.[ec_depotid] AND B.[d_type] IN (0, 1 )
                                INNER JOIN [dbo].[b_depot] C ON A.[shop_code]=C.[ec_depotid]
                            WHERE
                                ISNULL(A.isout, 0) = 0
                                AND ISNULL(B.[ec_depotid],'') !=''
                                AND ISNULL(C.[ec_depotid],'') !=''
                                AND NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[LZJ_GY_RetSellSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.[sku_code],'') ='')
                            ORDER BY
                                A.[crdate];
            
                            --将单据状态锁定，避免生成的过程中重复下载
                            UPDATE LZJ_GY_RetSell SET isout=10,[outdate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_RetSell B WHERE B.[order_key]=LZJ_GY_RetSell.[order_key] AND B.[code]=LZJ_GY_RetSell.[code]);
                            SELECT * FROM #GY_RetSell;
            ";
            // Returns order_key, code, warehousein_code and shop_code with no d_type column. When
            // nothing is ready the table is empty and no order gets locked.
            return db.QueryTable(sql);
        }

        /// <summary>
        /// 查询代生成的订单
        /// </summary>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="isout"></param>
        public Cloud.Public.DbObject GetGYOutindent(Cloud.Public.DbBase db, string order_key, string gy_code, int isout)
        {
            // Looks up one header through ec_depotid; the non-empty checks keep a blank code from
            // pairing with depots that have no ec_depotid. Passing 10 as isout finds an order
            // locked by Sel_GYOutindentSource, and a null isout matches 0. C gives depot_id and
            // merchant_id, D gives setdepot_id and setmerchant_id, and cr_user and cr_name are
            // null without a plat_user match.
            return db.Single(
                        @"
                        SELECT
                            --[order_key] ,
                            A.CODE AS bill,
                            '管易电商退货' AS selltype,
                            '管易销售' AS salestype,
                            0 AS d_type,
    
                            d.[merchant_id] AS setmerchant_id,
                            d.id AS setdepot_id,
                            c.id AS depot_id,
                            c.[merchant_id] AS merchant_id,
                            a.[receive_date] AS set_date,
    
                            a.[receive_date] AS get_date,
                            --[order_code] ,
	                        a.[platform_code] AS comment,
	                        U.userid AS [cr_user] ,
	                        U.username AS [cr_name],

                            ISNULL(A.[receive_date],GETDATE()) AS [cr_date]  
                        FROM
                            [dbo].[LZJ_GY_RetSell] A
                            INNER JOIN [dbo].[b_depot] C ON A.warehousein_code = C.[ec_depotid]
                            INNER JOIN [dbo].[b_depot] D ON A.shop_code = D.[ec_depotid]
                            LEFT JOIN plat_user U ON A.zhx_user = U.[userid]
                        WHERE A.[order_key]=@order_key 
                            AND A.[code] = @gy_code 
                            AND ISNULL(A.isout, 0) = @isout 
                            AND ISNULL(c.[ec_depotid],'') !=''
                            AND ISNULL(d.[ec_depotid],'') !=''
                    ",
                        new
                        {
                            order_key = order_key,
                            gy_code = gy_code,
                            isout = isout
                        }
                    );
        }

        /// <summary>
        /// 添加到u_outindentset
        /// </summary>
        /// <param name="data"></param>
        public void AddGYOutindent(Cloud.Public.DbBase db, Object data)
        {
            // The staged header is read back by getOutindentset and updated by UpdateGySummany
            // through its id.
            db.Insert("u_outindentset", data);
        }

        /// <summary>
        /// 查询代生成的数据
        /// </summary>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="Post_feeCheck"></param>
        public Cloud.Public.DbArray GetGYOutindentStyle(Cloud.Public.DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // One row per style, taken from lines whose real_in is not 0 or null. discount is
            // the amount per unit over the clothing x_price, with 0 or null taken as 1, so 300 over 400
            // gives 0.75. s_price is the amount per unit, so 300 over 3 gives 100. The comment is
            // cut to 297 characters, and @Post_feeCheck is not used in the SQL.
            string Sql = @"
                SELECT 
	                   '00001' AS boxid,
	                   D.style_id,--款式ID
	                   SUM(ISNULL(B.real_in,0)) AS nums,
	   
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
            // x_price comes from b_style, but the discount divides by B_clothing's price, the
            // highest among the style's items. Rows are ordered by style_id.
            return db.Query(Sql,
                            new
                            {
                                order_key = order_key,
                                gy_code = gy_code,
                                Post_feeCheck = Post_feeCheck,
                            }
                        );
        }

        /// <summary>
        /// 添加到u_outindentsetstyle
        /// </summary>
        /// <param name="data"></param>
        public void AddGYOutindentStyle(Cloud.Public.DbBase db, Object data)
        {
            // SetOutindentsetSub takes rows from this table whose code matches the id it receives.
            db.Insert("u_outindentsetstyle", data);
        }


        /// <summary>
        /// Produces one row per B_clothing id, so the price in the discount is that item's own. For
        /// example, two lines of real_in 2 and 2 with amount_after 120 and 80 give nums 4 and
        /// s_price 50; at x_price 200, discount is 0.25.
        /// </summary>
        public Cloud.Public.DbArray GetGYOutindentSku(Cloud.Public.DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Lines are dropped when real_in is 0 or null, or when the sku_code or style has no
            // row to join to. Output is sorted by the lines' item and sku codes.
            string sql = @"
                        SELECT 
	                        '00001' AS boxid,
	                        D.[id] AS clothing_id,
	                        MAX(D.style_id) AS style_id,
	                        SUM(ISNULL(B.real_in,0)) AS nums,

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

            // Gives no rows when every line of the order is dropped by the filters or joins.
            return db.Query(sql,
                            new
                            {
                                order_key = order_key,
                                gy_code = gy_code,
                                Post_feeCheck = Post_feeCheck,
                            }
                        );
        }

        /// <summary>
        /// 添加到u_outindentsetsub
        /// </summary>
        /// <param name="data"></param>
        public void AddGYOutindentSub(Cloud.Public.DbBase db, Object data)
        {
            // Rows written here are selected later by code in GetGYOutindentSummany and
            // SetOutindentsetSub.
            db.Insert("u_outindentsetsub", data);
        }

        /// <summary>
        /// 查询订单款式的统计数据
        /// </summary>
        /// <param name="code"></param>
        public Cloud.Public.DbObject GetGYOutindentSummany(Cloud.Public.DbBase db, string code)
        {
            // Quantity and price totals over the staged items, e.g. 4 at j_cost 30 plus 1 at 20
            // makes jcsums 140. An unmatched code yields nulls.
            return db.Single(@"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_outindentsetsub
                                WHERE
                                    code = @code ",
                            new
                            {
                                code = code
                            });
        }

        /// <summary>
        /// 更新订单统计
        /// </summary>
        public void UpdateGySummany(Cloud.Public.DbBase db, Object data, string id)
        {
            // Changes only the u_outindentset row whose id matches; data names the new values.
            db.Update("u_outindentset", data, new { id = id });
        }

        /// <summary>
        /// 修改管易电商销售出库单的生成状态
        /// </summary>
        /// <param name="data"></param>
        public void EditGYOutindentState(Cloud.Public.DbBase db, Object data)
        {
            // Needs isout, outsetid, outgetid, order_key and gy_code in data. Setting outsetid
            // keeps the stale-lock release from ever returning the order to 0.
            db.Execute("UPDATE [dbo].LZJ_GY_RetSell SET isout =@isout,[outdate]=GETDATE(),[outsetid]=@outsetid,outgetid=@outgetid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// 查询原订单
        /// </summary>
        public Cloud.Public.DbObject getOutindentset(Cloud.Public.DbBase db, string id)
        {
            // Returns every column of the header whose id matches.
            return db.QueryItem("select * from u_outindentset where id=@id", new { id = id });
        }

        /// <summary>
        /// 保存明细
        /// </summary>
        public void SetOutindentsetSub(Cloud.Public.DbBase db, string id, string code)
        {
            // Style rows are copied first because the item insert joins to the u_outindentstyle
            // rows just written for @code, by style_id through b_clothing, and takes their id as
            // style_code. Staged rows are chosen by code = @id and get new ids from func_newid.
            string sql = @"--款式明细
INSERT INTO dbo.u_outindentstyle(id,code,boxid,style_id,nums,j_cost,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,boxid,style_id,a.nums,a.j_cost,
	a.x_price,a.discount,a.s_price,a.comment
FROM dbo.u_outindentsetstyle a
WHERE a.code=@id;

--数量明细
INSERT INTO u_outindentsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code,b.id,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM u_outindentsetsub a,dbo.b_clothing c,u_outindentstyle b
WHERE a.code=@id AND b.code=@code AND a.clothing_id=c.id AND c.style_id = b.style_id;";
            // Both inserts go in a single Execute call.
            db.Execute(sql, new { id = id, code = code });
        }
    }
}
