/*
 * Creates out-set documents from returns received in LZJ_GY_RetSell. Sel_GYOutindentSource
 * releases stale claims, then picks pending returns and claims them with isout 10. For each
 * return, GetGYOutindent reads the header, GetGYOutindentStyle and GetGYOutindentSku build lines
 * from the return's sub lines, and the Add methods insert them into the u_outindentset tables.
 * GetGYOutindentSummany totals the sub lines for UpdateGySummany, and EditGYOutindentState records
 * the resulting ids and state. SetOutindentsetSub copies a set's lines into u_outindentstyle and
 * u_outindentsub under another code.
 */
using System;
using System.Linq;
using Cloud.Public;
using System.Data;

namespace CALNOTO.GyDataSync.DataAccess
{
    public class DAGyOutindent
    {
        /// <summary>
        /// Runs as one batch. First, returns left at isout 10 for more than 3 hours with no
        /// outsetid go back to 0, with receive_date used when outdate is NULL. DATEDIFF counts hour
        /// boundaries, so an outdate of 09:59 and a current time of 13:00 count as 4 and the row
        /// resets. Next, it picks returns at isout 0, received into a depot of d_type 0 or 1, that
        /// have no sub line with an empty sku_code. Finally, it sets those returns to 10 with
        /// outdate now and returns them.
        /// </summary>
        public DataTable Sel_GYOutindentSource(DbBase db)
        {
            var sql = @"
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
                                INNER JOIN [dbo].[b_depot] B ON A.warehousein_code = B.[depotid] AND B.[d_type] IN (0, 1 )
                            WHERE
                                ISNULL(A.isout, 0) = 0
                                AND NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[LZJ_GY_RetSellSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.[sku_code],'') ='')
                            ORDER BY
                                A.[crdate];
            
                            --将单据状态锁定，避免生成的过程中重复下载
                            UPDATE LZJ_GY_RetSell SET isout=10,[outdate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_RetSell B WHERE B.[order_key]=LZJ_GY_RetSell.[order_key] AND B.[code]=LZJ_GY_RetSell.[code]);
                            SELECT * FROM #GY_RetSell;
            ";

            return db.QueryTable(sql);
        }

        /// <summary>
        /// Builds the u_outindentset header from the return matching order_key and gy_code, and
        /// only while its isout equals the given value. The shop_code depot becomes the set depot
        /// and the warehousein_code depot becomes depot_id; both must exist in b_depot or no row
        /// comes back. The user comes from zhx_user through a left join, so an unknown user leaves
        /// cr_user and cr_name NULL. cr_date falls back to the current time when receive_date is
        /// NULL.
        /// </summary>
        public DbObject GetGYOutindent(DbBase db, string order_key, string gy_code, int isout)
        {
            return db.Single(@"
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
                            INNER JOIN [dbo].[b_depot] C ON A.warehousein_code = C.[depotid]
                            INNER JOIN [dbo].[b_depot] D ON A.shop_code = D.[depotid]
                            LEFT JOIN plat_user U ON A.zhx_user = U.[userid]
                        WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.isout, 0) = @isout 
                    ", new
            {
                order_key,
                gy_code,
                isout
            });
        }

        public void AddGYOutindent(DbBase db, object data)
        {
            db.Insert("u_outindentset", data);
        }

        /// <summary>
        /// Builds style lines. s_price is the average paid per unit: an amount_after of 180 over
        /// real_in 2 gives 90. discount divides that unit price by the clothing x_price, with a null or
        /// 0 x_price treated as 1. Post_feeCheck is passed but not used.
        /// </summary>
        public DbArray GetGYOutindentStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            string sql = @"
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
	                INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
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
        /// Inserts one u_outindentsetstyle row from data.
        /// </summary>
        public void AddGYOutindentStyle(DbBase db, object data)
        {
            db.Insert("u_outindentsetstyle", data);
        }


        /// <summary>
        /// Builds per-item lines: one row per b_clothing id matched by oldclothing, with nums
        /// summed and the same s_price and discount rules as GetGYOutindentStyle. Rows are ordered
        /// by the return's item_code, then sku_code.
        /// </summary>
        public DbArray GetGYOutindentSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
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
	                        INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]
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

        public void AddGYOutindentSub(DbBase db, object data)
        {
            db.Insert("u_outindentsetsub", data);
        }
        /// <summary>
        /// Totals the u_outindentsetsub lines for the code in one row; with no lines, every column
        /// is NULL. For example, 2 units at s_price 90 and 1 at 50 give znums 3 and spsums 230.
        /// </summary>
        public DbObject GetGYOutindentSummany(DbBase db, string code)
        {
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
                                    code = @code ", new
            {
                code = code
            });
        }


        public void UpdateGySummany(DbBase db, object data, string id)
        {
            db.Update("u_outindentset", data, new { id = id });
        }

        /// <summary>
        /// Records the outcome for the return: isout, outsetid and outgetid come from data, and
        /// outdate is set to now. A non-empty outsetid keeps the 3-hour reset away from the row.
        /// Together with isout 1, it also lets DAGyOutRetail.Sel_GYOutRetailSource pick the return.
        /// </summary>
        public void EditGYOutindentState(DbBase db, object data)
        {
            string sql = "UPDATE [dbo].LZJ_GY_RetSell SET isout =@isout,[outdate]=GETDATE(),[outsetid]=@outsetid,outgetid=@outgetid WHERE [order_key]=@order_key and [code] = @gy_code";

            db.Execute(sql, data);
        }

        public DbObject getOutindentset(DbBase db, string id)
        {
            return db.QueryItem("select * from u_outindentset where id=@id", new { id = id });
        }

        /// <summary>
        /// Copies the lines of the set whose code is id into documents whose code is code. Style
        /// lines must go first, because the sub insert joins u_outindentstyle on the new code and
        /// links each sub line to its style through b_clothing.style_id, taking that style row's id
        /// as style_code. j_price is not copied into the style table. If two style rows under code
        /// share a style_id, each matching sub line is inserted once per such row.
        /// </summary>
        public void SetOutindentsetSub(DbBase db, string id, string code)
        {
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

            db.Execute(sql, new
            {
                id = id,
                code = code
            });
        }

    }
}
