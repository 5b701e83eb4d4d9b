// Stand-in for the ERP's DI API (SAPbobsCOM): the enumerations the add-on uses.
namespace SAPbobsCOM
{
    public enum BoDataServerTypes
    {
        dst_MSSQL = 1,
        dst_DB_2 = 2,
        dst_SYBASE = 3,
        dst_MSSQL2005 = 4,
        dst_MAXDB = 5,
        dst_MSSQL2008 = 6,
        dst_MSSQL2012 = 7,
        dst_MSSQL2014 = 8,
        dst_HANADB = 9,
        dst_MSSQL2016 = 10,
        dst_MSSQL2017 = 11,
        dst_MSSQL2019 = 15
    }

    /// <summary>Object types; the numbers of the documents are the ERP's object codes ("13" = invoice).</summary>
    public enum BoObjectTypes
    {
        oBusinessPartners = 2,
        oInvoices = 13,
        oCreditNotes = 14,
        oDeliveryNotes = 15,
        oReturns = 16,
        oOrders = 17,
        oPurchaseInvoices = 18,
        oPurchaseCreditNotes = 19,
        oPurchaseDeliveryNotes = 20,
        oPurchaseReturns = 21,
        oPurchaseOrders = 22,
        oQuotations = 23,
        oJournalEntries = 30,
        oDrafts = 112,
        oDownPayments = 203,
        oReturnRequest = 234000031,
        oUserPermissionTree = 1000001,
        BoRecordset = 1000002,
        BoBridge = 1000003
    }

    public enum BoAddressType { bo_ShipTo = 0, bo_BillTo = 1 }

    public enum BoDocLineType { dlt_Regular = 0, dlt_Alternative = 1 }

    public enum BoDocSpecialLineType { dslt_Text = 0, dslt_Subtotal = 1 }

    /// <summary>Document type: stored as "I" / "S" in the header's DocType column.</summary>
    public enum BoDocumentTypes { dDocument_Items = 0, dDocument_Service = 1 }

    public enum BoFatherCardTypes { bofcPayment = 0, bofcDelivery = 1, cPayment_sum = 0, cDelivery_sum = 1 }

    public enum BoFieldTypes { db_Alpha = 0, db_Memo = 1, db_Numeric = 2, db_Date = 3, db_Float = 4 }

    public enum BoMoneyPrecisionTypes { mpt_Price = 1, mpt_Rate = 2 }

    /// <summary>Start of the payment term; stored in OCTG.PayDuMonth as N / S / H / E.</summary>
    public enum BoPayTermDueTypes { pdt_None = 0, pdt_MonthStart = 1, pdt_HalfMonth = 2, pdt_MonthEnd = 3 }

    /// <summary>Status; stored as "O" / "C".</summary>
    public enum BoStatus { bost_Open = 0, bost_Close = 1 }

    public enum BoUPTOptions { bou_FullReadNone = 1 }

    public enum BoXmlExportTypes { xet_ExportImportMode = 3 }

    public enum BoYesNoEnum { tNO = 0, tYES = 1 }

    /// <summary>Cancellation; stored in CANCELED as N / Y / C.</summary>
    public enum CancelStatusEnum { csNo = 0, csYes = 1, csCancellation = 2 }

    public enum GeneralServiceDataInterfaces { gsGeneralData = 0 }

    public enum LineTypeEnum { pltIncoming = 0 }

    /// <summary>Referenced object; the number is the object code written to RefObjType ("30" = journal entry).</summary>
    public enum ReferencedObjectTypeEnum { rot_JournalPosting = 30 }
}
