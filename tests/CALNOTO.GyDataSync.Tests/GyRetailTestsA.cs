/*
 * Runs the five store-side variants of GYRetailSource (ATA, BB, CYMELIN, HR and LD) against one
 * shared fixture. Every staged order belongs to the receiving store SHOP. It is shipped from the
 * central warehouse W1, from the same-area store W2, from the other-area store W4 or from the vip
 * warehouse W3, and it points at a sale note, a transfer, or both. Order stages the order row, and
 * Doc and ShopLines stage the source document and the shop's own lines. After each run, AssertRun
 * checks the counts and log rows, AssertDoc checks the created document with its 2 style and 3
 * item lines, and State checks the order's isretail/retailid pair. The tests tell the variants
 * apart by whether they pick an order at all and which source document they take for each
 * warehouse.
 */
using System;
using Cloud.Public;
using Xunit;

namespace CALNOTO.GyDataSync.Tests
{
    /// <summary>BLGyRetail_ATA, _BB, _CYMELIN, _HR, _LD .GYRetailSource: delivered orders become sales documents at the receiving store.</summary>
    public class GyRetailTestsA
    {
        /// <summary>
        /// One fixed day for all staged dates, also used as the centre of the price validity range.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 12, 1);

        public GyRetailTestsA()
        {
            // Empties every staged and target table any variant touches, so each test sees only
            // its own rows.
            Db.Clear("BRILARO_GY_Sell", "LZJ_GY_Sell", "LZJ_GY_SellSub", "LZJ_GY_SellSubUnique", "BRILARO_GY_SellSubUnique", "b_depot", "b_clothing", "b_style",
                "c_oefficientyear", "s_followpricestyc", "u_sell", "u_sellstyle", "u_sellsub", "u_msell", "u_msellstyle", "u_msellsub",
                "u_move", "u_movestyle", "u_movesub", "u_retail", "u_retailstyle", "u_retailsub");
            // W1 central warehouse, W3 the 唯品 warehouse, W2 a store of the receiving store's area (P1), W4 a store of another area
            Db.Add("b_depot",
                new { id = "D1", depotid = "W1", ec_depotid = "W1", d_type = 1, parentid = "P1" },
                new { id = "D3", depotid = "W3", ec_depotid = "W3", d_type = 1, parentid = "P1", st_bank_account = "vip" },
                new { id = "D2", depotid = "W2", ec_depotid = "W2", d_type = 3, parentid = "P1" },
                new { id = "D4", depotid = "W4", ec_depotid = "W4", d_type = 3, parentid = "P2" },
                new { id = "D9", depotid = "SHOP", ec_depotid = "SHOP", d_type = 3, parentid = "P1", s_name = "门店" });
            // C1 and C2 share style ST1 and colour RED, while C3 is ST2 and BLU. Their clothingid
            // values are what ShopLines' sku_code and the unique codes match on.
            Db.Add("b_clothing",
                new { id = "C1", style_id = "ST1", color_id = "RED", clothingid = "SKU1", x_price = 20 },
                new { id = "C2", style_id = "ST1", color_id = "RED", clothingid = "SKU2", x_price = 20 },
                new { id = "C3", style_id = "ST2", color_id = "BLU", clothingid = "SKU3", x_price = 30 });
            // ST1 is of year 2026 and ST2 of 2025, so a 2026 cost coefficient reaches only ST1
            // items.
            Db.Add("b_style", new { id = "ST1", st_year = "2026", j_cost = 5, j_price = 8, x_price = 20 }, new { id = "ST2", st_year = "2025", j_cost = 6, j_price = 9, x_price = 30 });
        }

        /// <summary>A staged order of the receiving store SHOP, shipped from the warehouse.</summary>
        private static void Order(string table, string key, string warehouse, string sellid = null, string moveid = null, string code = null, int isretail = 0) =>
            Db.Add(table, new { order_key = key, code = code ?? "G-" + key, shop_code = "SHOP", warehouse_code = warehouse, issell = sellid == null ? 0 : 1,
                ismove = moveid == null ? 0 : 1, isretail, sellid, moveid, crdate = Day });

        /// <summary>
        /// j_price is always cost + 3 and s_price equals x_price at discount 1, so a style line
        /// sums to nums × price.
        /// </summary>
        private static object Style(string id, string code, string style, int nums, decimal cost, decimal price, string boxid) =>
            new { id, code, boxid, style_id = style, nums, j_cost = cost, j_price = cost + 3, x_price = price, discount = 1, s_price = price };

        /// <summary>
        /// Each item line is a single piece at its style's price.
        /// </summary>
        private static object Sub(string id, string code, string clothing, decimal cost, decimal price) =>
            new { id, code, clothing_id = clothing, nums = 1, j_cost = cost, j_price = cost + 3, x_price = price, discount = 1, s_price = price };

        /// <summary>A source document (u_sell, u_msell or u_move) with two style lines and three item lines: 3 pieces, 70 in all.</summary>
        private static void Doc(string table, string code, int getSure = 1, bool lines = true)
        {
            // The header id is "U-" plus the document code, and the line rows point to it through
            // code.
            string id = "U-" + code;
            // depot_id D9 is the receiving store SHOP.
            Db.Add(table, new { id, code, selltype = "管易", salestype = "网店", depot_id = "D9", set_date = Day, comment = "c", cr_user = "u1", cr_name = "User", cr_date = Day, get_sure = getSure });
            // lines: false leaves a header only, either for HR, whose lines come from ShopLines,
            // or to trigger the missing-lines failure.
            if (!lines) return;
            // table + "style" yields u_sellstyle, u_msellstyle or u_movestyle: 2 of ST1 at 20 and
            // 1 of ST2 at 30, which is 70.
            Db.Add(table + "style", Style(id + "-s1", id, "ST1", 2, 5, 20, "7"), Style(id + "-s2", id, "ST2", 1, 6, 30, "8"));
            // Item lines at 20 + 20 + 30: 3 pieces, 70.
            Db.Add(table + "sub", Sub(id + "-1", id, "C1", 5, 20), Sub(id + "-2", id, "C2", 5, 20), Sub(id + "-3", id, "C3", 6, 30));
        }

        /// <summary>The online shop's own item lines of an order (read by HR and LD): 3 pieces, 63 after discount plus 7 post fee.</summary>
        private static void ShopLines(string key) =>
            Db.Add("LZJ_GY_SellSub",
                new { order_key = key, item_code = "I1", sku_code = "SKU1", qty = 1, amount_after = 18, post_fee = 2, memo = "m" },
                new { order_key = key, item_code = "I1", sku_code = "SKU2", qty = 1, amount_after = 18, post_fee = 2, memo = "m" },
                new { order_key = key, item_code = "I2", sku_code = "SKU3", qty = 1, amount_after = 27, post_fee = 3, memo = "m" });

        /// <summary>
        /// Each variant keeps the source document's code in its own column, so the header is looked
        /// up by a given column.
        /// </summary>
        private static DbObject Retail(string col, string value) => Db.Row("SELECT * FROM u_retail WHERE " + col + "=@value", new { value });

        private static int Count(string table, string col, string value) => Db.Rows("SELECT * FROM " + table + " WHERE " + col + "=@value", new { value }).Count;

        /// <summary>
        /// Returns "isretail/retailid": "1/&lt;code&gt;" after success, "0/" when untouched or
        /// reset, "-2/" for a marked vip order.
        /// </summary>
        private static string State(string table, string key)
        {
            var o = Db.Row("SELECT * FROM " + table + " WHERE order_key=@key", new { key });
            return o.GetString("isretail") + "/" + o.GetString("retailid");
        }

        /// <summary>
        /// all is the number of orders picked and failed the number that failed. For example, all 4
        /// and failed 1 must give a text of 4 fetched, 3 succeeded and 1 failed.
        /// </summary>
        private static void AssertRun(Cloud.Public.Entity.CloudDataEntity res, int all, int failed)
        {
            Assert.True(res.Success);
            Assert.Equal(failed, res.RecordCount);
            Assert.Equal("处理完成,本次共获取" + all + ",成功" + (all - failed) + ",失败" + failed, res.Value);
            // One progress row per picked order plus three more per run.
            Assert.Equal(all + 3, Db.Rows("SELECT * FROM lzj_GY_WorkProgress WHERE ProgressID='p1'").Count);
            Assert.Equal(2, Db.Rows("SELECT * FROM lzj_GY_InterfaceLog").Count);
        }

        /// <summary>The document made from a source document: its two style lines, three item lines and totals; returns its header.</summary>
        private static DbObject AssertDoc(string codeCol, string code, string styleKey, string numsCol = "znums", string sumCol = "spsums")
        {
            // codeCol names the variant's source-code column.
            var retail = Retail(codeCol, code);
            string id = retail.GetString("id");
            // styleKey is the column linking style lines to the header (parent_id, code, main_id
            // or retail_id), while item lines always link through code.
            Assert.Equal((2, 3), (Count("u_retailstyle", styleKey, id), Count("u_retailsub", "code", id)));
            // numsCol and sumCol are overridden where a variant stores the totals under other
            // names, for example qtysum and amtsum in HR.
            Assert.Equal((3m, 70m), (retail.GetDecimal(numsCol), retail.GetDecimal(sumCol)));
            return retail;
        }

        /// <summary>An order with an empty code fails the parameter check, is counted and left at isretail 0.</summary>
        private static void AssertEmptyCodeFailed(string table, string key)
        {
            // "0/" means isretail was reset to 0 and no document id was written.
            Assert.Equal("0/", State(table, key));
            Assert.Contains(Db.Rows("SELECT * FROM lzj_GY_WorkProgress WHERE NowStatus=-1"), p => p.GetString("WorkInfo") == "生成出错:管易单据gy_code不能为空!");
        }

        [Fact]
        public void Ata_sale_and_transfer_notes_become_sales_vip_orders_are_marked()
        {
            Order("BRILARO_GY_Sell", "O1", "W1", sellid: "S1");
            Order("BRILARO_GY_Sell", "O2", "W2", moveid: "M1");
            // W3's depot has st_bank_account "vip", so the order is marked -2 instead of becoming
            // a document.
            Order("BRILARO_GY_Sell", "O3", "W3", sellid: "S3");
            Order("BRILARO_GY_Sell", "O4", "W1", sellid: "S4", code: "");
            Doc("u_sell", "S1");
            // ATA takes a store-shipped order's transfer from u_msell.
            Doc("u_msell", "M1");
            var (res, printed) = Db.Run("BLGyRetail_ATA.GYRetailSource", "ProgressID=p1");

            // O1 to O4 are all picked, and only O4 fails.
            AssertRun(res, 4, 1);
            var sale = AssertDoc("salesorder", "S1", "parent_id");
            Assert.Equal(70m, sale.GetDecimal("rpsums"));
            // ATA writes the document's form_no into retailid.
            Assert.Equal("1/" + sale.GetString("form_no"), State("BRILARO_GY_Sell", "O1"));
            var move = AssertDoc("salesorder", "M1", "parent_id");
            Assert.Equal("1/" + move.GetString("form_no"), State("BRILARO_GY_Sell", "O2"));
            Assert.Equal("-2/", State("BRILARO_GY_Sell", "O3"));
            AssertEmptyCodeFailed("BRILARO_GY_Sell", "O4");
            Assert.Contains("ChkSureRetail(登帐, " + sale.GetString("id") + ", 2026-12-01, 管易正常销售单自动登帐)", printed);
            Assert.Contains("ChkSureRetail(登帐, " + move.GetString("id") + ", 2026-12-01, 管易调拨销售单自动登帐)", printed);
            // OpJson records where the order was shipped from and what was generated for it.
            Assert.Equal("发货机构：店铺发货，生成：同区调拨", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE GYOrder='G-O2'").GetString("OpJson"));
        }

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public void Ata_P1022011_sets_cost_by_coefficient_and_the_fixed_store_price(string p1022011)
        {
            Order("BRILARO_GY_Sell", "O1", "W1", sellid: "S1");
            Doc("u_sell", "S1");
            // The 2026 coefficient 0.5 matches ST1's st_year only.
            Db.Add("c_oefficientyear", new { year = "2026", states = 1, costxs = 0.5 });
            // Fixed store price 15 for D9, ST1 and RED, valid from ten years before Day to ten
            // years after it.
            Db.Add("s_followpricestyc", new { depot_id = "D9", style_id = "ST1", color_id = "RED", d_type = 4, begdate = Day.AddYears(-10), enddate = Day.AddYears(10), s_price = 15 });
            Db.Run("BLGyRetail_ATA.GYRetailSource", "ProgressID=p1", "P1022011=" + p1022011);

            var c1 = Db.Row("SELECT * FROM u_retailsub WHERE clothing_id='C1'");
            var c3 = Db.Row("SELECT * FROM u_retailsub WHERE clothing_id='C3'");
            bool on = p1022011 == "1";
            // With the parameter on, C1's cost is 5 × 0.5 = 2.5 and its retail price 15. With it
            // off, both stay empty.
            Assert.Equal(on ? "2.5000/15.0000" : "/", c1.GetString("costprice") + "/" + c1.GetString("retailprice"));
            // C3 (ST2, year 2025, BLU) matches neither the coefficient nor the price row, so it
            // stays empty either way.
            Assert.Equal("/", c3.GetString("costprice") + "/" + c3.GetString("retailprice"));
        }

        [Fact]
        public void Bb_every_order_but_vip_becomes_a_sale_from_its_note_or_transfer_written_positionally_with_labels()
        {
            Order("BRILARO_GY_Sell", "O1", "W1", sellid: "S1");
            // O2 carries both a sellid and a moveid, but only S2 is staged and a document from S2
            // is expected.
            Order("BRILARO_GY_Sell", "O2", "W2", sellid: "S2", moveid: "M2");
            Order("BRILARO_GY_Sell", "O3", "W3", sellid: "S3");
            Order("BRILARO_GY_Sell", "O4", "W1", sellid: "S4", code: "");
            // A transfer-only order, turned into a sale from u_msell M5.
            Order("BRILARO_GY_Sell", "O5", "W2", moveid: "M5");
            Doc("u_sell", "S1");
            Doc("u_sell", "S2");
            Doc("u_msell", "M5");
            Db.Add("LZJ_GY_SellSubUnique", new { order_key = "O1", sku_code = "SKU1", unique_code = "TM1", qty = 1 });
            var (res, printed) = Db.Run("BLGyRetail_BB.GYRetailSource", "ProgressID=p1");

            AssertRun(res, 5, 1);
            Assert.Equal("1/" + AssertDoc("u_sell_code", "M5", "code").GetString("code"), State("BRILARO_GY_Sell", "O5"));
            var sale = AssertDoc("u_sell_code", "S1", "code");
            // BB writes d_type 4 and state 0 on the header.
            Assert.Equal((4, 0, 70m), (sale.GetInt32("d_type"), sale.GetInt32("state"), sale.GetDecimal("rpsums")));
            Assert.Equal("1/" + sale.GetString("code"), State("BRILARO_GY_Sell", "O1"));
            var styleId = Db.Row("SELECT * FROM u_retailstyle WHERE code=@id AND style_id='ST1'", new { id = sale.GetString("id") }).GetString("id");
            // Both ST1 items, C1 and C2, hang under the ST1 style line through style_code.
            Assert.Equal(2, Count("u_retailsub", "style_code", styleId));
            Assert.StartsWith("1/", State("BRILARO_GY_Sell", "O2"));
            AssertDoc("u_sell_code", "S2", "code");
            Assert.Equal("-2/", State("BRILARO_GY_Sell", "O3"));
            AssertEmptyCodeFailed("BRILARO_GY_Sell", "O4");
            var label = Db.Row("SELECT * FROM tm_formlist");
            // The label ties unique code TM1 to C1, with the note's cr_name as operator.
            Assert.Equal(("2001001", sale.GetString("id"), "TM1", "C1", "User"),
                (label.GetString("labelsourcestyle"), label.GetString("sourceid"), label.GetString("tmid"), label.GetString("clothing_id"), label.GetString("operator")));
            Assert.Contains("ChkSureRetail(登帐, " + sale.GetString("id"), printed);
        }

        [Fact]
        public void Cymelin_central_warehouse_orders_become_sales_store_shipped_ones_are_not_picked()
        {
            Order("LZJ_GY_Sell", "O1", "W1", sellid: "S1");
            // A store-shipped order is not picked, so AssertRun counts only 3 of the 4 orders.
            Order("LZJ_GY_Sell", "O2", "W2", moveid: "M2");
            Order("LZJ_GY_Sell", "O3", "W3", sellid: "S3");
            Order("LZJ_GY_Sell", "O4", "W1", sellid: "S4", code: "");
            Doc("u_sell", "S1");
            Db.Add("LZJ_GY_SellSubUnique", new { order_key = "O1", sku_code = "SKU1", unique_code = "TM1", qty = 1 });
            var (res, printed) = Db.Run("BLGyRetail_CYMELIN.GYRetailSource", "ProgressID=p1");

            AssertRun(res, 3, 1);
            // CYMELIN links style lines by main_id and keeps the 70 in pfsums.
            var sale = AssertDoc("u_sell_id", "S1", "main_id", sumCol: "pfsums");
            Assert.Equal(70m, sale.GetDecimal("sjsums"));
            Assert.Equal("1/" + sale.GetString("orderid"), State("LZJ_GY_Sell", "O1"));
            // "0/" shows O2 was never touched.
            Assert.Equal("0/", State("LZJ_GY_Sell", "O2"));
            Assert.Equal("-2/", State("LZJ_GY_Sell", "O3"));
            AssertEmptyCodeFailed("LZJ_GY_Sell", "O4");
            var label = Db.Row("SELECT * FROM tm_formlist");
            Assert.Equal(("2001001", sale.GetString("id"), "TM1", "C1", "User"),
                (label.GetString("firid"), label.GetString("f_id"), label.GetString("tm_id"), label.GetString("clothing_id"), label.GetString("sqlname")));
            Assert.Contains("ChkSureRetail(登帐, " + sale.GetString("id"), printed);
        }

        [Fact]
        public void Hr_sales_take_the_online_shops_lines_under_the_sale_or_transfer_note()
        {
            Order("LZJ_GY_Sell", "O1", "W1", sellid: "S1");
            Order("LZJ_GY_Sell", "O2", "W2", moveid: "M2");
            Order("LZJ_GY_Sell", "O3", "W3", sellid: "S3");
            Order("LZJ_GY_Sell", "O4", "W1", sellid: "S4", code: "");
            // The notes have no lines of their own; HR builds the lines from ShopLines.
            Doc("u_sell", "S1", lines: false);
            Doc("u_msell", "M2", lines: false);
            ShopLines("O1");
            ShopLines("O2");
            // HR reads unique codes from BRILARO_GY_SellSubUnique even though its orders are in
            // LZJ_GY_Sell.
            Db.Add("BRILARO_GY_SellSubUnique", new { order_key = "O1", sku_code = "SKU1", unique_code = "TM1", qty = 1 });
            var (res, printed) = Db.Run("BLGyRetail_HR.GYRetailSource", "ProgressID=p1", "Post_feeCheck=1");

            AssertRun(res, 4, 1);
            var sale = AssertDoc("u_sell_code", "S1", "code", "qtysum", "amtsum");
            // skuamt is 63 after discount plus 7 post fee, which is 70.
            Assert.Equal((15, 16m, 70m), (sale.GetInt32("d_type"), sale.GetDecimal("t_amtsum"), sale.GetDecimal("skuamt")));
            Assert.Equal("1/" + sale.GetString("code"), State("LZJ_GY_Sell", "O1"));
            var move = AssertDoc("u_sell_code", "M2", "code", "qtysum", "amtsum");
            Assert.Equal("1/" + move.GetString("code"), State("LZJ_GY_Sell", "O2"));
            Assert.Equal("-2/", State("LZJ_GY_Sell", "O3"));
            AssertEmptyCodeFailed("LZJ_GY_Sell", "O4");
            var label = Db.Row("SELECT * FROM tm_formlist");
            Assert.Equal((sale.GetString("id"), "TM1", "C1"), (label.GetString("sourceid"), label.GetString("tmid"), label.GetString("clothing_id")));
            // HR passes "book" as the posting mode, while the other variants pass a different mode
            // text.
            Assert.Contains("ChkSureRetail(book, " + sale.GetString("id") + ", 2026-12-01, 管易正常销售单自动登帐)", printed);
            Assert.Contains("ChkSureRetail(book, " + move.GetString("id") + ", 2026-12-01, 管易调拨销售单自动登帐)", printed);
        }

        [Theory]
        [InlineData("0", 18, 0.9)]
        [InlineData("1", 20, 1)]
        public void Hr_Post_feeCheck_adds_the_post_fee_to_the_price(string check, decimal price, decimal discount)
        {
            Order("LZJ_GY_Sell", "O1", "W1", sellid: "S1");
            Doc("u_sell", "S1", lines: false);
            ShopLines("O1");
            Db.Run("BLGyRetail_HR.GYRetailSource", "ProgressID=p1", "Post_feeCheck=" + check);

            var sub = Db.Row("SELECT * FROM u_retailsub WHERE clothing_id='C1'");
            // With the check on, 18 + 2 post fee = 20 at discount 1. With it off, the price stays
            // 18 and the discount is 18 / x_price 20 = 0.9.
            Assert.Equal((price, discount, price), (sub.GetDecimal("s_price"), sub.GetDecimal("discount"), sub.GetDecimal("all_price")));
            // The ST1 style line takes the same price as its items.
            Assert.Equal(price, Db.Row("SELECT * FROM u_retailstyle WHERE style_id='ST1'").GetDecimal("s_price"));
        }

        [Fact]
        public void Ld_store_shipments_take_the_transfer_of_the_same_area_or_the_note_of_another()
        {
            Order("LZJ_GY_Sell", "O1", "W1", sellid: "S1");
            // W2 is in the receiving store's area P1, so LD takes its transfer from u_move.
            Order("LZJ_GY_Sell", "O2", "W2", moveid: "M2");
            // W4 is in area P2, so LD takes the transfer from u_msell.
            Order("LZJ_GY_Sell", "O5", "W4", moveid: "M5");
            Order("LZJ_GY_Sell", "O3", "W3", sellid: "S3");
            Order("LZJ_GY_Sell", "O4", "W1", sellid: "S4", code: "");
            Doc("u_sell", "S1");
            Doc("u_move", "M2");
            Doc("u_msell", "M5");
            // Post_feeCheck must be passed, or every order fails, as the next test shows.
            var (res, printed) = Db.Run("BLGyRetail_LD.GYRetailSource", "ProgressID=p1", "Post_feeCheck=0");

            AssertRun(res, 5, 1);
            var sale = AssertDoc("source_code", "S1", "retail_id");
            // LD writes d_type 9 and keeps the total 70 in s_price.
            Assert.Equal((9, 70m), (sale.GetInt32("d_type"), sale.GetDecimal("s_price")));
            Assert.Equal("1/" + sale.GetString("formid"), State("LZJ_GY_Sell", "O1"));
            var move = AssertDoc("source_code", "M2", "retail_id");
            Assert.Equal("1/" + move.GetString("formid"), State("LZJ_GY_Sell", "O2"));
            var msell = AssertDoc("source_code", "M5", "retail_id");
            Assert.Equal("1/" + msell.GetString("formid"), State("LZJ_GY_Sell", "O5"));
            Assert.Equal("-2/", State("LZJ_GY_Sell", "O3"));
            AssertEmptyCodeFailed("LZJ_GY_Sell", "O4");
            Assert.Contains("ChkSureRetail(登帐, " + sale.GetString("id") + ", 2026-12-01, 管易正常销售单自动登帐)", printed);
            // The posting text differs between same-area and cross-area transfers.
            Assert.Contains("ChkSureRetail(登帐, " + move.GetString("id") + ", 2026-12-01, 管易同区调拨销售单自动登帐)", printed);
            Assert.Contains("ChkSureRetail(登帐, " + msell.GetString("id") + ", 2026-12-01, 管易跨区调拨销售单自动登帐)", printed);
        }

        [Fact]
        public void Ld_without_Post_feeCheck_every_order_fails_and_is_reset()
        {
            Order("LZJ_GY_Sell", "O1", "W1", sellid: "S1");
            Order("LZJ_GY_Sell", "O3", "W3", sellid: "S3");
            Doc("u_sell", "S1");
            // No Post_feeCheck parameter is given.
            var (res, _) = Db.Run("BLGyRetail_LD.GYRetailSource", "ProgressID=p1");

            // Both picked orders fail, the vip order included.
            AssertRun(res, 2, 2);
            Assert.Empty(Db.Rows("SELECT * FROM u_retail"));
            Assert.Equal(("0/", "0/"), (State("LZJ_GY_Sell", "O1"), State("LZJ_GY_Sell", "O3")));
        }

        [Fact]
        public void Unconfirmed_note_and_note_without_lines_fail_roll_the_sale_back_and_reset_the_order()
        {
            Order("BRILARO_GY_Sell", "O1", "W1", sellid: "S1");
            Order("BRILARO_GY_Sell", "O2", "W1", sellid: "S2");
            // S1 is unconfirmed and S2 has a header but no lines; each fails with its own message.
            Doc("u_sell", "S1", getSure: 0);
            Doc("u_sell", "S2", lines: false);
            var (res, _) = Db.Run("BLGyRetail_ATA.GYRetailSource", "ProgressID=p1");

            AssertRun(res, 2, 2);
            // No header remains for either order, so nothing written before a failure is kept.
            Assert.Empty(Db.Rows("SELECT * FROM u_retail"));
            Assert.Equal(("0/", "0/"), (State("BRILARO_GY_Sell", "O1"), State("BRILARO_GY_Sell", "O2")));
            Assert.Equal("单据不存在!", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE GYOrder='G-O1'").GetString("WorkInfo"));
            Assert.Equal("单据款式明细不存在!", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE GYOrder='G-O2'").GetString("WorkInfo"));
        }

        [Fact]
        public void Locked_orders_and_orders_without_note_are_not_picked()
        {
            Order("LZJ_GY_Sell", "O1", "W1", sellid: "S1", isretail: 10);
            // With neither sellid nor moveid, issell and ismove are 0 and the order is not picked.
            Order("LZJ_GY_Sell", "O2", "W1");
            Doc("u_sell", "S1");
            var (res, _) = Db.Run("BLGyRetail_HR.GYRetailSource", "ProgressID=p1", "Post_feeCheck=0");

            Assert.Equal("处理结束：未检测到任何有效数据", res.Value);
            Assert.Empty(Db.Rows("SELECT * FROM u_retail"));
            // The locked order keeps 10 and the other stays at 0.
            Assert.Equal(("10/", "0/"), (State("LZJ_GY_Sell", "O1"), State("LZJ_GY_Sell", "O2")));
        }
    }
}
