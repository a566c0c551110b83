/*
 * Turns GY refunds into return documents in u_outindentset and its line tables.
 * Sel_GYOutindentSource locks qualifying refunds at isout 10. GetGYOutindent, GetGYOutindentStyle
 * and GetGYOutindentSku shape a locked refund and its BRILARO_GY_RetSellSub lines into header,
 * style and size rows with positive quantities, and the Add methods insert them.
 * GetGYOutindentSummany and UpdateGySummany put the totals on the header. EditGYOutindentState
 * records isout, outsetid and outgetid on the refund; isout 1 with a non-empty outsetid is what
 * the CYMELIN retail step selects.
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
    /// 管易销售生成退货通知单(LORMEDEX)
    /// </summary>
    public class DAGyOutindent_LORMEDEX
    {
        /// <summary>
        /// 获取管易退单源数据
        /// </summary>
        public DataTable Sel_GYOutindentSource(DbBase db)
        {
            // Resets stale locks first, then selects, then locks: isout 10 marks a refund as being
            // generated, and one still at 10 with no outsetid more than 3 hours after the lock (outdate)
            // goes back to 0 so a crashed run can be retried. Only warehouses with d_type 0 or 1
            // qualify, and a refund with any line lacking sku_code is skipped until that line is
            // filled.
            string sql = @"
			                IF OBJECT_ID('tempdb..#GY_RetSell')<>0 drop table #GY_RetSell;

                            --将超过3小时[正在生成中]的单据状态恢复成未生成状态
                            UPDATE [dbo].[BRILARO_GY_RetSell] SET [isout]=0 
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
                                [dbo].BRILARO_GY_RetSell A
                                INNER JOIN [dbo].[b_depot] B ON A.warehousein_code = B.[depotid] AND B.[d_type] IN (0, 1 )
                            WHERE
                                ISNULL(A.isout, 0) = 0
                                AND NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[BRILARO_GY_RetSellSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.[sku_code],'') ='')
                            ORDER BY
                                A.[crdate];
            
                            --将单据状态锁定，避免生成的过程中重复下载
                            UPDATE BRILARO_GY_RetSell SET isout=10,[outdate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_RetSell B WHERE B.[order_key]=BRILARO_GY_RetSell.[order_key] AND B.[code]=BRILARO_GY_RetSell.[code]);
                            SELECT * FROM #GY_RetSell;
            ";
            // Every returned row has just been set to isout 10, with outdate stamped.
            return db.QueryTable(sql);
        }

        /// <summary>
        /// 获取管易销售单(退单)
        /// </summary>
        public DbObject GetGYOutindent(DbBase db, string order_key, string gy_code, int isout)
        {
            // b_depot is joined twice: C by warehousein_code gives depot_id and merchant_id, and D
            // by shop_code gives setdepot_id and setmerchant_id. A refund missing either depot
            // returns no row, as does one whose isout differs from the argument. cr_date falls
            // back to the current time when receive_date is null, but set_date and get_date stay
            // null.
            return db.Single
            (@"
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
                            [dbo].[BRILARO_GY_RetSell] A
                            INNER JOIN [dbo].[b_depot] C ON A.warehousein_code = C.[depotid]
                            INNER JOIN [dbo].[b_depot] D ON A.shop_code = D.[depotid]
                            LEFT JOIN plat_user U ON A.zhx_user = U.[userid]
                        WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.isout, 0) = @isout 
                    "
            , new { order_key = order_key, gy_code = gy_code, isout = isout });

        }
        /// <summary>
        /// 保存销售单
        /// </summary>
        public void AddGYOutindent(DbBase db, object data)
        {
            db.Insert("u_outindentset", data);
        }
        /// <summary>
        /// 获取管易销售单款式明细
        /// </summary>
        public DbArray GetGYOutindentStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // One line per style. A zero x_price on B_clothing is treated as 1 so the discount
            // division cannot fail, which makes discount the per-unit amount in that case. s_price is
            // the amount divided by quantity: amount_after 300 over real_in 3 gives 100. Rows with
            // zero real_in are excluded, so that divisor is not zero. The Post_feeCheck value is
            // passed as is_post but the query does not use it.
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
                FROM dbo.BRILARO_GY_RetSell A
	                INNER JOIN dbo.[BRILARO_GY_RetSellSub] B ON A.[order_key] = B.[order_key]
	                --INNER JOIN [dbo].[BRILARO_GY_ProductSku] C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.colorsize
	                INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
	                INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
                    AND ISNULL(b.[real_in],0)<>0
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";
            // nums stays positive here, unlike the DAGyOutRetail_MM line queries that negate it.
            return db.Query(sql, new { order_key = order_key, gy_code = gy_code, is_post = Post_feeCheck });
        }
        /// <summary>
        /// 保存销售单款式明细
        /// </summary>
        public void AddGYOutindentStyle(DbBase db, object data)
        {
            db.Insert("u_outindentsetstyle", data);
        }
        /// <summary>
        /// 获取管易销售单SKU数量明细
        /// </summary>

        public DbArray GetGYOutindentSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Same figures as the style query, but per B_clothing id, ordered by item_code then
            // sku_code. MAX(style_id) is that clothing's one style. With amount_after 300 for
            // real_in 3 at x_price 200, s_price is 100 and discount 0.5. The comment keeps at most
            // 297 characters of the greatest note.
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
                        FROM dbo.BRILARO_GY_RetSell A
	                        INNER JOIN dbo.[BRILARO_GY_RetSellSub] B ON A.[order_key] = B.[order_key]
	                        --INNER JOIN [dbo].[BRILARO_GY_ProductSku] C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.colorsize
	                        INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
	                        INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                            AND ISNULL(b.[real_in],0)<>0
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code])
                ";
            return db.Query(sql, new { order_key = order_key, gy_code = gy_code, is_post = Post_feeCheck });
        }
        /// <summary>
        /// 保存销售单数量明细
        /// </summary>
        public void AddGYOutindentSub(DbBase db, object data)
        {
            db.Insert("u_outindentsetsub", data);
        }
        /// <summary>
        /// 获取汇总信息
        /// </summary>
        public DbObject GetGYOutindentSummany(DbBase db, string code)
        {
            // code is what the size lines store in their code column, which for u_outindentsetsub
            // is the header id, as SetOutindentsetSub's a.code=@id also relies on. Lines of 3 at
            // 100 and 1 at 80 give znums 4 and spsums 380. A header with no lines gives one row of
            // NULL sums.
            return db.Single
            (@"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_outindentsetsub
                                WHERE
                                    code = @code "
            , new { code = code });
        }

        /// <summary>
        /// 更新管易销售单汇总信息
        /// </summary>
        public void UpdateGySummany(DbBase db, object data, string id)
        {
            // data holds whatever columns the caller sets, such as the sums from
            // GetGYOutindentSummany; the row is matched by id.
            db.Update("u_outindentset", data, new { id = id });
        }
        /// <summary>
        /// 更新管易销售单状态
        /// </summary>
        public void EditGYOutindentState(DbBase db, object data)
        {
            // data must carry isout, outsetid, outgetid, order_key and gy_code, and outdate is
            // stamped again. Once outsetid is non-empty, the stale-lock reset in
            // Sel_GYOutindentSource no longer applies.
            db.Execute("UPDATE [dbo].BRILARO_GY_RetSell SET isout =@isout,[outdate]=GETDATE(),[outsetid]=@outsetid,outgetid=@outgetid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// 获取销售单主表数据
        /// </summary>
        public DbObject getOutindentset(DbBase db, string id)
        {
            // Returns every column of the header with this id.
            return db.QueryItem("select * from u_outindentset where id=@id", new { id = id });
        }

        /// <summary>
        /// 将u_outindentsetstyle与u_outindentsetsub中的明细数据插入到u_outindentstyle与u_outindentsub中
        /// </summary>
        public void SetOutindentsetSub(DbBase db, string id, string code)
        {
            // id selects the source lines in u_outindentsetstyle and u_outindentsetsub, whose code
            // holds the header id. code is written as the code of every copied row. The style rows
            // must be inserted first: each size line takes style_code from the u_outindentstyle
            // row with the same code and style_id, so without them no size line is copied. A size
            // line whose clothing_id is not in b_clothing is dropped. If several style rows with
            // this code share a style_id, the size line is inserted once for each.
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
            db.Execute(sql, new { id = id, code = code });
        }
    }
}
