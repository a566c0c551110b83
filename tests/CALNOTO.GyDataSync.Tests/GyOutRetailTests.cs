/*
 * Runs each GYOutRetailSource job over seeded staging rows and checks the negative sales document
 * it writes. The constructor empties and reseeds the shared tables, so each test starts from the
 * same depots, items, styles and user. Notice, Return and Lines then stage one scenario, Db.Run
 * executes one job, and the Assert helpers read back the resulting tables, the progress rows and
 * the text the run printed. Return stages a record as sent (isout 1) and not yet a sale (isretail
 * 0). A success is expected to set isretail 1 and retailid, and a failure to restore isretail 0
 * with an empty retailid.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;
using Xunit;

namespace CALNOTO.GyDataSync.Tests
{
    /// <summary>The six GYOutRetailSource jobs: returns sent back to a store become negative sales documents.</summary>
    public class GyOutRetailTests
    {
        /// <summary>
        /// This day is both the set date of each notice and the receive date of each staged return,
        /// which is why the printed lock and approval calls carry it formatted as yyyy-MM-dd.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 12, 1);
        /// <summary>
        /// These are the two staging header tables; their Sub tables hold return lines, and the
        /// matching SellSubUnique tables hold one unique label code per sku.
        /// </summary>
        private const string Lzj = "LZJ_GY_RetSell", Brilaro = "BRILARO_GY_RetSell";

        public GyOutRetailTests()
        {
            // Every table a job reads or writes is emptied, including the ones it fills, so rows
            // from one test never count in another; xUnit builds a new instance per test, so this
            // runs before each one.
            Db.Clear(Lzj, "LZJ_GY_RetSellSub", Brilaro, "BRILARO_GY_RetSellSub", "LZJ_GY_SellSubUnique", "BRILARO_GY_SellSubUnique",
                "b_depot", "b_clothing", "b_style", "plat_user", "c_oefficientyear", "s_followpricestyc",
                "u_outindentset", "u_outindentsetstyle", "u_outindentsetsub", "u_retail", "u_retailstyle", "u_retailsub");
            // D1 (W1, online code EC1) and D2 (S1) share d_type 1; D9 with d_type 2 is the depot
            // whose return the lock test expects not to be picked.
            Db.Add("b_depot", new { id = "D1", depotid = "W1", ec_depotid = "EC1", d_type = 1 }, new { id = "D2", depotid = "S1", d_type = 1 },
                new { id = "D9", depotid = "W9", d_type = 2 });
            // C1 and C2 share style ST1 but differ in colour, and only C1 has an old code, OLD1;
            // C3 is the only item of ST2. The tests key unique codes by OLD1, SKU1 or SKU2, so
            // each job's label shows which code it matches on.
            Db.Add("b_clothing", new { id = "C1", style_id = "ST1", color_id = "K1", clothingid = "SKU1", oldclothing = "OLD1", x_price = 20 },
                new { id = "C2", style_id = "ST1", color_id = "K9", clothingid = "SKU2", x_price = 20 },
                new { id = "C3", style_id = "ST2", color_id = "K2", clothingid = "SKU3", x_price = 30 });
            // The style years matter to the repricing test, where 2026 gets a cost factor row and
            // 2025 does not.
            Db.Add("b_style", new { id = "ST1", st_year = "2026", j_cost = 5, j_price = 8, x_price = 20 },
                new { id = "ST2", st_year = "2025", j_cost = 6, j_price = 9, x_price = 30 });
            // u1 is the zhx_user of every staged return, and its name User is expected on the
            // label rows.
            Db.Add("plat_user", new { userid = "u1", username = "User" });
        }

        /// <summary>A return notice of store D2: two style lines (ST1 ×2, ST2 ×1), three item lines at 20, 20 and 30.</summary>
        private static void Notice(string code, int sure = 1, bool styles = true, bool items = true)
        {
            // The notice row id is the code prefixed with ID-, and its lines point at that id. A
            // return finds the notice by code (outsetid defaults to OS-key), so Notice("OS-R1")
            // pairs with a return keyed R1. Item prices 20+20+30 give 70 over three pieces, so a
            // sale built from this notice totals -3 pieces and -70.
            string id = "ID-" + code;
            Db.Add("u_outindentset", new { id, code, selltype = "退货", salestype = "网店", setdepot_id = "D2", depot_id = "D1", set_date = Day, comment = "c", cr_user = "u1", cr_name = "User", cr_date = Day, sure });
            if (styles)
                Db.Add("u_outindentsetstyle",
                    new { id = id + "-s1", code = id, boxid = "7", style_id = "ST1", nums = 2, j_cost = 5, j_price = 8, x_price = 20, discount = 1, s_price = 20, comment = "" },
                    new { id = id + "-s2", code = id, boxid = "8", style_id = "ST2", nums = 1, j_cost = 6, j_price = 9, x_price = 30, discount = 1, s_price = 30, comment = "" });
            if (items)
                Db.Add("u_outindentsetsub",
                    new { id = id + "-1", code = id, clothing_id = "C1", nums = 1, j_cost = 5, j_price = 8, x_price = 20, discount = 1, s_price = 20, comment = "" },
                    new { id = id + "-2", code = id, clothing_id = "C2", nums = 1, j_cost = 5, j_price = 8, x_price = 20, discount = 1, s_price = 20, comment = "" },
                    new { id = id + "-3", code = id, clothing_id = "C3", nums = 1, j_cost = 6, j_price = 9, x_price = 30, discount = 1, s_price = 30, comment = "" });
        }

        /// <summary>A staged return of shop S1 received at warehouse W1 and sent back under notice outsetid.</summary>
        private static void Return(string table, string key, string code, string outsetid = null, int isout = 1, int isretail = 0,
            string warehouse = "W1", DateTime? received = null, string retailid = null)
        {
            // received defaults to the fixed day; the lock test passes times relative to now to
            // check the three-hour age. platform_code P-key is what one job is expected to copy
            // into the sale's comment.
            Db.Add(table, new { order_key = key, code, warehousein_code = warehouse, shop_code = "S1", zhx_user = "u1", platform_code = "P-" + key,
                receive_date = received ?? Day, crdate = Day, isout, isretail, outsetid = outsetid ?? "OS-" + key, retailid });
        }

        /// <summary>The returned lines of an online return: (sku, quantity, amount).</summary>
        private static void Lines(string table, string key, params (string sku, int qty, decimal amount)[] lines)
        {
            // Each tuple becomes one line whose real_in is the quantity and amount_after the line
            // amount; only jobs that read these lines build their sale from them instead of from
            // the notice.
            foreach (var l in lines) Db.Add(table, new { order_key = key, item_code = "I", sku_code = l.sku, real_in = l.qty, amount_after = l.amount, note = "" });
        }

        private static DbObject Source(string table, string key) => Db.Row($"SELECT * FROM {table} WHERE order_key=@key", new { key });

        /// <summary>
        /// The column is passed in because the style lines link to their header through a
        /// differently named column in each job.
        /// </summary>
        private static int Count(string table, string column, string id) => Db.Rows($"SELECT * FROM {table} WHERE {column}=@id", new { id }).Count;

        /// <summary>The summary, the failure count, progress rows (start, fetched, one a record, end), the two log rows.</summary>
        private static void AssertRun(CloudDataEntity res, int total, int ok)
        {
            // Progress rows are start, fetched and end plus one per record, so two records give
            // five; RecordCount carries the failures, not the successes.
            Assert.True(res.Success);
            Assert.Equal(total - ok, res.RecordCount);
            Assert.Equal($"处理完成,本次共获取{total},成功{ok},失败{total - ok}", res.Value);
            Assert.Equal(total + 3, Db.Rows("SELECT * FROM lzj_GY_WorkProgress WHERE ProgressID='p1'").Count);
            Assert.Equal(2, Db.Rows("SELECT * FROM lzj_GY_InterfaceLog").Count);
        }

        /// <summary>The header of return key: its lines (style lines under styleColumn, item lines under code), totals, write-back.</summary>
        private static DbObject AssertSale(string table, string key, string codeColumn, string styleColumn, int styles, int items, decimal znums, decimal spsums)
        {
            // The header is found through the retailid written back on the staging row, matched on
            // the code column the job uses. Its totals and line counts are then checked under the
            // header's id.
            var source = Source(table, key);
            var retail = Db.Row($"SELECT * FROM u_retail WHERE {codeColumn}=@code", new { code = source.GetString("retailid") });
            string id = retail.GetString("id");
            Assert.Equal("1", source.GetString("isretail"));
            Assert.Equal((znums, spsums), (retail.GetDecimal("znums"), retail.GetDecimal("spsums")));
            Assert.Equal((styles, items), (Count("u_retailstyle", styleColumn, id), Count("u_retailsub", "code", id)));
            return retail;
        }

        /// <summary>A failed record is rolled back and set back to isretail 0 with an empty retailid.</summary>
        private static void AssertReset(string table, string key, string info)
        {
            // StartsWith lets the failure message carry trailing detail after the expected text;
            // any progress row with status -1 may match.
            var source = Source(table, key);
            Assert.Equal(("0", ""), (source.GetString("isretail"), source.GetString("retailid")));
            Assert.Contains(Db.Rows("SELECT * FROM lzj_GY_WorkProgress WHERE NowStatus=-1"), p => p.GetString("WorkInfo").StartsWith(info));
        }

        /// <summary>
        /// Each test seeds at most one unique code, so the first label row is the one the run
        /// wrote.
        /// </summary>
        private static DbObject Label() => Db.Row("SELECT * FROM tm_formlist");

        /// <summary>
        /// R1 has a notice and should become a posted sale, while R2 has an empty code and must
        /// fail. The unique row is keyed by OLD1, C1's old code, yet the label names C1. -16 is the
        /// j_cost sum 5+5+6, negated.
        /// </summary>
        [Fact]
        public void Veldaren_return_becomes_posted_negative_sale()
        {
            Notice("OS-R1");
            Return(Lzj, "R1", "G1");
            Return(Lzj, "R2", "");
            Db.Add("LZJ_GY_SellSubUnique", new { order_key = "R1", sku_code = "OLD1", unique_code = "TM1", qty = 1 });
            var (res, printed) = Db.Run("BLGyOutRetail.GYOutRetailSource", "ProgressID=p1");

            AssertRun(res, 2, 1);
            var retail = AssertSale(Lzj, "R1", "code", "fid", 2, 3, -3, -70);
            string id = retail.GetString("id");
            Assert.Equal((-70m, -16m, "OS-R1", "退货"), (retail.GetDecimal("ystsums"), retail.GetDecimal("jcsums"), retail.GetString("u_outset_code"), retail.GetString("u_outset_id")));
            Assert.Contains("CheckLockzmDate(D2, 2026-12-01)", printed);
            Assert.Contains($"ChkSureRetail(sure, {id}, 2026-12-01, 管易退货销售单自动审核)", printed);
            Assert.Contains($"ChkSureRetail(fb, {id}, 2026-12-01, 管易退货销售单自动登帐)", printed);
            var label = Label();
            Assert.Equal(("TM1", "2001001", id, "C1", "User"), (label.GetString("tmid"), label.GetString("code"), label.GetString("termno"), label.GetString("clothingcode"), label.GetString("cr_user")));
            AssertReset(Lzj, "R2", "生成出错:管易单据gy_code");
        }

        /// <summary>
        /// This job matches the unique code on the current code SKU2, so its label names C2; the
        /// header is also expected to carry d_type 10.
        /// </summary>
        [Fact]
        public void BB_return_becomes_posted_negative_sale()
        {
            Notice("OS-R1");
            Return(Lzj, "R1", "G1");
            Return(Lzj, "R2", "");
            Db.Add("LZJ_GY_SellSubUnique", new { order_key = "R1", sku_code = "SKU2", unique_code = "TM2", qty = 1 });
            var (res, printed) = Db.Run("BLGyOutRetail_BB.GYOutRetailSource", "ProgressID=p1");

            AssertRun(res, 2, 1);
            var retail = AssertSale(Lzj, "R1", "scode", "u_retail_id", 2, 3, -3, -70);
            string id = retail.GetString("id");
            Assert.Equal(("OS-R1", "10"), (retail.GetString("u_outset_id"), retail.GetString("d_type")));
            Assert.Contains($"ChkSureRetail(门店零售单审核, {id}", printed);
            Assert.Contains($"ChkSureRetail(门店零售单登帐, {id}", printed);
            var label = Label();
            Assert.Equal(("TM2", "C2", id, "User"), (label.GetString("tmid"), label.GetString("clothing_id"), label.GetString("scode"), label.GetString("cr_user")));
            AssertReset(Lzj, "R2", "生成出错:管易单据gy_code");
        }

        /// <summary>
        /// Lines override the notice items: SKU1 ×2, SKU2 ×1 and SKU3 ×1 give 4 pieces for 36+18+30
        /// = 84, while the zero-quantity SKU1 line for 99 is not counted. ST1 thus gets -3 pieces
        /// at 36/2 = 18 each, and C1's line total is -36. Post_feeCheck=0 is passed because a run
        /// without it fails every record.
        /// </summary>
        [Fact]
        public void HR_return_takes_its_lines_from_the_online_return()
        {
            Notice("OS-R1");
            Return(Lzj, "R1", "G1");
            Return(Lzj, "R2", "");
            Lines("LZJ_GY_RetSellSub", "R1", ("SKU1", 2, 36), ("SKU2", 1, 18), ("SKU3", 1, 30), ("SKU1", 0, 99));
            Db.Add("BRILARO_GY_SellSubUnique", new { order_key = "R1", sku_code = "SKU1", unique_code = "TM1", qty = 1 });
            var (res, printed) = Db.Run("BLGyOutRetail_HR.GYOutRetailSource", "ProgressID=p1", "Post_feeCheck=0");

            AssertRun(res, 2, 1);
            var retail = AssertSale(Lzj, "R1", "scode", "u_retail_id", 2, 3, -4, -84);
            string id = retail.GetString("id");
            var st1 = Db.Row("SELECT * FROM u_retailstyle WHERE clothing_style_id='ST1'");
            Assert.Equal((-3m, 18m, "L00001"), (st1.GetDecimal("nums"), st1.GetDecimal("s_price"), st1.GetString("box_id")));
            Assert.Equal(-36m, Db.Row("SELECT * FROM u_retailsub WHERE clothing_id='C1'").GetDecimal("total_money"));
            Assert.Contains($"ChkSureRetail(门店零售单登帐, {id}", printed);
            Assert.Equal(("TM1", "C1", id), (Label().GetString("tmid"), Label().GetString("clothing_id"), Label().GetString("scode")));
            AssertReset(Lzj, "R2", "生成出错:管易单据gy_code");
        }

        /// <summary>
        /// EC1 is D1's online code, so R1 and R2 are picked and two records are fetched. R3,
        /// received under D1's own code W1, is not picked and stays at isretail 0.
        /// </summary>
        [Fact]
        public void CYMELIN_return_at_an_online_warehouse_becomes_posted_negative_sale()
        {
            Notice("OS-R1");
            Return(Brilaro, "R1", "G1", warehouse: "EC1");
            Return(Brilaro, "R2", "", warehouse: "EC1");
            Return(Brilaro, "R3", "G3", warehouse: "W1");
            Db.Add("BRILARO_GY_SellSubUnique", new { order_key = "R1", sku_code = "SKU1", unique_code = "TM1", qty = 1 });
            var (res, printed) = Db.Run("BLGyOutRetail_CYMELIN.GYOutRetailSource", "ProgressID=p1");

            AssertRun(res, 2, 1);
            var retail = AssertSale(Brilaro, "R1", "code", "retailid", 2, 3, -3, -70);
            string id = retail.GetString("id");
            Assert.Equal(("OS-R1", -70m), (retail.GetString("u_sell_code"), retail.GetDecimal("ysum")));
            Assert.Contains($"ChkSureRetail(审核, {id}", printed);
            Assert.Contains($"ChkSureRetail(登帐, {id}", printed);
            Assert.Equal(("TM1", id, "User"), (Label().GetString("tmid"), Label().GetString("sourceid"), Label().GetString("operator")));
            AssertReset(Brilaro, "R2", "生成出错:管易单据gy_code");
            Assert.Equal("0", Source(Brilaro, "R3").GetString("isretail"));
        }

        /// <summary>
        /// These returns have isout -2 and no notice, so their lines come from
        /// BRILARO_GY_RetSellSub. R1 gives SKU1 ×2 and SKU3 ×1, 3 pieces for 36+30 = 66 over two
        /// styles and two items. Its header keeps the gy code G1, store D2 and the platform code.
        /// </summary>
        [Fact]
        public void MM_return_without_notice_is_posted_or_kept_as_draft()
        {
            Return(Brilaro, "R1", "G1", isout: -2);
            Return(Brilaro, "R2", "", isout: -2);
            Return(Brilaro, "R3", "G3", isout: -2);
            Return(Brilaro, "R4", "G4", isout: -2);
            Lines("BRILARO_GY_RetSellSub", "R1", ("SKU1", 2, 36), ("SKU3", 1, 30));
            Lines("BRILARO_GY_RetSellSub", "R3", ("SKU1", 1, 18), ("NOSKU", 1, 5));
            Db.Add("LZJ_GY_SellSubUnique", new { order_key = "R1", sku_code = "SKU1", unique_code = "TM1", qty = 1 });
            var (res, printed) = Db.Run("BLGyOutRetail_MM.GYOutRetailSource", "ProgressID=p1", "Post_feeCheck=0", "SellSureDate=0");

            AssertRun(res, 4, 3);
            var retail = AssertSale(Brilaro, "R1", "code", "code", 2, 2, -3, -66);
            string id = retail.GetString("id");
            Assert.Equal(("G1", "D2", "P-R1", -66m), (retail.GetString("u_sell_code"), retail.GetString("depot_id"), retail.GetString("comment"), retail.GetDecimal("ysum")));
            Assert.Contains($"ChkSureRetail(Sure, {id}", printed);
            Assert.Contains($"ChkSureRetail(Post, {id}", printed);
            Assert.Equal(("TM1", "C1", id), (Label().GetString("tmid"), Label().GetString("clothing_id"), Label().GetString("sourceid")));
            AssertReset(Brilaro, "R2", "生成出错:管易单据gy_code");

            // an unknown sku keeps the document as a draft; no lines at all give an empty draft header
            foreach (var (key, lines) in new[] { ("R3", 1), ("R4", 0) })
            {
                // isretail 2 marks a draft. R3 keeps its one known line (SKU1) and R4 gets none,
                // and neither draft's id may appear in the printed output, so neither is approved
                // or posted.
                var source = Source(Brilaro, key);
                var draft = Db.Row("SELECT * FROM u_retail WHERE code=@code", new { code = source.GetString("retailid") });
                Assert.Equal("2", source.GetString("isretail"));
                Assert.Equal(lines, Count("u_retailsub", "code", draft.GetString("id")));
                Assert.DoesNotContain(draft.GetString("id"), printed);
            }
            // Each of the two drafts writes one progress row with the draft message.
            Assert.Equal(2, Db.Rows("SELECT * FROM lzj_GY_WorkProgress WHERE WorkInfo='草稿退货销售单生成成功!'").Count);
        }

        /// <summary>
        /// This has the same shape as the first test, but the unique code is keyed by the current
        /// code SKU1 in the other prefix's table.
        /// </summary>
        [Fact]
        public void SM_return_becomes_posted_negative_sale()
        {
            Notice("OS-R1");
            Return(Lzj, "R1", "G1");
            Return(Lzj, "R2", "");
            Db.Add("BRILARO_GY_SellSubUnique", new { order_key = "R1", sku_code = "SKU1", unique_code = "TM1", qty = 1 });
            var (res, printed) = Db.Run("BLGyOutRetail_SM.GYOutRetailSource", "ProgressID=p1");

            AssertRun(res, 2, 1);
            var retail = AssertSale(Lzj, "R1", "code", "code", 2, 3, -3, -70);
            string id = retail.GetString("id");
            Assert.Equal(("OS-R1", -70m), (retail.GetString("u_sell_code"), retail.GetDecimal("ystsums")));
            Assert.Contains($"ChkSureRetail(Sure, {id}", printed);
            Assert.Contains($"ChkSureRetail(Post, {id}", printed);
            Assert.Equal(("TM1", "C1", id), (Label().GetString("tmid"), Label().GetString("clothing_id"), Label().GetString("sourceid")));
            AssertReset(Lzj, "R2", "生成出错:管易单据gy_code");
        }

        /// <summary>
        /// Each notice is broken one way: R1's is unconfirmed, R2's has no style lines and R3's has
        /// no item lines. All three fail, nothing stays in u_retail or u_retailstyle and no
        /// approval is printed, so each record is rolled back before any posting.
        /// </summary>
        [Fact]
        public void Unconfirmed_notice_or_notice_without_lines_fails_rolls_back_and_resets()
        {
            Notice("OS-R1", sure: 0);
            Notice("OS-R2", styles: false);
            Notice("OS-R3", items: false);
            Return(Lzj, "R1", "G1");
            Return(Lzj, "R2", "G2");
            Return(Lzj, "R3", "G3");
            var (res, printed) = Db.Run("BLGyOutRetail.GYOutRetailSource", "ProgressID=p1");

            AssertRun(res, 3, 0);
            Assert.Empty(Db.Rows("SELECT * FROM u_retail"));
            Assert.Empty(Db.Rows("SELECT * FROM u_retailstyle"));
            Assert.DoesNotContain("ChkSureRetail", printed);
            AssertReset(Lzj, "R1", "单据不存在!");
            AssertReset(Lzj, "R2", "单据款式明细不存在!");
            AssertReset(Lzj, "R3", "单据SKU明细不存在!");
        }

        /// <summary>
        /// Each return misses one pick condition: R1 is already locked at isretail 10, R2 was not
        /// sent, R3 has an empty notice code, and R4 came into W9 of d_type 2. With nothing picked,
        /// the run returns the no-data message and leaves R1's lock as it was.
        /// </summary>
        [Fact]
        public void Locked_unsent_or_non_store_returns_are_not_picked()
        {
            Notice("OS-R1");
            Return(Lzj, "R1", "G1", isretail: 10);
            Return(Lzj, "R2", "G2", isout: 0);
            Return(Lzj, "R3", "G3", outsetid: "");
            Return(Lzj, "R4", "G4", warehouse: "W9");
            var (res, _) = Db.Run("BLGyOutRetail.GYOutRetailSource", "ProgressID=p1");

            Assert.Equal((0, "处理结束：未检测到任何有效数据"), (res.RecordCount, res.Value));
            Assert.Empty(Db.Rows("SELECT * FROM u_retail"));
            Assert.Equal("10", Source(Lzj, "R1").GetString("isretail"));
        }

        /// <summary>
        /// Only R1 is released, because its lock is five hours old and it has no retailid. R2's
        /// lock is one hour old and R3 already names a document, so both stay at 10. The run counts
        /// one record, and R1's single line lets it succeed.
        /// </summary>
        [Fact]
        public void MM_releases_a_lock_older_than_three_hours_that_has_no_document()
        {
            Return(Brilaro, "R1", "G1", isout: -2, isretail: 10, received: DateTime.Now.AddHours(-5));
            Return(Brilaro, "R2", "G2", isout: -2, isretail: 10, received: DateTime.Now.AddHours(-1));
            Return(Brilaro, "R3", "G3", isout: -2, isretail: 10, received: DateTime.Now.AddHours(-5), retailid: "X");
            Lines("BRILARO_GY_RetSellSub", "R1", ("SKU1", 1, 18));
            var (res, _) = Db.Run("BLGyOutRetail_MM.GYOutRetailSource", "ProgressID=p1", "Post_feeCheck=0", "SellSureDate=0");

            AssertRun(res, 1, 1);
            Assert.Equal("1", Source(Brilaro, "R1").GetString("isretail"));
            Assert.Equal(("10", "10"), (Source(Brilaro, "R2").GetString("isretail"), Source(Brilaro, "R3").GetString("isretail")));
        }

        /// <summary>
        /// Both staging tables hold a return keyed R1, so each job finds its own. With
        /// Post_feeCheck left out, each job reports one fetched, none succeeded and one failed, and
        /// both records are reset.
        /// </summary>
        [Fact]
        public void Missing_Post_feeCheck_fails_every_record()
        {
            Notice("OS-R1");
            Return(Lzj, "R1", "G1");
            Lines("LZJ_GY_RetSellSub", "R1", ("SKU1", 1, 18));
            Return(Brilaro, "R1", "G1", isout: -2);
            Lines("BRILARO_GY_RetSellSub", "R1", ("SKU1", 1, 18));

            foreach (var job in new[] { "BLGyOutRetail_HR", "BLGyOutRetail_MM" })
            {
                var (res, _) = Db.Run(job + ".GYOutRetailSource", "ProgressID=p1");
                Assert.Equal((1, "处理完成,本次共获取1,成功0,失败1"), (res.RecordCount, res.Value));
            }
            Assert.Empty(Db.Rows("SELECT * FROM u_retail"));
            AssertReset(Lzj, "R1", "生成出错:");
            AssertReset(Brilaro, "R1", "生成出错:");
        }

        /// <summary>
        /// With P1022011=1 an item's price comes from the store price for D2, its style and colour
        /// with d_type 4, and zjjg is j_cost times the year's factor: for C1 that is 15 and 5 × 1.2
        /// = 6.
        /// </summary>
        [Fact]
        public void P1022011_reprices_posted_lines_from_the_store_return_price()
        {
            Notice("OS-R1");
            Return(Lzj, "R1", "G1");
            Db.Add("c_oefficientyear", new { year = "2026", states = 1, costxs = 1.2 });
            // enddate is counted from today, so the price rows are still in force whenever the
            // test runs.
            Db.Add("s_followpricestyc",
                new { depot_id = "D2", style_id = "ST1", color_id = "K1", d_type = 4, begdate = Day.AddYears(-1), enddate = DateTime.Today.AddDays(9), s_price = 15 },
                new { depot_id = "D2", style_id = "ST2", color_id = "K2", d_type = 4, begdate = Day.AddYears(-1), enddate = DateTime.Today.AddDays(9), s_price = 25 });
            var (res, _) = Db.Run("BLGyOutRetail.GYOutRetailSource", "ProgressID=p1", "P1022011=1");

            AssertRun(res, 1, 1);
            DbObject Line(string c) => Db.Row("SELECT * FROM u_retailsub WHERE clothing_id=@c", new { c });
            // C1: store price and j_cost × factor; C2: its colour has no store price; C3: its year has no factor
            Assert.Equal((15m, 6m), (Line("C1").GetDecimal("s_price"), Line("C1").GetDecimal("zjjg")));
            Assert.Equal((20m, ""), (Line("C2").GetDecimal("s_price"), Line("C2").GetString("zjjg")));
            Assert.Equal((25m, 0m), (Line("C3").GetDecimal("s_price"), Line("C3").GetDecimal("zjjg")));
            // the line totals and the header's sum, which are posted, follow the store prices
            Assert.Equal((-15m, -20m, -25m), (Line("C1").GetDecimal("totalmoney"), Line("C2").GetDecimal("totalmoney"), Line("C3").GetDecimal("totalmoney")));
            // The header sum is the line totals added: -15 - 20 - 25 = -60.
            Assert.Equal(-60m, Db.Row("SELECT * FROM u_retail").GetDecimal("spsums"));
        }
    }
}
