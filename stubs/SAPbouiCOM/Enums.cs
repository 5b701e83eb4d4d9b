// Stand-in for the ERP's UI API (SAPbouiCOM): the enumerations the add-on uses.
namespace SAPbouiCOM
{
    public enum BoAppEventTypes
    {
        aet_ShutDown = 1,
        aet_CompanyChanged = 2,
        aet_LanguageChanged = 3,
        aet_ServerTerminition = 4,
        aet_FontChanged = 5
    }

    public enum BoCellClickType
    {
        ct_Regular = 1,
        ct_Double = 2,
        ct_Linked = 3
    }

    /// <summary>
    /// Only none and equal exist in this stub, while the UI API's enum also has comparison
    /// operators such as greater than and contains.
    /// </summary>
    public enum BoConditionOperation
    {
        co_NONE = 0,
        co_EQUAL = 1
    }

    public enum BoDataType
    {
        dt_SHORT_TEXT = 1,
        dt_LONG_TEXT = 2,
        dt_DATE = 3,
        dt_LONG_NUMBER = 4,
        dt_SHORT_NUMBER = 5,
        dt_PRICE = 6,
        dt_SUM = 7,
        dt_QUANTITY = 8,
        dt_PERCENT = 9,
        dt_RATE = 10,
        dt_MEASURE = 11
    }

    public enum BoEventTypes
    {
        et_ITEM_PRESSED = 1,
        et_VALIDATE = 10,
        et_COMBO_SELECT = 5,
        et_FORM_LOAD = 16,
        et_FORM_CLOSE = 17,
        et_CHOOSE_FROM_LIST = 27,
        et_FORM_DATA_ADD = 2001,
        et_FORM_DATA_UPDATE = 2002,
        et_FORM_DATA_LOAD = 2004,
        et_MENU_CLICK = 9000
    }

    public enum BoFormMode
    {
        fm_FIND_MODE = 0,
        fm_OK_MODE = 1,
        fm_UPDATE_MODE = 2,
        fm_ADD_MODE = 3
    }

    /// <summary>
    /// Only drafts is listed here, while the UI API's enum lists many more business objects.
    /// </summary>
    public enum BoFormObjectEnum
    {
        fo_Drafts = 112
    }

    public enum BoMatrixXmlSelect
    {
        mxs_All = 0,
        mxs_VisibleOnly = 1
    }

    public enum BoMessageTime
    {
        bmt_Short = 0,
        bmt_Medium = 1,
        bmt_Long = 2
    }

    public enum BoSearchKey
    {
        psk_Index = 0,
        psk_ByValue = 1,
        psk_ByDescription = 2
    }

    public enum BoStatusBarMessageType
    {
        smt_None = 0,
        smt_Warning = 1,
        smt_Error = 2,
        smt_Success = 3
    }

    public enum BoMenuType
    {
        mt_STRING = 1,
        mt_POPUP = 2
    }
}
