/*
 * Runs six delivery-sync jobs through GYSellSource against one shared fixture of depots, stock,
 * items and a user, and checks the documents each job builds from staged shipped orders: delivery
 * notes (u_sell), shortfall transfers (u_move) and store deliveries (u_msell), along with labels,
 * progress rows and printed confirm calls. Order stages an order of two lines and one unique code
 * in the LZJ_ or BRILARO_ staging tables. AssertDocument, AssertTransfer, AssertStoreDelivery and
 * AssertEmptyCodeFailed hold the checks the job tests share. The shipping depot picks the branch:
 * a stocked warehouse gives a note alone, a short warehouse with a refill depot adds a transfer, a
 * VIP warehouse puts the platform code in the comment, and a store gives a store delivery in the
 * jobs that handle stores.
 */
using System;
using Cloud.Public;
using Xunit;

namespace CALNOTO.GyDataSync.Tests
{
    /// <summary>GYSellSource of BLGySell, BLGySellAndMove, BLGySell_ATA, _BB, _CYMELIN, _HR: staged shipped orders
    /// become delivery documents (and, by the shipping depot, transfers or store deliveries).</summary>
    public class GySellTestsA
    {
        /// <summary>
        /// delivery_date and crdate default to today. The lock tests use the current time
        /// explicitly.
        /// </summary>
        private static readonly DateTime Day = DateTime.Today;
        /// <summary>
        /// Post_feeCheck=1 puts the 10 of postage into the C1 price; the 230 and 135 totals below
        /// rely on it.
        /// </summary>
        private static readonly string[] Settings = { "ProgressID=p1", "Post_feeCheck=1", "SellSureDate=0" };

        /// <summary>
        /// xUnit creates a new instance per test, so this fixture is in place before each one.
        /// </summary>
        public GySellTestsA()
        {
            Db.Clear("LZJ_GY_Sell", "LZJ_GY_SellSub", "LZJ_GY_SellSubUnique", "BRILARO_GY_Sell", "BRILARO_GY_SellSub",
                "BRILARO_GY_SellSubUnique", "b_depot", "b_style", "b_clothing", "plat_user", "view_b_stock", "u_sell", "u_sellstyle",
                "u_sellsub", "u_msell", "u_msellstyle", "u_msellsub", "u_move", "u_movestyle", "u_movesub", "u_logistics");
            // warehouses: W1 has stock, W2 is short and refills from W0, W3 is short with no refill depot, WV ships for VIP;
            // stores S1 (same region as the shops SH and SP) and S2 (another region); SP is a shop of type 80
            Db.Add("b_depot",
                Depot("W1", 1), Depot("W2", 1, bank: "W0"), Depot("W0", 0), Depot("W3", 1), Depot("WV", 1, account: "ACC"),
                Depot("S1", 3, "R1"), Depot("S2", 3, "R2"), Depot("SH", 5, "R1"), Depot("SP", 80, "R1"));
            // ST1 costs 40, sells at 60 and lists at 100; ST2 is 20, 30 and 50. With 2 x C1 and 1
            // x C2 this gives jcsums 100, jpsums 150 and xpsums 250.
            Db.Add("b_style", new { id = "ST1", j_cost = 40, j_price = 60, x_price = 100 }, new { id = "ST2", j_cost = 20, j_price = 30, x_price = 50 });
            // Both items carry an old code, so an order can name them as OLD1/OLD2 (the default)
            // or as SKU1/SKU2.
            Db.Add("b_clothing", new { id = "C1", clothingid = "SKU1", oldclothing = "OLD1", style_id = "ST1", x_price = 100 },
                new { id = "C2", clothingid = "SKU2", oldclothing = "OLD2", style_id = "ST2", x_price = 50 });
            // u1 is the only user, so an order with zhx_user "nobody" fails.
            Db.Add("plat_user", new { userid = "u1", username = "User" });
            // W1 holds 10 of each item, W2 holds only 1 x C1, and W3 holds nothing. A W2 order of
            // 2 x C1 and 1 x C2 is therefore short by 1 x C1 and 1 x C2.
            Db.Add("view_b_stock", new { depot_id = "D-W1", clothing_id = "C1", k_num = 10 }, new { depot_id = "D-W1", clothing_id = "C2", k_num = 10 },
                new { depot_id = "D-W2", clothing_id = "C1", k_num = 1 });
        }

        /// <summary>
        /// Each depot gets id "D-" plus its code and a merchant "M-" plus its code. parentid is the
        /// region, st_bank_name names the refill depot, and st_bank_account is set only on WV.
        /// </summary>
        private static object Depot(string code, int type, string region = null, string bank = null, string account = null) =>
            new { id = "D-" + code, depotid = code, ec_depotid = code, d_type = type, s_name = code, merchant_id = "M-" + code, parentid = region, st_bank_name = bank, st_bank_account = account };

        /// <summary>An order of 2 x C1 (180 + post fee 10) and 1 x C2 (40), with one unique barcode; its sku codes are the
        /// items' old codes (OLD1, OLD2) or, with sku "SKU", their codes.</summary>
        private static void Order(string source, string key, string warehouse, string code = null, int issell = 0, DateTime? delivered = null, string sku = "OLD", string shop = "SH", string user = "u1")
        {
            Db.Add(source, new { order_key = key, code = code ?? "G-" + key, platform_code = "P-" + key, warehouse_code = warehouse, shop_code = shop, zhx_user = user, delivery_date = delivered ?? Day, crdate = Day, issell });
            // The C1 line is 180 for 2 pieces plus 10 postage, and the C2 line is 40. With postage
            // counted, C1 sells at 95 each and the order totals 230.
            Db.Add(source + "Sub", new { order_key = key, item_code = "I1", sku_code = sku + "1", qty = 2, amount_after = 180, post_fee = 10, memo = "m" },
                new { order_key = key, item_code = "I2", sku_code = sku + "2", qty = 1, amount_after = 40, post_fee = 0, memo = "m" });
            // There is one unique code per order, on the first sku. The tests still expect two
            // label rows per document.
            Db.Add(source + "SubUnique", new { order_key = key, sku_code = sku + "1", unique_code = "TM-" + key, qty = 1 });
        }

        /// <summary>
        /// GYOrder is the order's code, so Progress("") finds the row of an order whose code is
        /// empty.
        /// </summary>
        private static DbObject Progress(string gyCode) => Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE GYOrder=@g", new { g = gyCode });

        private static DbObject Staged(string source, string key) => Db.Row("SELECT * FROM " + source + " WHERE order_key=@k", new { k = key });

        private static int Count(string sql, object args = null) => Db.Rows(sql, args).Count;

        /// <summary>The document with code 'code' in 'table' has the order's totals and 2 style and 2 item lines under its id.</summary>
        private static DbObject AssertDocument(string table, string code)
        {
            // znums 3; spsums 230 = 180 + 10 + 40; jcsums 100 = 2 x 40 + 20; xpsums 250 = 2 x 100
            // + 50; jpsums 150 = 2 x 60 + 30.
            var doc = Db.Row("SELECT * FROM " + table + " WHERE code=@c", new { c = code });
            Assert.Equal((3m, 230m, 100m, 250m, 150m), (doc.GetDecimal("znums"), doc.GetDecimal("spsums"), doc.GetDecimal("jcsums"), doc.GetDecimal("xpsums"), doc.GetDecimal("jpsums")));
            // Style and item lines both reference the header id through their code column, while
            // the header is found by its own code.
            Assert.Equal(2, Count("SELECT * FROM " + table + "style WHERE code=@id", new { id = doc.GetString("id") }));
            Assert.Equal(2, Count("SELECT * FROM " + table + "sub WHERE code=@id", new { id = doc.GetString("id") }));
            return doc;
        }

        /// <summary>The failed record: counted, its progress row names the missing value, its order is back at 0.</summary>
        private static void AssertEmptyCodeFailed(string source, string key)
        {
            Assert.StartsWith("生成出错:管易单据gy_code", Progress("").GetString("WorkInfo"));
            // A failure sets issell back to 0 and leaves sellid empty.
            Assert.Equal(("0", ""), (Staged(source, key).GetString("issell"), Staged(source, key).GetString("sellid")));
        }

        [Fact]
        public void GySell_makes_posted_delivery_note_from_warehouse_order()
        {
            Order("LZJ_GY_Sell", "O1", "W1");
            // O2 has an empty code and is the expected failure.
            Order("LZJ_GY_Sell", "O2", "W1", code: "");
            var (res, printed) = Db.Run("BLGySell.GYSellSource", Settings);

            // RecordCount 1 equals the one failed order, as it does for every test here that
            // checks it.
            Assert.Equal((true, 1, "处理完成,本次共获取2,成功1,失败1"), (res.Success, res.RecordCount, res.Value));
            var order = Staged("LZJ_GY_Sell", "O1");
            Assert.Equal("1", order.GetString("issell"));
            var sell = AssertDocument("u_sell", order.GetString("sellid"));
            // bill holds the order code. setdepot_id is the shipping warehouse, and depot_id is
            // the receiving shop SH.
            Assert.Equal(("G-O1", "D-W1", "D-SH", "u1"), (sell.GetString("bill"), sell.GetString("setdepot_id"), sell.GetString("depot_id"), sell.GetString("cr_user")));
            // The style line gets boxid L00001, not a value taken from the order.
            Assert.Equal("L00001", Db.Row("SELECT boxid FROM u_sellstyle").GetString("boxid"));
            // Two label rows under the note carry TM-O1, even though the order has one unique
            // code.
            Assert.Equal(2, Count("SELECT * FROM tm_formlist WHERE code=@id AND tmid='TM-O1'", new { id = sell.GetString("id") }));
            Assert.Contains("ChkSureSellGet(GETSURE, " + sell.GetString("id"), printed);
            // The lock-date check is printed for the shipping depot's id.
            Assert.Contains("CheckLockzmDate(D-W1", printed);
            // ZhxOrder links the progress row to the generated note's code.
            Assert.Equal(sell.GetString("code"), Progress("G-O1").GetString("ZhxOrder"));
            AssertEmptyCodeFailed("LZJ_GY_Sell", "O2");
            Assert.Single(Db.Rows("SELECT * FROM u_sell"));
        }

        /// <summary>The shortfall transfer of note 'sellCode' shipped from W2 (the u_move row 'where' finds): from W0 into
        /// W2, 1 x C1 and 1 x C2; the note carries its code 'moveCode'.</summary>
        private static DbObject AssertTransfer(string where, string sellCode, string moveCode, string printed)
        {
            // 'where' names the job's link column (cz_code, sell_id, src_code or sellcode) and
            // binds @c to the note code.
            var move = Db.Row("SELECT * FROM u_move WHERE " + where, new { c = sellCode });
            // The shortfall of 1 x C1 and 1 x C2 moves from W0 into W2: znums 2 and spsums 95 + 40
            // = 135, at the order's per-piece prices including postage.
            Assert.Equal(("D-W0", "D-W2", 2m, 135m), (move.GetString("setdepot_id"), move.GetString("depot_id"), move.GetDecimal("znums"), move.GetDecimal("spsums")));
            Assert.Equal(2, Count("SELECT * FROM u_movesub WHERE code=@id AND nums=1", new { id = move.GetString("id") }));
            // The transfer's prices are refreshed under 1022003.
            Assert.Contains("RefreshPricePublic(" + move.GetString("id") + ", 1022003)", printed);
            Assert.Contains("ChkSureMove(", printed);
            var sell = Db.Row("SELECT * FROM u_sell WHERE code=@c", new { c = sellCode });
            // The note stores the transfer code in cz_code, and its comment ends with the
            // shortfall text naming that code.
            Assert.Equal(moveCode, sell.GetString("cz_code"));
            Assert.EndsWith("库存不足,自动产生调拨单[" + moveCode + "]至此仓", sell.GetString("comment"));
            return move;
        }

        [Fact]
        public void GySellAndMove_adds_a_transfer_where_the_warehouse_is_short()
        {
            Order("LZJ_GY_Sell", "O1", "W1");
            // O2 ships from the short W2, which has refill depot W0.
            Order("LZJ_GY_Sell", "O2", "W2");
            Order("LZJ_GY_Sell", "O3", "W1", code: "");
            var (res, printed) = Db.Run("BLGySellAndMove.GYSellSource", Settings);

            Assert.Equal((1, "处理完成,本次共获取3,成功2,失败1"), (res.RecordCount, res.Value));
            var o1 = Staged("LZJ_GY_Sell", "O1");
            // Without a shortfall, ismove becomes -2 and moveid stays empty.
            Assert.Equal(("1", "-2", ""), (o1.GetString("issell"), o1.GetString("ismove"), o1.GetString("moveid")));
            var sell1 = AssertDocument("u_sell", o1.GetString("sellid"));
            // A note with no transfer keeps cz_code empty.
            Assert.Equal("", sell1.GetString("cz_code"));
            Assert.Equal(2, Count("SELECT * FROM tm_formlist WHERE code=@id", new { id = sell1.GetString("id") }));
            var o2 = Staged("LZJ_GY_Sell", "O2");
            var sell2 = AssertDocument("u_sell", o2.GetString("sellid"));
            var move = AssertTransfer("cz_code=@c", o2.GetString("sellid"), o2.GetString("moveid"), printed);
            // With a transfer, ismove is 1 and moveid holds the transfer code.
            Assert.Equal(("1", move.GetString("code")), (o2.GetString("ismove"), o2.GetString("moveid")));
            Assert.Equal(2, Count("SELECT * FROM tm_formlist WHERE code=@id", new { id = move.GetString("id") }));
            // This job confirms notes with Get_Sure, not GETSURE.
            Assert.Contains("ChkSureSellGet(Get_Sure, " + sell2.GetString("id"), printed);
            AssertEmptyCodeFailed("LZJ_GY_Sell", "O3");
        }

        /// <summary>A store-shipped order becomes a store delivery (u_msell) written back as moveid with issell -2;
        /// the progress row names the store's region against the shop's.</summary>
        private static DbObject AssertStoreDelivery(string source, string key, string store, string region, string printed)
        {
            var order = Staged(source, key);
            // A store order leaves issell at -2 and sellid empty. The store delivery's code goes
            // to moveid, and ismove is 1.
            Assert.Equal(("-2", "", "1"), (order.GetString("issell"), order.GetString("sellid"), order.GetString("ismove")));
            var msell = AssertDocument("u_msell", order.GetString("moveid"));
            // get_xpsums 250 and get_spsums 230 repeat the list and sale totals on the receiving
            // side.
            Assert.Equal(("D-" + store, 250m, 230m), (msell.GetString("setdepot_id"), msell.GetDecimal("get_xpsums"), msell.GetDecimal("get_spsums")));
            // S1 shares region R1 with shop SH and S2 is in R2; this picks the region text after
            // the shipping source.
            Assert.Equal("发货机构：店铺发货，生成：" + region, Progress("G-" + key).GetString("OpJson"));
            Assert.Contains("ChkSureMoveSellGet(", printed);
            Assert.Contains(msell.GetString("id"), printed);
            return msell;
        }

        [Fact]
        public void GySell_ATA_takes_each_branch_of_the_shipping_depot()
        {
            // O1 comes from short W2, O2 from short W3 with no refill depot, O3 from the VIP
            // warehouse, O4 and O5 from stores in each region, and O6 has an empty code.
            Order("BRILARO_GY_Sell", "O1", "W2");
            Order("BRILARO_GY_Sell", "O2", "W3");
            Order("BRILARO_GY_Sell", "O3", "WV");
            Order("BRILARO_GY_Sell", "O4", "S1");
            Order("BRILARO_GY_Sell", "O5", "S2");
            Order("BRILARO_GY_Sell", "O6", "W1", code: "");
            var (res, printed) = Db.Run("BLGySell_ATA.GYSellSource", Settings);

            Assert.Equal((1, "处理完成,本次共获取6,成功5,失败1"), (res.RecordCount, res.Value));
            var o1 = Staged("BRILARO_GY_Sell", "O1");
            AssertDocument("u_sell", o1.GetString("sellid"));
            // ATA links the transfer to the note through sell_id.
            AssertTransfer("sell_id=@c", o1.GetString("sellid"), o1.GetString("moveid"), printed);
            var o2 = Staged("BRILARO_GY_Sell", "O2");
            // W3 has no refill depot, so the note is made without a transfer, and its comment ends
            // by saying so.
            Assert.EndsWith("调拨仓未设置,不生成成品仓库至此仓的自动调拨单!", AssertDocument("u_sell", o2.GetString("sellid")).GetString("comment"));
            Assert.Equal(("1", "-2", ""), (o2.GetString("issell"), o2.GetString("ismove"), o2.GetString("moveid")));
            var o3 = Staged("BRILARO_GY_Sell", "O3");
            // A VIP-warehouse note's comment is the platform code P-O3.
            Assert.Equal("P-O3", AssertDocument("u_sell", o3.GetString("sellid")).GetString("comment"));
            Assert.Equal("发货机构：唯品发货", Progress("G-O3").GetString("OpJson"));
            // Only O1's shortfall produces a transfer.
            Assert.Single(Db.Rows("SELECT * FROM u_move"));
            AssertStoreDelivery("BRILARO_GY_Sell", "O4", "S1", "同区调拨", printed);
            AssertStoreDelivery("BRILARO_GY_Sell", "O5", "S2", "跨区调拨", printed);
            AssertEmptyCodeFailed("BRILARO_GY_Sell", "O6");
        }

        [Fact]
        public void GySell_BB_makes_delivery_notes_for_warehouse_and_store_orders_alike()
        {
            Order("BRILARO_GY_Sell", "O1", "W1");
            Order("BRILARO_GY_Sell", "O2", "S1");
            Order("BRILARO_GY_Sell", "O3", "W1", code: "");
            var (res, printed) = Db.Run("BLGySell_BB.GYSellSource", Settings);

            Assert.Equal((1, "处理完成,本次共获取3,成功2,失败1"), (res.RecordCount, res.Value));
            // Warehouse and store orders alike get a note with ismove -2; they differ only in the
            // OpJson shipping source.
            foreach (var (key, depot) in new[] { ("O1", "总仓发货"), ("O2", "店铺发货") })
            {
                var order = Staged("BRILARO_GY_Sell", key);
                Assert.Equal(("1", "-2"), (order.GetString("issell"), order.GetString("ismove")));
                var sell = AssertDocument("u_sell", order.GetString("sellid"));
                Assert.Equal(("G-" + key, "u1", "User"), (sell.GetString("bill"), sell.GetString("cr_user"), sell.GetString("cr_name")));
                // Two label rows per note, read back sorted by labelsourcestyle so their order is
                // fixed.
                var labels = Db.Rows("SELECT * FROM tm_formlist WHERE sourceid=@id ORDER BY labelsourcestyle", new { id = sell.GetString("id") });
                Assert.Equal(("1021002", "1021010", "TM-" + key, "User"), (labels[0].GetString("labelsourcestyle"), labels[1].GetString("labelsourcestyle"), labels[0].GetString("tmid"), labels[0].GetString("operator")));
                Assert.Equal("发货机构：" + depot, Progress("G-" + key).GetString("OpJson"));
                Assert.Contains("ChkSureSellGet(u_sell_getqr_dz, " + sell.GetString("id"), printed);
            }
            // BB makes no store deliveries, even for the store-shipped O2.
            Assert.Empty(Db.Rows("SELECT * FROM u_msell"));
            AssertEmptyCodeFailed("BRILARO_GY_Sell", "O3");
        }

        [Fact]
        public void GySell_CYMELIN_ships_from_warehouses_only_with_transfer_where_short()
        {
            // sku "SKU" makes the lines name SKU1 and SKU2, which match clothingid, not the old
            // codes.
            Order("LZJ_GY_Sell", "O1", "W2", sku: "SKU");
            Order("LZJ_GY_Sell", "O2", "WV", sku: "SKU");
            Order("LZJ_GY_Sell", "O3", "S1", sku: "SKU");
            Order("LZJ_GY_Sell", "O4", "W1", code: "", sku: "SKU");
            var (res, printed) = Db.Run("BLGySell_CYMELIN.GYSellSource", Settings);

            // Only three are fetched: the store-shipped O3 is not picked, so it keeps issell 0 and
            // only two notes exist.
            Assert.Equal((1, "处理完成,本次共获取3,成功2,失败1"), (res.RecordCount, res.Value));
            var o1 = Staged("LZJ_GY_Sell", "O1");
            var sell = AssertDocument("u_sell", o1.GetString("sellid"));
            // CYMELIN links the transfer to the note through src_code.
            var move = AssertTransfer("src_code=@c", o1.GetString("sellid"), o1.GetString("moveid"), printed);
            // Unlike ATA's warehouse branch, both issell and ismove become 1 here.
            Assert.Equal(("1", "1"), (o1.GetString("issell"), o1.GetString("ismove")));
            Assert.Equal(2, Count("SELECT * FROM tm_formlist WHERE BillCode=@s AND UniqueCode='TM-O1'", new { s = sell.GetString("id") }));
            Assert.Equal(2, Count("SELECT * FROM tm_formlist WHERE BillCode=@m", new { m = move.GetString("id") }));
            Assert.Contains("ChkSureSellGet(生成待入库收货单, " + sell.GetString("id"), printed);
            var o2 = Staged("LZJ_GY_Sell", "O2");
            Assert.Equal("P-O2", AssertDocument("u_sell", o2.GetString("sellid")).GetString("comment"));
            Assert.Equal("发货机构：唯品发货", Progress("G-O2").GetString("OpJson"));
            Assert.Equal("0", Staged("LZJ_GY_Sell", "O3").GetString("issell"));
            Assert.Equal(2, Count("SELECT * FROM u_sell"));
            AssertEmptyCodeFailed("LZJ_GY_Sell", "O4");
        }

        [Fact]
        public void GySell_HR_takes_each_branch_of_the_shipping_depot()
        {
            // O1 comes from short W2, O2 and O3 from stores in each region, O4 goes to shop SP of
            // type 80, and O5 has an empty code.
            Order("BRILARO_GY_Sell", "O1", "W2", sku: "SKU");
            Order("BRILARO_GY_Sell", "O2", "S1", sku: "SKU");
            Order("BRILARO_GY_Sell", "O3", "S2", sku: "SKU");
            Order("BRILARO_GY_Sell", "O4", "W1", sku: "SKU", shop: "SP");
            Order("BRILARO_GY_Sell", "O5", "W1", code: "", sku: "SKU");
            var (res, printed) = Db.Run("BLGySell_HR.GYSellSource", Settings);

            Assert.Equal((1, "处理完成,本次共获取5,成功4,失败1"), (res.RecordCount, res.Value));
            var o1 = Staged("BRILARO_GY_Sell", "O1");
            var sell = AssertDocument("u_sell", o1.GetString("sellid"));
            // HR links the transfer to the note through sellcode.
            var move = AssertTransfer("sellcode=@c", o1.GetString("sellid"), o1.GetString("moveid"), printed);
            Assert.Equal(move.GetString("code"), o1.GetString("moveid"));
            // Two labels each, under the note and under the transfer.
            Assert.Equal(4, Count("SELECT * FROM tm_formlist WHERE code IN (@s, @m)", new { s = sell.GetString("id"), m = move.GetString("id") }));
            // O1 goes to SH, of type 5, so its note's prices are not refreshed.
            Assert.DoesNotContain("RefreshPricePublic(" + sell.GetString("id"), printed);
            var msell = AssertStoreDelivery("BRILARO_GY_Sell", "O2", "S1", "同区调拨", printed);
            // The store delivery's two labels carry menuid 1022005 or 1022006.
            Assert.Equal(2, Count("SELECT * FROM tm_formlist WHERE code=@m AND menuid IN ('1022005', '1022006')", new { m = msell.GetString("id") }));
            AssertStoreDelivery("BRILARO_GY_Sell", "O3", "S2", "跨区调拨", printed);
            // a shop of type 80 or more has the note's prices refreshed
            var o4 = AssertDocument("u_sell", Staged("BRILARO_GY_Sell", "O4").GetString("sellid"));
            Assert.Contains("RefreshPricePublic(" + o4.GetString("id") + ", 1021002)", printed);
            AssertEmptyCodeFailed("BRILARO_GY_Sell", "O5");
        }

        [Fact]
        public void Orders_locked_within_three_hours_or_not_ready_are_not_picked()
        {
            // O1 is locked at 10 and delivered now, so it is not picked.
            Order("LZJ_GY_Sell", "O1", "W1", issell: 10, delivered: DateTime.Now);
            // O2 is locked at 10 but delivered five hours ago, so it is released and processed.
            Order("LZJ_GY_Sell", "O2", "W1", issell: 10, delivered: DateTime.Now.AddHours(-5));
            Order("LZJ_GY_Sell", "O3", "W1");
            // An extra O3 line with an empty sku keeps the whole order from being picked.
            Db.Add("LZJ_GY_SellSub", new { order_key = "O3", item_code = "I3", sku_code = "", qty = 1 });
            // O4 ships from store S1, which BLGySell does not pick.
            Order("LZJ_GY_Sell", "O4", "S1");
            var (res, _) = Db.Run("BLGySell.GYSellSource", Settings);

            // Only O2 is fetched; with no failures RecordCount is 0.
            Assert.Equal((0, "处理完成,本次共获取1,成功1,失败0"), (res.RecordCount, res.Value));
            Assert.Equal("1", Staged("LZJ_GY_Sell", "O2").GetString("issell"));
            Assert.Equal(("10", "0", "0"), (Staged("LZJ_GY_Sell", "O1").GetString("issell"), Staged("LZJ_GY_Sell", "O3").GetString("issell"), Staged("LZJ_GY_Sell", "O4").GetString("issell")));
        }

        [Fact]
        public void A_failed_order_is_rolled_back_and_reset_while_the_others_succeed()
        {
            Order("LZJ_GY_Sell", "O1", "W1");
            // sku NONE gives NONE1 and NONE2, which match no item, so no style lines can be built.
            Order("LZJ_GY_Sell", "O2", "W1", sku: "NONE");
            // zhx_user "nobody" has no plat_user row.
            Order("LZJ_GY_Sell", "O3", "W1", user: "nobody");
            var (res, _) = Db.Run("BLGySell.GYSellSource", Settings);

            Assert.Equal((2, "处理完成,本次共获取3,成功1,失败2"), (res.RecordCount, res.Value));
            Assert.Equal("单据款式明细不存在!", Progress("G-O2").GetString("WorkInfo"));
            Assert.Equal("恒远用户编号未设置,请检查配置文件!", Progress("G-O3").GetString("WorkInfo"));
            // Failed orders are rolled back: only O1's note and its own lines remain.
            var sell = Assert.Single(Db.Rows("SELECT * FROM u_sell"));
            Assert.Equal(Staged("LZJ_GY_Sell", "O1").GetString("sellid"), sell.GetString("code"));
            Assert.Empty(Db.Rows("SELECT * FROM u_sellstyle WHERE code<>@id", new { id = sell.GetString("id") }));
            Assert.Equal(("0", "0"), (Staged("LZJ_GY_Sell", "O2").GetString("issell"), Staged("LZJ_GY_Sell", "O3").GetString("issell")));
        }

        [Fact]
        public void Post_fee_counts_only_when_Post_feeCheck_is_set_and_a_missing_setting_fails_the_order()
        {
            // With Post_feeCheck=0 the postage is left out.
            Order("LZJ_GY_Sell", "O1", "W1");
            Db.Run("BLGySell.GYSellSource", "ProgressID=p1", "Post_feeCheck=0", "SellSureDate=0");
            // spsums is 180 + 40 = 220, and C1's s_price is 180 / 2 = 90.
            Assert.Equal(220m, Db.Row("SELECT spsums FROM u_sell").GetDecimal("spsums"));
            Assert.Equal(90m, Db.Row("SELECT s_price FROM u_sellsub WHERE clothing_id='C1'").GetDecimal("s_price"));

            Order("LZJ_GY_Sell", "O2", "W1");
            // A run without any Post_feeCheck, under a new ProgressID, fails O2 and resets it to
            // 0.
            var (res, _) = Db.Run("BLGySell.GYSellSource", "ProgressID=p2", "SellSureDate=0");
            Assert.Equal(1, res.RecordCount);
            Assert.StartsWith("生成出错:", Progress("G-O2").GetString("WorkInfo"));
            Assert.Equal("0", Staged("LZJ_GY_Sell", "O2").GetString("issell"));
        }
    }
}
