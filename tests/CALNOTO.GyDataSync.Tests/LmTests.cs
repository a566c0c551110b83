/*
 * Tests run the LM shop jobs for orders, retail sales, returns and return sales, plus the brand
 * transfer job and Class1.add, against seeded depots, styles, SKUs, one cash payment kind and one
 * user. Order and Return stage source rows with their lines. Shipped and Returned instead seed an
 * already made note or notice through Lines, because the retail jobs start from those documents.
 * Each test runs one job and checks the documents made, the flags and codes written back to
 * staging rows, the progress messages and the posting calls in the printed text.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;
using Xunit;

namespace CALNOTO.GyDataSync.Tests
{
    /// <summary>The second shop source (BLLmSell_HS, BLLmRetail_HS, BLLmOutindent_HS, BLLmOutRetail_HS), the brand
    /// transfer BLGyMovByBand_ATA and Class1.add.</summary>
    public class LmTests
    {
        /// <summary>
        /// Creation date given to every staged row.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 12, 1);
        private const string Long = "2026-12-01 10:00:00";   // modifyTime is text; this one is long past

        public LmTests()
        {
            Db.Clear("LZJ_LM_Order", "LZJ_LM_OrderSub", "LZJ_LM_Rrefund", "LZJ_LM_RrefundSub", "b_depot", "b_style", "b_clothing",
                "b_looksub", "plat_user", "view_b_stock", "view_skfs", "u_sell", "u_sellstyle", "u_sellsub", "u_retail", "u_retailstyle",
                "u_retailsub", "u_retailskfs", "u_outindentset", "u_outindentsetstyle", "u_outindentsetsub", "u_outindent",
                "u_outindentstyle", "u_outindentsub", "u_move", "u_movestyle", "u_movesub");
            // W1 and S1 match the WarehouseID and DepotID of staged rows; 99010001 and 99010010
            // are the source and target depots of the brand transfer.
            Db.Add("b_depot", new { id = "DW", depotid = "W1", merchant_id = "MW" }, new { id = "DS", depotid = "S1", merchant_id = "MS" },
                new { id = "DA", depotid = "99010001", merchant_id = "MA" }, new { id = "DB", depotid = "99010010", merchant_id = "MB" });
            // ST1 and ST2 belong to brand BR1 and ST3 to BR2; only BR1 gets a b_looksub mapping in
            // the brand test.
            Db.Add("b_style", new { id = "ST1", styleid = "A1", brand_id = "BR1", st_brand = "VIMAGE", j_cost = 5, j_price = 8, x_price = 20 },
                new { id = "ST2", styleid = "A2", brand_id = "BR1", st_brand = "VIMAGE", j_cost = 6, j_price = 9, x_price = 30 },
                new { id = "ST3", styleid = "A3", brand_id = "BR2", st_brand = "OTHER" });
            Db.Add("b_clothing", new { id = "C1", clothingid = "SKU1", styleid = "A1", style_id = "ST1", j_cost = 5, x_price = 20 },
                new { id = "C2", clothingid = "SKU2", styleid = "A1", style_id = "ST1", j_cost = 5, x_price = 20 },
                new { id = "C3", clothingid = "SKU3", styleid = "A2", style_id = "ST2", j_cost = 6, x_price = 30 },
                new { id = "C4", clothingid = "SKU4", styleid = "A3", style_id = "ST3", j_cost = 1, x_price = 10 });
            Db.Add("plat_user", new { userid = "u1", username = "User" });
            // The only payment kind; the retail tests expect each whole sum booked to K1.
            Db.Add("view_skfs", new { id = "K1", name = "现金", value_bit = 1 });
        }

        /// <summary>
        /// SellSureDate=0 still counts as set; only the run that omits it fails every order.
        /// </summary>
        private static (CloudDataEntity res, string printed) Run(string job) =>
            Db.Run(job, "ProgressID=p1", "Post_feeCheck=0", "SellSureDate=0", "UserId=u1");

        private static DbObject Progress(string gyOrder) => Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE GYOrder=@g", new { g = gyOrder });

        /// <summary>
        /// table and column are spliced into the SQL text; only value is a parameter.
        /// </summary>
        private static int Count(string table, string column, string value) =>
            Db.Rows("SELECT * FROM " + table + " WHERE " + column + "=@v", new { v = value }).Count;

        /// <summary>A staged shop order: SKU1 2 pieces for 30, and a second line (SKU3 1 piece for 30).</summary>
        private static void Order(string key, string sn, string user = "u1", object issell = null, string modified = Long, string sku = "SKU1", string sku2 = "SKU3")
        {
            // A null issell becomes 0, and sku and sku2 let tests stage unmapped or empty SKUs;
            // the lines total 2+1 = 3 pieces and 30+30 = 60.
            Db.Add("LZJ_LM_Order", new { order_key = key, orderSn = sn, orderOriginSn = "P-" + key, DepotID = "S1", WarehouseID = "W1", zhx_user = user, modifyTime = modified, crdate = Day, issell = issell ?? 0 });
            Db.Add("LZJ_LM_OrderSub", new { order_key = key, sku, qty = 2, saleAmount = 30 }, new { order_key = key, sku = sku2, qty = 1, saleAmount = 30 });
        }

        /// <summary>A staged return: SKU1 1 piece for 15, SKU3 1 piece for 30.</summary>
        private static void Return(string key, string sn)
        {
            // isout 0 marks a return not yet turned into a notice; the lines total 2 pieces and
            // 15+30 = 45.
            Db.Add("LZJ_LM_Rrefund", new { order_key = key, returnSn = sn, orderOriginSn = "P-" + key, DepotID = "S1", WarehouseID = "W1", zhx_user = "u1", modifyTime = Long, crdate = Day, isout = 0 });
            Db.Add("LZJ_LM_RrefundSub", new { order_key = key, sku = "SKU1", qty = 1, goodsAmount = 15 }, new { order_key = key, sku = "SKU3", qty = 1, goodsAmount = 30 });
        }

        /// <summary>Two style lines and three item lines (C1, C2 at 20, C3 at 30) of the document with id code.</summary>
        private static void Lines(string style, string sub, string code)
        {
            // Style lines: ST1 with 2 pieces at 20 and ST2 with 1 at 30.
            Db.Add(style, new { id = code + "-s1", code, boxid = "1", style_id = "ST1", nums = 2, j_cost = 5, j_price = 8, x_price = 20, discount = 1, s_price = 20 },
                new { id = code + "-s2", code, boxid = "2", style_id = "ST2", nums = 1, j_cost = 6, j_price = 9, x_price = 30, discount = 1, s_price = 30 });
            // Item lines total 3 pieces and 20+20+30 = 70, the figure the retail tests expect.
            Db.Add(sub, new { id = code + "-1", code, clothing_id = "C1", nums = 1, j_cost = 5, j_price = 8, x_price = 20, discount = 1, s_price = 20 },
                new { id = code + "-2", code, clothing_id = "C2", nums = 1, j_cost = 5, j_price = 8, x_price = 20, discount = 1, s_price = 20 },
                new { id = code + "-3", code, clothing_id = "C3", nums = 1, j_cost = 6, j_price = 9, x_price = 30, discount = 1, s_price = 30 });
        }

        [Fact]
        public void LMSellSource_turns_orders_into_posted_delivery_notes()
        {
            Order("O1", "SN1");
            // The empty orderSn fails the code check.
            Order("O2", "");
            var (res, printed) = Run("BLLmSell_HS.LMSellSource");

            Assert.Equal((true, 1, "处理完成,本次共获取2,成功1,失败1"), (res.Success, res.RecordCount, (string)res.Value));
            var sell = Db.Row("SELECT * FROM u_sell");
            string id = sell.GetString("id");
            // setdepot_id comes from WarehouseID (DW), depot_id from DepotID (DS), and the comment
            // from orderOriginSn.
            Assert.Equal(("SN1", "DW", "DS", "u1", "P-O1"), (sell.GetString("bill"), sell.GetString("setdepot_id"), sell.GetString("depot_id"), sell.GetString("cr_user"), sell.GetString("comment")));
            Assert.Equal((3m, 60m), (sell.GetDecimal("znums"), sell.GetDecimal("spsums")));
            // backdate is thirty days after the modifyTime text, with its time of day kept.
            Assert.Equal(new DateTime(2026, 12, 31, 10, 0, 0), (DateTime)sell.GetValue("backdate"));
            Assert.Equal(2, Count("u_sellstyle", "code", id));
            Assert.Equal(2, Count("u_sellsub", "code", id));
            var order = Db.Row("SELECT * FROM LZJ_LM_Order WHERE order_key='O1'");
            Assert.Equal(("1", sell.GetString("code")), (order.GetString("issell"), order.GetString("sellid")));
            Assert.Equal("0", Db.Row("SELECT * FROM LZJ_LM_Order WHERE order_key='O2'").GetString("issell"));
            Assert.Equal(("发货单生成成功!", sell.GetString("code")), (Progress("SN1").GetString("WorkInfo"), Progress("SN1").GetString("ZhxOrder")));
            Assert.Equal("生成出错:能猫单据gy_code不能为空!", Progress("").GetString("WorkInfo"));
            // Lock-date check on the warehouse with the creation date.
            Assert.Contains("CheckLockzmDate(DW, 2026-12-01)", printed);
            Assert.Contains("ChkSureSell(登帐, " + id, printed);
            Assert.Contains("ChkSureSellGet(登帐财务收货, " + id, printed);
        }

        [Fact]
        public void LMSellSource_claims_free_orders_and_frees_claims_older_than_three_hours()
        {
            // Claimed, but modifyTime is long past, so the order is freed and processed.
            Order("O1", "SN1", issell: 10);
            // modifyTime is set to the database's current time, so the claim is fresh and stays at
            // 10.
            Order("O2", "SN2", issell: 10, modified: ((DateTime)Db.Row("SELECT GETDATE() AS d").GetValue("d")).ToString("yyyy-MM-dd HH:mm:ss"));
            // An empty second sku keeps O3 from being picked.
            Order("O3", "SN3", sku2: "");
            // No lines, and W9 has no depot row, so O4 is not picked.
            Db.Add("LZJ_LM_Order", new { order_key = "O4", orderSn = "SN4", DepotID = "S1", WarehouseID = "W9", crdate = Day, issell = 0 });
            var (res, _) = Run("BLLmSell_HS.LMSellSource");

            Assert.Equal("处理完成,本次共获取1,成功1,失败0", res.Value);
            Assert.Equal("SN1", Db.Row("SELECT * FROM u_sell").GetString("bill"));
            var states = Db.Rows("SELECT order_key, issell FROM LZJ_LM_Order ORDER BY order_key");
            Assert.Equal(new[] { "1", "10", "0", "0" }, states.ConvertAll(r => r.GetString("issell")));
        }

        [Fact]
        public void LMSellSource_rolls_back_and_resets_failed_orders()
        {
            Order("O1", "SN1", user: "nobody");
            // Neither SKU exists in b_clothing.
            Order("O2", "SN2", sku: "SKU8", sku2: "SKU9");
            var (res, _) = Run("BLLmSell_HS.LMSellSource");

            Assert.Equal(2, res.RecordCount);
            Assert.Empty(Db.Rows("SELECT * FROM u_sell"));
            Assert.Equal("志华用户编号未设置,请检查配置文件!", Progress("SN1").GetString("WorkInfo"));
            Assert.Equal("单据款式明细不存在!", Progress("SN2").GetString("WorkInfo"));
            // Both are reset to issell 0 with an empty sellid.
            Assert.Equal(2, Db.Rows("SELECT * FROM LZJ_LM_Order WHERE issell=0 AND sellid=''").Count);

            // without the host settings Post_feeCheck/SellSureDate every order fails the same way
            var (again, _) = Db.Run("BLLmSell_HS.LMSellSource", "ProgressID=p2");
            Assert.Equal("处理完成,本次共获取2,成功0,失败2", again.Value);
            Assert.StartsWith("生成出错:", Db.Rows("SELECT * FROM lzj_GY_WorkProgress WHERE ProgressID='p2' AND NowStatus=-1")[0].GetString("WorkInfo"));
            Assert.Equal(2, Db.Rows("SELECT * FROM LZJ_LM_Order WHERE issell=0").Count);
        }

        [Fact]
        public void LMRetailSource_turns_delivered_orders_into_posted_sales_with_cash_payment()
        {
            // Seeds a shipped order with its note; getSure 0 leaves the note unposted, and
            // isretail 10 marks the order as claimed.
            void Shipped(string key, string sn, string sellCode, int getSure = 1, int isretail = 0)
            {
                Db.Add("LZJ_LM_Order", new { order_key = key, orderSn = sn, DepotID = "S1", WarehouseID = "W1", crdate = Day, issell = 1, sellid = sellCode, isretail });
                Db.Add("u_sell", new { id = "U-" + key, code = sellCode, selltype = "能猫电商销售", salestype = "能猫销售", depot_id = "DS", set_date = Day, comment = "P1", cr_user = "u1", cr_name = "User", cr_date = Day, get_sure = getSure });
                Lines("u_sellstyle", "u_sellsub", "U-" + key);
            }
            Shipped("O1", "SN1", "S1");
            // The empty orderSn fails.
            Shipped("O2", "", "S2");
            // The unposted note yields the message that the document doesn't exist.
            Shipped("O3", "SN3", "S3", getSure: 0);
            // A claimed order is not fetched, so three of the four are counted.
            Shipped("O4", "SN4", "S4", isretail: 10);
            var (res, printed) = Run("BLLmRetail_HS.LMRetailSource");

            Assert.Equal((2, "处理完成,本次共获取3,成功1,失败2"), (res.RecordCount, (string)res.Value));
            var retail = Db.Row("SELECT * FROM u_retail");
            string id = retail.GetString("id");
            // Totals come from the note's lines, 3 pieces and 70, not from the order's 60, and the
            // cash payment equals spsums.
            Assert.Equal(("S1", "DS", 3m, 70m, 70m), (retail.GetString("u_sell_code"), retail.GetString("depot_id"), retail.GetDecimal("znums"), retail.GetDecimal("spsums"), retail.GetDecimal("skfssums")));
            // Retail styles link to the retail through pid.
            Assert.Equal(2, Count("u_retailstyle", "pid", id));
            Assert.Equal(3, Count("u_retailsub", "code", id));
            var cash = Db.Row("SELECT * FROM u_retailskfs");
            Assert.Equal((id, "K1", 70m), (cash.GetString("code"), cash.GetString("skfs_id"), cash.GetDecimal("sums")));
            var states = Db.Rows("SELECT isretail, retailid FROM LZJ_LM_Order ORDER BY order_key");
            Assert.Equal(new[] { "1", "0", "0", "10" }, states.ConvertAll(r => r.GetString("isretail")));
            // The order's retailid takes the retail's retailid column.
            Assert.Equal(retail.GetString("retailid"), states[0].GetString("retailid"));
            Assert.Equal("单据不存在!", Progress("SN3").GetString("WorkInfo"));
            Assert.Contains("ChkSureRetail(登帐, " + id, printed);
        }

        [Fact]
        public void LMOutindentSource_turns_returns_into_posted_notices_and_returns()
        {
            Return("R1", "RS1");
            // The empty returnSn fails.
            Return("R2", "");
            var (res, printed) = Run("BLLmOutindent_HS.LMOutindentSource");

            Assert.Equal((1, "处理完成,本次共获取2,成功1,失败1"), (res.RecordCount, (string)res.Value));
            var set = Db.Row("SELECT * FROM u_outindentset");
            string setId = set.GetString("id");
            // The depots swap here: setdepot_id DS comes from DepotID and depot_id DW from
            // WarehouseID; the totals are 2 pieces and 45.
            Assert.Equal(("RS1", "DS", "DW", 2m, 45m), (set.GetString("bill"), set.GetString("setdepot_id"), set.GetString("depot_id"), set.GetDecimal("znums"), set.GetDecimal("spsums")));
            Assert.Equal(2, Count("u_outindentsetstyle", "code", setId));
            Assert.Equal(2, Count("u_outindentsetsub", "code", setId));
            var back = Db.Row("SELECT * FROM u_outindent");
            string outId = back.GetString("id");
            // The return links to its notice by id and code, and tznums carries the 2 pieces.
            Assert.Equal((setId, set.GetString("code"), 2m), (back.GetString("setid"), back.GetString("setcode"), back.GetDecimal("tznums")));
            Assert.Equal(2, Count("u_outindentstyle", "code", outId));
            // Item lines link to their style lines through style_code.
            Assert.Equal(2, Db.Rows("SELECT * FROM u_outindentsub s JOIN u_outindentstyle y ON s.style_code=y.id WHERE s.code=@id", new { id = outId }).Count);
            var ret = Db.Row("SELECT * FROM LZJ_LM_Rrefund WHERE order_key='R1'");
            Assert.Equal(("1", set.GetString("code"), back.GetString("code")), (ret.GetString("isout"), ret.GetString("outsetid"), ret.GetString("outgetid")));
            Assert.Equal("0", Db.Row("SELECT * FROM LZJ_LM_Rrefund WHERE order_key='R2'").GetString("isout"));
            Assert.Equal("退货单生成成功!", Progress("RS1").GetString("WorkInfo"));
            Assert.Contains("ChkSureOutIndentSet(SURE, " + setId, printed);
        }

        [Fact]
        public void LMOutRetailSource_turns_posted_returns_into_negative_sales()
        {
            // Seeds a return already turned into notice setCode; sure 0 leaves that notice
            // unposted.
            void Returned(string key, string sn, string setCode, int sure = 1)
            {
                Db.Add("LZJ_LM_Rrefund", new { order_key = key, returnSn = sn, DepotID = "S1", WarehouseID = "W1", crdate = Day, isout = 1, outsetid = setCode, isretail = 0 });
                Db.Add("u_outindentset", new { id = "R-" + key, code = setCode, selltype = "能猫电商退货", salestype = "能猫销售", setdepot_id = "DS", depot_id = "DW", set_date = Day, comment = "P1", cr_user = "u1", cr_name = "User", cr_date = Day, sure });
                Lines("u_outindentsetstyle", "u_outindentsetsub", "R-" + key);
            }
            Returned("R1", "RS1", "T1");
            Returned("R2", "", "T2");
            Returned("R3", "RS3", "T3", sure: 0);
            var (res, printed) = Run("BLLmOutRetail_HS.LMOutRetailSource");

            Assert.Equal((2, "处理完成,本次共获取3,成功1,失败2"), (res.RecordCount, (string)res.Value));
            var retail = Db.Row("SELECT * FROM u_retail");
            string id = retail.GetString("id");
            // Signs flip: the notice lines' 3 pieces and 70 become -3 and -70.
            Assert.Equal(("T1", "DS", -3m, -70m, -70m), (retail.GetString("out_code"), retail.GetString("depot_id"), retail.GetDecimal("znums"), retail.GetDecimal("spsums"), retail.GetDecimal("ssums")));
            Assert.Equal(2, Db.Rows("SELECT * FROM u_retailstyle WHERE retail_id=@id AND nums<0", new { id }).Count);
            Assert.Equal(3, Count("u_retailsub", "code", id));
            Assert.Equal(-70m, Db.Row("SELECT * FROM u_retailskfs WHERE code=@id AND skfs_id='K1'", new { id }).GetDecimal("sums"));
            var states = Db.Rows("SELECT isretail, retailid FROM LZJ_LM_Rrefund ORDER BY order_key");
            Assert.Equal(new[] { "1", "0", "0" }, states.ConvertAll(r => r.GetString("isretail")));
            // Unlike the sales retail job, the return's retailid takes the retail's fillin_code.
            Assert.Equal(retail.GetString("fillin_code"), states[0].GetString("retailid"));
            Assert.Equal("单据不存在!", Progress("RS3").GetString("WorkInfo"));
            Assert.Contains("ChkSureRetail(帐户, " + id, printed);
        }

        [Fact]
        public void GyMovByBand_moves_the_brand_stock_of_99010001_to_the_brand_depot()
        {
            // Maps brand BR1 to depot 99010010 (DB); BR2 gets no mapping.
            Db.Add("b_looksub", new { id = "BR1", code = "1000", value_str = "99010010" });
            // Traced: C1 2 plus C2 1 (ST1, 3 pieces) and C3 4 (ST2) move, 7 in all, at 3×20 + 4×30
            // = 180. C4 is BR2 and stays, the zero C2 row adds nothing, and DW's stock is not in
            // DA.
            Db.Add("view_b_stock", new { depot_id = "DA", clothing_id = "C1", k_num = 2 }, new { depot_id = "DA", clothing_id = "C2", k_num = 1 },
                new { depot_id = "DA", clothing_id = "C3", k_num = 4 }, new { depot_id = "DA", clothing_id = "C4", k_num = 5 },
                new { depot_id = "DA", clothing_id = "C2", k_num = 0 }, new { depot_id = "DW", clothing_id = "C1", k_num = 5 });
            var (res, printed) = Run("BLGyMovByBand_ATA.GyMovByBand");

            var move = Db.Row("SELECT * FROM u_move");
            string id = move.GetString("id"), code = move.GetString("code");
            Assert.Equal((true, "调拨单" + code + "按品牌自动调拨处理完成，共处理调拨数量7", code), (res.Success, res.MessageInfo, res.Data));
            Assert.Equal(("DA", "DB", "MB", 7m, 180m), (move.GetString("setdepot_id"), move.GetString("depot_id"), move.GetString("merchant_id"), move.GetDecimal("znums"), move.GetDecimal("spsums")));
            var styles = Db.Rows("SELECT * FROM u_movestyle WHERE masterid=@id ORDER BY boxid", new { id });
            // One style line per style, numbered L00001 and L00002 in boxid.
            Assert.Equal(new[] { "L00001:3", "L00002:4" }, styles.ConvertAll(r => r.GetString("boxid") + ":" + r.GetString("nums")));
            // Three item lines, C1, C2 and C3, linked through boxid to the style line ids.
            Assert.Equal(3, Db.Rows("SELECT * FROM u_movesub s JOIN u_movestyle y ON s.boxid=y.id WHERE s.code=@id", new { id }).Count);
            Assert.Equal(1, Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE ZhxOrder=@code", new { code }).GetInt32("NowStatus"));
            Assert.Contains("RefreshPricePublic(" + id + ", 1022003)", printed);
            Assert.Contains("ChkSureMove(enum_form_sure_get, " + id, printed);
        }

        [Fact]
        public void GyMovByBand_with_nothing_in_stock_reports_it_and_succeeds()
        {
            // Only a zero row, so there is nothing to move.
            Db.Add("view_b_stock", new { depot_id = "DA", clothing_id = "C1", k_num = 0 });
            var (res, printed) = Run("BLGyMovByBand_ATA.GyMovByBand");

            Assert.Equal((true, "暂无可调拨数据，无需处理!"), (res.Success, res.MessageInfo));
            Assert.Empty(Db.Rows("SELECT * FROM u_move"));
            Assert.Single(Db.Rows("SELECT * FROM lzj_GY_WorkProgress WHERE NowStatus=1 AND WorkInfo=@w", new { w = res.MessageInfo }));
            Assert.DoesNotContain("ChkSureMove", printed);
        }

        [Fact]
        public void Class1_add_posts_the_sales_document_named_by_id()
        {
            // add takes the document id, returns null and prints the posting call for that sales
            // document.
            var (res, printed) = Db.Run("Class1.add", "id=S9");

            Assert.Null(res);
            Assert.StartsWith("BLFormSureDomain.ChkSureSell(SURE, S9, ", printed);
        }
    }
}
