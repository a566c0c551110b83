/*
 * Builds retail documents (a u_retail header with u_retailstyle and u_retailsub rows) from
 * LZJ_GY_Sell orders whose issell is -2, pricing them from the raw order lines. The isretail
 * column of LZJ_GY_Sell serves as a shared lock. Sel_GYRetailSource moves candidates from 0 to 10,
 * EditGYRetailState stores the final state and retailid, and BackGYRetailState returns a row to 0.
 * Get_GY_sell supplies header fields, GetGySellStyle and GetGySellSku aggregate order lines per
 * style and per SKU, and the Add methods insert the rows. updatesummany reads u_retailsub, so
 * lines must be inserted before header totals are written.
 */
using CALNOTO.GyDataSync.DataAccess;
using System.Data;
using Cloud.Public;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// 管易零售单DataAccess类
    /// </summary>
    public class DAGyRetail_MM
    {
        /// <summary>
        /// The result has the same columns as the batch in DAGyRetail_SM, but here several are
        /// constants. u_sell_code repeats code, u_msell_code and MoveType are empty, and SellDepot
        /// and selltype are fixed texts. The inner join on b_depot by shop_code drops orders whose
        /// shop is unknown. Such rows are neither returned nor locked, so they stay at isretail 0.
        /// </summary>
        public DataTable Sel_GYRetailSource(DbBase db)
        {
            // The batch runs in this order. First it frees stale locks: rows left at 10 with no
            // retailid more than 3 hours after the lock (retaildate) go back to 0. Then it snapshots the
            // candidates into #GY_Retail, oldest crdate first. Then it locks exactly that snapshot
            // on order_key plus code. Moving the lock before the snapshot would leave nothing to
            // select.
            string sql = @"
			                IF OBJECT_ID('tempdb..#GY_Retail')<>0 drop table #GY_Retail;

                            --将超过3个小时[正在生成中]的单据状态恢复成未生成状态
                            UPDATE [dbo].[LZJ_GY_Sell] SET [isretail]=0 
                            WHERE ISNULL(isretail, 0)=10 
                            AND ISNULL(retailid,'')=''
                            AND DATEDIFF(HOUR,ISNULL([retaildate],[delivery_date]),GETDATE())>3 ;

                            SELECT 
	                            a.[order_key],
                                A.code ,
                                a.code AS u_sell_code,
                                '' AS u_msell_code,
                                A.warehouse_code ,
                                A.shop_code,
	                            '店铺发货' AS SellDepot,
	                            '' AS MoveType,
                                '管易电商发货' AS selltype
                              --  (CASE WHEN C.[d_type] = 6 THEN (CASE WHEN ISNULL( C.st_bank_account,'') !='' THEN '唯品发货' ELSE '总仓发货' END) ELSE '店铺发货' END ) AS SellDepot,
                              --  (CASE WHEN B.[d_type] NOT IN (0,1) THEN (CASE WHEN B.[parentid]=C.[parentid] THEN '同区调拨' ELSE '跨区调拨' END)  ELSE '' END) AS MoveType,
                              --  (CASE WHEN CHARINDEX('唯品',C.[s_name])>0 
		                            --THEN SUBSTRING(A.[platform_code],CHARINDEX('@@',A.[platform_code])+2,12)
		                            --ELSE '管易电商发货' END) AS selltype  
                            into #GY_Retail
                            FROM
                                [dbo].LZJ_GY_Sell A
                                --INNER JOIN [dbo].[b_depot] B ON A.[warehouse_code] = B.[depotid]
                                INNER JOIN [dbo].[b_depot] C ON A.[shop_code]=C.[depotid]
                                --INNER JOIN [dbo].[u_Sell] C ON A.[sellid]=C.code
                            WHERE
                                ISNULL(A.issell, 0) = -2 --无需生成发货单
                                AND ISNULL(a.[isretail],0)=0 --未生成零售单
                                AND ISNULL(a.retailid,'')=''
                            ORDER BY
                                A.[crdate]
                
                            --将单据状态锁定，避免生成重复
                            UPDATE LZJ_GY_Sell SET isretail=10,[retaildate]=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #GY_Retail B WHERE B.[order_key]=LZJ_GY_Sell.[order_key] AND B.[code]=LZJ_GY_Sell.[code]);
                            SELECT * FROM #GY_Retail ";
            // QueryTable sends the release, snapshot, lock and final SELECT as one batch.
            return db.QueryTable(sql);
        }

        /// <summary>
        /// Reads the header fields for one u_retail from the order and its shop depot, using
        /// order_key, gy_code and isretail from data. Because isretail must equal the passed value,
        /// a row locked by Sel_GYRetailSource is found only when 10 is passed. The LEFT JOIN leaves
        /// cr_name and cr_user null when zhx_user matches no plat_user. A shop_code without a depot
        /// gives no row at all.
        /// </summary>
        public DbObject Get_GY_sell(DbBase db, object data)
        {
            return db.Single(@"
                           SELECT
                                --A.id as u_sell_id,
                                  A.[code] AS u_sell_code ,
                                  '管易电商发货' AS selltype ,
                                  '管易电商销售' AS salestype ,
                                  1 AS [d_type] ,
                                  D.ID AS [depot_id] ,
                                  A.shop_name,
                                  A.delivery_date AS set_date ,
                                  A.platform_code AS comment ,
                                  u.username AS cr_name ,
                                  u.userid AS cr_user
                            FROM  [dbo].LZJ_GY_Sell A
                                  INNER JOIN [dbo].[b_depot] D ON A.shop_code = D.[depotid]
                                  LEFT JOIN plat_user U ON A.zhx_user = U.[userid]
                            WHERE A.[order_key]=@order_key AND A.[code] = @gy_code AND ISNULL(A.isretail, 0) = @isretail
                            ", data);
        }

        /// <summary>
        /// updatesummany later finds this header by its retailid column, so the row must carry the
        /// same value that its u_retailsub lines use as code.
        /// </summary>
        public void AddSellRetail(DbBase db, object data)
        {
            db.Insert("u_retail", data);
        }

        public DbArray GetGySellStyle(DbBase db, object data)
        {
            // Lines whose sku_code has no B_clothing row drop out through the inner joins, so
            // their qty and amount are missing; ChkSubSku reports that case. SUBSTRING starting at
            // 0 keeps at most 297 characters of the largest memo.
            string sqlstring = @"
				SELECT
					--dbo.func_id() AS id,
					--@sellid AS code,--发货单主表单据编号
					'00001' AS boxid,
					D.style_id,--款式ID
					SUM(b.[qty]) AS nums,
					
					MAX(ISNULL(E.[J_cost],0)) AS j_cost,
					MAX(ISNULL(E.[J_price],0)) AS j_price,
					MAX(ISNULL(E.[x_price],0)) AS x_price,
					CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
					CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
					
					SUBSTRING(MAX(B.memo),0,298) AS comment
				FROM
					[dbo].LZJ_GY_Sell A
					INNER JOIN [dbo].[LZJ_GY_SellSub] B ON A.[order_key] = B.[order_key]
					--INNER JOIN [dbo].[LZJ_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]
					INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
					INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
				WHERE
					A.[order_key]=@order_key AND A.[code] = @gy_code
				GROUP BY D.style_id
                ORDER BY D.style_id
                ";
            return db.Query(sqlstring, data);
        }

        public void Add_u_retailstyle(DbBase db, object data)
        {
            db.Insert("u_retailstyle", data);
        }

        /// <summary>
        /// Uses the same pricing as GetGySellStyle but groups per B_clothing id, so discount
        /// divides by that SKU's own x_price. MAX(style_id) is exact because every line in a group
        /// joins the same clothing row. Rows are ordered by item_code, then sku_code.
        /// </summary>
        public DbArray GetGySellSku(DbBase db, object data)
        {
            string sqlstring = @"
                        SELECT
							--dbo.func_id() AS id,
							--@sellid AS code,--发货单主表单据编号
							--MAX(F.[id]) AS style_code,--发货款式表单据编号
							D.[id] AS clothing_id,
                            MAX(D.style_id) AS style_id,
							SUM(b.[qty]) AS nums,

							MAX(ISNULL(E.[J_cost],0)) AS j_cost,
							MAX(ISNULL(E.[J_price],0)) AS j_price,
							MAX(ISNULL(E.[x_price],0)) AS x_price,
							CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
							
							CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
							SUBSTRING(MAX(B.memo),0,298) AS comment
						FROM
							[dbo].LZJ_GY_Sell A
							INNER JOIN [dbo].[LZJ_GY_SellSub] B ON A.[order_key] = B.[order_key]
							--INNER JOIN [dbo].[LZJ_GY_ProductSku](nolock) C ON B.[item_code]=C.[styleid] AND B.[sku_code]=C.[colorsize]
							INNER JOIN [dbo].[B_clothing] D ON B.[sku_code]=D.[clothingid]
							INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
							--LEFT JOIN [#TempU_sellstyle] F ON D.[style_id]=F.[style_id]
                        WHERE
                            A.[order_key]=@order_key AND A.[code] = @gy_code
                        GROUP BY D.[id]
                        ORDER BY MAX(B.[item_code]),MAX(B.[sku_code]);
                ";
            return db.Query(sqlstring, data);
        }

        public void Add_u_retailsub(DbBase db, object data)
        {
            db.Insert("u_retailsub", data);
        }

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
        /// Only forwards to updatesummany, so u_retail_id must be both the u_retailsub code and the
        /// u_retail retailid.
        /// </summary>
        public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {
            updatesummany(db, u_retail_id);
        }

        /// <summary>
        /// The same sums taken over u_retailsub; with no matching lines, the single result row
        /// holds nulls.
        /// </summary>
        public DataTable GetSummany(DbBase db, string code)
        {
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new { code = code });
        }

        /// <summary>
        /// Writes the line totals back onto the u_retail header keyed by retailid. total and
        /// after_amount are both the sales sum, since no header-level discount is applied here.
        /// Rows[0] always exists because an aggregate without GROUP BY yields one row.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            DataTable dt = GetSummany(db, code);
            // With no lines, every value here is DBNull.
            object data = new { nums = dt.Rows[0]["znums"], total = dt.Rows[0]["spsums"], j_cost = dt.Rows[0]["jcsums"], x_price = dt.Rows[0]["xpsums"], j_price = dt.Rows[0]["jpsums"], after_amount = dt.Rows[0]["spsums"] };
            db.Update("u_retail", data, new { retailid = code });
        }

        /// <summary>
        /// Sets isretail to the given value, stamps retaildate and stores retailid. Once retailid
        /// is filled, neither the stale-lock release nor the candidate query in Sel_GYRetailSource
        /// picks the row up again.
        /// </summary>
        public void EditGYRetailState(DbBase db, object data)
        {
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// Leaves retailid and retaildate unchanged. Because Sel_GYRetailSource also requires an
        /// empty retailid, a row whose retailid was already set is not selected again.
        /// </summary>
        public void BackGYRetailState(DbBase db, object data)
        {
            db.Execute("UPDATE [dbo].LZJ_GY_Sell SET isretail =0 WHERE [order_key]=@order_key and [code] = @gy_code", data);
        }

        /// <summary>
        /// True when any line of the order has a sku_code with no b_clothing row, which are the
        /// lines GetGySellStyle and GetGySellSku would drop. It filters on order_key only.
        /// </summary>
        public bool ChkSubSku(DbBase db, object data)
        {
            return db.ExistsSql(@"
                            SELECT 1 FROM LZJ_GY_SellSub A
                            WHERE NOT EXISTS (SELECT 1 FROM dbo.b_clothing B WHERE A.sku_code=B.clothingid)
                            AND A.order_key=@order_key
                            ", data);
        }

        /// <summary>
        /// Loads a confirmed move document (get_sure 1) by code and exposes its id as u_msell_id,
        /// the value Get_u_msellstyle and Get_u_msellsub match their code column against. A
        /// depot_id with no b_depot row gives no result.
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
        /// States is fixed at 0. The child code column holds the parent's id, not its code.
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
        /// Adds style_id from b_clothing; a clothing_id with no b_clothing row drops that line.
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
