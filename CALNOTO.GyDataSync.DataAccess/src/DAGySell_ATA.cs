/*
 * Moves source orders, their sub lines and their unique-code lines into sell documents, and keeps
 * the source rows' state columns in step. Sel_GYSellSource picks the orders that are ready and
 * locks them at issell 10. The Get methods then read one order's header, its lines grouped by
 * style and by clothing item, and its unique codes, shaped as rows for u_sell, u_sellstyle,
 * u_sellsub and tm_formlist, or for the u_msell tables, which the Add methods insert. The summary
 * queries total sub lines that are already stored, so they must follow the sub-line inserts, and
 * the Edit methods write sellid and state back to the source row. The move methods compare the
 * sending depot's stock with a stored sell and read the shortfall for a move document.
 */
namespace CALNOTO.GyDataSync.DataAccess
{
    using Cloud.Public;
    using System;
    using System.Data;

    /// <summary>
    /// Holds no fields. Every method takes its connection or factory handle from the caller, so the
    /// caller owns transaction scope and the order of calls.
    /// </summary>
    public class DAGySell_ATA
    {
        /// <summary>
        /// Each returned order_key and code pair is what the per-order methods below take as
        /// order_key and gy_code. The batch leaves the picked rows at issell 10, and the header
        /// queries compare ISNULL(issell, 0) with their argument, so a later read through GetGySell
        /// or GetGyMSell finds these rows only when issell 10 is passed.
        /// </summary>
        public DataTable Sel_GYSellSource(DbBase db)
        {
            // Reads the orders that are ready to process and locks them in one batch. Rows left at
            // issell 10 with no sellid for more than 3 hours after the lock (selldate) are first put
            // back to 0, so an earlier run that stopped partway does not leave them locked for
            // good. Only issell 0 orders are picked. An order is skipped while any of its sub
            // lines has an empty sku_code, and it stays at 0 until that is filled in. Both depot
            // joins are inner joins, so an order whose warehouse_code or shop_code has no b_depot
            // row is neither picked nor locked. The selected rows are then set to issell 10, so an
            // overlapping run will not pick them up again. The temp table is dropped first so a
            // reused connection can run this more than once. Results come back oldest crdate
            // first. SellDepot depends on the warehouse d_type being 0 or 1 and on
            // st_bank_account. MoveType is filled only for other d_type values, and it compares
            // the parentid of the warehouse and the shop.
            string sql = "\r\n\t\t\t                IF OBJECT_ID('tempdb..#GY_Sell')<>0 drop table #GY_Sell;\r\n\r\n                            --将超过3个小时[正在生成中]的单据状态恢复成未生成状态\r\n                            UPDATE [dbo].[BRILARO_GY_Sell] SET [issell]=0 \r\n                            WHERE ISNULL(issell, 0)=10 \r\n                            AND ISNULL([sellid],'')=''\r\n                            AND DATEDIFF(HOUR,ISNULL([selldate],[delivery_date]),GETDATE())>3 ;\r\n\r\n\t\t\t                --生成发货单\r\n                            SELECT\r\n\t\t\t\t                a.[order_key],\r\n                                A.code ,\r\n                                A.warehouse_code ,\r\n                                A.shop_code,\r\n                                (CASE WHEN B.[d_type] IN (0,1) THEN (CASE WHEN ISNULL( B.st_bank_account,'') !='' THEN '唯品发货' ELSE '总仓发货' END) ELSE '店铺发货' END ) AS SellDepot,\r\n                                (CASE WHEN B.[d_type] NOT IN (0,1) THEN (CASE WHEN B.[parentid]=C.[parentid] THEN '同区调拨' ELSE '跨区调拨' END)  ELSE '' END) AS MoveType                               \r\n                            INTO #GY_Sell\r\n                            FROM\r\n                                [dbo].BRILARO_GY_Sell A\r\n                                INNER JOIN [dbo].[b_depot] B ON A.[warehouse_code] = B.[depotid] \r\n                                INNER JOIN [dbo].[b_depot] C ON A.[shop_code]=C.[depotid]\r\n                            WHERE\r\n                                ISNULL(A.issell, 0) = 0\r\n                                AND NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[BRILARO_GY_SellSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.sku_code,'') ='' )\r\n                            ORDER BY\r\n                                A.[crdate];\r\n                \r\n                            --将单据状态锁定，避免生成的过程中重复下载\r\n                            UPDATE BRILARO_GY_Sell SET issell=10,[selldate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_Sell B WHERE B.[order_key]=BRILARO_GY_Sell.[order_key] AND B.[code]=BRILARO_GY_Sell.[code]);\r\n                            SELECT * FROM #GY_Sell ";
            // The SELECT INTO and both UPDATEs return no rows, so the final SELECT from the temp
            // table is the batch's only result set and is what fills the DataTable. The reset uses
            // DATEDIFF(HOUR), which counts the hour boundaries crossed: a lock taken at 10:59
            // gives 4 at 14:00, so the row is released after just over three hours. A row whose
            // selldate and delivery_date are both NULL yields NULL and is never released.
            return db.QueryTable(sql);
        }

        /// <summary>
        /// Builds the u_sell header fields for one source order, found by order_key, code and its
        /// issell state, where a NULL issell counts as 0. The sending depot and merchant come from
        /// the warehouse_code depot and the receiving ones from the shop_code depot, and d_type is
        /// always 0. set_date, get_date and cr_date fall back to the current time when
        /// delivery_date is NULL. The id, code and totals are not selected, so the caller supplies
        /// them before AddGySell.
        /// </summary>
        public DbObject GetGySell(DbBase db, string order_key, string gy_code, int issell)
        {
            // backdate is delivery_date plus 30, which adds 30 days for a datetime column, and it
            // stays NULL when delivery_date is NULL, unlike the other dates. cr_user and cr_name
            // come through a LEFT JOIN, so an unknown zhx_user leaves them NULL and does not drop
            // the order. When the shop name contains one fixed label and platform_code contains
            // '@@', selltype is the last 10 characters of platform_code: 'X@@1234567890' gives
            // '1234567890'. In every other case it is one of two fixed labels.
            var dataItemSql = db.Single("\r\n                        SELECT\r\n\t\t\t\t\t\t\t--@sellid AS id,\r\n\t\t\t\t\t\t\t--0 AS states,\r\n\t\t\t\t\t\t\t--@newcode AS code,\r\n\t\t\t\t\t\t\tA.CODE AS bill,\r\n\t\t\t\t\t\t\t--NULL AS cz_id,\r\n\r\n\t\t\t\t\t\t\t--NULL AS  [cz_code] ,\r\n\t\t\t\t\t\t\t--NULL AS [type_id] ,\r\n\t\t\t\t\t\t\t--C.D_TYPE AS [d_type] ,\r\n                            0 AS d_type,\r\n\t\t\t\t\t\t\tC.merchant_id AS [setmerchant_id] ,\r\n\t\t\t\t\t\t\tC.ID AS [setdepot_id] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\tD.ID AS   [depot_id] ,\r\n\t\t\t\t\t\t\tD.merchant_id AS [merchant_id] ,\r\n\t\t\t\t\t\t\tISNULL(A.[delivery_date],GETDATE()) AS [set_date] ,\r\n\t\t\t\t\t\t\tISNULL(A.[delivery_date],GETDATE()) AS [get_date] ,\r\n\t\t\t\t\t\t\t--0 AS [znums] ,\r\n          \r\n\t\t\t\t\t\t\t--0 AS  [spsums] ,\r\n\t\t\t\t\t\t\t--0 AS  [xpsums] ,\r\n\t\t\t\t\t\t\t--0 AS  [jcsums] ,\r\n\t\t\t\t\t\t\t--0 AS  [jpsums] ,\r\n\t\t\t\t\t\t\t--GETDATE() AS [crdate] ,\r\n\r\n\t\t\t\t\t\t\tA.platform_code AS  [comment] ,--平台单号\r\n\t\t\t\t\t\t\t--0 AS [chk_sure] ,\r\n\t\t\t\t\t\t\t--NULL AS [chk_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [chk_user] ,\r\n\t\t\t\t\t\t\t--NULL AS [chk_name] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t--NULL AS [chk_comment] ,\r\n\t\t\t\t\t\t\t--0 AS [sure] ,\r\n\t\t\t\t\t\t\t--NULL AS [sure_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [sure_user] ,\r\n\t\t\t\t\t\t\t--NULL AS [sure_name] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\tISNULL(A.[delivery_date],GETDATE()) AS   [cr_date] ,\r\n\t\t\t\t\t\t\tU.userid AS [cr_user] ,\r\n\t\t\t\t\t\t\tU.username AS [cr_name] ,\r\n\t\t\t\t\t\t\t--NULL AS [sure_comment] ,\r\n\t\t\t\t\t\t\t--NULL AS [update_name] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t--NULL AS [update_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [backrate] ,\r\n\t\t\t\t\t\t\tA.[delivery_date]+30 AS backdate,\r\n\r\n\t\t\t\t\t\t\t--(CASE WHEN CHARINDEX('唯品',D.[s_name])>0 \r\n\t\t\t\t\t\t\t--\t  THEN SUBSTRING(A.[platform_code],CHARINDEX('@@',A.[platform_code])+2,12)\r\n\t\t\t\t\t\t\t --     ELSE '管易电商发货' END) AS selltype,\r\n\r\n                            (CASE WHEN CHARINDEX('唯品',D.[s_name])>0 \r\n\t\t\t\t\t\t\t\t  THEN (CASE WHEN CHARINDEX('@@',A.[platform_code])>0 THEN RIGHT(A.[platform_code],10) ELSE '管易唯品发货' END)\r\n\t\t\t\t\t\t\t\t  --SUBSTRING([platform_code],CHARINDEX('@@',A.[platform_code])+2,12)\r\n\t\t\t\t\t\t\t      ELSE '管易电商发货' END) AS selltype,\r\n\r\n                            '管易销售' AS salestype\r\n\r\n\t\t\t\t\t\t\t--0 AS [byref],\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t--0 AS [refnums] ,\r\n\t\t\t\t\t\t\t--0 AS [refstates] ,\r\n\t\t\t\t\t\t\t--0 AS [reftype] ,\r\n\t\t\t\t\t\t\t--NULL AS [getcr_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [getcr_name] ,\r\n\r\n\t\t\t\t\t\t\t--0 AS [getchk_sure] ,\r\n\t\t\t\t\t\t\t--NULL AS [getchk_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [getchk_user] ,\r\n\t\t\t\t\t\t\t--NULL AS [getchk_name] ,\r\n\t\t\t\t\t\t\t--NULL AS [getchk_comment] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t--0 AS [get_sure] ,\r\n\t\t\t\t\t\t\t--NULL AS [getsure_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [getsure_user] ,\r\n\t\t\t\t\t\t\t--NULL AS [getsure_name] ,\r\n\t\t\t\t\t\t\t--NULL AS [getsure_comment] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t--0 AS [getref] ,\r\n\t\t\t\t\t\t\t--0 AS [getstates] ,\r\n\t\t\t\t\t\t\t--NULL AS [comment1] ,\r\n\t\t\t\t\t\t\t--NULL AS [bypick] ,\r\n\t\t\t\t\t\t\t--NULL AS [pick_states] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t--NULL AS [pick_name] ,\r\n\t\t\t\t\t\t\t--NULL AS [pick_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [pick_comment] ,\r\n\t\t\t\t\t\t\t--NULL AS [cybill_id] ,\r\n\t\t\t\t\t\t\t--NULL AS [cybill_code] ,\r\n\r\n\t\t\t\t\t\t\t--NULL AS [wms_states] ,\r\n\t\t\t\t\t\t\t--NULL AS  [salestype]\r\n\t\t\t\t\t\tFROM\r\n\t\t\t\t\t\t\t[dbo].BRILARO_GY_Sell A\r\n\t\t\t\t\t\t\tINNER JOIN [dbo].[b_depot] C ON A.[warehouse_code]=C.[depotid]\r\n\t\t\t\t\t\t\tINNER JOIN [dbo].[b_depot] D ON A.shop_code=D.[depotid]\r\n\t\t\t\t\t\t\tLEFT JOIN plat_user U ON A.zhx_user=U.[userid]\r\n\t\t\t\t\t\tWHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ", new
            {
                order_key = order_key,
                gy_code = gy_code,
                issell = issell
            });
            return dataItemSql;
        }

        /// <summary>
        /// Writes the header built by the caller to u_sell as given. The summary and move queries
        /// match u_sellsub.code against u_sell.id, so the id placed in data is the key that the sub
        /// lines must carry in their code column.
        /// </summary>
        public void AddGySell(DbBase db, object data)
        {
            db.Insert("u_sell", data);
        }

        /// <summary>
        /// Groups one order's sub lines by style, for u_sellstyle. Each sub line's sku_code is
        /// matched to B_clothing.oldclothing and then to b_style, both through inner joins, so a
        /// line whose sku has no clothing row or style row drops out of the sums without notice.
        /// The order is found by order_key and code alone, with no issell filter. boxid is always
        /// '00001'. Cost and list prices come from the style row with NULL read as 0, but discount
        /// divides by the clothing row's x_price.
        /// </summary>
        public DbArray GetGySellStyle(DbBase db, string order_key, string gy_code,int Post_feeCheck)
        {
            // s_price is the sum of amount_after, plus the sum of post_fee when Post_feeCheck is
            // above 0, divided by the summed qty. discount divides that by the largest clothing
            // x_price in the group, reading 0 or NULL as 1. For example, amount_after 180,
            // post_fee 20, qty 2 and Post_feeCheck 1 give s_price 100, and a clothing x_price of
            // 200 gives discount 0.5; with Post_feeCheck 0, s_price is 90. comment keeps the
            // largest memo, cut to its first 297 characters because SUBSTRING from position 0
            // counts one place before the text.
            var dataItemSql = db.Query("\r\n\t\t\t\tSELECT\r\n\t\t\t\t\t--dbo.func_id() AS id,\r\n\t\t\t\t\t--@sellid AS code,--发货单主表单据编号\r\n\t\t\t\t\t'00001' AS boxid,\r\n\t\t\t\t\tD.style_id,--款式ID\r\n\t\t\t\t\tSUM(b.[qty]) AS nums,\r\n\t\t\t\t\t\r\n\t\t\t\t\tMAX(ISNULL(E.[J_cost],0)) AS j_cost,\r\n\t\t\t\t\tMAX(ISNULL(E.[J_price],0)) AS j_price,\r\n\t\t\t\t\tMAX(ISNULL(E.[x_price],0)) AS x_price,\r\n\t\t\t\t\tCAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,\r\n\t\t\t\t\tCAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量\r\n\t\t\t\t\t\r\n\t\t\t\t\tSUBSTRING(MAX(B.memo),0,298) AS comment\r\n\t\t\t\tFROM\r\n\t\t\t\t\t[dbo].BRILARO_GY_Sell A\r\n\t\t\t\t\tINNER JOIN [dbo].[BRILARO_GY_SellSub] B ON A.[order_key] = B.[order_key]\r\n\t\t\t\t\t--INNER JOIN [dbo].[BRILARO_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]\r\n\t\t\t\t\tINNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]\r\n\t\t\t\t\tINNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]\r\n\t\t\t\tWHERE\r\n\t\t\t\t\tA.[order_key]=@order_key AND A.[code] = @gy_code\r\n\t\t\t\tGROUP BY D.style_id\r\n                ORDER BY D.style_id\r\n                ", new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck
            });
            return dataItemSql;
        }

        /// <summary>
        /// Inserts one u_sellstyle row per call. GetGySellStyle selects no id or code, so any value
        /// for those columns has to come from the caller's data.
        /// </summary>
        public void AddGySellStyle(DbBase db,object data)
        {
            db.Insert("u_sellstyle", data);
        }

        /// <summary>
        /// Uses the same join path and price formulas as GetGySellStyle, but groups by clothing id,
        /// giving one row per clothing item for u_sellsub with style_id carried along. Two sub
        /// lines with the same sku fold into one row whose nums is their summed qty. Rows are
        /// sorted by the largest item_code and sku_code in each group, so they follow the source
        /// codes rather than the clothing ids.
        /// </summary>
        public DbArray GetGySellSku(DbBase db, string order_key, string gy_code,int Post_feeCheck)
        {
            // These rows feed u_sellsub, so their nums, s_price, j_cost, x_price and j_price are
            // exactly what GetGySellSummany multiplies and sums once they are inserted.
            var dataItemSql = db.Query("\r\n                        SELECT\r\n\t\t\t\t\t\t\t--dbo.func_id() AS id,\r\n\t\t\t\t\t\t\t--@sellid AS code,--发货单主表单据编号\r\n\t\t\t\t\t\t\t--MAX(F.[id]) AS style_code,--发货款式表单据编号\r\n\t\t\t\t\t\t\tD.[id] AS clothing_id,\r\n                            MAX(D.style_id) AS style_id,\r\n\t\t\t\t\t\t\tSUM(b.[qty]) AS nums,\r\n\r\n\t\t\t\t\t\t\tMAX(ISNULL(E.[J_cost],0)) AS j_cost,\r\n\t\t\t\t\t\t\tMAX(ISNULL(E.[J_price],0)) AS j_price,\r\n\t\t\t\t\t\t\tMAX(ISNULL(E.[x_price],0)) AS x_price,\r\n\t\t\t\t\t\t\tCAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\tCAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量\r\n\t\t\t\t\t\t\tSUBSTRING(MAX(B.memo),0,298) AS comment\r\n\t\t\t\t\t\tFROM\r\n\t\t\t\t\t\t\t[dbo].BRILARO_GY_Sell A\r\n\t\t\t\t\t\t\tINNER JOIN [dbo].[BRILARO_GY_SellSub] B ON A.[order_key] = B.[order_key]\r\n\t\t\t\t\t\t\t--INNER JOIN [dbo].[BRILARO_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]\r\n\t\t\t\t\t\t\tINNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]\r\n\t\t\t\t\t\t\tINNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]\r\n\t\t\t\t\t\t\t--LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]\r\n                        WHERE\r\n                            A.[order_key]=@order_key AND A.[code] = @gy_code\r\n                        GROUP BY D.[id]\r\n                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code]);\r\n                ", new {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck
            });
            return dataItemSql;
        }

        /// <summary>
        /// Inserts one u_sellsub row. Its code column is matched against u_sell.id by the summary
        /// and move queries, so it has to hold the header's id.
        /// </summary>
        public void AddGySellSub(DbBase db, object data)
        {
            db.Insert("u_sellsub", data);
        }
        /// <summary>
        /// Totals the sub lines already stored for one header. znums is the sum of nums, and
        /// spsums, jcsums, xpsums and jpsums each sum nums times s_price, j_cost, x_price or
        /// j_price. For example, lines of nums 2 at s_price 100 and nums 1 at s_price 50 give znums
        /// 3 and spsums 250. With no sub lines stored, every total is NULL rather than 0, so the
        /// totals are only real after the AddGySellSub calls for that header.
        /// </summary>
        public DbObject GetGySellSummany(DbBase db, string code)
        {
            var dataItemSql = db.Single("\r\n                                SELECT\r\n                                    SUM(nums) AS znums ,\r\n                                    SUM(nums * s_price) AS spsums ,\r\n                                    SUM(nums * j_cost) AS jcsums ,\r\n                                    SUM(nums * x_price) AS xpsums ,\r\n                                    SUM(nums * j_price) AS jpsums\r\n                                FROM\r\n                                    u_sellsub\r\n                                WHERE\r\n                                    code = @code ", new
            {
                code = code
            });
            return dataItemSql;
        }

        /// <summary>
        /// Writes the totals, or whatever columns data carries, onto the u_sell row keyed only by
        /// the given id.
        /// </summary>
        public void UpdateGySummany(DbBase db,object data ,string id)
        {
            db.Update("u_sell", data, new { id = id });
        }
        /// <summary>
        /// Lists one order's unique-code lines for tm_formlist, one row per unique_code in code
        /// order. The clothing lookup is a LEFT JOIN on sku_code, so a line whose sku has no
        /// b_clothing row is still returned, with NULL clothingid and clothing_id. The order is
        /// matched by order_key only, not by code.
        /// </summary>
        public DbArray GetGySellSubUnique(DbBase db, string order_key)
        {
            var dataItemSql = db.Query("\r\n                        SELECT\r\n                            --A.item_code ,\r\n                            --A.sku_code ,\r\n                            A.unique_code  AS tmid,\r\n                            B.[clothingid],\r\n                            B.[id] AS clothing_id,\r\n                            A.qty AS nums\r\n                        FROM\r\n                            [BRILARO_GY_SellSubUnique] A\r\n                            LEFT JOIN [dbo].[b_clothing] B ON A.[sku_code]=B.[oldclothing]\r\n                        WHERE \r\n\t                        A.[order_key]=@order_key\r\n                        ORDER BY A.[unique_code]\r\n                ", new
            {
                order_key = order_key
            });
            return dataItemSql;
        }

        /// <summary>
        /// Unlike the other inserts, this one takes a DbLabel handle rather than a DbBase, so
        /// tm_formlist rows are written through whatever handle the caller passes as DbLabel.
        /// </summary>
        public void AddGySellSubFormlist(DbLabel db, object data)
        {
            db.Insert("tm_formlist", data);
        }



        /// <summary>
        /// Records the outcome on the source row matched by order_key and code; data must carry
        /// ISSell, sellid, order_key and gy_code. A non-empty sellid keeps Sel_GYSellSource's
        /// three-hour reset off this row, because that reset only touches rows whose sellid is
        /// empty. selldate is set to now, which restarts that three-hour clock for a row left at 10
        /// with an empty sellid.
        /// </summary>
        public void EditGySellState(DbBase db,object data)
        {
            var sqlStr = "UPDATE [dbo].BRILARO_GY_Sell SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and [code] = @gy_code";
            db.Execute(sqlStr, data);
        }


        #region 自动移仓单

        /// <summary>
        /// Returns true when the depot with this ID, not its depotid, has a non-empty st_bank_name.
        /// The move queries join that value to another depot's depotid to find the sending side of
        /// the move.
        /// </summary>
        public bool ExistsSetdepotBankName(DbFactory db,string id)
        {
            var sqlStr = "SELECT TOP 1 1 FROM [dbo].[b_depot] A WHERE A.ID=@id AND ISNULL(A.st_bank_name,'')!='' ";
            return db.ExistsSql(sqlStr, new {
                id = id
            });
        }

        /// <summary>
        /// Returns true when at least one sub line of the given u_sell needs more than the sending
        /// depot holds. A line counts when its nums exceeds the k_num in view_b_stock for the
        /// header's setdepot_id and that clothing item, and a missing stock row counts as 0. For
        /// example, nums 3 against k_num 1 makes it true, and so does any nums above 0 with no
        /// stock row.
        /// </summary>
        public bool ExistsMove(DbFactory db,string u_sell_id)
        {
            var sqlStr = "SELECT TOP 1 1\r\n                            FROM\r\n                                u_sell t1\r\n                                INNER JOIN u_sellsub t2 ON t1.id = t2.code\r\n                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] \r\n                            WHERE\r\n                                1 = 1 \r\n                                AND t1.[id]=@u_sell_id\r\n                                AND ISNULL(C.[k_num],0)<T2.[nums] ";
            return db.ExistsSql(sqlStr, new
            {
                u_sell_id = u_sell_id
            });
        }

        /// <summary>
        /// Reads the header fields for a move made from a stored u_sell. The sell's own sending
        /// depot becomes the move's receiving depot_id and merchant_id. The depot whose depotid
        /// equals that depot's st_bank_name becomes setdepot_id and setmerchant_id. That second
        /// depot comes through a LEFT JOIN, so an unmatched st_bank_name still returns the row with
        /// both set fields NULL, while a missing sending depot returns no row.
        /// </summary>
        public DbObject GetMoveSellMain(DbFactory db, string u_sell_id)
        {
            var sqlStr = "SELECT\r\n\t                            a.[code],\r\n\t                            a.[cz_id],\r\n                                A.[bill],\r\n                                A.selltype,\r\n                                A.salestype,\r\n                                C.[merchant_id] AS setmerchant_id,\r\n                                C.ID AS setdepot_id,\r\n                                B.ID AS depot_id,\r\n                                B.[merchant_id],\r\n                                A.set_date\r\n                            FROM\r\n                                [dbo].[u_sell] A\r\n                                INNER JOIN [dbo].[b_depot] B ON A.[setdepot_id] = B.[id]\r\n                                LEFT JOIN [dbo].[b_depot] C ON B.[st_bank_name]=C.[depotid]\r\n                            WHERE A.id=@u_sell_id ";
            return db.QueryItem(sqlStr, new
            {
                u_sell_id = u_sell_id
            });
        }

        /// <summary>
        /// Lists, per style, the sub lines of one u_sell whose nums exceeds the stock at the sell's
        /// sending depot, using the same stock rule as ExistsMove. dbnum is nums minus k_num when
        /// k_num is above 0, and otherwise the full nums. So nums 5 gives 3 with k_num 2, and gives
        /// 5 with k_num 0 or -1. Prices are the largest per style among the stored sub lines. The
        /// inner joins to the st_bank_name depot, B_clothing and b_style drop lines where any of
        /// those rows is missing, even though no b_style column is selected.
        /// </summary>
        public DbArray GetMoveSellStyle(DbFactory db, string u_sell_id)
        {
            var sqlStr = "SELECT\r\n\t                            --'00001' AS boxid,\r\n                                F.[style_id],\r\n                                SUM(ISNULL(T2.[nums],0)) as sell_nums,\r\n                                SUM(ISNULL(C.[k_num],0)) as stock_nums,\r\n                                SUM(CASE WHEN ISNULL(C.[k_num],0)>0 THEN ISNULL(T2.[nums],0)-ISNULL(C.[k_num],0) ELSE ISNULL(T2.[nums],0) END) AS dbnum,\r\n                                MAX(T2.j_cost) AS j_cost,\r\n                                MAX(T2.j_price) AS j_price,\r\n                                MAX(T2.x_price) AS x_price,\r\n                                MAX(T2.s_price) AS s_price,\r\n                                MAX(T2.discount) AS discount\r\n                            FROM\r\n                                u_sell t1\r\n                                INNER JOIN u_sellsub t2 ON t1.id = t2.code\r\n                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] \r\n                                INNER JOIN [dbo].[b_depot] D ON T1.[setdepot_id]=D.[id]\r\n                                INNER JOIN [dbo].[b_depot] E ON D.[st_bank_name]=E.[depotid]\r\n                                INNER JOIN [dbo].[B_clothing] F ON T2.[clothing_id]=F.ID\r\n\t                            INNER JOIN [dbo].[b_style] G ON F.[style_id]=G.[id]\r\n                            WHERE\r\n                                1 = 1 \r\n                                AND t1.id =@u_sell_id\r\n                                AND ISNULL(C.[k_num],0)<T2.[nums]\r\n                            GROUP BY F.[style_id]\r\n                            ORDER BY F.[style_id] ";
            return db.Query(sqlStr, new
            {
                u_sell_id = u_sell_id
            });
        }

        /// <summary>
        /// Applies the same filter and dbnum rule as GetMoveSellStyle, but returns one row per sub
        /// line sorted by clothingid instead of one per style. Each row carries the move's depots:
        /// setdepot_id and depotid from the depot named by st_bank_name, and getdepot_id from the
        /// sell's own sending depot, matching the header from GetMoveSellMain.
        /// </summary>
        public DbArray GetMoveSellSku(DbFactory db, string u_sell_id)
        {
            var sqlStr = "SELECT\r\n\t                            E.[depotid],\r\n\t                            E.ID AS setdepot_id,\r\n                                t1.setdepot_id AS getdepot_id,\r\n                                F.[style_id],\r\n                                t2.clothing_id,\r\n                                ISNULL(T2.[nums],0) AS sell_nums,\r\n                                ISNULL(C.[k_num],0) AS stock_nums,\r\n                                (CASE WHEN ISNULL(C.[k_num],0)>0 THEN ISNULL(T2.[nums],0)-ISNULL(C.[k_num],0) ELSE ISNULL(T2.[nums],0) END) AS dbnum,\r\n                                T2.j_cost,\r\n                                T2.j_price,\r\n                                T2.x_price,\r\n                                T2.s_price,\r\n                                T2.discount\r\n                            FROM\r\n                                u_sell t1\r\n                                INNER JOIN u_sellsub t2 ON t1.id = t2.code\r\n                                LEFT JOIN [dbo].[view_b_stock] C ON T1.[setdepot_id]=C.[depot_id] AND T2.[clothing_id]=C.[clothing_id] \r\n                                INNER JOIN [dbo].[b_depot] D ON T1.[setdepot_id]=D.[id]\r\n                                INNER JOIN [dbo].[b_depot] E ON D.[st_bank_name]=E.[depotid]\r\n                                INNER JOIN [dbo].[B_clothing] F ON T2.[clothing_id]=F.ID\r\n                            WHERE\r\n                                1 = 1 \r\n                                AND t1.id =@u_sell_id\r\n                                AND ISNULL(C.[k_num],0)<T2.[nums]\r\n                            ORDER BY f.[clothingid]\r\n                            ";
            return db.Query(sqlStr, new
            {
                u_sell_id = u_sell_id
            });
        }


        /// <summary>
        /// Totals the u_movesub lines whose code equals id, the same way GetGySellSummany totals
        /// sell lines, and returns NULL totals until move lines for that code are stored.
        /// </summary>
        public DbObject GetMoveSummany(DbBase db, string id)
        {
            var dataItemSql = db.Single("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,\r\nsum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id\r\n             ", new
            {
                id = id
            });
            return dataItemSql;
        }

        /// <summary>
        /// Writes the totals onto the u_move row whose id equals the argument named code.
        /// </summary>
        public void UpdateMoveSummany(DbBase db, object data, string code)
        {
            db.Update("u_move", data, new { id = code });
        }







        /// <summary>
        /// Records both the sell outcome and the move outcome on the source row matched by
        /// order_key and code. issell, sellid, ismove and moveid come from data, and selldate and
        /// movedate are both set to the current time. data must carry ISSell, sellid, ismove,
        /// moveid, order_key and gy_code.
        /// </summary>
        public void EditGyMoveSellState(DbBase db, object data)
        {
             var sqlStr =  "\r\n                        UPDATE\r\n                            [dbo].BRILARO_GY_Sell\r\n                        SET\r\n                            issell = @ISSell ,\r\n                            [selldate] = GETDATE() ,\r\n                            [sellid] = @sellid ,\r\n                            ismove = @ismove,\r\n                            movedate= GETDATE() ,\r\n                            moveid = @moveid\r\n                        WHERE\r\n                            [order_key] = @order_key AND [code] = @gy_code \r\n                        ";
            db.Execute(sqlStr, data);
        }


        /// <summary>
        /// Sets cz_code on the u_sell row with this id and appends the given text to its comment.
        /// The result is cut to its first 498 characters, because SUBSTRING from position 0 counts
        /// one place before the text. For example, 490 existing characters plus 20 new ones keep
        /// 498.
        /// </summary>
        public void EditSell_CZ(DbBase db, object data)
        {
            var sqlStr = "\r\n                        UPDATE\r\n                            [dbo].[u_sell]\r\n                        SET\r\n                            cz_code = @cz_code,\r\n                            comment = SUBSTRING(comment+@comment,0,499)\r\n                        WHERE\r\n                            [id] = @id\r\n                        ";
            db.Execute(sqlStr, data);
        }

        #endregion

        /// <summary>
        ///批发
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_key"></param>
        /// <param name="gy_code"></param>
        /// <param name="issell"></param>
        /// <returns></returns>
        public DbObject GetGyMSell(DbBase db, string order_key, string gy_code, int issell)
        {
            // Returns the same header fields as GetGySell, shaped for u_msell, including the fixed
            // d_type 0, the NULL-safe dates and the LEFT JOIN for the user. Only selltype differs:
            // when the shop name contains the fixed label and platform_code contains '@@', it
            // takes up to 12 characters starting right after '@@'. For 'AB@@123456789012345',
            // CHARINDEX gives 3, so the text starts at position 5 and selltype is '123456789012'.
            var dataItemSql = db.Single("\r\n                        SELECT\r\n\t\t\t\t\t\t\t--@sellid AS id,\r\n\t\t\t\t\t\t\t--0 AS states,\r\n\t\t\t\t\t\t\t--@newcode AS code,\r\n\t\t\t\t\t\t\tA.CODE AS bill,\r\n\t\t\t\t\t\t\t--NULL AS cz_id,\r\n\r\n\t\t\t\t\t\t\t--NULL AS  [cz_code] ,\r\n\t\t\t\t\t\t\t--NULL AS [type_id] ,\r\n\t\t\t\t\t\t\t--C.D_TYPE AS [d_type] ,\r\n                            0 AS d_type,\r\n\t\t\t\t\t\t\tC.merchant_id AS [setmerchant_id] ,\r\n\t\t\t\t\t\t\tC.ID AS [setdepot_id] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\tD.ID AS   [depot_id] ,\r\n\t\t\t\t\t\t\tD.merchant_id AS [merchant_id] ,\r\n\t\t\t\t\t\t\tISNULL(A.[delivery_date],GETDATE()) AS [set_date] ,\r\n\t\t\t\t\t\t\tISNULL(A.[delivery_date],GETDATE()) AS [get_date] ,\r\n\t\t\t\t\t\t\t--0 AS [znums] ,\r\n          \r\n\t\t\t\t\t\t\t--0 AS  [spsums] ,\r\n\t\t\t\t\t\t\t--0 AS  [xpsums] ,\r\n\t\t\t\t\t\t\t--0 AS  [jcsums] ,\r\n\t\t\t\t\t\t\t--0 AS  [jpsums] ,\r\n\t\t\t\t\t\t\t--GETDATE() AS [crdate] ,\r\n\r\n\t\t\t\t\t\t\tA.platform_code AS  [comment] ,--平台单号\r\n\t\t\t\t\t\t\t--0 AS [chk_sure] ,\r\n\t\t\t\t\t\t\t--NULL AS [chk_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [chk_user] ,\r\n\t\t\t\t\t\t\t--NULL AS [chk_name] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t--NULL AS [chk_comment] ,\r\n\t\t\t\t\t\t\t--0 AS [sure] ,\r\n\t\t\t\t\t\t\t--NULL AS [sure_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [sure_user] ,\r\n\t\t\t\t\t\t\t--NULL AS [sure_name] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\tISNULL(A.[delivery_date],GETDATE()) AS   [cr_date] ,\r\n\t\t\t\t\t\t\tU.userid AS [cr_user] ,\r\n\t\t\t\t\t\t\tU.username AS [cr_name] ,\r\n\t\t\t\t\t\t\t--NULL AS [sure_comment] ,\r\n\t\t\t\t\t\t\t--NULL AS [update_name] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t--NULL AS [update_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [backrate] ,\r\n\t\t\t\t\t\t\tA.[delivery_date]+30 AS backdate,\r\n\t\t\t\t\t\t\t(CASE WHEN CHARINDEX('唯品',D.[s_name])>0 \r\n\t\t\t\t\t\t\t\t  THEN (CASE WHEN CHARINDEX('@@',A.[platform_code])>0 THEN SUBSTRING(A.[platform_code],CHARINDEX('@@',A.[platform_code])+2,12) ELSE '管易唯品发货' END)\r\n\t\t\t\t\t\t\t      ELSE '管易电商发货' END) AS selltype,\r\n\r\n                            '管易销售' AS salestype\r\n\r\n\t\t\t\t\t\t\t--0 AS [byref],\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t--0 AS [refnums] ,\r\n\t\t\t\t\t\t\t--0 AS [refstates] ,\r\n\t\t\t\t\t\t\t--0 AS [reftype] ,\r\n\t\t\t\t\t\t\t--NULL AS [getcr_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [getcr_name] ,\r\n\r\n\t\t\t\t\t\t\t--0 AS [getchk_sure] ,\r\n\t\t\t\t\t\t\t--NULL AS [getchk_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [getchk_user] ,\r\n\t\t\t\t\t\t\t--NULL AS [getchk_name] ,\r\n\t\t\t\t\t\t\t--NULL AS [getchk_comment] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t--0 AS [get_sure] ,\r\n\t\t\t\t\t\t\t--NULL AS [getsure_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [getsure_user] ,\r\n\t\t\t\t\t\t\t--NULL AS [getsure_name] ,\r\n\t\t\t\t\t\t\t--NULL AS [getsure_comment] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t--0 AS [getref] ,\r\n\t\t\t\t\t\t\t--0 AS [getstates] ,\r\n\t\t\t\t\t\t\t--NULL AS [comment1] ,\r\n\t\t\t\t\t\t\t--NULL AS [bypick] ,\r\n\t\t\t\t\t\t\t--NULL AS [pick_states] ,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t--NULL AS [pick_name] ,\r\n\t\t\t\t\t\t\t--NULL AS [pick_date] ,\r\n\t\t\t\t\t\t\t--NULL AS [pick_comment] ,\r\n\t\t\t\t\t\t\t--NULL AS [cybill_id] ,\r\n\t\t\t\t\t\t\t--NULL AS [cybill_code] ,\r\n\r\n\t\t\t\t\t\t\t--NULL AS [wms_states] ,\r\n\t\t\t\t\t\t\t--NULL AS  [salestype]\r\n\t\t\t\t\t\tFROM\r\n\t\t\t\t\t\t\t[dbo].BRILARO_GY_Sell A\r\n\t\t\t\t\t\t\tINNER JOIN [dbo].[b_depot] C ON A.[warehouse_code]=C.[depotid]\r\n\t\t\t\t\t\t\tINNER JOIN [dbo].[b_depot] D ON A.shop_code=D.[depotid]\r\n\t\t\t\t\t\t\tLEFT JOIN plat_user U ON A.zhx_user=U.[userid]\r\n\t\t\t\t\t\tWHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.issell, 0) = @issell ", new
            {
                order_key = order_key,
                gy_code = gy_code,
                issell = issell
            });
            return dataItemSql;
        }
        /// <summary>
        /// Writes the header built by the caller to u_msell. Its id is the code that
        /// GetGyMSellSummany later matches in u_msellsub.
        /// </summary>
        public void AddGyMSell(DbBase db, object data)
        {
            db.Insert("u_msell", data);
        }

        /// <summary>
        /// Applies the same style grouping and price rules as GetGySellStyle, for u_msellstyle.
        /// s_price is amount_after, plus post_fee when Post_feeCheck is above 0, over the summed
        /// qty, and discount divides it by the largest clothing x_price, reading 0 or NULL as 1.
        /// Lines whose sku or style does not resolve drop out, and there is no issell filter.
        /// </summary>
        public DbArray GetGyMSellStyle(DbBase db, string order_key, string gy_code,int Post_feeCheck)
        {
            var dataItemSql = db.Query("\r\n\t\t\t\tSELECT\r\n\t\t\t\t\t--dbo.func_id() AS id,\r\n\t\t\t\t\t--@sellid AS code,--发货单主表单据编号\r\n\t\t\t\t\t'00001' AS boxid,\r\n\t\t\t\t\tD.style_id,--款式ID\r\n\t\t\t\t\tSUM(b.[qty]) AS nums,\r\n\t\t\t\t\t\r\n\t\t\t\t\tMAX(ISNULL(E.[J_cost],0)) AS j_cost,\r\n\t\t\t\t\tMAX(ISNULL(E.[J_price],0)) AS j_price,\r\n\t\t\t\t\tMAX(ISNULL(E.[x_price],0)) AS x_price,\r\n\t\t\t\t\tCAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,\r\n\t\t\t\t\tCAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量\r\n\t\t\t\t\t\r\n                    --MAX(ISNULL(E.[x_price],0)) AS get_x_price,\r\n\t\t\t\t\t--CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS get_discount,\r\n\t\t\t\t\t--CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS get_s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量\r\n\t\t\t\t\tSUBSTRING(MAX(B.memo),0,298) AS comment\r\n\t\t\t\tFROM\r\n\t\t\t\t\t[dbo].BRILARO_GY_Sell A\r\n\t\t\t\t\tINNER JOIN [dbo].[BRILARO_GY_SellSub] B ON A.[order_key] = B.[order_key]\r\n\t\t\t\t\t--INNER JOIN [dbo].[BRILARO_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]\r\n\t\t\t\t\tINNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]\r\n\t\t\t\t\tINNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]\r\n\t\t\t\tWHERE\r\n\t\t\t\t\tA.[order_key]=@order_key AND A.[code] = @gy_code\r\n\t\t\t\tGROUP BY D.style_id\r\n                ORDER BY D.style_id\r\n                ", new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck
            });
            return dataItemSql;
        }

        public void AddGyMSellStyle(DbBase db, object data)
        {
            db.Insert("u_msellstyle", data);
        }

        /// <summary>
        /// Applies the same per-clothing grouping as GetGySellSku, for u_msellsub, so its nums and
        /// prices are what GetGyMSellSummany multiplies once inserted. Sub lines that share a sku
        /// fold into one row, and rows are sorted by the source item and sku codes.
        /// </summary>
        public DbArray GetGyMSellSku(DbBase db, string order_key, string gy_code, int Post_feeCheck)
        {
            var dataItemSql = db.Query("\r\n                        SELECT\r\n\t\t\t\t\t\t\t--dbo.func_id() AS id,\r\n\t\t\t\t\t\t\t--@sellid AS code,--发货单主表单据编号\r\n\t\t\t\t\t\t\t--MAX(F.[id]) AS style_code,--发货款式表单据编号\r\n\t\t\t\t\t\t\tD.[id] AS clothing_id,\r\n                            MAX(D.style_id) AS style_id,\r\n\t\t\t\t\t\t\tSUM(b.[qty]) AS nums,\r\n\r\n\t\t\t\t\t\t\tMAX(ISNULL(E.[J_cost],0)) AS j_cost,\r\n\t\t\t\t\t\t\tMAX(ISNULL(E.[J_price],0)) AS j_price,\r\n\t\t\t\t\t\t\tMAX(ISNULL(E.[x_price],0)) AS x_price,\r\n\t\t\t\t\t\t\tCAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,\r\n\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\tCAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量\r\n\t\t\t\t\t\t\tSUBSTRING(MAX(B.memo),0,298) AS comment\r\n\t\t\t\t\t\tFROM\r\n\t\t\t\t\t\t\t[dbo].BRILARO_GY_Sell A\r\n\t\t\t\t\t\t\tINNER JOIN [dbo].[BRILARO_GY_SellSub] B ON A.[order_key] = B.[order_key]\r\n\t\t\t\t\t\t\t--INNER JOIN [dbo].[BRILARO_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]\r\n\t\t\t\t\t\t\tINNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[oldclothing]\r\n\t\t\t\t\t\t\tINNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]\r\n\t\t\t\t\t\t\t--LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]\r\n                        WHERE\r\n                            A.[order_key]=@order_key AND A.[code] = @gy_code\r\n                        GROUP BY D.[id]\r\n                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code]);\r\n                ", new
            {
                order_key = order_key,
                gy_code = gy_code,
                Post_feeCheck = Post_feeCheck
            });
            return dataItemSql;
        }

        /// <summary>
        /// Inserts one u_msellsub row. GetGyMSellSummany finds it by its code column, so that
        /// column has to hold the u_msell header's id.
        /// </summary>
        public void AddGyMSellSub(DbBase db, object data)
        {
            db.Insert("u_msellsub", data);
        }
        /// <summary>
        /// Totals the stored u_msellsub lines for one header, multiplying nums by each price as
        /// GetGySellSummany does, and returns NULL totals when no lines are stored yet.
        /// </summary>
        public DbObject GetGyMSellSummany(DbBase db, string code)
        {
            var dataItemSql = db.Single("\r\n                                SELECT\r\n                                    SUM(nums) AS znums ,\r\n                                    SUM(nums * s_price) AS spsums ,\r\n                                    SUM(nums * j_cost) AS jcsums ,\r\n                                    SUM(nums * x_price) AS xpsums ,\r\n                                    SUM(nums * j_price) AS jpsums\r\n                                FROM\r\n                                    u_msellsub\r\n                                WHERE\r\n                                    code = @code ", new
            {
                code = code
            });
            return dataItemSql;
        }

        /// <summary>
        /// Writes the totals onto the u_msell row whose id matches the argument.
        /// </summary>
        public void UpdateGyMSellSummany(DbBase db, object data, string id)
        {
            db.Update("u_msell", data, new { id = id });
        }

        /// <summary>
        /// 修改单据状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditGyMSellState(DbBase db, object data)
        {
            // Runs the same update as EditGyMoveSellState: issell, sellid, ismove and moveid come
            // from data, and both dates are set to now, so data needs the same six properties. A
            // non-empty sellid keeps Sel_GYSellSource's three-hour reset off this row afterwards.
            string sqlStr = "\r\n                        UPDATE\r\n                            [dbo].BRILARO_GY_Sell\r\n                        SET\r\n                            issell = @ISSell ,\r\n                            [selldate] = GETDATE() ,\r\n                            [sellid] = @sellid ,\r\n                            ismove = @ismove,\r\n                            movedate= GETDATE() ,\r\n                            moveid = @moveid\r\n                        WHERE\r\n                            [order_key] = @order_key AND [code] = @gy_code \r\n                        ";
            db.Execute(sqlStr, data);
        }
    }
}
