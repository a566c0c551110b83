// Stand-in for the host platform's framework: its enums, with every name the calling files use.
namespace Cloud.Public
{
    /// <summary>The type of a request parameter; the files name the text type in many ways.</summary>
    public enum CloudDataType
    {
        String = 0,
        STRING = String, StringType = String, Varchar = String, 文本型 = String, CloudDataString = String,
        CloudTypeString = String, DataString100 = String, DbIdType = String, DtString = String, P_char = String,
        TypeString = String, TypeStringPK = String, otString = String, string32 = String, system_string = String,
        text = String, 单据id = String
    }
}

namespace Cloud.Public.Entity
{
    /// <summary>Document types; the number picks the counter of DASystemFormBill.GetID. The files name one
    /// type in many ways: each name is an alias of its type.</summary>
    public enum EnumFormType
    {
        u_sell = 1013, 发货单 = u_sell, u_sell_d = u_sell, GySell = u_sell, SELL_F201 = u_sell, SellForm = u_sell,
        Ft_u_sell = u_sell, 总部间发货单 = u_sell, ebm_sell = u_sell, ft1013 = u_sell, 销售 = u_sell,
        u_move = 1016, u_move_d = u_move, GyMove = u_move, MOVE_D101 = u_move, MOVE_D102 = u_move, MoveForm = u_move,
        仓间调拨单 = u_move, 成品仓间调拨单 = u_move, 调拨 = u_move, enum_form1016 = u_move, ft1016 = u_move, ebm_auto = u_move,
        GyMSell = 1017, 调拨发货单 = GyMSell, MoveFormCompleteShip = GyMSell, u_sell_move = GyMSell, ft1017 = GyMSell,
        u_outindentset = 1020, u_outindent_set = u_outindentset, u_ousetindent = u_outindentset,
        u_outindentset_d_type_16 = u_outindentset, 退货发货单_志华 = u_outindentset, 钢易退货发货单 = u_outindentset, enum_form1020 = u_outindentset,
        u_outindent = 1021, u_outindent_d_type_14 = u_outindent, 退货收货单_志华 = u_outindent, 钢易直发退货单 = u_outindent, u_ousetMerch = u_outindent, enum_form1021 = u_outindent,
        零售单 = 1036, 销售单 = 零售单, 正常销售单 = 零售单, Retail_正常销售单 = 零售单, BillType_u_retail = 零售单, EnuSellRetail = 零售单,
        retail_z = 零售单, form_sale = 零售单, 门店生成负销售单 = 零售单, 门店退货 = 零售单, Style销售退货单 = 零售单, BILL_qzxsd = 零售单
    }

    /// <summary>Document types by number.</summary>
    public enum enumFormType { F1020 = 1020, F1021 = 1021, F1036 = 1036 }

    /// <summary>A step of the document engine (audit, posting, shipping, receiving).</summary>
    public enum EnumFormSureType { APP_MOVE, APP_MOVE_GET, APP_SELL, APP_SELL_GET, CHECK, Check, CheckGet, CheckStock, ChkSure, F_CheckToLedger, F_CheckToSure, GETCHECK, GETSURE, GetCheck, GetSure, Get_Check, Get_Sure, MoveGetSureCheck, MoveGet_Balance1, MoveSureCheck, Move_Balance1, Post, SURE, SURE_MOVE, SURE_MOVE_GET, SURE_SELL, SURE_SELL_GET, Sure, SureAccount, SureApp, SureAppD, SureAppY, SureBook, SureGetAccount, SureGetOrder, SureOrder, Write, WriteGet, book, check, enum_form_sure_acc, enum_form_sure_check, enum_form_sure_get, enum_form_sure_out, fb, setDate, sure, u_sell_getqr, u_sell_getqr_dz, u_sell_qr, u_sell_qr_dz, 主表审核, 主表登帐, 完成已审核, 完成待审核, 实体零售单_审核, 实体零售登帐, 审核, 帐户, 收货单审核, 收货单登帐, 生成待入库收货单, 生成收货单, 登帐, 登帐发出, 登帐财务收货, 记账, 门店零售单审核, 门店零售单登帐 }

    public enum enum_u_retail_d_type { EnuMReportStore, Gy返现, NA, Outset, 发货机构_收货机构, 客户, 无联数, 正常销售, 消耗, 管易发货收货门店单_LD, 管易退货负销售单 }
    public enum enum_u_sell_d_type { D3_GY, GySell, SalesShipments, Sell_normal, T_GY, stye15, 志华管易, 批发退货, 管易发货单生成, 销售单 }
    public enum enum_u_move_d_type { AutoMoveSell, D2_SELL, MoveSell, Move_normal, SpecialMove, enum_u_move_d_type_ALL, stye2, 志华管易, 总仓调拨, 通知单 }
    public enum enum_u_outindentset_d_type { NA, Type_OTHER, enum_u_outindentset_d_type_BACKTYPE, g_return_outdepot, m_innermovein, 管易退货, 钢易退货单 }
    public enum enum_u_outindent_d_type { NA, RG__Merch_return_indepot, Type_OTHER, enum_u_outindent_d_type_BACKTYPE, m_innermovein, 管易退货, 钢易退货单 }
    public enum enum_u_msell_d_type { stye15, 总部调拨发货 }
    /// <summary>Label source: a normal sale is 2001001.</summary>
    public enum enm_u_unittag_d { 销售单 = 2001001 }
    public enum enumux_refresh_style_price_type { 仓调拨 }
    /// <summary>Column names of document lines.</summary>
    public enum EnumField { clothing_id, code, comment, discount, id, j_cost, j_price, jcsums, jpsums, nums, s_price, spsums, style_id, x_price, xpsums, znums }
    public enum enum_form_state { x }
    public enum enum_sure_state { NOSURE }
    public enum enum_debit_state { NODEBIT }
    public enum enum_changeprice_state { NOS }
    public enum enum_u_sell_tmrecord_istmexchange { Normal }
    /// <summary>Progress states: 0 waiting, 1 working/done, -1 failed.</summary>
    public enum enum_EventWork { IsWaiting = 0, IsWorking = 1, Other = -1 }
    public enum EnumUploads { N, Y }
    /// <summary>Error codes for the parameter checks.</summary>
    public enum ExceptionNumber { 提示代码301_信息提示消息内部消化不向前台传递 = 301 }
    public enum enum_termtype { cep_dll = 301 }
}
