/*
 * Checks BLGyRetail.GYRetailSource against staged rows. Each test starts from the tables the
 * constructor empties and seeds, stages one or more orders with Stage, runs the source with a
 * ProgressID, then reads the sales document tables, the order row, the progress and interface logs
 * and the printed output. Stage and the constructor share one depot (D1 for warehouse W1) and
 * three items, so every confirmed order yields the same document: 3 pieces worth 70.
 */
using System;
using Xunit;

namespace CALNOTO.GyDataSync.Tests
{
    /// <summary>BLGyRetail.GYRetailSource: delivered orders become sales documents.</summary>
    public class GyRetailTests
    {
        /// <summary>
        /// One fixed day for every set_date, cr_date and crdate, so all staged rows agree.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 12, 1);

        /// <summary>A staged order whose confirmed delivery note has two style lines and three item lines.</summary>
        private static void Stage(string key, string sellCode, int getSure = 1, string gyCode = null, object isretail = null)
        {
            // The note's header id is "U-" plus the order key, and both line tables point at it
            // through code, while the order refers to the note by sellCode.
            string sellId = "U-" + key;
            // issell 1 marks the order delivered and isretail 0 leaves it free to pick; ?? only
            // replaces null, so gyCode "" keeps the code empty.
            Db.Add("BRILARO_GY_Sell", new { order_key = key, code = gyCode ?? "G-" + key, warehouse_code = "W1", issell = 1, isretail = isretail ?? 0, sellid = sellCode, crdate = Day });
            // getSure 0 gives an unconfirmed note, which makes the run fail for that order.
            Db.Add("u_sell", new { id = sellId, code = sellCode, selltype = "管易", salestype = "网店", depot_id = "D1", set_date = Day, comment = "c", cr_user = "u1", cr_name = "User", cr_date = Day, get_sure = getSure });
            // Style lines: 2 pieces of ST1 at 20 and 1 of ST2 at 30, so 2×20 + 1×30 = 70.
            Db.Add("u_sellstyle",
                new { id = sellId + "-s1", code = sellId, boxid = "7", style_id = "ST1", nums = 2, j_cost = 5, j_price = 8, x_price = 20, discount = 1, s_price = 20, comment = "" },
                new { id = sellId + "-s2", code = sellId, boxid = "8", style_id = "ST2", nums = 1, j_cost = 6, j_price = 9, x_price = 30, discount = 1, s_price = 30, comment = "" });
            // One piece per item line: C1 and C2 of ST1 at 20 and C3 of ST2 at 30, which gives 3
            // pieces and 70, the same totals as the style lines.
            Db.Add("u_sellsub",
                new { id = sellId + "-1", code = sellId, clothing_id = "C1", nums = 1, j_cost = 5, j_price = 8, x_price = 20, discount = 1, s_price = 20 },
                new { id = sellId + "-2", code = sellId, clothing_id = "C2", nums = 1, j_cost = 5, j_price = 8, x_price = 20, discount = 1, s_price = 20 },
                new { id = sellId + "-3", code = sellId, clothing_id = "C3", nums = 1, j_cost = 6, j_price = 9, x_price = 30, discount = 1, s_price = 30 });
        }

        public GyRetailTests()
        {
            // Empties the staged and target tables, so each test sees only the rows it adds.
            Db.Clear("BRILARO_GY_Sell", "BRILARO_GY_SellSubUnique", "b_depot", "b_clothing", "LZJ_GY_SellSubUnique", "u_sell", "u_sellstyle", "u_sellsub", "u_retail", "u_retailstyle", "u_retailsub");
            // D1 ties warehouse W1, the warehouse_code of every staged order, to the note's
            // depot_id.
            Db.Add("b_depot", new { id = "D1", depotid = "W1", d_type = 1, s_name = "仓库" });
            // Only C1 carries the old code OLD1 that the label test matches on.
            Db.Add("b_clothing", new { id = "C1", style_id = "ST1", clothingid = "SKU1", oldclothing = "OLD1" }, new { id = "C2", style_id = "ST1" }, new { id = "C3", style_id = "ST2" });
        }

        [Fact]
        public void Order_becomes_posted_sales_document()
        {
            Stage("O1", "S1");
            // The unique code's sku_code OLD1 matches C1's oldclothing, so the label row is
            // expected for C1.
            Db.Add("LZJ_GY_SellSubUnique", new { order_key = "O1", sku_code = "OLD1", unique_code = "TM1", qty = 1 });
            // printed is the run's text output, checked below for the posting call.
            var (res, printed) = Db.Run("BLGyRetail.GYRetailSource", "ProgressID=p1");

            Assert.True(res.Success);
            // RecordCount holds the number of failed orders, none here.
            Assert.Equal(0, res.RecordCount);
            Assert.Equal("处理完成,本次共获取1,成功1,失败0", res.Value);
            var retail = Db.Row("SELECT * FROM u_retail");
            Assert.Equal("S1", retail.GetString("u_sell_code"));
            // 3 pieces and 70 come from the note's lines: 20 + 20 + 30.
            Assert.Equal(3m, retail.GetDecimal("znums"));
            Assert.Equal(70m, retail.GetDecimal("spsums"));
            Assert.Equal(70m, retail.GetDecimal("totalsums"));
            Assert.Equal(2, Db.Rows("SELECT * FROM u_retailstyle WHERE retailid=@id", new { id = retail.GetString("id") }).Count);
            Assert.Equal(3, Db.Rows("SELECT * FROM u_retailsub WHERE code=@id", new { id = retail.GetString("id") }).Count);
            var order = Db.Row("SELECT * FROM BRILARO_GY_Sell");
            // On success the order is marked 1 and its retailid takes the new document's code.
            Assert.Equal("1", order.GetString("isretail"));
            Assert.Equal(retail.GetString("code"), order.GetString("retailid"));
            Assert.Contains("ChkSureRetail(登帐, " + retail.GetString("id"), printed);
            // One progress row for the single order plus three more, 4 in all.
            Assert.Equal(4, Db.Rows("SELECT * FROM lzj_GY_WorkProgress WHERE ProgressID='p1'").Count);
            Assert.Equal(2, Db.Rows("SELECT * FROM lzj_GY_InterfaceLog").Count);
            var label = Db.Row("SELECT * FROM tm_formlist");
            // The label's operator is the note's cr_name.
            Assert.Equal(("TM1", "C1", "User"), (label.GetString("tmid"), label.GetString("clothing_id"), label.GetString("operator")));
        }

        [Fact]
        public void Unconfirmed_delivery_note_fails_and_resets_the_order_while_others_succeed()
        {
            Stage("O1", "S1");
            // O2's note is unconfirmed, so only O1 can succeed.
            Stage("O2", "S2", getSure: 0);
            var (res, _) = Db.Run("BLGyRetail.GYRetailSource", "ProgressID=p1");

            Assert.Equal(1, res.RecordCount);
            Assert.Equal("处理完成,本次共获取2,成功1,失败1", res.Value);
            Assert.Single(Db.Rows("SELECT * FROM u_retail"));
            // The failed order goes back to isretail 0, so a later run can pick it again.
            Assert.Equal("0", Db.Row("SELECT * FROM BRILARO_GY_Sell WHERE order_key='O2'").GetString("isretail"));
            Assert.Equal("单据不存在!", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE GYOrder='G-O2'").GetString("WorkInfo"));
        }

        [Fact]
        public void Empty_code_fails_the_parameter_check_and_is_counted()
        {
            // An empty order code fails the parameter check before any document is written.
            Stage("O1", "S1", gyCode: "");
            var (res, _) = Db.Run("BLGyRetail.GYRetailSource", "ProgressID=p1");

            Assert.Equal(1, res.RecordCount);
            Assert.Empty(Db.Rows("SELECT * FROM u_retail"));
            Assert.StartsWith("生成出错:管易单据gy_code", Db.Rows("SELECT * FROM lzj_GY_WorkProgress WHERE NowStatus=-1")[0].GetString("WorkInfo"));
            Assert.Equal("0", Db.Row("SELECT * FROM BRILARO_GY_Sell").GetString("isretail"));
        }

        [Fact]
        public void Locked_orders_and_orders_without_delivery_note_are_not_picked()
        {
            // isretail 10 keeps the order from being picked.
            Stage("O1", "S1", isretail: 10);
            // An empty sellid leaves the order without a note, so it is not picked.
            Stage("O2", "");
            var (res, _) = Db.Run("BLGyRetail.GYRetailSource", "ProgressID=p1");

            Assert.Equal("处理结束：未检测到任何有效数据", res.Value);
            Assert.Empty(Db.Rows("SELECT * FROM u_retail"));
            // The locked order keeps its 10.
            Assert.Equal("10", Db.Row("SELECT * FROM BRILARO_GY_Sell WHERE order_key='O1'").GetString("isretail"));
        }
    }
}
