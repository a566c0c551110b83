/*
 * Runs the four retail-sync jobs (LORMEDEX, MIRARA, MM and SM) through their GYRetailSource entry
 * and checks what each leaves behind: sales headers and lines, the isretail and retailid values on
 * staged orders, progress rows and the printed ChkSureRetail calls. The constructor seeds the
 * depots, styles, items and one user that every test relies on. Order, Note and ShopOrder stage
 * orders and their delivery notes or transfers, and Document, Staged and Progress read the results
 * back. The larger tests stage one success per branch, a VIP order and an order with an empty
 * code, then assert the result message's fetched, success and failure counts.
 */
using System;
using Cloud.Public;
using Xunit;

namespace CALNOTO.GyDataSync.Tests
{
    /// <summary>GYRetailSource of LORMEDEX, MIRARA, MM and SM: delivered orders become sales documents at the receiving store.</summary>
    public class GyRetailTestsB
    {
        /// <summary>
        /// A fixed day, so the posting date printed in ChkSureRetail lines can be matched as a
        /// yyyy-MM-dd string.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 12, 1);

        /// <summary>
        /// xUnit creates a new instance for every test, so this setup runs ahead of each one; the
        /// exact row counts the tests assert depend on starting from it.
        /// </summary>
        public GyRetailTestsB()
        {
            Db.Clear("LZJ_GY_Sell", "LZJ_GY_SellSub", "LZJ_GY_SellSubUnique", "BRILARO_GY_SellSubUnique", "b_depot", "b_clothing", "b_style", "plat_user",
                "u_sell", "u_sellstyle", "u_sellsub", "u_msell", "u_msellstyle", "u_msellsub", "u_retail", "u_retailstyle", "u_retailsub");
            // Roles come from d_type and st_bank_account. W1 (D1) and WV (DV) are type 1, the
            // store S2 (D2) is type 2, and the shops SH (DS) and SV (DW) are type 6. WV and SV
            // carry an account, and the tests expect orders shipped from WV (LORMEDEX, SM) or sent
            // to SV (MIRARA) to be flagged -2 instead of becoming sales. All depots here share
            // parent P1.
            Db.Add("b_depot",
                new { id = "D1", depotid = "W1", d_type = 1, s_name = "总仓", parentid = "P1" },
                new { id = "DV", depotid = "WV", d_type = 1, s_name = "唯品仓", parentid = "P1", st_bank_account = "A1" },
                new { id = "D2", depotid = "S2", d_type = 2, s_name = "门店", parentid = "P1" },
                new { id = "DS", depotid = "SH", d_type = 6, s_name = "网店", parentid = "P1" },
                new { id = "DW", depotid = "SV", d_type = 6, s_name = "唯品店", parentid = "P1", st_bank_account = "A2" });
            // Style costs feed the MM j_cost check: ST1 costs 5 and ST2 costs 6, so one SKU1, one
            // SKU2 and two SKU3 give 5 + 5 + 2 x 6 = 22.
            Db.Add("b_style", new { id = "ST1", j_cost = 5, j_price = 8, x_price = 100 }, new { id = "ST2", j_cost = 6, j_price = 9, x_price = 100 });
            // C1 also carries the old code OLD1, which is the sku the SM unique-code row uses to
            // reach C1. SKU1 to SKU3 are the codes that MM shop order lines use.
            Db.Add("b_clothing",
                new { id = "C1", style_id = "ST1", clothingid = "SKU1", oldclothing = "OLD1", x_price = 100 },
                new { id = "C2", style_id = "ST1", clothingid = "SKU2", x_price = 100 },
                new { id = "C3", style_id = "ST2", clothingid = "SKU3", x_price = 100 });
            Db.Add("plat_user", new { userid = "u1", username = "User" });
        }

        /// <summary>A staged order shipped from a depot to shop SH (or another shop) by a delivery note and/or a transfer.</summary>
        private static void Order(string key, string warehouse, string sellid = null, string moveid = null, string shop = "SH", string code = null, int isretail = 0) =>
            Db.Add("LZJ_GY_Sell", new { order_key = key, code = code ?? "G-" + key, warehouse_code = warehouse, shop_code = shop, platform_code = "P@@VIP", issell = sellid == null ? 0 : 1, ismove = moveid == null ? 0 : 1, isretail, sellid, moveid, crdate = Day });

        /// <summary>A delivery note (u_sell) or transfer (u_msell) with two style lines and three item lines: 3 pieces worth 70.</summary>
        private static void Note(string table, string code, string depot, int getSure = 1, bool lines = true)
        {
            // The header id is "H-" plus the note code, and every style and item line stores that
            // id in its code column, so note S1 yields H-S1 with lines H-S1-s1, H-S1-1 and so on.
            string id = "H-" + code;
            // get_sure defaults to 1. The unconfirmed-note test passes 0 and expects the job to
            // report the note as not existing.
            Db.Add(table, new { id, code, selltype = "管易", salestype = "网店", depot_id = depot, set_date = Day, comment = "c", cr_user = "u1", cr_name = "User", cr_date = Day, get_sure = getSure });
            // With lines false only the header is written, which the jobs report as missing style
            // detail.
            if (!lines) return;
            // Style lines are 2 x ST1 at 20 and 1 x ST2 at 30, which gives 3 pieces and 70: the
            // totals every retail header is checked against.
            Db.Add(table + "style",
                new { id = id + "-s1", code = id, boxid = "7", style_id = "ST1", nums = 2, j_cost = 5, j_price = 8, x_price = 20, discount = 1, s_price = 20 },
                new { id = id + "-s2", code = id, boxid = "8", style_id = "ST2", nums = 1, j_cost = 6, j_price = 9, x_price = 30, discount = 1, s_price = 30 });
            // Item lines hold the same goods per piece (C1 and C2 at 20, C3 at 30), again 70, so
            // the style and item totals agree.
            Db.Add(table + "sub",
                new { id = id + "-1", code = id, clothing_id = "C1", nums = 1, j_cost = 5, j_price = 8, x_price = 20, discount = 1, s_price = 20 },
                new { id = id + "-2", code = id, clothing_id = "C2", nums = 1, j_cost = 5, j_price = 8, x_price = 20, discount = 1, s_price = 20 },
                new { id = id + "-3", code = id, clothing_id = "C3", nums = 1, j_cost = 6, j_price = 9, x_price = 30, discount = 1, s_price = 30 });
        }

        /// <summary>An order of shop SH that needs no delivery note (MM): its lines are (sku, qty, amount, post fee).</summary>
        private static void ShopOrder(string key, DateTime delivered, int isretail, params (string sku, int qty, decimal amount, decimal fee)[] lines)
        {
            // issell -2 marks an order that needs no note. zhx_user u1 matches the seeded
            // plat_user, which supplies the user name on labels. platform_code is unique per
            // order.
            Db.Add("LZJ_GY_Sell", new { order_key = key, code = "G-" + key, warehouse_code = "W1", shop_code = "SH", shop_name = "网店A", platform_code = "P-" + key, zhx_user = "u1", delivery_date = delivered, issell = -2, isretail, crdate = Day });
            // Each tuple becomes one LZJ_GY_SellSub row. amount_after is the line total, and
            // post_fee is added to it only when Post_feeCheck is 1, as the theory test shows (90
            // becomes 100).
            foreach (var l in lines)
                Db.Add("LZJ_GY_SellSub", new { order_key = key, item_code = "I", sku_code = l.sku, qty = l.qty, amount_after = l.amount, post_fee = l.fee, memo = "m" });
        }

        /// <summary>The header whose column source holds the note code, with its style and item line counts checked.</summary>
        private static DbObject Document(string source, string code, string idColumn, string styleKey, int styles, int items)
        {
            // The column holding the note code differs by job (sales_id, c_order_code, inputno or
            // originalorderinfo_code), so it is interpolated while the code value stays a
            // parameter.
            var header = Db.Row($"SELECT * FROM u_retail WHERE {source}=@code", new { code });
            // The header's key column also differs by job (u_retail_id, id or retailid); its lines
            // point back to that key.
            string id = header.GetString(idColumn);
            // Style lines link to the header through a job-specific column, but item lines always
            // link through code, which is why only the style key is a parameter.
            Assert.Equal(styles, Db.Rows($"SELECT * FROM u_retailstyle WHERE {styleKey}=@id", new { id }).Count);
            Assert.Equal(items, Db.Rows("SELECT * FROM u_retailsub WHERE code=@id", new { id }).Count);
            return header;
        }

        private static DbObject Staged(string key) => Db.Row("SELECT * FROM LZJ_GY_Sell WHERE order_key=@key", new { key });

        /// <summary>
        /// Progress rows are keyed by the order's code (G- plus the key by default), not by
        /// order_key.
        /// </summary>
        private static DbObject Progress(string gyOrder) => Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE GYOrder=@gyOrder", new { gyOrder });

        /// <summary>Warehouse-shipped (O1), store-shipped (O2), VIP-warehouse (O3) orders and one without gy code (O4).</summary>
        private static void StageDepotBranches()
        {
            // O1 ships from warehouse W1 with the confirmed delivery note S1 at D1.
            Order("O1", "W1", sellid: "S1"); Note("u_sell", "S1", "D1");
            // O2 ships from store S2 by transfer M1, so its progress row is expected to carry the
            // store-shipping text.
            Order("O2", "S2", moveid: "M1"); Note("u_msell", "M1", "D2");
            // O3 has a sellid but no note. It ships from the VIP warehouse WV and is expected to
            // be flagged only.
            Order("O3", "WV", sellid: "S3");
            // O4 has a note but an empty code: the one failure. Its progress row is found by
            // NowStatus -1.
            Order("O4", "W1", sellid: "S4", code: ""); Note("u_sell", "S4", "D1");
        }

        [Fact]
        public void Lormedex_turns_warehouse_and_store_shipments_into_posted_sales_and_flags_vip_orders()
        {
            StageDepotBranches();
            // The printed text is where the ChkSureRetail calls are matched.
            var (res, printed) = Db.Run("BLGyRetail_LORMEDEX.GYRetailSource", "ProgressID=p1");

            Assert.True(res.Success);
            // In every test of this class that checks it, RecordCount equals the number of failed
            // orders; here that is O4.
            Assert.Equal(1, res.RecordCount);
            // Four fetched (O1 to O4). The three successes include O3's VIP flagging, and the one
            // failure is O4.
            Assert.Equal("处理完成,本次共获取4,成功3,失败1", res.Value);
            // Only O1 and O2 yield headers; O3 and O4 leave none.
            Assert.Equal(2, Db.Rows("SELECT * FROM u_retail").Count);
            var sale = Document("sales_id", "S1", "u_retail_id", "u_retail_id", 2, 3);
            var move = Document("sales_id", "M1", "u_retail_id", "u_retail_id", 2, 3);
            // Both figures come from Note's lines: 3 pieces and 70, in pfsums and in sjsums.
            Assert.Equal((3, 70m, 70m), (sale.GetInt32("znums"), sale.GetDecimal("pfsums"), sale.GetDecimal("sjsums")));
            Assert.Equal((3, 70m), (move.GetInt32("znums"), move.GetDecimal("sjsums")));
            // A success sets isretail to 1 and writes the new header's code into retailid.
            Assert.Equal(("1", sale.GetString("u_retail_code")), (Staged("O1").GetString("isretail"), Staged("O1").GetString("retailid")));
            Assert.Equal(("1", move.GetString("u_retail_code")), (Staged("O2").GetString("isretail"), Staged("O2").GetString("retailid")));
            // VIP-warehouse orders get -2. O4's failure resets it to 0.
            Assert.Equal("-2", Staged("O3").GetString("isretail"));
            Assert.Equal("0", Staged("O4").GetString("isretail"));
            // The last argument differs by source: one text for sales from delivery notes and
            // another for sales from transfers.
            Assert.Contains("ChkSureRetail(登帐, " + sale.GetString("u_retail_id") + ", 2026-12-01, 管易正常销售单自动登帐)", printed);
            Assert.Contains("ChkSureRetail(登帐, " + move.GetString("u_retail_id") + ", 2026-12-01, 管易调拨销售单自动登帐)", printed);
            Assert.Equal("发货机构：店铺发货，生成：同区调拨", Progress("G-O2").GetString("OpJson"));
            Assert.Equal("唯品会仓订单不生成销售单标记成功!", Progress("G-O3").GetString("WorkInfo"));
            Assert.StartsWith("生成出错:管易单据gy_code", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE NowStatus=-1").GetString("WorkInfo"));
            // Two interface-log rows are expected, the same number as generated sales.
            Assert.Equal(2, Db.Rows("SELECT * FROM lzj_GY_InterfaceLog").Count);
        }

        [Fact]
        public void Sm_turns_warehouse_and_store_shipments_into_posted_sales_with_labels_and_flags_vip_orders()
        {
            StageDepotBranches();
            // The unique code is stored under the old code OLD1, so the job must resolve it
            // through b_clothing.oldclothing to C1 for the label.
            Db.Add("BRILARO_GY_SellSubUnique", new { order_key = "O1", sku_code = "OLD1", unique_code = "TM1", qty = 1 });
            var (res, printed) = Db.Run("BLGyRetail_SM.GYRetailSource", "ProgressID=p1");

            Assert.Equal(1, res.RecordCount);
            Assert.Equal("处理完成,本次共获取4,成功3,失败1", res.Value);
            Assert.Equal(2, Db.Rows("SELECT * FROM u_retail").Count);
            // For SM, c_order_code holds the note code, id is the header key, and style lines
            // point back by retail_id.
            var sale = Document("c_order_code", "S1", "id", "retail_id", 2, 3);
            var move = Document("c_order_code", "M1", "id", "retail_id", 2, 3);
            // nums, total and after_amount all reflect the 3 pieces and 70.
            Assert.Equal((3, 70m, 70m), (sale.GetInt32("nums"), sale.GetDecimal("total"), sale.GetDecimal("after_amount")));
            Assert.Equal((3, 70m), (move.GetInt32("nums"), move.GetDecimal("total")));
            Assert.Equal(("1", sale.GetString("idcode")), (Staged("O1").GetString("isretail"), Staged("O1").GetString("retailid")));
            Assert.Equal(("1", move.GetString("idcode")), (Staged("O2").GetString("isretail"), Staged("O2").GetString("retailid")));
            Assert.Equal("-2", Staged("O3").GetString("isretail"));
            Assert.Equal("0", Staged("O4").GetString("isretail"));
            // One label row is expected: formid is the sale id, clothingid is C1, and user is the
            // plat_user name of cr_user u1.
            var label = Db.Row("SELECT * FROM tm_formlist");
            Assert.Equal((sale.GetString("id"), "TM1", "C1", "User"), (label.GetString("formid"), label.GetString("labelid"), label.GetString("clothingid"), label.GetString("user")));
            // SM posts with a different first argument than LORMEDEX; the comment texts match.
            Assert.Contains("ChkSureRetail(实体零售登帐, " + sale.GetString("id") + ", 2026-12-01, 管易正常销售单自动登帐)", printed);
            Assert.Contains("ChkSureRetail(实体零售登帐, " + move.GetString("id") + ", 2026-12-01, 管易调拨销售单自动登帐)", printed);
            Assert.Equal("发货机构：店铺发货，生成：同区调拨", Progress("G-O2").GetString("OpJson"));
            Assert.StartsWith("生成出错:管易单据gy_code", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE NowStatus=-1").GetString("WorkInfo"));
        }

        [Fact]
        public void Mirara_turns_every_non_vip_shop_order_into_a_posted_sale_from_its_delivery_note_or_transfer()
        {
            // O1 is the normal case. O2 goes to the VIP shop SV without a note and is only
            // flagged. O3 has an empty code. O4 is a store transfer.
            Order("O1", "W1", sellid: "S1"); Note("u_sell", "S1", "D1");
            Order("O2", "W1", sellid: "S2", shop: "SV");
            Order("O3", "W1", sellid: "S3", code: ""); Note("u_sell", "S3", "D1");
            Order("O4", "S2", moveid: "M4"); Note("u_msell", "M4", "D2");
            var (res, printed) = Db.Run("BLGyRetail_MIRARA.GYRetailSource", "ProgressID=p1");

            Assert.Equal(1, res.RecordCount);
            Assert.Equal("处理完成,本次共获取4,成功3,失败1", res.Value);
            // For MIRARA, inputno holds the note code and style lines link by d_id.
            var sale = Document("inputno", "S1", "id", "d_id", 2, 3);
            Assert.Equal((3, 70m, 70m), (sale.GetInt32("znums"), sale.GetDecimal("spsums"), sale.GetDecimal("jsums")));
            // warehouse_id is the note's depot D1, not the order's warehouse code W1.
            Assert.Equal("D1", sale.GetString("warehouse_id"));
            Assert.Equal(2, Db.Rows("SELECT * FROM u_retail").Count);
            Assert.Equal("1", Staged("O4").GetString("isretail"));
            Document("inputno", "M4", "id", "d_id", 2, 3);
            Assert.Equal(("1", sale.GetString("v_retail_no")), (Staged("O1").GetString("isretail"), Staged("O1").GetString("retailid")));
            Assert.Equal("-2", Staged("O2").GetString("isretail"));
            Assert.Equal("0", Staged("O3").GetString("isretail"));
            Assert.Contains("ChkSureRetail(登帐, " + sale.GetString("id") + ", 2026-12-01, 管易正常销售单自动登帐)", printed);
            // A warehouse shipment's OpJson names only the shipping source, with no transfer part.
            Assert.Equal("发货机构：总仓发货", Progress("G-O1").GetString("OpJson"));
            Assert.StartsWith("生成出错:管易单据gy_code", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE NowStatus=-1").GetString("WorkInfo"));
        }

        [Fact]
        public void Mm_posts_shop_orders_with_known_skus_and_keeps_others_as_drafts()
        {
            // Every sku in O1 is known. With Post_feeCheck=1 the total is 90 + 10 + 90 + 160 = 350
            // over 1 + 1 + 2 = 4 pieces.
            ShopOrder("O1", Day, 0, ("SKU1", 1, 90, 10), ("SKU2", 1, 90, 0), ("SKU3", 2, 160, 0));
            // O2 has the unknown sku NOSKU and is expected to become a draft holding only its SKU1
            // line.
            ShopOrder("O2", Day, 0, ("SKU1", 1, 90, 0), ("NOSKU", 1, 90, 0));
            Db.Add("LZJ_GY_SellSubUnique", new { order_key = "O1", sku_code = "SKU1", unique_code = "TM1", qty = 1 });
            // O3 has an empty code and no lines; it is the failure.
            Db.Add("LZJ_GY_Sell", new { order_key = "O3", code = "", shop_code = "SH", issell = -2, isretail = 0, crdate = Day });
            var (res, printed) = Db.Run("BLGyRetail_MM.GYRetailSource", "ProgressID=p1", "Post_feeCheck=1", "SellSureDate=0");

            Assert.Equal(1, res.RecordCount);
            Assert.Equal("处理完成,本次共获取3,成功2,失败1", res.Value);
            // MM has no note, so originalorderinfo_code holds the order's own code (G-O1);
            // retailid is the header key.
            var posted = Document("originalorderinfo_code", "G-O1", "retailid", "retailid", 2, 3);
            // j_cost 22 = 5 + 5 + 2 x 6, from the b_style costs, not from any order line.
            Assert.Equal((4, 350m, 350m, 22m), (posted.GetInt32("nums"), posted.GetDecimal("total"), posted.GetDecimal("after_amount"), posted.GetDecimal("j_cost")));
            // The staged order's retailid receives the header's code column.
            Assert.Equal(("1", posted.GetString("code")), (Staged("O1").GetString("isretail"), Staged("O1").GetString("retailid")));
            Assert.Contains("ChkSureRetail(F_CheckToLedger, " + posted.GetString("retailid") + ", 2026-12-01, 管易正常销售单自动登帐)", printed);
            var label = Db.Row("SELECT * FROM tm_formlist");
            // In MM labels, tmid holds the unique code, clothing_id holds C1, and formproperty
            // holds the user name.
            Assert.Equal((posted.GetString("retailid"), "TM1", "C1", "User"), (label.GetString("formid"), label.GetString("tmid"), label.GetString("clothing_id"), label.GetString("formproperty")));

            // The unknown sku is dropped, leaving one style line, one item line and a total of 90
            // for SKU1 alone.
            var draft = Document("originalorderinfo_code", "G-O2", "retailid", "retailid", 1, 1);
            Assert.Equal(90m, draft.GetDecimal("total"));
            // isretail 2 marks a draft.
            Assert.Equal(("2", draft.GetString("code")), (Staged("O2").GetString("isretail"), Staged("O2").GetString("retailid")));
            // Drafts are not posted, so the draft's id never appears in the printed text.
            Assert.DoesNotContain(draft.GetString("retailid"), printed);
            Assert.Equal("草稿销售单生成成功!", Progress("G-O2").GetString("WorkInfo"));
            Assert.Equal("0", Staged("O3").GetString("isretail"));
            Assert.StartsWith("生成出错:管易单据gy_code", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE NowStatus=-1").GetString("WorkInfo"));
        }

        [Theory]
        [InlineData("0", 90)]
        [InlineData("1", 100)]
        public void Mm_post_fee_setting_decides_whether_postage_is_in_the_price(string postFeeCheck, decimal price)
        {
            // One line of 90 with a fee of 10: setting "0" leaves s_price at 90, and "1" makes it
            // 100. With a single line the header total follows it.
            ShopOrder("O1", Day, 0, ("SKU1", 1, 90, 10));
            Db.Run("BLGyRetail_MM.GYRetailSource", "ProgressID=p1", "Post_feeCheck=" + postFeeCheck, "SellSureDate=0");

            Assert.Equal(price, Db.Row("SELECT * FROM u_retailsub").GetDecimal("s_price"));
            Assert.Equal(price, Db.Row("SELECT * FROM u_retail").GetDecimal("total"));
        }

        [Fact]
        public void Mm_without_a_numeric_post_fee_setting_fails_and_resets_every_order()
        {
            ShopOrder("O1", Day, 0, ("SKU1", 1, 90, 10));
            // No Post_feeCheck is passed. The job writes no header, logs an error and resets the
            // order to 0.
            var (res, _) = Db.Run("BLGyRetail_MM.GYRetailSource", "ProgressID=p1");

            Assert.Equal(1, res.RecordCount);
            Assert.Empty(Db.Rows("SELECT * FROM u_retail"));
            Assert.StartsWith("生成出错:", Progress("G-O1").GetString("WorkInfo"));
            Assert.Equal("0", Staged("O1").GetString("isretail"));
        }

        [Fact]
        public void Mm_releases_a_lock_older_than_three_hours_but_not_a_fresh_one()
        {
            // Both orders hold lock value 10. Delivery dates two days back and two days ahead lie
            // well apart from the three-hour window the name gives, so only O1 is fetched.
            ShopOrder("O1", DateTime.Now.AddDays(-2), 10, ("SKU1", 1, 90, 0));
            ShopOrder("O2", DateTime.Now.AddDays(2), 10, ("SKU1", 1, 90, 0));
            var (res, _) = Db.Run("BLGyRetail_MM.GYRetailSource", "ProgressID=p1", "Post_feeCheck=0", "SellSureDate=0");

            Assert.Equal("处理完成,本次共获取1,成功1,失败0", res.Value);
            Assert.Equal("1", Staged("O1").GetString("isretail"));
            // The fresh lock keeps 10, and retailid stays empty.
            Assert.Equal(("10", ""), (Staged("O2").GetString("isretail"), Staged("O2").GetString("retailid")));
        }

        [Theory]
        [InlineData("BLGyRetail_LORMEDEX")]
        [InlineData("BLGyRetail_MIRARA")]
        [InlineData("BLGyRetail_SM")]
        public void Locked_orders_and_orders_without_any_note_are_not_picked(string job)
        {
            // O1 carries lock value 10. O2 has neither sellid nor moveid, so its issell and ismove
            // are both 0.
            Order("O1", "W1", sellid: "S1", isretail: 10); Note("u_sell", "S1", "D1");
            Order("O2", "W1");
            var (res, _) = Db.Run(job + ".GYRetailSource", "ProgressID=p1");

            // When nothing is picked, the job returns a separate end message instead of the
            // counts.
            Assert.Equal("处理结束：未检测到任何有效数据", res.Value);
            Assert.Empty(Db.Rows("SELECT * FROM u_retail"));
            Assert.Equal("10", Staged("O1").GetString("isretail"));
        }

        [Theory]
        [InlineData("BLGyRetail_LORMEDEX")]
        [InlineData("BLGyRetail_SM")]
        public void Unconfirmed_notes_and_notes_without_lines_fail_roll_back_and_reset_the_order(string job)
        {
            // O1's note is unconfirmed, and O2's transfer header has no lines.
            Order("O1", "W1", sellid: "S1"); Note("u_sell", "S1", "D1", getSure: 0);
            Order("O2", "S2", moveid: "M1"); Note("u_msell", "M1", "D2", lines: false);
            var (res, printed) = Db.Run(job + ".GYRetailSource", "ProgressID=p1");

            // Both orders fail, so RecordCount is 2 and no header survives.
            Assert.Equal(2, res.RecordCount);
            Assert.Empty(Db.Rows("SELECT * FROM u_retail"));
            Assert.Equal("单据不存在!", Progress("G-O1").GetString("WorkInfo"));
            Assert.Equal("单据款式明细不存在!", Progress("G-O2").GetString("WorkInfo"));
            // Failures set isretail back to 0, the value the other tests use to stage pickable
            // orders.
            Assert.Equal(("0", "0"), (Staged("O1").GetString("isretail"), Staged("O2").GetString("isretail")));
            Assert.DoesNotContain("ChkSureRetail", printed);
        }
    }
}
