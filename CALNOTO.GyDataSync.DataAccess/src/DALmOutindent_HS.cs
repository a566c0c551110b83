/*
 * Builds return outbound sets (u_outindentset with style and size lines) from LZJ_LM_Rrefund
 * refunds. Sel_GYOutindentSource first frees stale locks, then selects and locks refunds whose
 * every line has a sku, using isout = 10. GetGYOutindent, GetGYOutindentStyle and
 * GetGYOutindentSku read one refund's header and aggregated lines in the columns that
 * AddGYOutindent, AddGYOutindentStyle and AddGYOutindentSub insert. GetGYOutindentSummany and
 * UpdateGySummany total and store header figures. EditGYOutindentState records isout, outsetid and
 * outgetid. SetOutindentsetSub copies a set's lines into u_outindentstyle and u_outindentsub under
 * another code.
 */
using System;
using System.Linq;
using Cloud.Public;

namespace CALNOTO.GyDataSync.DataAccess
{
    public class DALmOutindent_HS
    {

        /// <summary>
        /// 获取可用的退货单列表(原单退货服务)
        /// </summary>
        public System.Data.DataTable Sel_GYOutindentSource(DbBase db)
        {
            // Step one frees rows stuck at isout = 10 with no outsetid once more than 3 hour
            // boundaries have passed since outdate, or since modifyTime when outdate is NULL. For
            // a lock at 09:00, DATEDIFF gives 3 at 12:59 (kept) and 4 at 13:00 (freed). Step two
            // selects refunds with isout 0 whose warehouse exists in b_depot. Any refund with a
            // blank-sku line is skipped entirely. Step three locks the selected rows with isout =
            // 10 and stamps outdate.
            string sql = @"
IF OBJECT_ID('tempdb..#LM_Rrefund')<>0 drop table #LM_Rrefund;

--将超过3小时[正在生成中]的单据状态恢复成未生成状态
UPDATE [dbo].[LZJ_LM_Rrefund] SET [isout]=0 
WHERE ISNULL(isout, 0)=10 
AND ISNULL([outsetid],'')=''
AND DATEDIFF(HOUR,ISNULL([outdate],CONVERT(DATETIME,[modifyTime])),GETDATE())>3 ;

--生成退货退货单
SELECT 
    a.[order_key],
    A.returnSn AS code ,
    A.WarehouseID AS warehousein_code ,
    A.DepotID AS shop_code
INTO #LM_Rrefund
FROM
    [dbo].LZJ_LM_Rrefund A
    INNER JOIN [dbo].[b_depot] B ON A.WarehouseID = B.[depotid] 
    --AND B.[d_type] IN (0, 1 )
WHERE
    ISNULL(A.isout, 0) = 0
    AND NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[LZJ_LM_RrefundSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.[sku],'') ='')
ORDER BY
    A.[crdate];

--将单据状态锁定，避免生成的过程中重复下载
UPDATE LZJ_LM_Rrefund SET isout=10,[outdate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #LM_Rrefund B WHERE B.[order_key]=LZJ_LM_Rrefund.[order_key] AND B.[code]=LZJ_LM_Rrefund.returnSn);
SELECT * FROM #LM_Rrefund;
            ";

            return db.QueryTable(sql);
        }
        
        /// <summary>
        /// 获取退款单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="isout"></param>
        /// <returns></returns>
        public DbObject GetGYOutindent(DbBase db, string order_key,string gy_code, int isout)
        {
            // The header's set side comes from the shop depot (DepotID) and depot_id from the
            // warehouse (WarehouseID); both must exist in b_depot. Dates come from modifyTime, and
            // cr_date falls back to GETDATE() when it is NULL. The user join is LEFT, so an
            // unknown zhx_user yields NULL creator fields. isout must equal the row's current
            // state, so a row locked by Sel_GYOutindentSource is found with 10.
            return db.Single(@"
SELECT
    --[order_key] ,
    A.returnSn AS bill,
    '能猫电商退货' AS selltype,
    '能猫销售' AS salestype,
    0 AS d_type,

    d.[merchant_id] AS setmerchant_id,
    d.id AS setdepot_id,
    c.id AS depot_id,
    c.[merchant_id] AS merchant_id,
    CONVERT(DATETIME,A.[modifyTime]) AS set_date,

    CONVERT(DATETIME,A.[modifyTime]) AS get_date,
    --[order_code] ,
    a.orderOriginSn AS comment,
    U.userid AS [cr_user] ,
    U.username AS [cr_name],

    ISNULL(CONVERT(DATETIME,A.[modifyTime]),GETDATE()) AS [cr_date]  
FROM
    [dbo].[LZJ_LM_Rrefund] A
    INNER JOIN [dbo].[b_depot] C ON A.WarehouseID = C.[depotid]
    INNER JOIN [dbo].[b_depot] D ON A.DepotID = D.[depotid]
    LEFT JOIN plat_user U ON A.zhx_user = U.[userid]
WHERE A.[order_key]=@order_key AND A.returnSn = @gy_code AND ISNULL(A.isout, 0) = @isout 
                    ", new {order_key=order_key, gy_code= gy_code ,isout= isout });
        }

        /// <summary>
        /// 生成退货退款单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddGYOutindent(DbBase db, Object data)
        {
            db.Insert("u_outindentset", data);
        }

        /// <summary>
        /// 获取款式数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="Post_feeCheck"></param>
        /// <returns></returns>
        public DbArray GetGYOutindentStyle(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Produces one line per style in box '00001'. Lines with qty 0 and skus missing from
            // B_clothing are excluded. s_price is total goodsAmount divided by total qty. discount
            // divides that by the clothing's x_price, where 0 or NULL is treated as 1. Example:
            // qty 1 and 2 with goodsAmount 80 and 160 and x_price 100 give s_price 80 and discount
            // 0.8. The cost and price columns are taken from b_style.
            var sql = $@"
SELECT 
       '00001' AS boxid,
       D.style_id,--款式ID
       SUM(ISNULL(B.qty,0)) AS nums,

        MAX(ISNULL(E.[J_cost],0)) AS j_cost,
        MAX(ISNULL(E.[J_price],0)) AS j_price,
        MAX(ISNULL(E.[x_price],0)) AS x_price,
	
       --CAST(ISNULL(SUM(B.amount_after),0)/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END))  AS DECIMAL(18,6)) AS discount,
       --CAST(ISNULL(SUM(B.amount_after),0)/ISNULL(SUM(B.real_in),1)  AS DECIMAL(18,6)) AS s_price,
       --SUBSTRING(MAX(B.[note]),0,298) AS comment
       CAST(ISNULL(SUM(B.goodsAmount),0)/ISNULL(SUM(B.qty),1)/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END))  AS DECIMAL(18,6)) AS discount,
       CAST(ISNULL(SUM(B.goodsAmount),0)/ISNULL(SUM(B.qty),1)  AS DECIMAL(18,6)) AS s_price,
       NULL AS comment
       
FROM dbo.LZJ_LM_Rrefund A
    INNER JOIN dbo.[LZJ_LM_RrefundSub] B ON A.[order_key] = B.[order_key]
    --INNER JOIN [dbo].[LZJ_GY_ProductSku] C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.colorsize
    INNER JOIN [dbo].[B_clothing] D ON B.[sku]=D.[clothingid]
    INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
WHERE 1=1
	AND A.[order_key]=@order_key AND A.[returnSn] = @gy_code
    AND ISNULL(b.qty,0)<>0
GROUP BY D.style_id
ORDER BY D.style_id
                ";

            return db.Query(sql, new { order_key = order_key, gy_code = gy_code, Post_feeCheck = Post_feeCheck });
        }

        public void AddGYOutindentStyle(DbBase db, Object data)
        {
            db.Insert("u_outindentsetstyle", data);
        }

        /// <summary>
        /// 获取颜色尺码数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="Post_feeCheck"></param>
        /// <returns></returns>
        public DbArray GetGYOutindentSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            // Same pricing as GetGYOutindentStyle, but grouped per clothing item, with style_id
            // carried through MAX. Rows are ordered by style code, then clothing code.
            var sql = $@"
SELECT 
    '00001' AS boxid,
    D.[id] AS clothing_id,
    MAX(D.style_id) AS style_id,
    SUM(ISNULL(B.qty,0)) AS nums,

    MAX(ISNULL(E.[J_cost],0)) AS j_cost,
    MAX(ISNULL(E.[J_price],0)) AS j_price,
    MAX(ISNULL(E.[x_price],0)) AS x_price,

    --CAST(ISNULL(SUM(B.amount_after),0)/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END))  AS DECIMAL(18,6)) AS discount,
    --CAST(ISNULL(SUM(B.amount_after),0)/ISNULL(SUM(B.real_in),1)  AS DECIMAL(18,6)) AS s_price,
    --SUBSTRING(MAX(B.[note]),0,298) AS comment
	CAST(ISNULL(SUM(B.goodsAmount),0)/ISNULL(SUM(B.qty),1)/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END))  AS DECIMAL(18,6)) AS discount,
	CAST(ISNULL(SUM(B.goodsAmount),0)/ISNULL(SUM(B.qty),1)  AS DECIMAL(18,6)) AS s_price,
	NULL AS comment
       
FROM dbo.LZJ_LM_Rrefund A
    INNER JOIN dbo.[LZJ_LM_RrefundSub] B ON A.[order_key] = B.[order_key]
    --INNER JOIN [dbo].[LZJ_GY_ProductSku] C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.colorsize
    INNER JOIN [dbo].[B_clothing] D ON B.[sku]=D.[clothingid]
    INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
WHERE 1=1
    AND A.[order_key]=@order_key AND A.[returnSn] = @gy_code
    AND ISNULL(b.qty,0)<>0
GROUP BY D.[id]
ORDER BY MAX(d.[styleid]),MAX(d.[clothingid])
                ";

            return db.Query(sql, new { order_key = order_key, gy_code = gy_code, Post_feeCheck = Post_feeCheck });
        }

        public void AddGYOutindentSub(DbBase db, Object data)
        {
            db.Insert("u_outindentsetsub", data);
        }

        public DbObject GetGYOutindentSummany(DbBase db, string code)
        {
            // Totals are taken over the set's size lines in u_outindentsetsub. When no lines
            // exist, the single result row holds NULLs.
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
                                    code = @code ", new { code = code });
        }

        public void UpdateGySummany(DbBase db, Object data, string id)
        {
            // Writes whatever columns data carries onto the u_outindentset row with that id,
            // typically the totals from GetGYOutindentSummany.
            db.Update("u_outindentset", data, new { id = id });
        }

        /// <summary>
        /// 退货单下载完成后修改状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGYOutindentState(DbBase db, object data)
        {
            // Setting outsetid here also keeps the row out of the stale-lock reset, which only
            // touches rows with an empty outsetid. Together with isout = 1, a non-empty outsetid
            // is what DALmOutRetail_HS.Sel_GYOutRetailSource requires.
            db.Execute("UPDATE [dbo].LZJ_LM_Rrefund SET isout =@isout,[outdate]=GETDATE(),[outsetid]=@outsetid,outgetid=@outgetid WHERE [order_key]=@order_key and [returnSn] = @gy_code", data);
        }

        public DbObject getOutindentset(DbBase db, string id)
        {
            return db.QueryItem("select * from u_outindentset where id=@id", new { id = id });
        }

        public void SetOutindentsetSub(DbBase db, string id, string code)
        {
            // The style rows must be inserted first, because the size insert joins to
            // u_outindentstyle under @code to find each size line's style row. That row's id is
            // stored as style_code, matched through the clothing's style_id. Each copied row gets
            // a new id from dbo.func_newid().
            var sql = $@"--款式明细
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
