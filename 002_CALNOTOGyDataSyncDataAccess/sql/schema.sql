-- Tables that the jobs of CALNOTO.GyDataSync read and write (SQL Server dialect).

-- Staged online-shop orders (delivery side); the interface fills them, the jobs read them and write back their state.
CREATE TABLE [dbo].[BRILARO_GY_Sell] (
    [order_key] varchar(50) NULL,
    [code] varchar(50) NULL,
    [platform_code] nvarchar(100) NULL,
    [shop_code] varchar(50) NULL,
    [shop_name] nvarchar(100) NULL,
    [warehouse_code] varchar(50) NULL,
    [zhx_user] varchar(50) NULL,
    [delivery_date] datetime NULL,
    [crdate] datetime NULL,
    [issell] int NULL,
    [selldate] datetime NULL,
    [sellid] varchar(50) NULL,
    [isretail] int NULL,
    [retaildate] datetime NULL,
    [retailid] varchar(50) NULL,
    [ismove] int NULL,
    [movedate] datetime NULL,
    [moveid] varchar(50) NULL
);

CREATE TABLE [dbo].[BRILARO_GY_SellSub] (
    [order_key] varchar(50) NULL,
    [item_code] varchar(50) NULL,
    [sku_code] varchar(50) NULL,
    [qty] int NULL,
    [amount_after] decimal(18,4) NULL,
    [post_fee] decimal(18,4) NULL,
    [memo] nvarchar(500) NULL
);

CREATE TABLE [dbo].[BRILARO_GY_SellSubUnique] (
    [order_key] varchar(50) NULL,
    [sku_code] varchar(50) NULL,
    [unique_code] varchar(50) NULL,
    [qty] int NULL
);

CREATE TABLE [dbo].[LZJ_GY_Sell] (
    [order_key] varchar(50) NULL,
    [code] varchar(50) NULL,
    [platform_code] nvarchar(100) NULL,
    [shop_code] varchar(50) NULL,
    [shop_name] nvarchar(100) NULL,
    [warehouse_code] varchar(50) NULL,
    [zhx_user] varchar(50) NULL,
    [delivery_date] datetime NULL,
    [crdate] datetime NULL,
    [issell] int NULL,
    [selldate] datetime NULL,
    [sellid] varchar(50) NULL,
    [isretail] int NULL,
    [retaildate] datetime NULL,
    [retailid] varchar(50) NULL,
    [ismove] int NULL,
    [movedate] datetime NULL,
    [moveid] varchar(50) NULL,
    [receiver_name] nvarchar(50) NULL,
    [receiver_mobile] varchar(50) NULL,
    [receiver_phone] varchar(50) NULL,
    [receiver_address] nvarchar(200) NULL,
    [express_name] nvarchar(50) NULL,
    [express_no] varchar(50) NULL
);

CREATE TABLE [dbo].[LZJ_GY_SellSub] (
    [order_key] varchar(50) NULL,
    [item_code] varchar(50) NULL,
    [sku_code] varchar(50) NULL,
    [qty] int NULL,
    [amount_after] decimal(18,4) NULL,
    [post_fee] decimal(18,4) NULL,
    [memo] nvarchar(500) NULL
);

CREATE TABLE [dbo].[LZJ_GY_SellSubUnique] (
    [order_key] varchar(50) NULL,
    [sku_code] varchar(50) NULL,
    [unique_code] varchar(50) NULL,
    [qty] int NULL
);

-- Staged online-shop returns.
CREATE TABLE [dbo].[BRILARO_GY_RetSell] (
    [order_key] varchar(50) NULL,
    [code] varchar(50) NULL,
    [platform_code] nvarchar(100) NULL,
    [shop_code] varchar(50) NULL,
    [shop_name] nvarchar(100) NULL,
    [warehousein_code] varchar(50) NULL,
    [zhx_user] varchar(50) NULL,
    [receive_date] datetime NULL,
    [crdate] datetime NULL,
    [isout] int NULL,
    [outdate] datetime NULL,
    [outsetid] varchar(50) NULL,
    [outgetid] varchar(50) NULL,
    [isretail] int NULL,
    [retaildate] datetime NULL,
    [retailid] varchar(50) NULL
);

CREATE TABLE [dbo].[BRILARO_GY_RetSellSub] (
    [order_key] varchar(50) NULL,
    [item_code] varchar(50) NULL,
    [sku_code] varchar(50) NULL,
    [real_in] int NULL,
    [amount_after] decimal(18,4) NULL,
    [note] nvarchar(500) NULL
);

CREATE TABLE [dbo].[LZJ_GY_RetSell] (
    [order_key] varchar(50) NULL,
    [code] varchar(50) NULL,
    [platform_code] nvarchar(100) NULL,
    [shop_code] varchar(50) NULL,
    [warehousein_code] varchar(50) NULL,
    [zhx_user] varchar(50) NULL,
    [receive_date] datetime NULL,
    [crdate] datetime NULL,
    [isout] int NULL,
    [outdate] datetime NULL,
    [outsetid] varchar(50) NULL,
    [outgetid] varchar(50) NULL,
    [isretail] int NULL,
    [retaildate] datetime NULL,
    [retailid] varchar(50) NULL
);

CREATE TABLE [dbo].[LZJ_GY_RetSellSub] (
    [order_key] varchar(50) NULL,
    [item_code] varchar(50) NULL,
    [sku_code] varchar(50) NULL,
    [real_in] int NULL,
    [amount_after] decimal(18,4) NULL,
    [note] nvarchar(500) NULL
);

-- Staged orders of the LM interface.
CREATE TABLE [dbo].[LZJ_LM_Order] (
    [order_key] varchar(50) NULL,
    [ordersn] varchar(50) NULL,
    [code] varchar(50) NULL,
    [orderoriginsn] varchar(50) NULL,
    [depotid] varchar(50) NULL,
    [warehouseid] varchar(50) NULL,
    [zhx_user] varchar(50) NULL,
    [modifytime] datetime NULL,
    [crdate] datetime NULL,
    [issell] int NULL,
    [selldate] datetime NULL,
    [sellid] varchar(50) NULL,
    [isretail] int NULL,
    [retaildate] datetime NULL,
    [retailid] varchar(50) NULL,
    [ismove] int NULL,
    [movedate] datetime NULL,
    [moveid] varchar(50) NULL
);

CREATE TABLE [dbo].[LZJ_LM_OrderSub] (
    [order_key] varchar(50) NULL,
    [sku] varchar(50) NULL,
    [qty] int NULL,
    [saleamount] decimal(18,4) NULL
);

CREATE TABLE [dbo].[LZJ_LM_OrderSubUnique] (
    [order_key] varchar(50) NULL,
    [sku_code] varchar(50) NULL,
    [unique_code] varchar(50) NULL,
    [qty] int NULL
);

CREATE TABLE [dbo].[LZJ_LM_Rrefund] (
    [order_key] varchar(50) NULL,
    [returnsn] varchar(50) NULL,
    [orderoriginsn] varchar(50) NULL,
    [depotid] varchar(50) NULL,
    [warehouseid] varchar(50) NULL,
    [zhx_user] varchar(50) NULL,
    [modifytime] datetime NULL,
    [crdate] datetime NULL,
    [isout] int NULL,
    [outdate] datetime NULL,
    [outsetid] varchar(50) NULL,
    [outgetid] varchar(50) NULL,
    [isretail] int NULL,
    [retaildate] datetime NULL,
    [retailid] varchar(50) NULL
);

CREATE TABLE [dbo].[LZJ_LM_RrefundSub] (
    [order_key] varchar(50) NULL,
    [sku] varchar(50) NULL,
    [qty] int NULL,
    [goodsamount] decimal(18,4) NULL
);

-- Base data of the host ERP (stores, styles, items, users, stock, payment kinds), read only.
CREATE TABLE [dbo].[b_depot] (
    [id] varchar(50) NULL,
    [depotid] varchar(50) NULL,
    [d_type] int NULL,
    [s_name] nvarchar(100) NULL,
    [f_name] nvarchar(100) NULL,
    [merchant_id] varchar(50) NULL,
    [parentid] varchar(50) NULL,
    [ec_depotid] varchar(50) NULL,
    [ec_depot_set] int NULL,
    [st_bank_name] varchar(50) NULL,
    [st_bank_account] varchar(50) NULL,
    [states] int NULL
);

CREATE TABLE [dbo].[b_style] (
    [id] varchar(50) NULL,
    [styleid] varchar(50) NULL,
    [s_name] nvarchar(100) NULL,
    [st_year] nvarchar(100) NULL,
    [st_month] nvarchar(100) NULL,
    [brand_id] varchar(50) NULL,
    [st_brand] nvarchar(100) NULL,
    [st_ec1] int NULL,
    [states] int NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL
);

CREATE TABLE [dbo].[b_clothing] (
    [id] varchar(50) NULL,
    [clothingid] varchar(50) NULL,
    [oldclothing] varchar(50) NULL,
    [styleid] varchar(50) NULL,
    [style_id] varchar(50) NULL,
    [color_id] varchar(50) NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL
);

CREATE TABLE [dbo].[b_looksub] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [value_str] nvarchar(500) NULL
);

CREATE TABLE [dbo].[plat_user] (
    [userid] varchar(50) NULL,
    [username] nvarchar(50) NULL
);

-- The host's stock view and payment-kind view, kept as plain tables here.
CREATE TABLE [dbo].[view_b_stock] (
    [depot_id] varchar(50) NULL,
    [clothing_id] varchar(50) NULL,
    [k_num] int NULL
);

CREATE TABLE [dbo].[view_skfs] (
    [id] varchar(50) NULL,
    [lookid] varchar(50) NULL,
    [name] nvarchar(50) NULL,
    [bysys] int NULL,
    [value_bit] int NULL
);

CREATE TABLE [dbo].[s_followpricestyc] (
    [depot_id] varchar(50) NULL,
    [style_id] varchar(50) NULL,
    [color_id] varchar(50) NULL,
    [d_type] int NULL,
    [begdate] datetime NULL,
    [enddate] datetime NULL,
    [s_price] decimal(18,4) NULL
);

CREATE TABLE [dbo].[c_oefficientyear] (
    [year] nvarchar(100) NULL,
    [states] int NULL,
    [costxs] decimal(18,4) NULL
);

-- Documents: delivery notes (u_sell), brand-company sales (u_msell), transfers (u_move), sales (u_retail),
-- return notices (u_outindentset) and returns (u_outindent). Style lines (...style) point at their header by code;
-- item lines (...sub) point at their header by code and at their style line by style_code.
CREATE TABLE [dbo].[u_sell] (
    [id] varchar(50) NULL,
    [status] int NULL,
    [code] varchar(50) NULL,
    [bill] varchar(50) NULL,
    [selltype] nvarchar(100) NULL,
    [salestype] nvarchar(100) NULL,
    [d_type] int NULL,
    [setmerchant_id] varchar(50) NULL,
    [setdepot_id] varchar(50) NULL,
    [depot_id] varchar(50) NULL,
    [merchant_id] varchar(50) NULL,
    [set_date] datetime NULL,
    [get_date] datetime NULL,
    [sure_date] datetime NULL,
    [comment] nvarchar(500) NULL,
    [backdate] datetime NULL,
    [znums] int NULL,
    [spsums] decimal(18,4) NULL,
    [jcsums] decimal(18,4) NULL,
    [xpsums] decimal(18,4) NULL,
    [jpsums] decimal(18,4) NULL,
    [sure] int NULL,
    [chk_sure] int NULL,
    [get_sure] int NULL,
    [getchk_sure] int NULL,
    [cr_date] datetime NULL,
    [cr_user] varchar(50) NULL,
    [cr_name] nvarchar(50) NULL,
    [cz_id] varchar(50) NULL,
    [cz_code] varchar(50) NULL,
    [deleted] int NULL,
    [state_date] datetime NULL,
    [state_sure1] int NULL,
    [state_sure2] int NULL,
    [isfeng] int NULL,
    [istreasury] int NULL,
    [state_zf] int NULL,
    [state_move] int NULL,
    [isgetsure1] int NULL,
    [isgetsure2] int NULL,
    [isprint] int NULL,
    [check_state] int NULL,
    [ar_date] datetime NULL,
    [sums] decimal(18,4) NULL,
    [rebate] decimal(18,4) NULL,
    [tag] int NULL,
    [sure_state] int NULL,
    [isstate] int NULL,
    [sizetype] nvarchar(100) NULL,
    [u_sell_d_type] int NULL,
    [datemade] datetime NULL,
    [finance_check] int NULL,
    [s_nums] int NULL,
    [s_costs] decimal(18,4) NULL,
    [s_prices] decimal(18,4) NULL,
    [x_prices] decimal(18,4) NULL,
    [j_prices] decimal(18,4) NULL,
    [send_check_nums] int NULL,
    [sendaddr_date] datetime NULL,
    [finance_date] datetime NULL,
    [mod_date] datetime NULL,
    [g_znums] int NULL,
    [g_spsums] decimal(18,4) NULL,
    [g_xpsums] decimal(18,4) NULL,
    [g_jpsums] decimal(18,4) NULL,
    [norm] int NULL,
    [ba_type_amt] nvarchar(500) NULL,
    [imports] int NULL,
    [operate] int NULL,
    [ylsums] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [ordertime] datetime NULL
);

CREATE TABLE [dbo].[u_sellstyle] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [boxid] varchar(50) NULL,
    [style_id] varchar(50) NULL,
    [nums] int NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [s_price] decimal(18,4) NULL,
    [comment] nvarchar(500) NULL,
    [style_dno] varchar(50) NULL,
    [u_g_size_d_id] varchar(50) NULL,
    [bill] varchar(50) NULL
);

CREATE TABLE [dbo].[u_sellsub] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [style_code] varchar(50) NULL,
    [clothing_id] varchar(50) NULL,
    [nums] int NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [s_price] decimal(18,4) NULL,
    [comment] nvarchar(500) NULL,
    [mstyle_id] varchar(50) NULL,
    [base_style_id] varchar(50) NULL,
    [sub_id] varchar(50) NULL,
    [style_dno] varchar(50) NULL,
    [sellstyle_id] varchar(50) NULL,
    [parent_id] varchar(50) NULL
);

CREATE TABLE [dbo].[u_msell] (
    [id] varchar(50) NULL,
    [status] int NULL,
    [code] varchar(50) NULL,
    [bill] varchar(50) NULL,
    [selltype] nvarchar(100) NULL,
    [salestype] nvarchar(100) NULL,
    [d_type] int NULL,
    [setmerchant_id] varchar(50) NULL,
    [setdepot_id] varchar(50) NULL,
    [depot_id] varchar(50) NULL,
    [merchant_id] varchar(50) NULL,
    [set_date] datetime NULL,
    [get_date] datetime NULL,
    [sure_date] datetime NULL,
    [comment] nvarchar(500) NULL,
    [backdate] datetime NULL,
    [znums] int NULL,
    [spsums] decimal(18,4) NULL,
    [jcsums] decimal(18,4) NULL,
    [xpsums] decimal(18,4) NULL,
    [jpsums] decimal(18,4) NULL,
    [sure] int NULL,
    [chk_sure] int NULL,
    [get_sure] int NULL,
    [getchk_sure] int NULL,
    [cr_date] datetime NULL,
    [cr_user] varchar(50) NULL,
    [cr_name] nvarchar(50) NULL,
    [get_xpsums] decimal(18,4) NULL,
    [get_spsums] decimal(18,4) NULL,
    [sale_type] nvarchar(100) NULL,
    [deleted] int NULL,
    [state_date] datetime NULL,
    [state_sure1] int NULL,
    [state_sure2] int NULL,
    [isfeng] int NULL,
    [istreasury] int NULL,
    [state_zf] int NULL,
    [state_move] int NULL,
    [isgetsure1] int NULL,
    [isgetsure2] int NULL,
    [isprint] int NULL,
    [p3sums] decimal(18,4) NULL,
    [ysums] decimal(18,4) NULL,
    [check_state] int NULL,
    [gy_bill] varchar(50) NULL,
    [ar_date] datetime NULL,
    [sums] decimal(18,4) NULL,
    [rebate] decimal(18,4) NULL,
    [tag] int NULL,
    [sure_state] int NULL,
    [asums] decimal(18,4) NULL,
    [arebate] decimal(18,4) NULL,
    [isstate] int NULL,
    [sizetype] nvarchar(100) NULL,
    [sell_sizetype] nvarchar(100) NULL,
    [u_msell_d_type] int NULL,
    [datemade] datetime NULL,
    [finance_check] int NULL,
    [s_nums] int NULL,
    [s_costs] decimal(18,4) NULL,
    [s_prices] decimal(18,4) NULL,
    [x_prices] decimal(18,4) NULL,
    [j_prices] decimal(18,4) NULL,
    [send_check_nums] int NULL,
    [sendaddr_date] datetime NULL,
    [finance_date] datetime NULL,
    [set_x_prices] decimal(18,4) NULL,
    [set_s_prices] decimal(18,4) NULL,
    [norm] int NULL,
    [ba_type_amt] nvarchar(500) NULL,
    [imports] int NULL,
    [operate] int NULL,
    [ylsums] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [ordertime] datetime NULL,
    [ztxpsums] decimal(18,4) NULL,
    [ztspsums] decimal(18,4) NULL
);

CREATE TABLE [dbo].[u_msellstyle] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [boxid] varchar(50) NULL,
    [style_id] varchar(50) NULL,
    [nums] int NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [s_price] decimal(18,4) NULL,
    [get_x_price] decimal(18,4) NULL,
    [get_discount] decimal(18,4) NULL,
    [get_s_price] decimal(18,4) NULL,
    [comment] nvarchar(500) NULL,
    [p3_price] decimal(18,4) NULL,
    [p3_rate] decimal(18,4) NULL,
    [p3_zhe] decimal(18,4) NULL,
    [ax_price] decimal(18,4) NULL,
    [adiscount] decimal(18,4) NULL,
    [as_price] decimal(18,4) NULL,
    [style_dno] varchar(50) NULL,
    [u_g_msizedetail_d_id] varchar(50) NULL,
    [bill] varchar(50) NULL,
    [set_x_price] decimal(18,4) NULL,
    [set_discount] decimal(18,4) NULL,
    [set_s_price] decimal(18,4) NULL,
    [ztx_price] decimal(18,4) NULL,
    [ztdiscount] decimal(18,4) NULL,
    [ztj_price] decimal(18,4) NULL
);

CREATE TABLE [dbo].[u_msellsub] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [style_code] varchar(50) NULL,
    [clothing_id] varchar(50) NULL,
    [nums] int NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [s_price] decimal(18,4) NULL,
    [get_x_price] decimal(18,4) NULL,
    [get_discount] decimal(18,4) NULL,
    [get_s_price] decimal(18,4) NULL,
    [comment] nvarchar(500) NULL,
    [mstyle_id] varchar(50) NULL,
    [p3_price] decimal(18,4) NULL,
    [p3_rate] decimal(18,4) NULL,
    [p3_zhe] decimal(18,4) NULL,
    [base_style_id] varchar(50) NULL,
    [ax_price] decimal(18,4) NULL,
    [adiscount] decimal(18,4) NULL,
    [as_price] decimal(18,4) NULL,
    [sub_id] varchar(50) NULL,
    [style_dno] varchar(50) NULL,
    [s_clothing_id] varchar(50) NULL,
    [set_x_price] decimal(18,4) NULL,
    [set_discount] decimal(18,4) NULL,
    [set_s_price] decimal(18,4) NULL,
    [parent_id] varchar(50) NULL,
    [ztx_price] decimal(18,4) NULL,
    [ztdiscount] decimal(18,4) NULL,
    [ztj_price] decimal(18,4) NULL
);

CREATE TABLE [dbo].[u_move] (
    [id] varchar(50) NULL,
    [status] int NULL,
    [code] varchar(50) NULL,
    [cz_code] varchar(50) NULL,
    [bill] varchar(50) NULL,
    [selltype] nvarchar(100) NULL,
    [salestype] nvarchar(100) NULL,
    [sale_type] nvarchar(100) NULL,
    [d_type] int NULL,
    [setmerchant_id] varchar(50) NULL,
    [setdepot_id] varchar(50) NULL,
    [merchant_id] varchar(50) NULL,
    [depot_id] varchar(50) NULL,
    [set_date] datetime NULL,
    [get_date] datetime NULL,
    [sure_date] datetime NULL,
    [comment] nvarchar(500) NULL,
    [znums] int NULL,
    [spsums] decimal(18,4) NULL,
    [jcsums] decimal(18,4) NULL,
    [xpsums] decimal(18,4) NULL,
    [jpsums] decimal(18,4) NULL,
    [cr_date] datetime NULL,
    [cr_user] varchar(50) NULL,
    [cr_name] nvarchar(50) NULL,
    [backdate] datetime NULL,
    [sure] int NULL,
    [chk_sure] int NULL,
    [get_sure] int NULL,
    [getchk_sure] int NULL,
    [get_xpsums] decimal(18,4) NULL,
    [get_spsums] decimal(18,4) NULL,
    [deleted] int NULL,
    [sellcode] varchar(50) NULL,
    [tagtype] nvarchar(100) NULL,
    [state_date] datetime NULL,
    [state_sure1] int NULL,
    [state_sure2] int NULL,
    [isgetsure1] int NULL,
    [isgetsure2] int NULL,
    [state_move] int NULL,
    [objsgetfirst_date] datetime NULL,
    [isfeng] int NULL,
    [istreasury] int NULL,
    [state_zf] int NULL,
    [isprint] int NULL,
    [p3sums] decimal(18,4) NULL,
    [ysums] decimal(18,4) NULL,
    [check_state] int NULL,
    [send_bill] varchar(50) NULL,
    [gy_bill] varchar(50) NULL,
    [movetype] nvarchar(100) NULL,
    [ar_date] datetime NULL,
    [sums] decimal(18,4) NULL,
    [tag] int NULL,
    [sure_state] int NULL,
    [isstate] int NULL,
    [sellbill] varchar(50) NULL,
    [sizetype] nvarchar(100) NULL,
    [setsizetype] nvarchar(100) NULL,
    [u_move_d_type] int NULL,
    [datemade] datetime NULL,
    [s_nums] int NULL,
    [s_costs] decimal(18,4) NULL,
    [s_prices] decimal(18,4) NULL,
    [x_prices] decimal(18,4) NULL,
    [j_prices] decimal(18,4) NULL,
    [sell_code] varchar(50) NULL,
    [mod_date] datetime NULL,
    [norm] int NULL,
    [wc_code] varchar(50) NULL,
    [puttype] nvarchar(100) NULL
);

CREATE TABLE [dbo].[u_movestyle] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [boxid] varchar(50) NULL,
    [style_id] varchar(50) NULL,
    [nums] int NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL,
    [s_price] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [comment] nvarchar(500) NULL,
    [get_x_price] decimal(18,4) NULL,
    [get_discount] decimal(18,4) NULL,
    [get_s_price] decimal(18,4) NULL,
    [p3_price] decimal(18,4) NULL,
    [p3_rate] decimal(18,4) NULL,
    [p3_zhe] decimal(18,4) NULL,
    [pid] varchar(50) NULL,
    [sortid] varchar(50) NULL,
    [dbnum] int NULL,
    [style_dno] varchar(50) NULL,
    [u_g_mov_d_id] varchar(50) NULL,
    [bill] varchar(50) NULL,
    [move_id] varchar(50) NULL,
    [master_id] varchar(50) NULL,
    [typecode] varchar(50) NULL
);

CREATE TABLE [dbo].[u_movesub] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [style_code] varchar(50) NULL,
    [clothing_id] varchar(50) NULL,
    [nums] int NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL,
    [s_price] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [comment] nvarchar(500) NULL,
    [get_x_price] decimal(18,4) NULL,
    [get_discount] decimal(18,4) NULL,
    [get_s_price] decimal(18,4) NULL,
    [mstyle_id] varchar(50) NULL,
    [p3_price] decimal(18,4) NULL,
    [p3_rate] decimal(18,4) NULL,
    [p3_zhe] decimal(18,4) NULL,
    [base_style_id] varchar(50) NULL,
    [sub_id] varchar(50) NULL,
    [style_dno] varchar(50) NULL,
    [s_clothing_id] varchar(50) NULL,
    [movestyle_id] varchar(50) NULL,
    [parent_id] varchar(50) NULL
);

CREATE TABLE [dbo].[u_retail] (
    [id] varchar(50) NULL,
    [state] int NULL,
    [code] varchar(50) NULL,
    [u_sell_code] varchar(50) NULL,
    [selltype] nvarchar(100) NULL,
    [salestype] nvarchar(100) NULL,
    [d_type] int NULL,
    [depot_id] varchar(50) NULL,
    [set_date] datetime NULL,
    [dj_date] datetime NULL,
    [comment] nvarchar(500) NULL,
    [istime] int NULL,
    [ischeck] int NULL,
    [cr_date] datetime NULL,
    [cr_user] varchar(50) NULL,
    [cr_name] nvarchar(50) NULL,
    [znums] int NULL,
    [spsums] decimal(18,4) NULL,
    [jcsums] decimal(18,4) NULL,
    [xpsums] decimal(18,4) NULL,
    [jpsums] decimal(18,4) NULL,
    [totalsums] decimal(18,4) NULL,
    [sclass] int NULL
);

CREATE TABLE [dbo].[u_retailstyle] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [boxid] varchar(50) NULL,
    [style_id] varchar(50) NULL,
    [nums] int NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [s_price] decimal(18,4) NULL,
    [comment] nvarchar(500) NULL,
    [retailid] varchar(50) NULL,
    [boxbarcode] varchar(50) NULL
);

CREATE TABLE [dbo].[u_retailsub] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [style_code] varchar(50) NULL,
    [clothing_id] varchar(50) NULL,
    [nums] int NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [s_price] decimal(18,4) NULL,
    [ps_price] decimal(18,4) NULL,
    [all_price] decimal(18,4) NULL,
    [comment] nvarchar(500) NULL,
    [ecsorderid] int NULL,
    [f_price] decimal(18,4) NULL,
    [f_sums] decimal(18,4) NULL,
    [f_discount] decimal(18,4) NULL,
    [b_u_retailstyle_id] varchar(50) NULL
);

CREATE TABLE [dbo].[u_retailskfs] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [skfs_id] varchar(50) NULL,
    [sums] decimal(18,4) NULL,
    [byfcalc] int NULL,
    [cr_name] nvarchar(50) NULL,
    [cr_date] datetime NULL,
    [comment] nvarchar(500) NULL
);

CREATE TABLE [dbo].[u_outindentset] (
    [id] varchar(50) NULL,
    [isacc] int NULL,
    [code] varchar(50) NULL,
    [bill] varchar(50) NULL,
    [selltype] nvarchar(100) NULL,
    [salestype] nvarchar(100) NULL,
    [d_type] int NULL,
    [setmerchant_id] varchar(50) NULL,
    [setdepot_id] varchar(50) NULL,
    [depot_id] varchar(50) NULL,
    [merchant_id] varchar(50) NULL,
    [set_date] datetime NULL,
    [get_date] datetime NULL,
    [in_date] datetime NULL,
    [comment] nvarchar(500) NULL,
    [znums] int NULL,
    [spsums] decimal(18,4) NULL,
    [jcsums] decimal(18,4) NULL,
    [cr_date] datetime NULL,
    [cr_user] varchar(50) NULL,
    [cr_name] nvarchar(50) NULL,
    [xpsums] decimal(18,4) NULL,
    [jpsums] decimal(18,4) NULL,
    [sure] int NULL
);

CREATE TABLE [dbo].[u_outindentsetstyle] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [boxid] varchar(50) NULL,
    [style_id] varchar(50) NULL,
    [nums] int NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [s_price] decimal(18,4) NULL,
    [comment] nvarchar(500) NULL
);

CREATE TABLE [dbo].[u_outindentsetsub] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [style_code] varchar(50) NULL,
    [clothing_id] varchar(50) NULL,
    [nums] int NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [s_price] decimal(18,4) NULL,
    [comment] nvarchar(500) NULL
);

CREATE TABLE [dbo].[u_outindent] (
    [id] varchar(50) NULL,
    [isacc] int NULL,
    [code] varchar(50) NULL,
    [bill] varchar(50) NULL,
    [setd_id] varchar(50) NULL,
    [setd_code] varchar(50) NULL,
    [d_type] int NULL,
    [setmerchant_id] varchar(50) NULL,
    [setdepot_id] varchar(50) NULL,
    [merchant_id] varchar(50) NULL,
    [depot_id] varchar(50) NULL,
    [set_date] datetime NULL,
    [get_date] datetime NULL,
    [in_date] datetime NULL,
    [comment] nvarchar(500) NULL,
    [selltype] nvarchar(100) NULL,
    [salestype] nvarchar(100) NULL,
    [bill_type] int NULL,
    [isout] int NULL,
    [cr_date] datetime NULL,
    [cr_user] varchar(50) NULL,
    [cr_name] nvarchar(50) NULL,
    [znums] int NULL,
    [spsums] decimal(18,4) NULL,
    [jcsums] decimal(18,4) NULL,
    [xpsums] decimal(18,4) NULL,
    [jpsums] decimal(18,4) NULL
);

CREATE TABLE [dbo].[u_outindentstyle] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [boxid] varchar(50) NULL,
    [style_id] varchar(50) NULL,
    [nums] int NULL,
    [j_cost] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [s_price] decimal(18,4) NULL,
    [comment] nvarchar(500) NULL
);

CREATE TABLE [dbo].[u_outindentsub] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [style_code] varchar(50) NULL,
    [clothing_id] varchar(50) NULL,
    [nums] int NULL,
    [j_cost] decimal(18,4) NULL,
    [j_price] decimal(18,4) NULL,
    [x_price] decimal(18,4) NULL,
    [discount] decimal(18,4) NULL,
    [s_price] decimal(18,4) NULL,
    [comment] nvarchar(500) NULL
);

CREATE TABLE [dbo].[u_logistics] (
    [id] varchar(50) NULL,
    [code] varchar(50) NULL,
    [cr_date] datetime NULL,
    [get_company] nvarchar(100) NULL,
    [get_name] nvarchar(50) NULL,
    [get_phone] varchar(50) NULL,
    [get_address] nvarchar(200) NULL,
    [exp_name] nvarchar(50) NULL,
    [exp_number] varchar(50) NULL,
    [send_date] datetime NULL,
    [cr_name] nvarchar(50) NULL,
    [datemade] datetime NULL,
    [company] nvarchar(100) NULL,
    [address_name] nvarchar(50) NULL,
    [address_phone] varchar(50) NULL,
    [address_detail] nvarchar(200) NULL,
    [outdate] datetime NULL,
    [cr_user] varchar(50) NULL
);

-- Barcode log, written through DbLabel.
CREATE TABLE [dbo].[tm_formlist] (
    [id] varchar(50) NULL,
    [labelsourcestyle] varchar(50) NULL,
    [sourceid] varchar(50) NULL,
    [tmid] varchar(50) NULL,
    [clothingid] varchar(50) NULL,
    [clothing_id] varchar(50) NULL,
    [nums] int NULL,
    [operator] nvarchar(50) NULL,
    [cr_date] datetime NULL,
    [chk] int NULL,
    [menuid] varchar(50) NULL,
    [code] varchar(50) NULL,
    [cr_name] nvarchar(50) NULL,
    [state] int NULL
);

-- Settings API: store/style pairs and the styles offered online.
CREATE TABLE [dbo].[LZJ_GY_DepotStyle] (
    [depotid] varchar(50) NULL,
    [styleid] varchar(50) NULL,
    [cr_name] nvarchar(50) NULL,
    [cr_date] datetime NULL DEFAULT GETDATE()
);

CREATE TABLE [dbo].[LZJ_GY_ProductStyle] (
    [styleid] varchar(50) NULL
);

-- Log and progress rows (DALog), and the per-form-type document counter of DASystemFormBill.GetID.
CREATE TABLE [dbo].[lzj_GY_InterfaceLog] (
    [LogID] varchar(50) NULL,
    [interfaceID] nvarchar(100) NULL,
    [workGroupID] varchar(50) NULL,
    [workID] nvarchar(100) NULL,
    [workState] int NULL,
    [workMessage] nvarchar(4000) NULL
);

CREATE TABLE [dbo].[lzj_GY_WorkProgress] (
    [ProgressID] varchar(50) NULL,
    [AllWork] nvarchar(100) NULL,
    [NowWork] nvarchar(100) NULL,
    [AllNum] int NULL,
    [NowNum] int NULL,
    [NowStatus] int NULL,
    [WorkInfo] nvarchar(4000) NULL,
    [OperTime] datetime NULL,
    [ZhxOrder] varchar(50) NULL,
    [GYOrder] varchar(50) NULL,
    [UpNum] int NULL,
    [UpStatus] int NULL,
    [OpJson] nvarchar(4000) NULL
);

CREATE TABLE [dbo].[sys_formbill_counter] (
    [formtype] varchar(50) NULL,
    [maxno] int NULL
);
