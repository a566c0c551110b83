/*
 * Plain data classes whose public properties stand for the columns of the retail, return-notice,
 * return and barcode-log tables that the sync jobs write. Each constructor only copies its
 * arguments into properties, and every subclass adds nothing but a forwarding constructor, so a
 * subclass carries exactly its base's columns. DbFactory.Insert, given such an object and a table
 * name, reads the object's public properties by reflection and turns each property name into a
 * quoted, lower-cased column name; DbFactory.Update does the same with its set and where objects.
 * Lines point at their header through code, and sub lines at their style line through style_code,
 * so those ids must exist before the lines are built.
 */
using System;

namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// A u_retail header as the jobs insert it; each property is the column it fills.
    /// </summary>
    public class en_uRetail
    {
        /// <summary>
        /// The ": this(...)" call runs the shorter constructor first, which fills the eleven shared
        /// fields; only then does this body add the five extra values, so nothing set here is
        /// overwritten.
        /// </summary>
        public en_uRetail(string _id, int _state, string _code, string _u_sell_code, object _selltype, object _salestype, object _d_type, string _depot_id, object _set_date, object _dj_date, object _comment, int _istime, int _ischeck, object _cr_date, object _cr_user, object _cr_name)
            : this(_id, _state, _code, _u_sell_code, _selltype, _salestype, _d_type, _depot_id, _cr_date, _cr_user, _cr_name)
        {
            // set_date and dj_date are object so a caller can pass a DateTime, DBNull or a number;
            // through DbFactory.Insert a number bound for a timestamp column becomes that many
            // days after 1900-01-01, so 2 is stored as 1900-01-03.
            this.set_date = _set_date;
            this.dj_date = _dj_date;
            this.comment = _comment;
            this.istime = _istime;
            this.ischeck = _ischeck;
        }
        /// <summary>
        /// Leaves set_date, dj_date and comment empty.
        /// </summary>
        public en_uRetail(string _id, int _state, string _code, string _u_sell_code, object _selltype, object _salestype, object _d_type, string _depot_id, object _cr_date, object _cr_user, object _cr_name)
        {
            // Besides the null set_date, dj_date and comment, istime and ischeck keep their int
            // default of 0; on insert the nulls reach the database as SQL NULL.
            this.id = _id;
            this.state = _state;
            this.code = _code;
            this.u_sell_code = _u_sell_code;
            this.selltype = _selltype;
            this.salestype = _salestype;
            this.d_type = _d_type;
            this.depot_id = _depot_id;
            this.cr_date = _cr_date;
            this.cr_user = _cr_user;
            this.cr_name = _cr_name;
        }
        /// <summary>
        /// The header key; lines built for this header carry this value in their code property.
        /// </summary>
        public string id { get; set; }
        public int state { get; set; }
        /// <summary>
        /// 单据号
        /// </summary>
        public string code { get; set; }
        /// <summary>
        /// 来源单据号
        /// </summary>
        public string u_sell_code { get; set; }
        /// <summary>
        /// Values typed object pass through untouched; on insert they go as untyped text, so null
        /// becomes NULL, a bool "1" or "0", a DateTime "yyyy-MM-dd HH:mm:ss.fff" and a number its
        /// invariant-culture text.
        /// </summary>
        public object selltype { get; set; }
        public object salestype { get; set; }
        public object d_type { get; set; }
        public string depot_id { get; set; }
        public object set_date { get; set; }
        public object dj_date { get; set; }
        public object comment { get; set; }
        /// <summary>
        /// Being int, istime and ischeck can never be written as NULL; an unset value goes in as 0.
        /// </summary>
        public int istime { get; set; }
        public int ischeck { get; set; }
        public object cr_date { get; set; }
        public object cr_user { get; set; }
        public object cr_name { get; set; }
    }

    /// <summary>
    /// A style line (u_retailstyle, u_outindentsetstyle); code is the header id.
    /// </summary>
    public class el_uRetailStyle
    {
        /// <summary>
        /// Nothing is derived or checked here: nums and the four prices are stored as given, and id
        /// is the value that sub lines later carry in style_code.
        /// </summary>
        public el_uRetailStyle(string _id, string _code, string _boxid, object _style_id, object _nums, object _j_cost, object _j_price, object _x_price, object _discount, object _s_price, object _comment)
        {
            this.id = _id;
            this.code = _code;
            this.boxid = _boxid;
            this.style_id = _style_id;
            this.nums = _nums;
            this.j_cost = _j_cost;
            this.j_price = _j_price;
            this.x_price = _x_price;
            this.discount = _discount;
            this.s_price = _s_price;
            this.comment = _comment;
        }
        public string id { get; set; }
        public string code { get; set; }
        public string boxid { get; set; }
        public object style_id { get; set; }
        public object nums { get; set; }
        public object j_cost { get; set; }
        public object j_price { get; set; }
        public object x_price { get; set; }
        public object discount { get; set; }
        public object s_price { get; set; }
        public object comment { get; set; }
    }

    /// <summary>
    /// A u_retailsub line; code is the header id, style_code the id of its style line.
    /// </summary>
    public class el_uRetailSub
    {
        /// <summary>
        /// all_price is not computed from nums and a price here; the caller works it out, e.g. 3
        /// pieces at 12.50 give 37.50, and the constructor stores whatever it receives.
        /// </summary>
        public el_uRetailSub(string _id, string _code, object _style_code, object _clothing_id, object _nums, object _j_cost, object _j_price, object _x_price, object _discount, object _s_price, object _ps_price, decimal _all_price, object _comment, int _ecsorderid)
        {
            this.id = _id;
            this.code = _code;
            this.style_code = _style_code;
            this.clothing_id = _clothing_id;
            this.nums = _nums;
            this.j_cost = _j_cost;
            this.j_price = _j_price;
            this.x_price = _x_price;
            this.discount = _discount;
            this.s_price = _s_price;
            this.ps_price = _ps_price;
            this.all_price = _all_price;
            this.comment = _comment;
            this.ecsorderid = _ecsorderid;
        }
        public string id { get; set; }
        public string code { get; set; }
        public object style_code { get; set; }
        public object clothing_id { get; set; }
        public object nums { get; set; }
        public object j_cost { get; set; }
        public object j_price { get; set; }
        public object x_price { get; set; }
        public object discount { get; set; }
        public object s_price { get; set; }
        public object ps_price { get; set; }
        /// <summary>
        /// 数量*单价
        /// </summary>
        public decimal all_price { get; set; }
        public object comment { get; set; }
        /// <summary>
        /// An int, so it is written as 0 rather than NULL when the caller has no value.
        /// </summary>
        public int ecsorderid { get; set; }
    }

    /// <summary>
    /// A barcode log row (tm_formlist, written through DbLabel); sourceid is the document id.
    /// </summary>
    public class ep_u_retail_form_list
    {
        public ep_u_retail_form_list(string _id, object _labelsourcestyle, string _sourceid, object _tmid, object _clothingid, object _clothing_id, object _nums, string _operator, object _cr_date, int _chk)
        {
            this.id = _id;
            this.labelsourcestyle = _labelsourcestyle;
            this.sourceid = _sourceid;
            this.tmid = _tmid;
            this.clothingid = _clothingid;
            this.clothing_id = _clothing_id;
            this.nums = _nums;
            this.@operator = _operator;
            this.cr_date = _cr_date;
            this.chk = _chk;
        }
        public string id { get; set; }
        public object labelsourcestyle { get; set; }
        public string sourceid { get; set; }
        public object tmid { get; set; }
        public object clothingid { get; set; }
        public object clothing_id { get; set; }
        public object nums { get; set; }
        public string @operator { get; set; }
        public object cr_date { get; set; }
        /// <summary>
        /// chk is an int, so every barcode row gets an explicit number, 0 when the caller has none.
        /// </summary>
        public int chk { get; set; }
    }

    /// <summary>
    /// Adds no properties; because Insert reads the runtime type's public properties, inherited
    /// ones included, it yields the same ten columns as its base, and the target table comes from
    /// the caller.
    /// </summary>
    public class e_log_u_formlist : ep_u_retail_form_list
    {
        public e_log_u_formlist(string _id, object _labelsourcestyle, string _sourceid, object _tmid, object _clothingid, object _clothing_id, object _nums, string _operator, object _cr_date, int _chk)
            : base(_id, _labelsourcestyle, _sourceid, _tmid, _clothingid, _clothing_id, _nums, _operator, _cr_date, _chk) { }
    }

    /// <summary>
    /// Same ten columns as its base; the type exists only so callers can name which form-list row
    /// they build.
    /// </summary>
    public class new_u_cg_t_sell_formlist : ep_u_retail_form_list
    {
        public new_u_cg_t_sell_formlist(string _id, object _labelsourcestyle, string _sourceid, object _tmid, object _clothingid, object _clothing_id, object _nums, string _operator, object _cr_date, int _chk)
            : base(_id, _labelsourcestyle, _sourceid, _tmid, _clothingid, _clothing_id, _nums, _operator, _cr_date, _chk) { }
    }

    /// <summary>
    /// A u_outindentset header (return notice) as the jobs insert it.
    /// </summary>
    public class e_u_outindentset
    {
        /// <summary>
        /// Twenty-one positional arguments in column-like order; note that depot_id comes before
        /// merchant_id here, so swapping two strings compiles silently.
        /// </summary>
        public e_u_outindentset(string _id, int _isacc, string _code, object _bill, object _selltype, object _salestype, object _d_type, string _setmerchant_id, string _setdepot_id, string _depot_id, string _merchant_id, object _set_date, object _get_date, object _in_date, object _comment, int _znums, int _spsums, int _jcsums, object _cr_date, string _cr_user, string _cr_name)
        {
            this.id = _id;
            this.isacc = _isacc;
            this.code = _code;
            this.bill = _bill;
            this.selltype = _selltype;
            this.salestype = _salestype;
            this.d_type = _d_type;
            this.setmerchant_id = _setmerchant_id;
            this.setdepot_id = _setdepot_id;
            this.depot_id = _depot_id;
            this.merchant_id = _merchant_id;
            this.set_date = _set_date;
            this.get_date = _get_date;
            this.in_date = _in_date;
            this.comment = _comment;
            this.znums = _znums;
            this.spsums = _spsums;
            this.jcsums = _jcsums;
            this.cr_date = _cr_date;
            this.cr_user = _cr_user;
            this.cr_name = _cr_name;
        }
        public string id { get; set; }
        public int isacc { get; set; }
        public string code { get; set; }
        public object bill { get; set; }
        public object selltype { get; set; }
        public object salestype { get; set; }
        public object d_type { get; set; }
        public string setmerchant_id { get; set; }
        public string setdepot_id { get; set; }
        public string depot_id { get; set; }
        public string merchant_id { get; set; }
        public object set_date { get; set; }
        public object get_date { get; set; }
        public object in_date { get; set; }
        public object comment { get; set; }
        /// <summary>
        /// The three totals are ints here, so the header is inserted with whatever counts the
        /// caller passes (0 before any totals are known), and later totals can be written over
        /// them.
        /// </summary>
        public int znums { get; set; }
        public int spsums { get; set; }
        public int jcsums { get; set; }
        public object cr_date { get; set; }
        public string cr_user { get; set; }
        public string cr_name { get; set; }
    }

    /// <summary>
    /// Only forwards to e_u_outindentset, with the same twenty-one columns.
    /// </summary>
    public class new_u_outindent_set : e_u_outindentset
    {
        public new_u_outindent_set(string _id, int _isacc, string _code, object _bill, object _selltype, object _salestype, object _d_type, string _setmerchant_id, string _setdepot_id, string _depot_id, string _merchant_id, object _set_date, object _get_date, object _in_date, object _comment, int _znums, int _spsums, int _jcsums, object _cr_date, string _cr_user, string _cr_name)
            : base(_id, _isacc, _code, _bill, _selltype, _salestype, _d_type, _setmerchant_id, _setdepot_id, _depot_id, _merchant_id, _set_date, _get_date, _in_date, _comment, _znums, _spsums, _jcsums, _cr_date, _cr_user, _cr_name) { }
    }

    /// <summary>
    /// A u_outindentsetstyle line; code is the header id.
    /// </summary>
    public class e_u_outindentset_style : el_uRetailStyle
    {
        /// <summary>
        /// Inherits el_uRetailStyle, so a notice style line has the same eleven columns, boxid
        /// included, as a retail style line.
        /// </summary>
        public e_u_outindentset_style(string _id, string _code, string _boxid, object _style_id, object _nums, object _j_cost, object _j_price, object _x_price, object _discount, object _s_price, object _comment)
            : base(_id, _code, _boxid, _style_id, _nums, _j_cost, _j_price, _x_price, _discount, _s_price, _comment) { }
    }

    /// <summary>
    /// Adds nothing to e_u_outindentset_style.
    /// </summary>
    public class new_u_outindent_set_d : e_u_outindentset_style
    {
        public new_u_outindent_set_d(string _id, string _code, string _boxid, object _style_id, object _nums, object _j_cost, object _j_price, object _x_price, object _discount, object _s_price, object _comment)
            : base(_id, _code, _boxid, _style_id, _nums, _j_cost, _j_price, _x_price, _discount, _s_price, _comment) { }
    }

    /// <summary>
    /// A u_outindentsetsub line; code is the header id, style_code the id of its style line.
    /// </summary>
    public class e_u_outindentset_clothing
    {
        /// <summary>
        /// Unlike el_uRetailSub this line has no ps_price, all_price or ecsorderid, so it is a
        /// separate class rather than a subclass and inserts only these eleven columns.
        /// </summary>
        public e_u_outindentset_clothing(string _id, string _code, object _style_code, object _clothing_id, object _nums, object _j_cost, object _j_price, object _x_price, object _discount, object _s_price, object _comment)
        {
            this.id = _id;
            this.code = _code;
            this.style_code = _style_code;
            this.clothing_id = _clothing_id;
            this.nums = _nums;
            this.j_cost = _j_cost;
            this.j_price = _j_price;
            this.x_price = _x_price;
            this.discount = _discount;
            this.s_price = _s_price;
            this.comment = _comment;
        }
        public string id { get; set; }
        public string code { get; set; }
        public object style_code { get; set; }
        public object clothing_id { get; set; }
        public object nums { get; set; }
        public object j_cost { get; set; }
        public object j_price { get; set; }
        public object x_price { get; set; }
        public object discount { get; set; }
        public object s_price { get; set; }
        public object comment { get; set; }
    }

    /// <summary>
    /// Forwards to e_u_outindentset_clothing unchanged.
    /// </summary>
    public class new_u_outindent_set_d_sub : e_u_outindentset_clothing
    {
        public new_u_outindent_set_d_sub(string _id, string _code, object _style_code, object _clothing_id, object _nums, object _j_cost, object _j_price, object _x_price, object _discount, object _s_price, object _comment)
            : base(_id, _code, _style_code, _clothing_id, _nums, _j_cost, _j_price, _x_price, _discount, _s_price, _comment) { }
    }

    /// <summary>
    /// The totals written back onto a u_outindentset header.
    /// </summary>
    public class e_u_outindentset_summany
    {
        public e_u_outindentset_summany(object _znums, object _spsums, object _jcsums, object _xpsums, object _jpsums)
        {
            this.znums = _znums;
            this.spsums = _spsums;
            this.jcsums = _jcsums;
            this.xpsums = _xpsums;
            this.jpsums = _jpsums;
        }
        /// <summary>
        /// The totals are object so a value read from a query goes in as it came; a DBNull, as a
        /// SUM over no rows gives, is written as SQL NULL.
        /// </summary>
        public object znums { get; set; }
        public object spsums { get; set; }
        public object jcsums { get; set; }
        public object xpsums { get; set; }
        public object jpsums { get; set; }
    }

    /// <summary>
    /// Forwards all five totals to its base unchanged.
    /// </summary>
    public class new_u_outindent_set_d_summary : e_u_outindentset_summany
    {
        public new_u_outindent_set_d_summary(object _znums, object _spsums, object _jcsums, object _xpsums, object _jpsums)
            : base(_znums, _spsums, _jcsums, _xpsums, _jpsums) { }
    }

    /// <summary>
    /// A u_outindent header (return) made from a posted return notice; setd_id and setd_code
    /// name that notice.
    /// </summary>
    public class e_u_outindent
    {
        /// <summary>
        /// Twenty-seven positional arguments; here merchant_id precedes depot_id and selltype and
        /// salestype follow comment, an order that differs from e_u_outindentset, so values copied
        /// from a notice must be passed in this constructor's own order.
        /// </summary>
        public e_u_outindent(string _id, int _isacc, string _code, object _bill, object _setd_id, object _setd_code, object _d_type, string _setmerchant_id, string _setdepot_id, string _merchant_id, string _depot_id, object _set_date, object _get_date, object _in_date, object _comment, object _selltype, object _salestype, int _bill_type, int _isout, object _cr_date, string _cr_user, string _cr_name, object _znums, object _spsums, object _jcsums, object _xpsums, object _jpsums)
        {
            this.id = _id;
            this.isacc = _isacc;
            this.code = _code;
            this.bill = _bill;
            this.setd_id = _setd_id;
            this.setd_code = _setd_code;
            this.d_type = _d_type;
            this.setmerchant_id = _setmerchant_id;
            this.setdepot_id = _setdepot_id;
            this.merchant_id = _merchant_id;
            this.depot_id = _depot_id;
            this.set_date = _set_date;
            this.get_date = _get_date;
            this.in_date = _in_date;
            this.comment = _comment;
            this.selltype = _selltype;
            this.salestype = _salestype;
            this.bill_type = _bill_type;
            this.isout = _isout;
            this.cr_date = _cr_date;
            this.cr_user = _cr_user;
            this.cr_name = _cr_name;
            this.znums = _znums;
            this.spsums = _spsums;
            this.jcsums = _jcsums;
            this.xpsums = _xpsums;
            this.jpsums = _jpsums;
        }
        public string id { get; set; }
        public int isacc { get; set; }
        public string code { get; set; }
        public object bill { get; set; }
        /// <summary>
        /// setd_id and setd_code are object so they can take the notice's id and code straight from
        /// a query row.
        /// </summary>
        public object setd_id { get; set; }
        public object setd_code { get; set; }
        public object d_type { get; set; }
        public string setmerchant_id { get; set; }
        public string setdepot_id { get; set; }
        public string merchant_id { get; set; }
        public string depot_id { get; set; }
        public object set_date { get; set; }
        public object get_date { get; set; }
        public object in_date { get; set; }
        public object comment { get; set; }
        public object selltype { get; set; }
        public object salestype { get; set; }
        /// <summary>
        /// bill_type and isout are ints, so each return header is written with an explicit number
        /// for both.
        /// </summary>
        public int bill_type { get; set; }
        public int isout { get; set; }
        public object cr_date { get; set; }
        public string cr_user { get; set; }
        public string cr_name { get; set; }
        /// <summary>
        /// The five totals mirror e_u_outindentset_summany and are typed object for the same
        /// reason: a DBNull from a query is written as NULL.
        /// </summary>
        public object znums { get; set; }
        public object spsums { get; set; }
        public object jcsums { get; set; }
        public object xpsums { get; set; }
        public object jpsums { get; set; }
    }

    /// <summary>
    /// Forwards all twenty-seven arguments to e_u_outindent.
    /// </summary>
    public class u_outindent : e_u_outindent
    {
        public u_outindent(string _id, int _isacc, string _code, object _bill, object _setd_id, object _setd_code, object _d_type, string _setmerchant_id, string _setdepot_id, string _merchant_id, string _depot_id, object _set_date, object _get_date, object _in_date, object _comment, object _selltype, object _salestype, int _bill_type, int _isout, object _cr_date, string _cr_user, string _cr_name, object _znums, object _spsums, object _jcsums, object _xpsums, object _jpsums)
            : base(_id, _isacc, _code, _bill, _setd_id, _setd_code, _d_type, _setmerchant_id, _setdepot_id, _merchant_id, _depot_id, _set_date, _get_date, _in_date, _comment, _selltype, _salestype, _bill_type, _isout, _cr_date, _cr_user, _cr_name, _znums, _spsums, _jcsums, _xpsums, _jpsums) { }
    }

    /// <summary>
    /// Holds only the issell enum; as a query parameter an Enum is sent as its Int64 value in text,
    /// so 待转单 reaches SQL as "10".
    /// </summary>
    public static class GyDataToBillSell
    {
        /// <summary>
        /// issell of a staged order
        /// </summary>
        public enum EnumIsSell
        {
            /// <summary>
            /// locked by the run that converts it
            /// </summary>
            待转单 = 10
        }
    }
}

namespace CALNOTO.GyDataSync.Entity
{
    using CALNOTO.GyDataSync.DataAccess;

    /// <summary>
    /// Exposes only the sixteen-argument base constructor, so every en_u_retail sets set_date,
    /// dj_date, comment, istime and ischeck explicitly.
    /// </summary>
    public class en_u_retail : en_uRetail
    {
        public en_u_retail(string _id, int _state, string _code, string _u_sell_code, object _selltype, object _salestype, object _d_type, string _depot_id, object _set_date, object _dj_date, object _comment, int _istime, int _ischeck, object _cr_date, object _cr_user, object _cr_name)
            : base(_id, _state, _code, _u_sell_code, _selltype, _salestype, _d_type, _depot_id, _set_date, _dj_date, _comment, _istime, _ischeck, _cr_date, _cr_user, _cr_name) { }
    }

    /// <summary>
    /// Same eleven style-line columns as el_uRetailStyle.
    /// </summary>
    public class en_u_retailstyle : el_uRetailStyle
    {
        public en_u_retailstyle(string _id, string _code, string _boxid, object _style_id, object _nums, object _j_cost, object _j_price, object _x_price, object _discount, object _s_price, object _comment)
            : base(_id, _code, _boxid, _style_id, _nums, _j_cost, _j_price, _x_price, _discount, _s_price, _comment) { }
    }

    /// <summary>
    /// Same fourteen columns as el_uRetailSub, all_price included.
    /// </summary>
    public class en_u_retailsub : el_uRetailSub
    {
        public en_u_retailsub(string _id, string _code, object _style_code, object _clothing_id, object _nums, object _j_cost, object _j_price, object _x_price, object _discount, object _s_price, object _ps_price, decimal _all_price, object _comment, int _ecsorderid)
            : base(_id, _code, _style_code, _clothing_id, _nums, _j_cost, _j_price, _x_price, _discount, _s_price, _ps_price, _all_price, _comment, _ecsorderid) { }
    }

    /// <summary>
    /// Same ten barcode-log columns as ep_u_retail_form_list; the table it goes to is named by the
    /// caller.
    /// </summary>
    public class en_w_Gy_UniqueFormlist : ep_u_retail_form_list
    {
        public en_w_Gy_UniqueFormlist(string _id, object _labelsourcestyle, string _sourceid, object _tmid, object _clothingid, object _clothing_id, object _nums, string _operator, object _cr_date, int _chk)
            : base(_id, _labelsourcestyle, _sourceid, _tmid, _clothingid, _clothing_id, _nums, _operator, _cr_date, _chk) { }
    }
}

namespace CALNOTO.GyDataSync.Model
{
}

namespace CALNOTO.GyDataSync.Common
{
}
