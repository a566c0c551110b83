/*
 * Tests of the BLLorratecGYDepotStyleSet job, each called through Db.Run as "Class.Method" with
 * "name=value" arguments. xUnit builds a new instance for every test, so the constructor gives
 * each test the same five stores, five styles and three synced style codes, with no store/style
 * pairs. A test stages pairs, runs one method, then reads back either the table, as sorted
 * "depot/style" text through Pairs, or the call's RecordCount and JSON Data through Field.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

namespace CALNOTO.GyDataSync.Tests
{
    /// <summary>BLLorratecGYDepotStyleSet: the store/style pairs (LZJ_GY_DepotStyle) that take part in stock sync.</summary>
    public class DepotStyleSetTests
    {
        /// <summary>
        /// The class part of the job name; each test appends the method, giving e.g.
        /// "BLLorratecGYDepotStyleSet.SelGYDptList".
        /// </summary>
        private const string Job = "BLLorratecGYDepotStyleSet.";

        public DepotStyleSetTests()
        {
            Db.Clear("LZJ_GY_DepotStyle", "LZJ_GY_ProductStyle", "b_depot", "b_style");
            // Only d1 and d2 have states 1, ec_depot_set 1 and a non-empty ec_depotid; d3, d4 and
            // d5 each miss one of these, so the tests expect just D01 and D02 wherever enabled
            // online stores are listed or added. D02's f_name is empty while its s_name is not,
            // which the name assertions and keyword searches below rely on.
            Db.Add("b_depot",
                new { id = "d1", depotid = "D01", s_name = "S1", f_name = "Shop One", ec_depotid = "EC1", ec_depot_set = 1, states = 1 },
                new { id = "d2", depotid = "D02", s_name = "Shop Two", f_name = "", ec_depotid = "EC2", ec_depot_set = 1, states = 1 },
                new { id = "d3", depotid = "D03", s_name = "Closed", ec_depotid = "EC3", ec_depot_set = 1, states = 0 },
                new { id = "d4", depotid = "D04", s_name = "Not set", ec_depotid = "EC4", ec_depot_set = 0, states = 1 },
                new { id = "d5", depotid = "D05", s_name = "No EC id", ec_depotid = "", ec_depot_set = 1, states = 1 });
            // S01 to S03 are online (st_ec1 1) and enabled; S04 is not online and S05 is disabled.
            Db.Add("b_style",
                new { id = "s1", styleid = "S01", s_name = "Coat", st_year = "2026", st_month = "1", st_ec1 = 1, states = 1, x_price = 100 },
                new { id = "s2", styleid = "S02", s_name = "Shirt", st_year = "2026", st_month = "2", st_ec1 = 1, states = 1, x_price = 50 },
                new { id = "s3", styleid = "S03", s_name = "Hat", st_year = "2026", st_month = "3", st_ec1 = 1, states = 1, x_price = 20 },
                new { id = "s4", styleid = "S04", s_name = "Not online", st_ec1 = 0, states = 1 },
                new { id = "s5", styleid = "S05", s_name = "Disabled", st_ec1 = 1, states = 0 });
            // S04 and S05 are left out, so these three codes are the styles GYDptStyleAdd is
            // expected to pair with a store.
            Db.Add("LZJ_GY_ProductStyle", new { styleid = "S01" }, new { styleid = "S02" }, new { styleid = "S03" });
        }

        /// <summary>Stages pairs "depot/style".</summary>
        private static void Stage(params string[] pairs)
        {
            // Each "depot/style" text is split at '/' into the two codes; staged rows get cr_name
            // "old", so a test can tell them from rows an add writes with the calling UserId.
            foreach (var p in pairs) Db.Add("LZJ_GY_DepotStyle", new { depotid = p.Split('/')[0], styleid = p.Split('/')[1], cr_name = "old" });
        }

        /// <summary>
        /// Sorted by store, then style, and joined with spaces, e.g. "D01/S01 D02/S02"; an empty
        /// table gives an empty string.
        /// </summary>
        private static string Pairs() => string.Join(" ", Db.Rows("SELECT depotid, styleid FROM LZJ_GY_DepotStyle ORDER BY depotid, styleid")
            .Select(r => r.GetString("depotid") + "/" + r.GetString("styleid")));

        /// <summary>The values of one field of the rows in a call's JSON Data.</summary>
        private static string Field(string data, string name) =>
            string.Join(",", JsonDocument.Parse(data).RootElement.EnumerateArray().Select(e => e.GetProperty(name).GetString()));

        [Fact]
        public void SelGYDptList_gives_the_enabled_online_stores()
        {
            var (res, _) = Db.Run(Job + "SelGYDptList", "UserId=u1");

            Assert.True(res.Success);
            Assert.Equal("D01,D02", Field(res.Data, "depotid"));
            // D02's own f_name is empty, yet the expected name is its s_name "Shop Two".
            Assert.Equal("Shop One,Shop Two", Field(res.Data, "f_name"));
            Assert.Equal("EC1,EC2", Field(res.Data, "ec_depotid"));
        }

        [Fact]
        public void SelGYStyList_gives_the_enabled_online_styles()
        {
            var (res, _) = Db.Run(Job + "SelGYStyList", "UserId=u1");

            Assert.Equal("S01,S02,S03", Field(res.Data, "styleid"));
            // The style name comes back in the field stylename, filled from b_style.s_name.
            Assert.Equal("Coat,Shirt,Hat", Field(res.Data, "stylename"));
        }

        [Fact]
        public void GYDptStyleAdd_adds_the_synced_styles_to_the_store()
        {
            // Store D01 gets a pair with each of S01 to S03 and none with S04 or S05.
            Db.Run(Job + "GYDptStyleAdd", "depotid=D01", "UserId=u1");

            Assert.Equal("D01/S01 D01/S02 D01/S03", Pairs());
            var row = Db.Row("SELECT * FROM LZJ_GY_DepotStyle WHERE styleid='S02'");
            // An added row records the calling UserId as creator and a non-empty cr_date; staged
            // rows set neither.
            Assert.Equal("u1", row.GetString("cr_name"));
            Assert.NotEqual("", row.GetString("cr_date"));
        }

        [Fact]
        public void GYStyleDptAdd_adds_the_enabled_online_stores_to_the_style()
        {
            Db.Run(Job + "GYStyleDptAdd", "styleid=S02", "UserId=u1");

            // S02 is paired with D01 and D02, the two stores SelGYDptList gives; both rows are
            // new, so both carry u1.
            Assert.Equal("D01/S02 D02/S02", Pairs());
            Assert.Equal(2, Db.Rows("SELECT * FROM LZJ_GY_DepotStyle WHERE cr_name='u1'").Count);
        }

        [Fact]
        public void SelGYDptStylePager_gives_a_page_of_the_store_styles_and_the_total()
        {
            // Three of the four staged pairs belong to D01; with pagesize 2, page 1 holds the
            // first two by style code, while RecordCount counts all three and leaves out D02/S01.
            Stage("D01/S01", "D01/S02", "D01/S03", "D02/S01");
            var (res, _) = Db.Run(Job + "SelGYDptStylePager", "depotid=D01", "pageindex=1", "pagesize=2", "keywords=", "UserId=u1");

            Assert.Equal(3, res.RecordCount);
            Assert.Equal("S01,S02", Field(res.Data, "styleid"));
            Assert.Equal("Coat,Shirt", Field(res.Data, "stylename"));
            // Data carries each pair's own creator, here the staged "old".
            Assert.Equal("old,old", Field(res.Data, "cr_name"));
        }

        [Fact]
        public void SelGYStyleDptPager_gives_a_page_of_the_style_stores_and_the_total()
        {
            Stage("D01/S01", "D02/S01", "D01/S02");
            // S01 has two stores, D01 and D02; page 2 of size 1 is the second of them, and D01/S02
            // is neither shown nor counted.
            var (res, _) = Db.Run(Job + "SelGYStyleDptPager", "styleid=S01", "pageindex=2", "pagesize=1", "keywords=", "UserId=u1");

            Assert.Equal(2, res.RecordCount);
            Assert.Equal("D02", Field(res.Data, "depotid"));
            // Shown as its s_name, as in SelGYDptList, since D02's f_name is empty.
            Assert.Equal("Shop Two", Field(res.Data, "f_name"));
        }

        [Fact]
        public void GYDptStyleDelByOne_deletes_one_pair()
        {
            Stage("D01/S01", "D01/S02", "D02/S02");
            Db.Run(Job + "GYDptStyleDelByOne", "depotid=D01", "styleid=S02", "UserId=u1");

            // Only the pair naming both D01 and S02 goes; D01's other style and S02's other store
            // stay.
            Assert.Equal("D01/S01 D02/S02", Pairs());
        }

        [Fact]
        public void DelGYDptStyleList_clears_the_store()
        {
            Stage("D01/S01", "D01/S02", "D02/S02");
            Db.Run(Job + "DelGYDptStyleList", "depotid=D01", "UserId=u1");

            // Every D01 pair goes, whatever its style.
            Assert.Equal("D02/S02", Pairs());
        }

        [Fact]
        public void DelGYStyleDptList_clears_the_style()
        {
            Stage("D01/S01", "D01/S02", "D02/S02");
            Db.Run(Job + "DelGYStyleDptList", "styleid=S02", "UserId=u1");

            // Every S02 pair goes, in any store.
            Assert.Equal("D01/S01", Pairs());
        }

        // Paging bounds: pages from 1, the last page partly full, a page past the end empty; RecordCount is the
        // total of the filtered rows; a pair whose style is not in LZJ_GY_ProductStyle is not listed.
        [Theory]
        [InlineData("2", "2", "", "S03", 3)]
        [InlineData("3", "2", "", "", 3)]
        [InlineData("1", "5", "HIR", "S02", 1)]  // the keyword matches "Shirt" regardless of case
        [InlineData("1", "5", "03", "S03", 1)]
        public void Store_pager_pages_and_filters(string index, string size, string keywords, string styles, int total)
        {
            // D01/S04 is not listed, so D01 has three rows S01 to S03: page 2 of size 2 starts at
            // row 3 and holds S03 alone, page 3 would start at row 5 and is empty, which Field
            // gives as an empty string; with a keyword, the total counts only the matches.
            Stage("D01/S01", "D01/S02", "D01/S03", "D01/S04", "D02/S01");
            var (res, _) = Db.Run(Job + "SelGYDptStylePager", "depotid=D01", "pageindex=" + index, "pagesize=" + size, "keywords=" + keywords, "UserId=u1");

            Assert.Equal(total, res.RecordCount);
            Assert.Equal(styles, Field(res.Data, "styleid"));
        }

        [Theory]
        [InlineData("D02", "D02", 1)]
        [InlineData("One", "D01", 1)]
        [InlineData("Two", "", 0)]  // the search reads f_name, empty but not NULL for D02, not the shown s_name
        public void Style_pager_keywords_search_store_code_and_name(string keywords, string depots, int total)
        {
            Stage("D01/S01", "D02/S01");
            // "D02" matches D02's store code, "One" matches D01's f_name "Shop One".
            var (res, _) = Db.Run(Job + "SelGYStyleDptPager", "styleid=S01", "pageindex=1", "pagesize=5", "keywords=" + keywords, "UserId=u1");

            Assert.Equal(total, res.RecordCount);
            Assert.Equal(depots, Field(res.Data, "depotid"));
        }

        [Fact]
        public void Unknown_store_or_style_pages_nothing_and_deletes_nothing()
        {
            Stage("D01/S01", "D02/S02");

            // An unknown code gives a zero total and Data as the empty JSON array "[]"; keywords
            // is not passed to these calls.
            Assert.Equal((0, "[]"), Result(Db.Run(Job + "SelGYDptStylePager", "depotid=DXX", "pageindex=1", "pagesize=2", "UserId=u1").res));
            Assert.Equal((0, "[]"), Result(Db.Run(Job + "SelGYStyleDptPager", "styleid=SXX", "pageindex=1", "pagesize=2", "UserId=u1").res));
            // Neither staged pair is D01 with S02, so this delete finds no row even though D01 and
            // S02 each exist.
            Db.Run(Job + "GYDptStyleDelByOne", "depotid=D01", "styleid=S02", "UserId=u1");
            Db.Run(Job + "DelGYDptStyleList", "depotid=DXX", "UserId=u1");
            Db.Run(Job + "DelGYStyleDptList", "styleid=SXX", "UserId=u1");
            Assert.Equal("D01/S01 D02/S02", Pairs());
        }

        /// <summary>
        /// Pairs the total with the raw JSON Data so one assertion checks both.
        /// </summary>
        private static (int, string) Result(Cloud.Public.Entity.CloudDataEntity res) => (res.RecordCount, res.Data);

        // Adding a pair that is there already keeps the one row and its creator; the two adds meet on the same pairs.
        [Fact]
        public void Adding_a_pair_twice_keeps_it_once()
        {
            Stage("D01/S02");
            // Trace: the staged D01/S02 keeps "old"; u1's add writes D01/S01 and D01/S03, u2's
            // repeat writes nothing, and u2's add of S01 writes only D02/S01, so the S01 creators
            // by store are u1, then u2.
            Db.Run(Job + "GYDptStyleAdd", "depotid=D01", "UserId=u1");
            Db.Run(Job + "GYDptStyleAdd", "depotid=D01", "UserId=u2");
            Db.Run(Job + "GYStyleDptAdd", "styleid=S01", "UserId=u2");

            Assert.Equal("D01/S01 D01/S02 D01/S03 D02/S01", Pairs());
            Assert.Equal("old", Db.Row("SELECT cr_name FROM LZJ_GY_DepotStyle WHERE styleid='S02'").GetString("cr_name"));
            Assert.Equal("u1 u2", string.Join(" ", Db.Rows("SELECT cr_name FROM LZJ_GY_DepotStyle WHERE styleid='S01' ORDER BY depotid").Select(r => r.GetString("cr_name"))));
        }

        // The adds read the user's own permission tables; a user id with ']' stays inside the quoted table name.
        [Fact]
        public void Adds_read_the_permission_table_of_a_user_whose_id_needs_quoting()
        {
            // D02 gains S01 to S03, then the S03 add writes D01/S03 and finds D02/S03 already
            // there, leaving four rows, each created by that user id.
            Db.Run(Job + "GYDptStyleAdd", "depotid=D02", "UserId=a]b\"c");
            Db.Run(Job + "GYStyleDptAdd", "styleid=S03", "UserId=a]b\"c");

            Assert.Equal("D01/S03 D02/S01 D02/S02 D02/S03", Pairs());
            // The id goes in as a parameter here, so its quote characters need no escaping in this
            // query.
            Assert.Equal(4, Db.Rows("SELECT * FROM LZJ_GY_DepotStyle WHERE cr_name=@u", new { u = "a]b\"c" }).Count);
        }
    }
}
