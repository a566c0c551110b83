/*
 * Runs each GYOutindentSource job on staged returns and checks the return shipping document
 * (u_outindentset) and the receiving document (u_outindent) it posts. The constructor resets the
 * shared tables and seeds depots of three types, two styles and three items whose old and current
 * codes are equal. Stage writes one header row and its lines into a staging table. After a run,
 * the staging row's isout, outsetid and outgetid lead to the written documents, and the printed
 * output is searched line by line for the check and price-refresh calls. isout 1 marks a finished
 * return, and a failed one is expected back at 0.
 */
using System;
using System.Linq;
using Xunit;

namespace CALNOTO.GyDataSync.Tests
{
    /// <summary>The GYOutindentSource jobs: staged returns become a posted return shipping document
    /// (u_outindentset) and a posted return receiving document (u_outindent).</summary>
    public class GyOutindentTests
    {
        private static readonly DateTime Day = new DateTime(2026, 12, 1);
        /// <summary>
        /// Post_feeCheck and SellSureDate are both given here; the test that leaves Post_feeCheck
        /// out expects every return to fail.
        /// </summary>
        private static readonly string[] Settings = { "ProgressID=p1", "Post_feeCheck=0", "SellSureDate=0" };
        /// <summary>
        /// The default lines: one K1 for 90, one K2 for 80 and two K3 for 100.
        /// </summary>
        private static readonly (string sku, int qty, decimal amount)[] Items = { ("K1", 1, 90), ("K2", 1, 80), ("K3", 2, 100) };

        public GyOutindentTests()
        {
            // This runs before each test, since xUnit makes a new instance for each one.
            Db.Clear("LZJ_GY_RetSell", "LZJ_GY_RetSellSub", "BRILARO_GY_RetSell", "BRILARO_GY_RetSellSub", "LZJ_GY_SellSubUnique",
                "BRILARO_GY_SellSubUnique", "BRILARO_GY_Sell", "b_depot", "b_style", "b_clothing", "plat_user", "u_outindentset", "u_outindentsetstyle",
                "u_outindentsetsub", "u_outindent", "u_outindentstyle", "u_outindentsub");
            // D1 (W1) has d_type 1, while D2 (SH1, d_type 3) and D3 (SH2, d_type 90) are the shops
            // a return can come from.
            Db.Add("b_depot", new { id = "D1", depotid = "W1", ec_depotid = "W1", d_type = 1, merchant_id = "M1" },
                new { id = "D2", depotid = "SH1", ec_depotid = "SH1", d_type = 3, merchant_id = "M2" },
                new { id = "D3", depotid = "SH2", ec_depotid = "SH2", d_type = 90, merchant_id = "M3" });
            // The list prices are 100 for ST1 and 50 for ST2; they feed the discount and the
            // xpsums check.
            Db.Add("b_style", new { id = "ST1", j_cost = 5, j_price = 8, x_price = 100 }, new { id = "ST2", j_cost = 6, j_price = 9, x_price = 50 });
            // an item's old and current codes are the same here: the jobs join on one or the other
            Db.Add("b_clothing", new { id = "C1", clothingid = "K1", oldclothing = "K1", style_id = "ST1", x_price = 100 },
                new { id = "C2", clothingid = "K2", oldclothing = "K2", style_id = "ST1", x_price = 100 },
                new { id = "C3", clothingid = "K3", oldclothing = "K3", style_id = "ST2", x_price = 50 });
            Db.Add("plat_user", new { userid = "u1", username = "User" });
        }

        /// <summary>A staged return into warehouse W1 from a shop; by default K1, K2 and 2 x K3: two styles, three items, 4 pieces worth 270.</summary>
        private static void Stage(string key, string code, string table = "LZJ_GY_RetSell", string shop = "SH1", string warehouse = "W1",
            string user = "u1", int isout = 0, object received = null, string outsetid = null, params (string sku, int qty, decimal amount)[] items)
        {
            // outsetid stays null unless a test passes one, so a staged return has no shipping
            // document yet.
            Db.Add(table, new { order_key = key, code, platform_code = "P-" + key, shop_code = shop, warehousein_code = warehouse,
                zhx_user = user, receive_date = received ?? Day, crdate = Day, isout, outsetid });
            // An empty items array falls back to Items, so passing items replaces every default
            // line; the lines go into the table with the Sub suffix.
            foreach (var i in items.Length > 0 ? items : Items)
                Db.Add(table + "Sub", new { order_key = key, item_code = "I1", sku_code = i.sku, real_in = i.qty, amount_after = i.amount });
        }

        private static string Isout(string key, string table = "LZJ_GY_RetSell") =>
            Db.Row("SELECT * FROM " + table + " WHERE order_key=@key", new { key }).GetString("isout");

        private static string WorkInfo(string gyCode) =>
            Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE GYOrder=@gyCode", new { gyCode }).GetString("WorkInfo");

        /// <summary>
        /// This counts printed lines that contain every given part, such as a call name together
        /// with a document id.
        /// </summary>
        private static int Lines(string printed, params string[] parts) => printed.Split('\n').Count(l => parts.All(l.Contains));

        /// <summary>
        /// Each case gives the job, its staging table, the label column expected to hold the
        /// document ids, and how many price refreshes it prints. O1 succeeds, O2 fails on its empty
        /// code and O3 succeeds, so 3 are fetched, 2 succeed and 1 fails, and RecordCount holds the
        /// failure.
        /// </summary>
        [Theory]
        [InlineData("BLGyOutindent", "LZJ_GY_RetSell", "code", 0)]
        [InlineData("BLGyOutindent_BB", "LZJ_GY_RetSell", "code", 0)]
        [InlineData("BLGyOutindent_CYMELIN", "LZJ_GY_RetSell", "code", 0)]
        [InlineData("BLGyOutindent_HR", "LZJ_GY_RetSell", "code", 2)]
        [InlineData("BLGyOutindent_LORMEDEX", "BRILARO_GY_RetSell", "termno", 0)]
        [InlineData("BLGyOutindent_LORRATEC", "LZJ_GY_RetSell", "sourceid", 0)]
        [InlineData("BLGyOutindent_SM", "LZJ_GY_RetSell", "sourceid", 0)]
        public void Return_becomes_posted_shipping_and_receiving_documents(string job, string table, string labelDocument, int priceRefreshes)
        {
            Stage("O1", "G1", table);
            Stage("O2", "", table);
            Stage("O3", "G3", table, shop: "SH2");   // a shop of d_type 90: HR refreshes the prices of both documents
            Db.Add("LZJ_GY_SellSubUnique", new { order_key = "O1", sku_code = "K1", unique_code = "TM1", qty = 1 });
            Db.Add("BRILARO_GY_SellSubUnique", new { order_key = "O1", sku_code = "K1", unique_code = "TM1", qty = 1 });
            var (res, printed) = Db.Run(job + ".GYOutindentSource", Settings);

            Assert.True(res.Success);
            Assert.Equal(1, res.RecordCount);
            Assert.Equal("处理完成,本次共获取3,成功2,失败1", res.Value);
            var source = Db.Row("SELECT * FROM " + table + " WHERE order_key='O1'");
            Assert.Equal("1", source.GetString("isout"));
            var set = Db.Row("SELECT * FROM u_outindentset WHERE code=@code", new { code = source.GetString("outsetid") });
            string setId = set.GetString("id");
            // The sums trace to the default lines: pieces 1+1+2 = 4, amount 90+80+100 = 270, cost
            // 5+5+2×6 = 22, list 100+100+2×50 = 300 and j_price 8+8+2×9 = 34.
            Assert.Equal((4m, 270m, 22m, 300m, 34m), (set.GetDecimal("znums"), set.GetDecimal("spsums"), set.GetDecimal("jcsums"), set.GetDecimal("xpsums"), set.GetDecimal("jpsums")));
            Assert.Equal(("G1", "D2", "D1", "P-O1"), (set.GetString("bill"), set.GetString("setdepot_id"), set.GetString("depot_id"), set.GetString("comment")));
            Assert.Equal(2, Db.Rows("SELECT * FROM u_outindentsetstyle WHERE code=@setId", new { setId }).Count);
            Assert.Equal(3, Db.Rows("SELECT * FROM u_outindentsetsub WHERE code=@setId", new { setId }).Count);
            // 2 x K3 for 100 at a list price of 50: the discount is per unit
            Assert.Equal((1m, 1m), (Db.Row("SELECT * FROM u_outindentsetstyle WHERE code=@setId AND style_id='ST2'", new { setId }).GetDecimal("discount"),
                Db.Row("SELECT * FROM u_outindentsetsub WHERE code=@setId AND clothing_id='C3'", new { setId }).GetDecimal("discount")));
            // The receiving document is matched by outgetid on either its code or its bill.
            var get = Db.Row("SELECT * FROM u_outindent WHERE @no IN (code, bill)", new { no = source.GetString("outgetid") });
            string getId = get.GetString("id");
            Assert.Equal(2, Db.Rows("SELECT * FROM u_outindentstyle WHERE code=@getId", new { getId }).Count);
            Assert.Equal(3, Db.Rows("SELECT * FROM u_outindentsub WHERE code=@getId AND style_code IS NOT NULL", new { getId }).Count);
            Assert.Equal(2, Lines(printed, "ChkSureOutIndentSet(", setId));
            Assert.Equal(2, Lines(printed, "ChkSureOutIndent(", getId));
            Assert.Equal(priceRefreshes, Lines(printed, "RefreshPricePublic"));
            var labels = Db.Rows("SELECT * FROM tm_formlist");
            // There is one label row per document, with each id under the job's label column and
            // item K1 from the unique code.
            Assert.Equal(new[] { getId, setId }.OrderBy(x => x), labels.Select(l => l.GetString(labelDocument)).OrderBy(x => x));
            Assert.All(labels, l => Assert.Equal("K1", l.GetString("clothingid")));

            Assert.Equal(2, Db.Rows("SELECT * FROM u_outindentset").Count);
            Assert.Equal(("0", ""), (Isout("O2", table), Db.Row("SELECT * FROM " + table + " WHERE order_key='O2'").GetString("outsetid")));
            Assert.Equal("生成出错:管易单据gy_code不能为空!", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE NowStatus=-1").GetString("WorkInfo"));
            // The progress rows are start, fetched and end plus one per return: 3 + 3 = 6.
            Assert.Equal(6, Db.Rows("SELECT * FROM lzj_GY_WorkProgress WHERE ProgressID='p1'").Count);
            Assert.Equal(2, Db.Rows("SELECT * FROM lzj_GY_InterfaceLog").Count);
        }

        /// <summary>
        /// Each pass stages one new return and a sale delivered five days earlier; earlier returns
        /// are already at isout 1, so each run fetches one. SellSureDate 10, 20 and 30 pick the
        /// return date, the delivery date and today. The four matches are two calls per document,
        /// since ChkSureOutIndent is also part of ChkSureOutIndentSet.
        /// </summary>
        [Fact]
        public void SM_approves_and_posts_on_the_return_date_the_original_delivery_date_or_today_as_SellSureDate_says()
        {
            foreach (var (key, mode, date) in new[] { ("O1", 10, Day), ("O2", 20, Day.AddDays(-5)), ("O3", 30, DateTime.Today) })
            {
                Stage(key, "G" + key);
                Db.Add("BRILARO_GY_Sell", new { order_key = key, code = "S" + key, delivery_date = Day.AddDays(-5), issell = 1 });
                var (res, printed) = Db.Run("BLGyOutindent_SM.GYOutindentSource", "ProgressID=p1", "Post_feeCheck=0", "SellSureDate=" + mode);

                Assert.Equal("处理完成,本次共获取1,成功1,失败0", res.Value);
                Assert.Equal(4, Lines(printed, "ChkSureOutIndent", date.ToString("yyyy-MM-dd")));
            }
        }

        [Fact]
        public void Only_new_returns_and_returns_stuck_at_10_for_over_three_hours_are_picked_and_only_once()
        {
            // The time is taken from the database clock, so O2's lock counts as recent whatever
            // the test machine's clock says.
            object now = Db.Row("SELECT GETDATE() AS now").GetValue("now");
            Stage("O1", "G1", isout: 10);                         // locked long ago and never finished: released and picked
            Stage("O2", "G2", isout: 10, received: now);          // locked by a run now going on
            Stage("O3", "G3", isout: 10, outsetid: "1020-X");     // has its document already
            Stage("O4", "G4", isout: 1);
            Stage("O5", "G5", warehouse: "SH1");                  // not a warehouse
            Stage("O6", "G6", items: new[] { ("K1", 1, 90m), ("", 1, 80m) });   // a line without item code holds the return back
            var (res, _) = Db.Run("BLGyOutindent.GYOutindentSource", Settings);

            Assert.Equal("处理完成,本次共获取1,成功1,失败0", res.Value);
            // Only O1 is picked: O2's lock is recent, O3 already has a document, O4 is done, O5
            // came into SH1, which is a shop, and O6 has a line with an empty sku.
            Assert.Equal(new[] { "1", "10", "10", "1", "0", "0" }, new[] { "O1", "O2", "O3", "O4", "O5", "O6" }.Select(k => Isout(k)));

            (res, _) = Db.Run("BLGyOutindent.GYOutindentSource", Settings);
            // O1 is now at 1, so the second run finds nothing and only one shipping document
            // exists in all.
            Assert.Equal("处理结束：未检测到任何有效数据", res.Value);
            Assert.Single(Db.Rows("SELECT * FROM u_outindentset"));
        }

        /// <summary>
        /// O1's user has no plat_user row and O2's only sku, K9, is unknown; both fail and go back
        /// to isout 0, while O3 becomes both documents.
        /// </summary>
        [Fact]
        public void Return_without_user_or_known_items_is_rolled_back_and_reset_while_others_succeed()
        {
            Stage("O1", "G1", user: "nobody");
            Stage("O2", "G2", items: ("K9", 1, 90m));
            Stage("O3", "G3");
            var (res, _) = Db.Run("BLGyOutindent.GYOutindentSource", Settings);

            Assert.Equal(2, res.RecordCount);
            Assert.Equal("处理完成,本次共获取3,成功1,失败2", res.Value);
            Assert.Equal("志华用户编号未设置,请检查配置文件!", WorkInfo("G1"));
            Assert.Equal("单据款式明细不存在!", WorkInfo("G2"));
            Assert.Equal(("0", "0", "1"), (Isout("O1"), Isout("O2"), Isout("O3")));
            Assert.Equal("G3", Db.Row("SELECT * FROM u_outindentset").GetString("bill"));
            Assert.Single(Db.Rows("SELECT * FROM u_outindent"));
        }

        /// <summary>
        /// Post_feeCheck is left out here, so each return fails with a generation error and nothing
        /// is written.
        /// </summary>
        [Fact]
        public void Missing_run_setting_fails_every_return_and_resets_it()
        {
            Stage("O1", "G1");
            Stage("O2", "G2");
            var (res, _) = Db.Run("BLGyOutindent.GYOutindentSource", "ProgressID=p1", "SellSureDate=0");

            Assert.Equal(2, res.RecordCount);
            Assert.StartsWith("生成出错:", WorkInfo("G1"));
            Assert.Equal(("0", "0"), (Isout("O1"), Isout("O2")));
            Assert.Empty(Db.Rows("SELECT * FROM u_outindentset"));
        }

        /// <summary>
        /// Shop W1 is depot D1 of d_type 1, so this job finds no return and O1 stays at isout 0.
        /// </summary>
        [Fact]
        public void CYMELIN_takes_only_returns_from_shops_that_are_not_warehouses()
        {
            Stage("O1", "G1", shop: "W1");
            var (res, _) = Db.Run("BLGyOutindent_CYMELIN.GYOutindentSource", Settings);

            Assert.Equal("处理结束：未检测到任何有效数据", res.Value);
            Assert.Equal("0", Isout("O1"));
        }
    }
}
