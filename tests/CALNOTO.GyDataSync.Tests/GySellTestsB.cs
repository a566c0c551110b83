/*
 * Tests run five GySell jobs end to end against seeded depots, styles, SKUs, stock and one user.
 * Each test stages orders as a header row plus Sub rows, runs one job through Run, and checks four
 * things: the documents created, the issell and ismove flags and sellid and moveid written back,
 * the progress messages, and the posting calls in the printed text. The constructor reseeds the
 * shared rows before each test. Order builds a fixed four-piece order whose sums and W1 shortfall
 * most assertions reuse. Src, State and Doc read results back, and AssertFiveRun holds the checks
 * common to every FiveOrders run.
 */
using System;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;
using Xunit;

namespace CALNOTO.GyDataSync.Tests
{
    /// <summary>BLGySell_LD, _LORMEDEX, _LORRATEC, _MIRARA and _SM .GYSellSource: staged shipped orders become delivery
    /// notes; a central warehouse short of stock gets a transfer, and an order shipped from a store becomes a transfer
    /// or store delivery.</summary>
    public class GySellTestsB
    {
        /// <summary>
        /// Creation and default delivery date of staged orders; the claim tests use times relative
        /// to now instead.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 12, 1);
        /// <summary>
        /// Staging table prefixes; the Sub and SubUnique tables take these names plus a suffix, and
        /// only the SM test stages under Brilaro.
        /// </summary>
        private const string Lzj = "LZJ_GY_Sell", Brilaro = "BRILARO_GY_Sell";

        /// <summary>
        /// xUnit creates a new instance for each test, so this seeding runs again before every
        /// test.
        /// </summary>
        public GySellTestsB()
        {
            Db.Clear(Lzj, Lzj + "Sub", Brilaro, Brilaro + "Sub", Brilaro + "SubUnique", "b_depot", "b_style", "b_clothing", "plat_user",
                "view_b_stock", "u_sell", "u_sellstyle", "u_sellsub", "u_move", "u_movestyle", "u_movesub", "u_msell", "u_msellstyle",
                "u_msellsub", "u_logistics");
            // W1: central warehouse short of C2 and C3, refilled from W9; W2: marketplace warehouse; S1, S3: stores in
            // regions R1, R2; P1: online shop in R1; P2: marketplace shop
            Depot("W1", 0, "R0", bankName: "W9"); Depot("W9", 0, "R0"); Depot("W2", 1, "R0", account: "ACC");
            // W2 and P2 are the only depots with an account set, matching the marketplace entries
            // in the comment above; S1 and P1 share region R1, which LD treats as the same-region
            // case.
            Depot("S1", 2, "R1"); Depot("S3", 2, "R2"); Depot("P1", 6, "R1"); Depot("P2", 6, "R2", account: "ACC");
            // u1 is the default zhx_user of Order; an order whose user has no row here fails, and
            // SM copies the username onto its label rows.
            Db.Add("plat_user", new { userid = "u1", username = "User" });
            // There is no ST9 row, so a line on K9 maps to a style that doesn't exist, which the
            // failure test relies on.
            Db.Add("b_style", new { id = "ST1", j_cost = 5, j_price = 8, x_price = 20 }, new { id = "ST2", j_cost = 6, j_price = 9, x_price = 30 });
            // K1 and K2 share ST1 and K3 is ST2, so a standard order has two styles and three item
            // lines.
            Db.Add("b_clothing", Sku("C1", "K1", "ST1"), Sku("C2", "K2", "ST1"), Sku("C3", "K3", "ST2"), Sku("C9", "K9", "ST9"));
            // Only W1 (id DW1) has stock: 5 of C1, 1 of C3 and none of C2. An order's 1 C2 and 2
            // C3 leave W1 short by 1 each, the 2 pieces every W1 transfer asserts.
            Db.Add("view_b_stock", new { depot_id = "DW1", clothing_id = "C1", k_num = 5 }, new { depot_id = "DW1", clothing_id = "C3", k_num = 1 });
        }

        /// <summary>
        /// Ids are D plus the code and merchant ids M plus the code, so W3 appears as DW3 in
        /// setdepot_id; parentid holds the region and st_bank_name the refill depot of a short
        /// warehouse.
        /// </summary>
        private static void Depot(string code, int type, string region, string bankName = null, string account = null) =>
            Db.Add("b_depot", new { id = "D" + code, depotid = code, ec_depotid = code, d_type = type, s_name = code, merchant_id = "M" + code, parentid = region, st_bank_name = bankName, st_bank_account = account });

        /// <summary>
        /// clothingid and oldclothing both carry the SKU code that the staged lines use.
        /// </summary>
        private static object Sku(string id, string sku, string style) => new { id, clothingid = sku, oldclothing = sku, style_id = style, x_price = 20 };

        /// <summary>An order of 4 items in 2 styles: 88 with the post fee, 86 without; W1 lacks 2 of them (43).</summary>
        private static void Order(string table, string key, string warehouse, string shop, string code = null, int issell = 0,
            DateTime? delivery = null, string user = "u1", bool lines = true, DateTime? locked = null)
        {
            // The header is written even when lines is false, so tests can give an order no lines
            // or other lines; locked fills selldate, the claim time the locking test sets.
            Db.Add(table, new { order_key = key, code = code ?? "G-" + key, platform_code = "PL-" + key, warehouse_code = warehouse, shop_code = shop, zhx_user = user, delivery_date = delivery ?? Day, crdate = Day, issell, selldate = locked });
            // Worked sums: qty 1+1+2 = 4 and amounts 18+18+50 = 86, plus the one post fee 2 = 88.
            // The W1 transfer's 43 fits 18 for the missing K2 plus 25 for one of the two K3
            // pieces.
            if (lines)
                Db.Add(table + "Sub",
                    new { order_key = key, item_code = "I1", sku_code = "K1", qty = 1, amount_after = 18, post_fee = 2 },
                    new { order_key = key, item_code = "I1", sku_code = "K2", qty = 1, amount_after = 18, post_fee = 0 },
                    new { order_key = key, item_code = "I2", sku_code = "K3", qty = 2, amount_after = 50, post_fee = 0 });
        }

        /// <summary>The four shipping kinds most jobs tell apart, and one order with an empty code.</summary>
        private static void FiveOrders(string table, string marketplace = "W2")
        {
            // Ships from the short central warehouse W1 to the online shop, so it needs a
            // transfer.
            Order(table, "O1", "W1", "P1");
            // With the default W2 it ships from the marketplace warehouse; LD passes W1, which
            // makes O2 a W1 order for the marketplace shop P2 instead.
            Order(table, "O2", marketplace, marketplace == "W2" ? "P1" : "P2");
            // Store S1 lies in the shop's region R1.
            Order(table, "O3", "S1", "P1");
            // Store S3 lies in region R2, not the shop's region.
            Order(table, "O4", "S3", "P1");
            // The empty code fails the order-code check; AssertFiveRun expects this order reset to
            // issell 0.
            Order(table, "O5", "W1", "P1", code: "");
        }

        /// <summary>
        /// Every job gets the same host settings: Post_feeCheck=1 puts the post fee into the sums,
        /// and without SellSureDate every order fails (see the last test).
        /// </summary>
        private static (CloudDataEntity res, string printed) Run(string job) =>
            Db.Run("BLGySell_" + job + ".GYSellSource", "ProgressID=p1", "Post_feeCheck=1", "SellSureDate=1", "UserName=Admin");

        /// <summary>Five orders, the one with an empty code failed the parameter check, was counted and reset.</summary>
        private static void AssertFiveRun(CloudDataEntity res, string table)
        {
            Assert.True(res.Success);
            // RecordCount counts the failed orders: one here, two in the failure test.
            Assert.Equal(1, res.RecordCount);
            Assert.Equal("处理完成,本次共获取5,成功4,失败1", res.Value);
            Assert.Equal("生成出错:管易单据gy_code不能为空!", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE NowStatus=-1").GetString("WorkInfo"));
            // The failed order is released to issell 0, so a later run can pick it up again.
            Assert.Equal("0", Src(table, "O5").GetString("issell"));
            Assert.Equal(8, Db.Rows("SELECT * FROM lzj_GY_WorkProgress WHERE ProgressID='p1'").Count);
            Assert.Equal(2, Db.Rows("SELECT * FROM lzj_GY_InterfaceLog").Count);
        }

        private static DbObject Src(string table, string key) => Db.Row($"SELECT * FROM {table} WHERE order_key=@key", new { key });

        private static (string issell, string ismove) State(DbObject src) => (src.GetString("issell"), src.GetString("ismove"));

        /// <summary>Asserts the totals and line counts of the document numbered no; returns its id.</summary>
        private static string Doc(string table, string noCol, string no, string styleKey, int styles, int items, int znums, decimal spsums,
            string znumsCol = "znums", string spsumsCol = "spsums")
        {
            // noCol and styleKey differ by job: some number documents in code and others in bill,
            // and styles link through code, pid, move_id and similar columns.
            var doc = Db.Row($"SELECT * FROM {table} WHERE {noCol}=@no", new { no });
            string id = doc.GetString("id");
            // LORRATEC keeps its totals in s_nums and s_prices, so the total columns are
            // parameters.
            Assert.Equal((znums, spsums), (doc.GetInt32(znumsCol), doc.GetDecimal(spsumsCol)));
            Assert.Equal(styles, Db.Rows($"SELECT * FROM {table}style WHERE {styleKey}=@id", new { id }).Count);
            // Item lines are always matched on code against the document id.
            Assert.Equal(items, Db.Rows($"SELECT * FROM {table}sub WHERE code=@id", new { id }).Count);
            return id;
        }

        [Fact]
        public void LD_ships_by_depot_kind_as_delivery_note_warehouse_transfer_same_region_transfer_or_store_return()
        {
            FiveOrders(Lzj, marketplace: "W1");
            var (res, printed) = Run("LD");

            AssertFiveRun(res, Lzj);
            var o1 = Src(Lzj, "O1");
            // ismove 1 means W1 was short, so a transfer was made and its code stored in moveid.
            Assert.Equal(("1", "1"), State(o1));
            string sell = Doc("u_sell", "code", o1.GetString("sellid"), "code", 2, 3, 4, 88m);
            string move = Doc("u_move", "code", o1.GetString("moveid"), "code", 2, 2, 2, 43m);
            // The note's cz_code points back to the transfer.
            Assert.Equal(o1.GetString("moveid"), Db.Row("SELECT * FROM u_sell WHERE id=@sell", new { sell }).GetString("cz_code"));
            Assert.Contains($"ChkSureMove(收货单登帐, {move}", printed);
            Assert.Contains($"ChkSureSellGet(收货单登帐, {sell}", printed);
            var o2 = Src(Lzj, "O2");
            // W1 is short here too, but an order for the marketplace shop gets no transfer, so
            // ismove is -2.
            Assert.Equal(("1", "-2"), State(o2));
            Doc("u_sell", "code", o2.GetString("sellid"), "code", 2, 3, 4, 88m);
            var o3 = Src(Lzj, "O3");
            // A store in the shop's region ships by transfer alone: issell -2, no note code, and
            // the full 88 on the transfer.
            Assert.Equal(("-2", "1", ""), (o3.GetString("issell"), o3.GetString("ismove"), o3.GetString("sellid")));
            Assert.Contains($"ChkSureMoveGet(收货单登帐, {Doc("u_move", "code", o3.GetString("moveid"), "code", 2, 3, 4, 88m)}", printed);
            Assert.Equal("同区调拨调拨单生成成功!", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE GYOrder='G-O3'").GetString("WorkInfo"));
            var o4 = Src(Lzj, "O4");
            // A store in another region produces a store delivery (u_msell), whose code goes into
            // moveid.
            Assert.Equal(("-2", "1"), State(o4));
            Assert.Contains($"ChkSureMoveSellGet(收货单登帐, {Doc("u_msell", "code", o4.GetString("moveid"), "code", 2, 3, 4, 88m)}", printed);
        }

        [Fact]
        public void LORMEDEX_ships_as_delivery_note_with_warehouse_transfer_or_from_a_store_as_store_delivery()
        {
            FiveOrders(Lzj);
            var (res, printed) = Run("LORMEDEX");

            AssertFiveRun(res, Lzj);
            var o1 = Src(Lzj, "O1");
            Assert.Equal(("1", "1"), State(o1));
            Doc("u_sell", "code", o1.GetString("sellid"), "code", 2, 3, 4, 88m);
            // Here transfers are numbered in bill and their styles link through pid; gy_bill and
            // send_bill tie the transfer to the order and its note.
            string move = Doc("u_move", "bill", o1.GetString("moveid"), "pid", 2, 2, 2, 43m);
            var moveRow = Db.Row("SELECT * FROM u_move");
            Assert.Equal(("G-O1", o1.GetString("sellid")), (moveRow.GetString("gy_bill"), moveRow.GetString("send_bill")));
            Assert.Contains($"ChkSureMove(GetSure, {move}", printed);
            var o2 = Src(Lzj, "O2");
            Assert.Equal(("1", "-2"), State(o2));
            Doc("u_sell", "code", o2.GetString("sellid"), "code", 2, 3, 4, 88m);
            // Unlike LD, region makes no difference: both store orders become store deliveries.
            foreach (var key in new[] { "O3", "O4" })
            {
                var o = Src(Lzj, key);
                Assert.Equal(("-2", "1"), State(o));
                Assert.Contains($"ChkSureMoveSellGet(GetSure, {Doc("u_msell", "code", o.GetString("moveid"), "code", 2, 3, 4, 88m)}", printed);
            }
        }

        [Fact]
        public void LORRATEC_ships_as_delivery_note_with_warehouse_transfer_or_from_a_store_as_store_delivery_with_logistics()
        {
            FiveOrders(Lzj);
            var (res, printed) = Run("LORRATEC");

            AssertFiveRun(res, Lzj);
            var o1 = Src(Lzj, "O1");
            Assert.Equal(("1", "1"), State(o1));
            string sell = Doc("u_sell", "bill", o1.GetString("sellid"), "u_g_size_d_id", 2, 3, 4, 88m, "s_nums", "s_prices");
            Doc("u_move", "bill", o1.GetString("moveid"), "u_g_mov_d_id", 2, 2, 2, 43m, "s_nums", "s_prices");
            Assert.Contains($"ChkSureSellGet(SureGetAccount, {sell}", printed);
            // O2 ships from W2, so it gets no transfer.
            Assert.Equal(("1", "-2"), State(Src(Lzj, "O2")));
            var o3 = Src(Lzj, "O3");
            Assert.Equal(("-2", "1"), State(o3));
            string msell = Doc("u_msell", "bill", o3.GetString("moveid"), "u_g_msizedetail_d_id", 2, 3, 4, 88m, "s_nums", "s_prices");
            // Each store delivery gets a logistics row whose company is the shop code and whose
            // cr_user is the UserName setting.
            var logistics = Db.Row("SELECT * FROM u_logistics WHERE code=@msell", new { msell });
            Assert.Equal(("P1", "Admin"), (logistics.GetString("company"), logistics.GetString("cr_user")));
            // Two rows each, for O3 and O4.
            Assert.Equal(2, Db.Rows("SELECT * FROM u_logistics").Count);
            Assert.Equal(2, Db.Rows("SELECT * FROM u_msell").Count);
        }

        [Fact]
        public void MIRARA_ships_every_order_as_delivery_note_and_only_a_central_warehouse_gets_a_transfer()
        {
            Order(Lzj, "O1", "W1", "P1");
            Order(Lzj, "O2", "W1", "P2");
            Order(Lzj, "O3", "W1", "S3");   // a shop that is no online shop: "店铺发货"
            Order(Lzj, "O4", "S1", "P1");
            Order(Lzj, "O5", "W1", "P1", code: "");
            var (res, printed) = Run("MIRARA");

            AssertFiveRun(res, Lzj);
            var o1 = Src(Lzj, "O1");
            Assert.Equal(("1", "1"), State(o1));
            Doc("u_sell", "code", o1.GetString("sellid"), "code", 2, 3, 4, 88m);
            // MIRARA links transfer styles through move_id.
            Assert.Contains($"ChkSureMove(SureAppD, {Doc("u_move", "code", o1.GetString("moveid"), "move_id", 2, 2, 2, 43m)}", printed);
            // A W1 order for P2, a W1 order for the store shop S3 and a store order all get a note
            // and no transfer, although W1 is short for the first two.
            foreach (var key in new[] { "O2", "O3", "O4" })
            {
                var o = Src(Lzj, key);
                Assert.Equal(("1", "-2"), State(o));
                Assert.Contains($"ChkSureSellGet(SureAppD, {Doc("u_sell", "code", o.GetString("sellid"), "code", 2, 3, 4, 88m)}", printed);
            }
            // OpJson records the shipping kind chosen for the order.
            Assert.Equal("发货机构：店铺发货", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE GYOrder='G-O3'").GetString("OpJson"));
            Assert.Single(Db.Rows("SELECT * FROM u_move"));
            Assert.Empty(Db.Rows("SELECT * FROM u_msell"));
        }

        [Fact]
        public void SM_ships_from_the_brand_staging_and_writes_label_rows_for_each_document()
        {
            FiveOrders(Brilaro);
            // One label row each for O1's K1 and O3's K2.
            Db.Add(Brilaro + "SubUnique", new { order_key = "O1", sku_code = "K1", unique_code = "TM1", qty = 1 }, new { order_key = "O3", sku_code = "K2", unique_code = "TM3", qty = 1 });
            var (res, printed) = Run("SM");

            AssertFiveRun(res, Brilaro);
            var o1 = Src(Brilaro, "O1");
            Assert.Equal(("1", "1"), State(o1));
            string sell = Doc("u_sell", "code", o1.GetString("sellid"), "code", 2, 3, 4, 88m);
            string move = Doc("u_move", "code", o1.GetString("moveid"), "master_id", 2, 2, 2, 43m);
            // SM marks its transfers with the SpecialMove type.
            Assert.Equal((int)enum_u_move_d_type.SpecialMove, Db.Row("SELECT * FROM u_move").GetInt32("d_type"));
            // The note comment is the platform code followed by a shortage remark that holds the
            // transfer code.
            Assert.Equal("PL-O1 库存不足,自动产生调拨单[" + o1.GetString("moveid") + "]至此仓", Db.Row("SELECT * FROM u_sell WHERE id=@sell", new { sell }).GetString("comment"));
            Assert.Contains($"ChkSureMove(MoveGet_Balance1, {move}", printed);
            Assert.Equal(("1", "-2"), State(Src(Brilaro, "O2")));
            var o3 = Src(Brilaro, "O3");
            Assert.Equal(("-2", "1"), State(o3));
            string msell = Doc("u_msell", "code", o3.GetString("moveid"), "code", 2, 3, 4, 88m);
            Assert.Equal("PL-O3", Db.Row("SELECT * FROM u_msell WHERE id=@msell", new { msell }).GetString("comment"));
            Assert.Contains($"ChkSureMoveSellGet(MoveGet_Balance1, {msell}", printed);
            // Ordered by menuid there are two label rows for each of the note, the transfer and
            // the store delivery.
            var labels = Db.Rows("SELECT * FROM tm_formlist ORDER BY menuid");
            Assert.Equal(new[] { "1021002", "1021010", "1022003", "1022004", "1022005", "1022006" }, labels.Select(l => l.GetString("menuid")));
            Assert.Equal(new[] { sell, sell, move, move, msell, msell }, labels.Select(l => l.GetString("code")));
            // The first row carries the unique code, C1 mapped from K1, and the username of u1.
            Assert.Equal(("TM1", "C1", "User"), (labels[0].GetString("tmid"), labels[0].GetString("clothing_id"), labels[0].GetString("cr_name")));
        }

        [Fact]
        public void Locked_orders_wait_three_hours_and_orders_with_an_unmapped_line_are_not_picked()
        {
            // Claimed by a delivery only an hour old, too recent to free, so it stays at 10.
            Order(Lzj, "O1", "W1", "P1", issell: 10, delivery: DateTime.Now.AddHours(-1));
            // Claimed a day ago with no selldate, so it is freed, processed and ends at 1.
            Order(Lzj, "O2", "W1", "P1", issell: 10, delivery: DateTime.Now.AddDays(-1));
            Order(Lzj, "O3", "W1", "P1");
            // An extra line with an empty sku keeps O3 from being picked at all, so it stays 0 and
            // isn't counted.
            Db.Add(Lzj + "Sub", new { order_key = "O3", item_code = "I3", sku_code = "", qty = 1 });
            // The delivery is a day old, but selldate an hour ago still holds the order at 10.
            Order(Lzj, "O4", "W1", "P1", issell: 10, delivery: DateTime.Now.AddDays(-1), locked: DateTime.Now.AddHours(-1));
            var (res, _) = Run("LD");

            Assert.Equal("处理完成,本次共获取1,成功1,失败0", res.Value);
            Assert.Equal("10", Src(Lzj, "O1").GetString("issell"));
            Assert.Equal("10", Src(Lzj, "O4").GetString("issell"));
            Assert.Equal("1", Src(Lzj, "O2").GetString("issell"));
            Assert.Equal("0", Src(Lzj, "O3").GetString("issell"));
            Assert.Single(Db.Rows("SELECT * FROM u_sell"));
        }

        [Fact]
        public void Failed_orders_are_rolled_back_and_reset_while_the_others_succeed()
        {
            // W2 to P1 succeeds with a note and no transfer.
            Order(Lzj, "O1", "W2", "P1");
            // No plat_user row exists for this user.
            Order(Lzj, "O2", "W1", "P1", user: "nobody");
            Order(Lzj, "O3", "S1", "P1", lines: false);
            // The only line is on K9, whose style ST9 doesn't exist.
            Db.Add(Lzj + "Sub", new { order_key = "O3", item_code = "I9", sku_code = "K9", qty = 1, amount_after = 10 });
            var (res, _) = Run("LD");

            Assert.Equal(2, res.RecordCount);
            Assert.Equal("处理完成,本次共获取3,成功1,失败2", res.Value);
            Assert.Single(Db.Rows("SELECT * FROM u_sell"));
            // No transfer remains, although O2 came from the short W1.
            Assert.Empty(Db.Rows("SELECT * FROM u_move"));
            Assert.Equal("明远用户编号未设置,请检查配置文件!", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE GYOrder='G-O2'").GetString("WorkInfo"));
            Assert.Equal("单据款式明细不存在!", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE GYOrder='G-O3'").GetString("WorkInfo"));
            foreach (var key in new[] { "O2", "O3" })
                Assert.Equal(("0", ""), (Src(Lzj, key).GetString("issell"), Src(Lzj, key).GetString("sellid")));
        }

        [Fact]
        public void An_order_staged_twice_gets_one_note_and_keeps_it()
        {
            // Same order_key twice: the first header gets no lines of its own, and the second adds
            // the lines that both headers share by key.
            Order(Lzj, "O1", "W3", "P1", lines: false);
            Order(Lzj, "O1", "W3", "P1");
            // W3 has no stock and no refill depot, so no transfer.
            Depot("W3", 0, "R0");
            var (res, _) = Run("LD");

            Assert.Equal("处理完成,本次共获取2,成功1,失败1", res.Value);
            Assert.Equal("单据不存在或已生成!", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE NowStatus=-1").GetString("WorkInfo"));
            Assert.Single(Db.Rows("SELECT * FROM u_sell"));
            // Both rows end with issell 1 and a sellid; the second pick reports the note already
            // made and keeps it.
            Assert.All(Db.Rows("SELECT * FROM lzj_gy_sell"), o => Assert.Equal(("1", false), (o.GetString("issell"), string.IsNullOrEmpty(o.GetString("sellid")))));
        }

        [Fact]
        public void A_transfer_style_moves_the_sum_of_its_sku_shortfalls()
        {
            Db.Add("b_clothing", Sku("C4", "K4", "ST2"));
            // Stock of -2 with 1 ordered counts as 1 short, not 3.
            Db.Add("view_b_stock", new { depot_id = "DW1", clothing_id = "C4", k_num = -2 });
            Order(Lzj, "O1", "W1", "P1");
            Db.Add(Lzj + "Sub", new { order_key = "O1", item_code = "I2", sku_code = "K4", qty = 1, amount_after = 25, post_fee = 0 });
            Run("LD");

            var style = Db.Row("SELECT * FROM u_movestyle WHERE style_id='ST2'");
            var skus = Db.Rows("SELECT * FROM u_movesub WHERE mstyle_id=@id", new { id = style.GetString("id") });
            // ST2 moves 1 C3 plus 1 C4 = 2, and its SKU lines add up to the same.
            Assert.Equal((2, 2), (style.GetInt32("nums"), skus.Sum(r => r.GetInt32("nums"))));
        }

        [Fact]
        public void Warehouse_shortage_without_a_refill_depot_is_noted_and_full_stock_needs_no_transfer()
        {
            // W3 has no refill depot and no stock; W4 has W9 as refill and 9 of each SKU.
            Depot("W3", 0, "R0"); Depot("W4", 0, "R0", bankName: "W9");
            Db.Add("view_b_stock", new { depot_id = "DW4", clothing_id = "C1", k_num = 9 }, new { depot_id = "DW4", clothing_id = "C2", k_num = 9 }, new { depot_id = "DW4", clothing_id = "C3", k_num = 9 });
            Order(Lzj, "O1", "W3", "P1");
            Order(Lzj, "O2", "W4", "P1");
            Run("LD");

            Assert.Empty(Db.Rows("SELECT * FROM u_move"));
            var short3 = Db.Row("SELECT * FROM u_sell WHERE setdepot_id='DW3'");
            // Without a refill depot the shortage is only noted in the comment, and cz_code stays
            // empty.
            Assert.Equal(("", "PL-O1 库存不足,但发货仓店对应的调拨仓未设置,不生成成品仓库至此仓的自动调拨单!"), (short3.GetString("cz_code"), short3.GetString("comment")));
            Assert.Equal("PL-O2", Db.Row("SELECT * FROM u_sell WHERE setdepot_id='DW4'").GetString("comment"));
            // ismove is -2 for both: O1 lacks a refill depot and O2 has no shortage.
            Assert.Equal(("1", "-2"), State(Src(Lzj, "O1")));
            Assert.Equal(("1", "-2"), State(Src(Lzj, "O2")));
        }

        [Fact]
        public void Host_settings_a_missing_date_type_fails_each_order_and_post_fee_off_leaves_the_fee_out()
        {
            Order(Lzj, "O1", "W1", "P1");
            // With no SellSureDate the order fails with a generation error and is reset.
            var (res, _) = Db.Run("BLGySell_LD.GYSellSource", "ProgressID=p1", "Post_feeCheck=1");

            Assert.Equal(1, res.RecordCount);
            Assert.StartsWith("生成出错:", Db.Row("SELECT * FROM lzj_GY_WorkProgress WHERE NowStatus=-1").GetString("WorkInfo"));
            Assert.Equal("0", Src(Lzj, "O1").GetString("issell"));

            // Post_feeCheck=0 leaves out the post fee of 2: 86 instead of 88.
            Db.Run("BLGySell_LD.GYSellSource", "ProgressID=p2", "Post_feeCheck=0", "SellSureDate=1");
            Assert.Equal(86m, Db.Row("SELECT * FROM u_sell").GetDecimal("spsums"));
        }
    }
}
