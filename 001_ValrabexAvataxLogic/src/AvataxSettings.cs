/*
 * Holds the add-on's configuration as process-wide static properties and fills them in one pass
 * from the company database through the SAP Business One DI API. Load runs its queries in a fixed
 * order on one shared Recordset: freight display list, enabled states and series, warehouse count,
 * company currency and decimal settings, the main AvaTax settings row, company freight-management
 * flags, the optional freight-exclusion and per-branch freight lists, and then the Service Layer
 * settings row. Each DoQuery replaces the Recordset's current row, so each block reads all of its
 * fields before the next query runs. Other code reads these properties directly, so Load must run
 * before it. A later Load refreshes them, and any property a given run does not reach keeps the
 * value it already had.
 */
using Valrabex.AvataxLogic.Models;
using Valrabex.Common;
using Valrabex.ServiceLayer.Models;
using Newtonsoft.Json.Linq;
using SAPbobsCOM;
using SAPbouiCOM;
using System;
using System.Collections.Generic;
using System.Text;

namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// All state is static and shared by the whole add-on, so there is no instance to create. Load
    /// overwrites properties one at a time, in place, while other code may already be reading them.
    /// </summary>
    public static class AvataxSettings
    {

        /// <summary>
        /// The stored U_byoption codes don't match these numeric values. "1" maps to ByUser (1),
        /// but "2" maps to ByAccount (0). Convert through the switch in Load and never cast the
        /// column value.
        /// </summary>
        public enum AvataxSecurityModeType {ByAccount = 0, ByUser = 1}
        /// <summary>
        /// Load maps the stored U_taxMode text "ExternalTax", "Freight" and "LineItem" onto these
        /// values. The stored text for Item is "LineItem", not "Item", and unknown text falls back
        /// to Freight.
        /// </summary>
        public enum AvataxModeType {Freight, Item, ExternalTax}
        /// <summary>
        /// Chosen from U_exOptn: "1" gives Avatax, and any other value, including an empty one,
        /// gives Sap.
        /// </summary>
        public enum ExemptionModeType {Avatax, Sap}
        /// <summary>
        /// Read from U_addvaltc as "M" or "W", case-insensitively; any other value, including
        /// empty, becomes None.
        /// </summary>
        public enum ValidationModeType { Mandatory, Warning, None }

        /// <summary>
        /// Each entry is "ObjCode,Series" joined by a comma with no spaces; for example, object "X"
        /// and series "7" give "X,7". Load builds a new list on every call and always appends
        /// "13,-1" after the database rows, so a successful load never leaves it empty.
        /// </summary>
        public static List<string> EnabledSeries { get; set; }
        /// <summary>
        /// Each entry is "Country,State" from U_CtryC and U_StatC, both trimmed; for example, "US"
        /// and "CO" give "US,CO". Load rebuilds it from scratch on every call.
        /// </summary>
        public static List<string> EnabledStates { get; set; }

        #region SAP Settings
        /// <summary>
        /// Taken from the Qty column of the first row of the warehouse query. Convert.ToInt32
        /// throws on non-numeric text, which ends Load in its catch block.
        /// </summary>
        public static int WarehouseCount { get; set; }
        /// <summary>
        /// DefaultWhse, both currencies and both decimal counts come from the same single row of
        /// the OADMSettings query and are read before the settings query replaces that row.
        /// </summary>
        public static string DefaultWhse { get; set; }
        public static string MainCurrency { get; set; }
        public static string SystemCurrency { get; set; }
        /// <summary>
        /// PriceDecimals and SumDecimals are parsed with Convert.ToInt32, so an empty or
        /// non-numeric column throws and skips every setting loaded after it.
        /// </summary>
        public static int PriceDecimals { get; set; }
        public static int SumDecimals { get; set; }
        #endregion

        #region AVATAX SETTINGS
        /// <summary>
        /// Production only when U_Environment is exactly "1" after trimming; every other value,
        /// including empty, selects Sandbox.
        /// </summary>
        public static Avalara.AvaTax.RestClient.AvaTaxEnvironment AvataxEnvironment { get; set; }
        public static AvataxSecurityModeType AvataxSecurityMode { get; set; }
        /// <summary>
        /// The account credentials and company code are copied from the settings row after
        /// trimming, with no further checks.
        /// </summary>
        public static string AccountNumber { get; set; }
        public static string AccountLicenseCode { get; set; }
        public static string AccountUserName { get; set; }
        public static string AccountPss { get; set; }
        public static string CompanyCode { get; set; }
        /// <summary>
        /// Assigned only when U_comid parses as an int. Otherwise it keeps its previous value,
        /// which is 0 if no earlier load set it.
        /// </summary>
        public static int CompanyId { get; set; }

        /// <summary>
        /// Every Boolean read from the settings row is true only when the column, trimmed and
        /// upper-cased, equals "Y". So "y" counts as true, while "N", empty or any other text gives
        /// false.
        /// </summary>
        public static bool AllSeries { get; set; }
        public static bool DisableReCalcAfterCalc { get; set; }
        public static AvataxModeType AvataxMode { get; set; }
        public static bool MustSaveLineInfo { get; set; }
        public static bool HideAddressValidationButtons { get; set; }
        public static bool AddressValidationSetTax { get; set; }
        public static bool HidePriceListSelection { get; set; }
        public static bool UseAISadd { get; set; }

        /// <summary>
        /// AvataxTaxCode and AvataxExemptTaxCode come from U_fTxCod and U_atextc as trimmed text;
        /// an empty column gives an empty string, not null.
        /// </summary>
        public static string AvataxTaxCode { get; set; }
        public static string AvataxExemptTaxCode { get; set; }
        public static bool BalanceAppliedDownPayment { get; set; }
        public static bool PostARDP { get; set; }
        public static bool CalcInARDPenabled { get; set; }
        public static bool ItemsLiableInARDP { get; set; }
        public static string AvataxLineItem { get; set; }
        public static string TaxOnlyItemCode { get; set; }

        /// <summary>
        /// Load forces this to false when the company's EnblExpns flag is off, whatever U_sdfreig
        /// says. The override runs after the settings row is read.
        /// </summary>
        public static bool SendFreight { get; set; }
        public static bool UseBaseShipToDocAddressForFreights { get; set; }
        public static bool FreightDiscountLine { get; set; }
        public static string AvataxFreightCode { get; set; }
        public static string FreightCountry { get; set; }
        public static string FreightState { get; set; }
        public static string FreightCity { get; set; }
        public static string FreightCounty { get; set; }
        /// <summary>
        /// The five Freight location texts are copied whole from U_taxctr, U_taxsta, U_taxcty,
        /// U_taxcou and U_taxspc. Unlike the External values, they are not split.
        /// </summary>
        public static string FreightSpecial { get; set; }

        public static bool AskAddressValidation { get; set; }
        public static bool Log { get; set; }
        public static string DefaultServiceCode { get; set; }

        public static bool DiscriminateTaxes { get; set; }
        public static ExemptionModeType ExemptionMode { get; set; }
        public static string ItemPriceList { get; set; }
        public static string ItemPriceMode { get; set; }
        public static string PostAsCommittedOrUncommitted { get; set; }
        public static string ValButtCaption { get; set; }
        public static bool CapitalsInAddVal { get; set; }
        /// <summary>
        /// Gets the same override as SendFreight: it is false whenever SAPManageFreights is false.
        /// </summary>
        public static bool FgtBox { get; set; }
        public static string ExternalTaxCode { get; set; }
        /// <summary>
        /// Each ExternalSTA text keeps only the part before the first " -- " in its column, so "A
        /// -- B" becomes "A". A value without the separator is kept whole.
        /// </summary>
        public static string ExternalSTACity { get; set; }
        public static string ExternalSTACounty { get; set; }
        public static string ExternalSTAState { get; set; }
        public static string ExternalSTACountry { get; set; }
        public static string ExternalSTASpecial { get; set; }
        /// <summary>
        /// Each type number is set only when its column parses as an int. An unparsable or empty
        /// column leaves the earlier number in place.
        /// </summary>
        public static int ExternalSTACityType { get; set; }
        public static int ExternalSTACountyType { get; set; }
        public static int ExternalSTAStateType { get; set; }
        public static int ExternalSTACountryType { get; set; }
        public static int ExternalSTASpecialType { get; set; }
        /// <summary>
        /// In each layout group, the LeftOf and TopLike values are text and the distances are ints.
        /// Distances go through Convert.ToInt32, so an empty distance column throws and leaves all
        /// later settings unloaded.
        /// </summary>
        public static string BtnCalTaxLeftOf { get; set; }
        public static int BtnCalTaxLeftDistance { get; set; }
        public static string BtnCalTaxTopLike { get; set; }
        public static int BtnCalTaxTopDistance { get; set; }
        public static string TaxPriceListLeftOf { get; set; }
        public static int TaxPriceListLeftDistance { get; set; }
        public static string TaxPriceListTopLike { get; set; }
        public static int TaxPriceListTopDistance { get; set; }
        public static string SalesTaxLeftOf { get; set; }
        public static int SalesTaxLeftDistance { get; set; }
        public static string SalesTaxTopLike { get; set; }
        public static int SalesTaxTopDistance { get; set; }
        public static string BtnValAddLeftOf { get; set; }
        /// <summary>
        /// This button gets only a left reference and a distance; Load reads no top reference or
        /// top distance for it.
        /// </summary>
        public static int BtnValAddDistance { get; set; }
        public static bool DisplayTaxLabel { get; set; }
        public static bool HidePreviewTax { get; set; }
        public static bool TaxAmountOverride { get; set; }
        /// <summary>
        /// The UDF names for the override and skip checks are read whether or not their flags are
        /// set.
        /// </summary>
        public static string TaxAmountOverrideCheckUDF { get; set; }
        public static bool SkipTaxCalculation { get; set; }
        public static string SkipTaxCalculationCheckUDF { get; set; }
        public static bool ShipEasyAddExpense { get; set; }
        public static string ShipEasyFreight { get; set; }
        public static double ShipEasyCost { get; set; }
        public static bool ShipEasyExpenseTaxable { get; set; }
        public static bool ShipEasyExcludeIfFree { get; set; }
        public static int ShipEasyDimLocation { get; set; }
        public static string ShipEasyDimLocationFromCRD1Field { get; set; }

        /// <summary>
        /// The address UDF names and the line-level flag are read whether or not UseAddressFromUdf
        /// is true.
        /// </summary>
        public static bool UseAddressFromUdf { get; set; }
        public static string UseAddressFromUdfUdfFlag { get; set; }
        public static bool UseAddressFromUdfLineLevel { get; set; }
        public static string AddressUdfLine { get; set; }
        public static string AddressUdfCity { get; set; }
        public static string AddressUdfState { get; set; }
        public static string AddressUdfCountry { get; set; }
        public static string AddressUdfZip { get; set; }

        /// <summary>
        /// Like the Goods, Import and PointOfOrderAcceptance settings below, this is read only when
        /// VATEuropeEnabled is true. Otherwise Load leaves it at its earlier value.
        /// </summary>
        public static bool UseInvoiceMessageFromAdvancedRules { get; set; }

        public static bool GoodsPlaceOrServiceRenderedLineLevel { get; set; }
        public static string GoodsPlaceOrServiceRenderedUdfLine { get; set; }
        public static string GoodsPlaceOrServiceRenderedUdfCity { get; set; }
        public static string GoodsPlaceOrServiceRenderedUdfState { get; set; }
        public static string GoodsPlaceOrServiceRenderedUdfCountry { get; set; }
        public static string GoodsPlaceOrServiceRenderedUdfZip { get; set; }
        public static bool ImportAddressLineLevel { get; set; }
        public static string ImportAddressUdfLine { get; set; }
        public static string ImportAddressUdfCity { get; set; }
        public static string ImportAddressUdfState { get; set; }
        public static string ImportAddressUdfCountry { get; set; }
        public static string ImportAddressUdfZip { get; set; }
        public static bool PointOfOrderAcceptanceIsShipFrom { get; set; }
        public static string PointOfOrderAcceptanceUdfCountry { get; set; }
        /// <summary>
        /// SkipServiceDocuments, UseCompanyCodeFromUDF and the drop-ship settings below are read
        /// for every company, whatever its localization.
        /// </summary>
        public static bool SkipServiceDocuments { get; set; }

        public static bool UseCompanyCodeFromUDF { get; set; }

        public static bool UseDropShipBPAddress { get; set; }

        public static string DropShipBPUDF { get; set; }

        /// <summary>
        /// The flag comes from U_sfwhsfudf and the UDF name from U_sfwhsfudfn. Both are read
        /// whether the flag is set or not.
        /// </summary>
        public static bool UseShipFromWhseCodeFromUdf { get; set; }
        public static string UseShipFromWhseCodeUdf { get; set; }

        /// <summary>
        /// When true, Load fills FreightByBranch from a separate query after the settings row is
        /// read.
        /// </summary>
        public static bool UseFreightByBranch { get; set; }
        public static bool ExemptDocumentUdf { get; set; }
        
        #endregion


        #region ITEM AND BP UDFS
        /// <summary>
        /// The item and business partner field names are copied as trimmed text from U_custcode,
        /// U_itmcodfld, U_icfdludf and U_vatidfld.
        /// </summary>
        public static string CustomerCodeField { get; set; }
        public static string ItemCodeField { get; set; }
        public static bool SendItemCodeFromDocLineUdf { get; set; }
        public static string DocLineUdfForItemCode { get; set; }
        public static string BusinessPartnerIdNoField { get; set; }
        #endregion

        #region JOURNAL ENTRY SETTINGS
        public static string JournalAccountCode { get; set; }
        public static bool JournalEntryAddOnReconcile { get; set; }
        #endregion

        #region AUTO CALCULATE TRX ON LOAD

        /// <summary>
        /// The AutoCalculate flags come from U_autCal1 to U_autCal8 in the order declared here:
        /// SalesOrder is 1, SalesQuotation 2, and so on up to ReturnRequest 8.
        /// </summary>
        public static bool AutoCalculateSalesOrder { get; set; }
        public static bool AutoCalculateSalesQuotation { get; set; }
        public static bool AutoCalculateDelivery { get; set; }
        public static bool AutoCalculateReturn { get; set; }
        public static bool AutoCalculateARInvoice { get; set; }
        public static bool AutoCalculateARCreditMemo { get; set; }
        public static bool AutoCalculateARDownPayment { get; set; }
        public static bool AutoCalculateReturnRequest { get; set; }
        public static bool AutoCalculationOffDisableWarning { get; set; }

        public static bool AddTaxToUdfReconcile { get; set; }

        #endregion

        #region NEW SETTINGS
        /// <summary>
        /// Read from EnblExpns in the CINFSettings query. When false, Load also clears SendFreight
        /// and FgtBox and sets FreighsToExclude to an empty list.
        /// </summary>
        public static bool SAPManageFreights { get; set; }
        /// <summary>
        /// Read from EnbSgmnAct in the same CINFSettings row as SAPManageFreights.
        /// </summary>
        public static bool SAPUseSegmentationAccounts { get; set; }

        public static bool SendGeoCoordinatesInAllTrx { get; set; }

        public static bool SendDocReference { get; set; }
        public static string SendDocReferenceField { get; set; }
        public static bool SendCustomerCodeField { get; set; }
        public static string SendCustomerCodeFieldName { get; set; }

        public static bool CalculateOnEnter { get; set; }

        #region MileageSetting
        /// <summary>
        /// The mileage fields below are read only when this is true; when it is false, they keep
        /// whatever they held before.
        /// </summary>
        public static bool MileageCalcEnabled { get; set; }
        public static string MileageItem { get; set; }
        public static string MileageShipToState { get; set; }
        public static string MileageItemUDF { get; set; }
        public static string MileageItemUDFValue { get; set; }
        public static double MileagePercent { get; set; }
        #endregion
        #region LBSI FREIGHT
        public static bool ShipViaLbsiFreightEnabled { get; set; }
        #endregion
        #endregion

        /// <summary>
        /// Filled from Data.FreightsToExcludeGet only when SAPManageFreights is true and that call
        /// succeeds. If the call fails, the list keeps its previous value, which is null if nothing
        /// was ever assigned.
        /// </summary>
        public static List<AdditionalExpenseModel> FreighsToExclude { get; set; }
        /// <summary>
        /// Rebuilt on every Load from the first query's U_Expns and U_Name columns, giving one
        /// trimmed code/name pair per row.
        /// </summary>
        public static List<AdditionalExpenseModel> FreighsToDisplaySum { get; set; }

        #region SERVICE LAYER SETTINGS
        /// <summary>
        /// Both Service Layer properties come from their own settings row. If that row is missing,
        /// they keep their earlier values and ServiceLayerSett stays null until a row is found.
        /// </summary>
        public static bool ServiceLayerEnabled { get; set; }
        public static ServiceLayerSettingsModel ServiceLayerSett { get; set; }
        #endregion

        #region Localized Settings

        /// <summary>
        /// True only when Globals.SapCompanyLocalization is EUROPE and U_vateuroen is "Y". Any
        /// exception while reading the column gives false.
        /// </summary>
        public static bool VATEuropeEnabled { get; set; }
        #endregion

        #region AVASOLV-2581
        public static bool DoNotSendShipToIfLocationProvided { get; set; }
        public static bool DoNotCopyAddressIfDocHasShipTo { get; set; }

        #endregion

        #region AVASOLV-4060
        public static bool SendStreetNoAddressValidation { get; set; }
        #endregion

        #region AVASOLV-5315
        /// <summary>
        /// Replaced with an empty list on each Load that reaches the settings row, and filled only
        /// when UseFreightByBranch is true.
        /// </summary>
        public static List<AvataxSettingsBranchesModel> FreightByBranch { get; set; }
        #endregion

        #region AVASOLV-5316
        /// <summary>
        /// Set last in Load, from Data.CompanyUseBranches, and only when nothing earlier in Load
        /// threw.
        /// </summary>
        public static bool SapCompanyUsesBranches { get; set; }
        #endregion

        #region AVASLOV-5528
        public static ValidationModeType AddressValidationOnCalculation { get; set; }
        #endregion

        #region AVASOLV-11336 Drop Ship Markup
        public static bool DropShipMarkupEnabled { get; set; }
        public static string DropShipMarkupState { get; set; }
        /// <summary>
        /// Converted from the raw U_dsmuper value with Convert.ToDecimal, not from trimmed text.
        /// </summary>
        public static decimal DropShipMarkupPercentage { get; set; }
        #endregion
        #region AVASOLV-13225 Community File
        /// <summary>
        /// The stored letters "P", "U" and "A" (any case) map to Prompt, UDF and Automatic;
        /// anything else, including empty, maps to Inactive.
        /// </summary>
        public static Models.Enums.RetailDeliveryFeeModeType RetailDeliveryFeeMode { get; set; }
        public static string RetailDeliveryFeeUDF { get; set; }
        public static string RetailDeliveryFeeItem { get; set; }
        public static bool RetailDeliveryFeeColoradoEnabled { get; set; }
        public static bool RetailDeliveryFeeMinnesotaEnabled { get; set; }
        #endregion

        #region AVASOLV-14254 Item Tax Codes
        /// <summary>
        /// Load sets this to true before any query runs. The U_dnsittcod column overwrites it only
        /// when the settings row exists, so a missing row leaves it true.
        /// </summary>
        public static bool DoNotSendItemTaxCodes { get; set; }
        #endregion

        #region AVASOLV-16201 Post Document
        /// <summary>
        /// This pair and the gross profit pair are each read inside their own try block. If reading
        /// either column of a pair throws, that pair falls back to false and "" and Load carries
        /// on.
        /// </summary>
        public static bool SkipCommitPostableDocument { get; set; }
        public static string SkipCommitPostableDocumentCheckUDF { get; set; }
        #endregion

        #region AVASOLV-15101 & AVASOLV-19465 Gross Profit Base Price
        public static bool SendGrossProfitBasePrice { get; set; }
        public static string SendGrossProfitBasePriceUDF { get; set; }
        #endregion

        public static bool UseFirstLineShiptoForFreights { get; set; }

        #region AVASOLV-19916
        public static bool DontRestoreDiscountAfterCalculation { get; set; }
        #endregion

        #region AVASOLV-19715
        public static bool DontRestoreDpaAfterCalculation { get; set; }
        #endregion

        #region AVASOLV-3152 & AVASOLV-20285
        public static bool ServiceLayerUpdateTwiceForDownPayment { get; set; }
        #endregion

        #region AVASOLV-20994
        public static bool ServiceLayerUpdateTwiceForDownPaymentBalanceZero { get; set; }
        #endregion


        #region AVASLOV-9898 & AVASOLV-12467
        /// <summary>
        /// Returns a FunctionResult. When the freight-exclusion lookup runs, its result replaces
        /// the local one, so Load can return that lookup's failure even after loading everything
        /// else. A missing settings row or Service Layer row only produces a status bar message and
        /// is not reflected in the result. Any exception is logged, passed to result.SetFailed and
        /// returned, and the properties set before the exception keep their new values.
        /// </summary>
        public static FunctionResult Load()
        {
            FunctionResult result = new FunctionResult();
            // Declared outside the try block so the finally block can hand it to
            // Globals.ReleaseObject whether the queries succeed or throw.
            Recordset recSet = null;
            try
            {
                #region SAP SETTINGSS
                // Default for the case where no settings row exists; when the row is present,
                // U_dnsittcod overwrites it.
                DoNotSendItemTaxCodes = true;
                string f;
                // New lists on each call, so running Load again doesn't append duplicate entries.
                EnabledSeries = new List<string>();
                EnabledStates = new List<string>();

                // This one Recordset serves every query in Load. Each DoQuery discards the
                // previous result, so fields must be read before the next query is issued.
                recSet = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

                FreighsToDisplaySum = new List<AdditionalExpenseModel>();
                // The query text comes from the resource lookup. string.Format without arguments
                // returns it with only brace escapes processed, and a placeholder such as {0} in
                // the text would throw.
                f = string.Format( Globals.dbRes.GetString("AtxSet1Load"));
                recSet.DoQuery(f);
                // Standard DI API loop: read the current row, then MoveNext until EoF. Dropping
                // MoveNext would make the loop repeat the first row forever.
                while (!recSet.EoF)
                {
                    FreighsToDisplaySum.Add(new AdditionalExpenseModel()
                    {
                        ExpnsCode = recSet.Fields.Item("U_Expns").Value.ToString().Trim(),
                        ExpnsName = recSet.Fields.Item("U_Name").Value.ToString().Trim()
                    });
                    recSet.MoveNext();
                }

                f = string.Format(Globals.dbRes.GetString("AtxSet3Load"));
                recSet.DoQuery(f);
                while (!recSet.EoF)
                {
                    // The country and state are joined with a comma; for example, " US " and "CO "
                    // give "US,CO".
                    EnabledStates.Add(recSet.Fields.Item("U_CtryC").Value.ToString().Trim() +"," + recSet.Fields.Item("U_StatC").Value.ToString().Trim());
                    recSet.MoveNext();
                }

                f = string.Format(Globals.dbRes.GetString("AtxSet2Load"));
                recSet.DoQuery(f);
                while (!recSet.EoF)
                {
                    EnabledSeries.Add(recSet.Fields.Item("U_ObjCode").Value.ToString().Trim() + "," + recSet.Fields.Item("U_Series").Value.ToString().Trim());
                    recSet.MoveNext();
                }

                // Added after the rows from the table, so this entry is present even when the
                // series table is empty.
                EnabledSeries.Add("13,-1");

                f = string.Format(Globals.dbRes.GetString("WarehousesActiveQty"));
                recSet.DoQuery(f);
                // Reads only the current first row; Convert.ToInt32 on non-numeric text throws
                // into the catch below.
                WarehouseCount = Convert.ToInt32(recSet.Fields.Item("Qty").Value.ToString());

                f = string.Format(Globals.dbRes.GetString("OADMSettings"));
                recSet.DoQuery(f);
                DefaultWhse = recSet.Fields.Item("DfltWhs").Value.ToString().Trim();
                MainCurrency = recSet.Fields.Item("MainCurncy").Value.ToString().Trim();
                SystemCurrency = recSet.Fields.Item("SysCurrncy").Value.ToString().Trim();
                PriceDecimals = Convert.ToInt32(recSet.Fields.Item("PriceDec").Value.ToString().Trim());
                SumDecimals = Convert.ToInt32(recSet.Fields.Item("SumDec").Value.ToString().Trim());
                #endregion

                #region AVATAX SETTINGS
                string q = string.Format(Globals.dbRes.GetString("AtxSettGet"));
                recSet.DoQuery(q);
                // With no row, every AvaTax property keeps its previous value. Load still goes on
                // to the Service Layer settings and the branch check, and returns result without
                // reporting the missing row.
                if (recSet.RecordCount < 1)
                {
                    Globals.SBOApplication.StatusBar.SetText("Settings record not found. @VALRABEX_ATX_SETT", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                }
                else
                {
                    // Trimmed and compared to "1", so " 1 " gives Production and "0" or "" gives
                    // Sandbox. ToUpper has no effect on a digit.
                    AvataxEnvironment = recSet.Fields.Item("U_Environment").Value.ToString().Trim().ToUpper() == "1" ? Avalara.AvaTax.RestClient.AvaTaxEnvironment.Production : Avalara.AvaTax.RestClient.AvaTaxEnvironment.Sandbox;
                    AccountNumber = recSet.Fields.Item("U_Account").Value.ToString().Trim();
                    AccountLicenseCode = recSet.Fields.Item("U_License").Value.ToString().Trim();
                    AccountUserName = recSet.Fields.Item("U_Username").Value.ToString().Trim();
                    AccountPss = recSet.Fields.Item("U_Password").Value.ToString().Trim();
                    CompanyCode = recSet.Fields.Item("U_comcode").Value.ToString().Trim();
                    AllSeries = recSet.Fields.Item("U_AllSeries").Value.ToString().Trim().ToUpper() == "Y";
                    // On a parse failure, CompanyId is left unchanged instead of being set to 0.
                    int cId; if (int.TryParse(recSet.Fields.Item("U_comid").Value.ToString().Trim(), out cId)) { CompanyId = cId; }
                    BtnCalTaxLeftOf = recSet.Fields.Item("U_cbleftof").Value.ToString().Trim();
                    // The first Convert.ToInt32 on a layout distance. From here on, an empty
                    // column throws, skips the rest of Load, including the Service Layer settings,
                    // and lands in the catch.
                    BtnCalTaxLeftDistance = Convert.ToInt32(recSet.Fields.Item("U_cbleftdi").Value.ToString().Trim());
                    BtnCalTaxTopLike = recSet.Fields.Item("U_cbtopof").Value.ToString().Trim();
                    BtnCalTaxTopDistance = Convert.ToInt32(recSet.Fields.Item("U_cbtopdi").Value.ToString().Trim());
                    TaxPriceListLeftOf = recSet.Fields.Item("U_tpleftof").Value.ToString().Trim();
                    TaxPriceListLeftDistance = Convert.ToInt32(recSet.Fields.Item("U_tpleftdi").Value.ToString().Trim());
                    TaxPriceListTopLike = recSet.Fields.Item("U_tptopof").Value.ToString().Trim();
                    TaxPriceListTopDistance = Convert.ToInt32(recSet.Fields.Item("U_tptopdi").Value.ToString().Trim());
                    SalesTaxLeftOf = recSet.Fields.Item("U_stleftof").Value.ToString().Trim();
                    SalesTaxLeftDistance = Convert.ToInt32(recSet.Fields.Item("U_stleftdi").Value.ToString().Trim());
                    SalesTaxTopLike = recSet.Fields.Item("U_sttopof").Value.ToString().Trim();
                    SalesTaxTopDistance = Convert.ToInt32(recSet.Fields.Item("U_sttopdi").Value.ToString().Trim());
                    BtnValAddLeftOf = recSet.Fields.Item("U_avbleftof").Value.ToString().Trim();
                    BtnValAddDistance = Convert.ToInt32(recSet.Fields.Item("U_avbleftdi").Value.ToString().Trim());
                    DisplayTaxLabel = recSet.Fields.Item("U_displayTaxLabel").Value.ToString().Trim().ToUpper() == "Y";
                    HidePreviewTax = recSet.Fields.Item("U_hidePrevTax").Value.ToString().Trim().ToUpper() == "Y";

                    // ToLower cannot change the digits being compared. "1" gives ByUser, while
                    // "2", empty or anything else gives ByAccount.
                    switch (recSet.Fields.Item("U_byoption").Value.ToString().Trim().ToLower())
                    {
                        case "1": 
                            AvataxSecurityMode = AvataxSecurityModeType.ByUser;
                            break;
                        case "2":
                            AvataxSecurityMode = AvataxSecurityModeType.ByAccount;
                            break;
                        default : AvataxSecurityMode = AvataxSecurityModeType.ByAccount;
                            break;
                    }

                    // Case-sensitive and not upper-cased, so "lineitem" or "LINEITEM" falls to the
                    // default Freight.
                    switch (recSet.Fields.Item("U_taxMode").Value.ToString().Trim())
                    {
                        case "ExternalTax":
                            AvataxMode = AvataxModeType.ExternalTax;
                            break;
                        case "Freight":
                            AvataxMode = AvataxModeType.Freight;
                            break;
                        case "LineItem":
                            AvataxMode = AvataxModeType.Item;
                            break;
                        default :
                            AvataxMode = AvataxModeType.Freight;
                            break;
                    }

                    MustSaveLineInfo = recSet.Fields.Item("U_linetax").Value.ToString().Trim().ToUpper() == "Y";
                    HideAddressValidationButtons = recSet.Fields.Item("u_hideValidateButton").Value.ToString().Trim().ToUpper() == "Y";
                    HidePriceListSelection = recSet.Fields.Item("U_hidePLselection").Value.ToString().Trim().ToUpper() == "Y";
                    UseAISadd = recSet.Fields.Item("U_useAISadd").Value.ToString().Trim().ToUpper() == "Y";
                    AddressValidationSetTax = recSet.Fields.Item("U_advalsettax").Value.ToString().Trim().ToUpper() == "Y";
                    SendStreetNoAddressValidation = recSet.Fields.Item("U_advasdstno").Value.ToString().Trim().ToUpper() == "Y";

                    // Upper-cased first, so "m" and "w" select Mandatory and Warning just as "M"
                    // and "W" do.
                    switch (recSet.Fields.Item("U_addvaltc").Value.ToString().Trim().ToUpper())
                    {
                        case "M":
                            AddressValidationOnCalculation = ValidationModeType.Mandatory;
                            break;
                        case "W":
                            AddressValidationOnCalculation = ValidationModeType.Warning;
                            break;
                        default:
                            AddressValidationOnCalculation = ValidationModeType.None;
                            break;
                    }
                    AvataxTaxCode = recSet.Fields.Item("U_fTxCod").Value.ToString().Trim();
                    AvataxExemptTaxCode = recSet.Fields.Item("U_atextc").Value.ToString().Trim();
                    CalcInARDPenabled = recSet.Fields.Item("U_calcARDP").Value.ToString().Trim().ToUpper() == "Y";
                    PostARDP = recSet.Fields.Item("U_postARDP").Value.ToString().Trim().ToUpper() == "Y";
                    BalanceAppliedDownPayment = recSet.Fields.Item("U_balanDP").Value.ToString().Trim().ToUpper() == "Y";
                    ServiceLayerUpdateTwiceForDownPayment = recSet.Fields.Item("U_sldputw").Value.ToString().Trim().ToUpper() == "Y";
                    ServiceLayerUpdateTwiceForDownPaymentBalanceZero = recSet.Fields.Item("U_sldputwbz").Value.ToString().Trim().ToUpper() == "Y";
                    ItemsLiableInARDP = recSet.Fields.Item("U_itliaARDP").Value.ToString().Trim().ToUpper() == "Y";
                    AvataxLineItem = recSet.Fields.Item("U_lineitem").Value.ToString().Trim();
                    TaxOnlyItemCode = recSet.Fields.Item("U_taxonlyitem").Value.ToString().Trim();
                    SendFreight = recSet.Fields.Item("U_sdfreig").Value.ToString().Trim().ToUpper() == "Y";
                    UseFirstLineShiptoForFreights = recSet.Fields.Item("U_fruseflst").Value.ToString().Trim().ToUpper() == "Y";
                    // Overwrites the true default set at the start of Load with the stored value.
                    DoNotSendItemTaxCodes = recSet.Fields.Item("U_dnsittcod").Value.ToString().Trim().ToUpper() == "Y";
                    UseBaseShipToDocAddressForFreights = recSet.Fields.Item("U_FrShtBD").Value.ToString().Trim().ToUpper() == "Y";
                    FreightDiscountLine = recSet.Fields.Item("U_frdisc").Value.ToString().Trim().ToUpper() == "Y";
                    AvataxFreightCode = recSet.Fields.Item("U_freight").Value.ToString().Trim();
                    CalculateOnEnter = recSet.Fields.Item("U_CalcOnEnter").Value.ToString().Trim().ToUpper() == "Y";
                    FreightCountry = recSet.Fields.Item("U_taxctr").Value.ToString().Trim();
                    FreightState = recSet.Fields.Item("U_taxsta").Value.ToString().Trim();
                    FreightCity = recSet.Fields.Item("U_taxcty").Value.ToString().Trim();
                    FreightCounty = recSet.Fields.Item("U_taxcou").Value.ToString().Trim();
                    FreightSpecial = recSet.Fields.Item("U_taxspc").Value.ToString().Trim();
                    ExternalTaxCode = recSet.Fields.Item("U_extax").Value.ToString().Trim();
                    // Split with a count of 2 returns at most two parts, and index 0 always exists
                    // because Split returns at least one element, even for an empty string.
                    string[] divStr = recSet.Fields.Item("U_extaxcty").Value.ToString().Trim().Split(new[] { " -- " }, 2, StringSplitOptions.None);
                    ExternalSTACity = divStr[0];
                    divStr = recSet.Fields.Item("U_extaxcou").Value.ToString().Trim().Split(new[] { " -- " }, 2, StringSplitOptions.None);
                    ExternalSTACounty = divStr[0];
                    divStr = recSet.Fields.Item("U_extaxsta").Value.ToString().Trim().Split(new[] { " -- " }, 2, StringSplitOptions.None);
                    ExternalSTAState = divStr[0];
                    divStr = recSet.Fields.Item("U_extaxctr").Value.ToString().Trim().Split(new[] { " -- " }, 2, StringSplitOptions.None);
                    ExternalSTACountry = divStr[0];
                    divStr = recSet.Fields.Item("U_extaxspc").Value.ToString().Trim().Split(new[] { " -- " }, 2, StringSplitOptions.None);
                    ExternalSTASpecial = divStr[0];
                    // The variable is only the out target. Each TryParse resets it, and the
                    // property is assigned only when that call returns true.
                    int zero;
                    if (int.TryParse(recSet.Fields.Item("U_extaxctrt").Value.ToString().Trim(), out zero)) { ExternalSTACountryType = zero; }
                    if (int.TryParse(recSet.Fields.Item("U_extaxstat").Value.ToString().Trim(), out zero)) { ExternalSTAStateType = zero; }
                    if (int.TryParse(recSet.Fields.Item("U_extaxcout").Value.ToString().Trim(), out zero)) { ExternalSTACountyType = zero; }
                    if (int.TryParse(recSet.Fields.Item("U_extaxctyt").Value.ToString().Trim(), out zero)) { ExternalSTACityType = zero; }
                    if (int.TryParse(recSet.Fields.Item("U_extaxspct").Value.ToString().Trim(), out zero)) { ExternalSTASpecialType = zero; }

                    AskAddressValidation = recSet.Fields.Item("U_askadval").Value.ToString().Trim().ToUpper()== "Y";
                    Log = recSet.Fields.Item("U_log").Value.ToString().Trim().ToUpper() == "Y";
                    DefaultServiceCode = recSet.Fields.Item("U_DfltSvcCod").Value.ToString().Trim();

                    DiscriminateTaxes = recSet.Fields.Item("U_taxdis").Value.ToString().Trim().ToUpper() == "Y";
                    // Only exactly "1" after trimming selects Avatax; "01", "" and any other text
                    // select Sap.
                    ExemptionMode = recSet.Fields.Item("U_exOptn").Value.ToString().Trim() == "1" ? ExemptionModeType.Avatax : ExemptionModeType.Sap;
                    ItemPriceList = recSet.Fields.Item("U_iplist").Value.ToString().Trim();
                    ItemPriceMode = recSet.Fields.Item("U_ipmode").Value.ToString().Trim();
                    PostAsCommittedOrUncommitted = recSet.Fields.Item("U_postas").Value.ToString().Trim();
                    ValButtCaption = recSet.Fields.Item("U_valButtCaption").Value.ToString().Trim();
                    CapitalsInAddVal = recSet.Fields.Item("u_capitalsInAddVal").Value.ToString().Trim().ToUpper() == "Y";
                    FgtBox = recSet.Fields.Item("u_fgtBox").Value.ToString().Trim().ToUpper() == "Y";
                    
                    AddTaxToUdfReconcile = recSet.Fields.Item("U_addUDF").Value.ToString().Trim().ToUpper() == "Y";
                    JournalAccountCode = recSet.Fields.Item("U_jrnlTaxCode").Value.ToString().Trim();
                    JournalEntryAddOnReconcile = recSet.Fields.Item("U_addJrnl").Value.ToString().Trim().ToUpper() == "Y";
                    DoNotSendShipToIfLocationProvided = recSet.Fields.Item("U_noaddiflocc").Value.ToString().Trim().ToUpper() == "Y";
                    DoNotCopyAddressIfDocHasShipTo = recSet.Fields.Item("U_dcaihast").Value.ToString().Trim().ToUpper() == "Y";

                    DontRestoreDiscountAfterCalculation = recSet.Fields.Item("U_drdperafc").Value.ToString().Trim().ToUpper() == "Y";
                    DontRestoreDpaAfterCalculation = recSet.Fields.Item("U_drdpaafc").Value.ToString().Trim().ToUpper() == "Y";

                    TaxAmountOverride = recSet.Fields.Item("U_taxAmoOv").Value.ToString().Trim().ToUpper() == "Y";
                    TaxAmountOverrideCheckUDF = recSet.Fields.Item("U_taxOvUdfCheck").Value.ToString().Trim();
                    SkipTaxCalculation = recSet.Fields.Item("U_skipCalc").Value.ToString().Trim().ToUpper() == "Y";
                    SkipTaxCalculationCheckUDF = recSet.Fields.Item("U_skipCalUdfCheck").Value.ToString().Trim();

                    // Guards the two SkipCommit columns so that a failure reading them sets
                    // defaults instead of aborting the whole load.
                    try
                    {
                        SkipCommitPostableDocument = recSet.Fields.Item("U_skipComt").Value.ToString().Trim().ToUpper() == "Y";
                        SkipCommitPostableDocumentCheckUDF = recSet.Fields.Item("U_skipComtUdf").Value.ToString().Trim();
                    }
                    catch (Exception)
                    {
                        SkipCommitPostableDocument = false;
                        SkipCommitPostableDocumentCheckUDF = "";
                    }

                    try
                    {
                        SendGrossProfitBasePrice = recSet.Fields.Item("U_sgpbp").Value.ToString().Trim().ToUpper() == "Y";
                        SendGrossProfitBasePriceUDF = recSet.Fields.Item("U_sgpbpudf").Value.ToString().Trim();
                    }
                    catch (Exception)
                    {
                        SendGrossProfitBasePrice = false;
                        SendGrossProfitBasePriceUDF = "";
                    }

                    ShipEasyAddExpense = recSet.Fields.Item("U_shEasyAddExp").Value.ToString().Trim().ToUpper() == "Y";
                    ShipEasyFreight = recSet.Fields.Item("U_shEasyFreight").Value.ToString().Trim();
                    // ShipEasyCost and ShipEasyDimLocation take the field value without ToString
                    // or Trim, so the conversion depends on the value the column returns.
                    ShipEasyCost = Convert.ToDouble(recSet.Fields.Item("U_shEasyShipCost").Value);
                    ShipEasyExpenseTaxable = recSet.Fields.Item("U_shEasyTaxExp").Value.ToString().Trim().ToUpper() == "Y";
                    ShipEasyExcludeIfFree = recSet.Fields.Item("U_shEasyExcFree").Value.ToString().Trim().ToUpper() == "Y";
                    ShipEasyDimLocation = Convert.ToInt32(recSet.Fields.Item("U_shEasyLocDim").Value);
                    ShipEasyDimLocationFromCRD1Field = recSet.Fields.Item("U_shEasyLcCRD1").Value.ToString().Trim();

                    UseAddressFromUdf = recSet.Fields.Item("U_addrFrUdf").Value.ToString().Trim().ToUpper() == "Y";
                    UseAddressFromUdfLineLevel = recSet.Fields.Item("U_addrFrUdfL").Value.ToString().Trim().ToUpper() == "Y";
                    UseAddressFromUdfUdfFlag = recSet.Fields.Item("U_addUdfUdf").Value.ToString().Trim();
                    AddressUdfLine = recSet.Fields.Item("U_addrUdfLine").Value.ToString().Trim();
                    AddressUdfCity = recSet.Fields.Item("U_addrUdfCity").Value.ToString().Trim();
                    AddressUdfState = recSet.Fields.Item("U_addrUdfState").Value.ToString().Trim();
                    AddressUdfCountry = recSet.Fields.Item("U_addrUdfCtry").Value.ToString().Trim();
                    AddressUdfZip = recSet.Fields.Item("U_addrUdfZip").Value.ToString().Trim();

                    //EUROPE
                    try
                    {

                        // Localization is checked first, so the U_vateuroen column is read only
                        // for EUROPE companies. The catch covers a failure to read it.
                        VATEuropeEnabled = Globals.SapCompanyLocalization == Globals.CompanyLocalization.EUROPE ? recSet.Fields.Item("U_vateuroen").Value.ToString().Trim().ToUpper() == "Y" : false;
                    }
                    catch (Exception)
                    {
                        VATEuropeEnabled = false;
                    }

                    // The import, goods-place, point-of-order-acceptance and invoice message
                    // settings are loaded only inside this branch.
                    if (VATEuropeEnabled)
                    {
                        ImportAddressLineLevel = recSet.Fields.Item("U_impoadll").Value.ToString().Trim().ToUpper() == "Y";
                        ImportAddressUdfLine = recSet.Fields.Item("U_impoadline").Value.ToString().Trim();
                        ImportAddressUdfCity = recSet.Fields.Item("U_impoadcity").Value.ToString().Trim();
                        ImportAddressUdfState = recSet.Fields.Item("U_impoadstate").Value.ToString().Trim();
                        ImportAddressUdfCountry = recSet.Fields.Item("U_impoadctry").Value.ToString().Trim();
                        ImportAddressUdfZip = recSet.Fields.Item("U_impoadzip").Value.ToString().Trim();

                        GoodsPlaceOrServiceRenderedLineLevel = recSet.Fields.Item("U_gpsradll").Value.ToString().Trim().ToUpper() == "Y";
                        GoodsPlaceOrServiceRenderedUdfLine = recSet.Fields.Item("U_gpsradline").Value.ToString().Trim();
                        GoodsPlaceOrServiceRenderedUdfCity = recSet.Fields.Item("U_gpsradcity").Value.ToString().Trim();
                        GoodsPlaceOrServiceRenderedUdfState = recSet.Fields.Item("U_gpsradstate").Value.ToString().Trim();
                        GoodsPlaceOrServiceRenderedUdfCountry = recSet.Fields.Item("U_gpsradctry").Value.ToString().Trim();
                        GoodsPlaceOrServiceRenderedUdfZip = recSet.Fields.Item("U_gpsradzip").Value.ToString().Trim();

                        PointOfOrderAcceptanceIsShipFrom = recSet.Fields.Item("U_pooissf").Value.ToString().Trim().ToUpper() == "Y";
                        PointOfOrderAcceptanceUdfCountry = recSet.Fields.Item("U_pooctry").Value.ToString().Trim();

                        UseInvoiceMessageFromAdvancedRules = recSet.Fields.Item("U_invmsgar").Value.ToString().Trim().ToUpper() == "Y";
                    }

                    // Back to settings read for every company after the EUROPE-only block.
                    UseShipFromWhseCodeFromUdf = recSet.Fields.Item("U_sfwhsfudf").Value.ToString().Trim().ToUpper() == "Y";

                    UseShipFromWhseCodeUdf = recSet.Fields.Item("U_sfwhsfudfn").Value.ToString().Trim();

                    SkipServiceDocuments = recSet.Fields.Item("U_skipSrvDoc").Value.ToString().Trim().ToUpper() == "Y";

                    UseCompanyCodeFromUDF = recSet.Fields.Item("U_comCodUdf").Value.ToString().Trim().ToUpper() == "Y";

                    UseDropShipBPAddress = recSet.Fields.Item("U_usedsbp").Value.ToString().Trim().ToUpper() == "Y";

                    DropShipBPUDF = recSet.Fields.Item("U_dshipbpudf").Value.ToString().Trim();

                    DropShipMarkupEnabled = recSet.Fields.Item("U_dsmuenabled").Value.ToString().Trim().ToUpper() == "Y";
                    DropShipMarkupState = recSet.Fields.Item("U_dsmupst").Value.ToString().Trim();
                    // Uses Convert.ToDecimal on the raw value; a value that cannot convert throws
                    // and ends Load in the catch.
                    DropShipMarkupPercentage = Convert.ToDecimal(recSet.Fields.Item("U_dsmuper").Value);

                    UseFreightByBranch = recSet.Fields.Item("U_frbybr").Value.ToString().Trim().ToUpper() == "Y";

                    ExemptDocumentUdf = recSet.Fields.Item("U_exdocudf").Value.ToString().Trim().ToUpper() == "Y";

                    SendDocReference = recSet.Fields.Item("U_sendref").Value.ToString().Trim().ToUpper() == "Y";
                    SendDocReferenceField = recSet.Fields.Item("U_sendreffld").Value.ToString().Trim();
                    SendCustomerCodeField = recSet.Fields.Item("U_sendccf").Value.ToString().Trim().ToUpper() == "Y";
                    SendCustomerCodeFieldName = recSet.Fields.Item("U_sendccfn").Value.ToString().Trim();
                    CustomerCodeField = recSet.Fields.Item("U_custcode").Value.ToString().Trim();
                    ItemCodeField = recSet.Fields.Item("U_itmcodfld").Value.ToString().Trim();

                    SendItemCodeFromDocLineUdf = recSet.Fields.Item("U_sndicfdludf").Value.ToString().Trim().ToUpper() == "Y";

                    DocLineUdfForItemCode = recSet.Fields.Item("U_icfdludf").Value.ToString().Trim();

                    BusinessPartnerIdNoField = recSet.Fields.Item("U_vatidfld").Value.ToString().Trim();

                    AutoCalculateSalesOrder = recSet.Fields.Item("U_autCal1").Value.ToString().Trim().ToUpper() == "Y";
                    AutoCalculateSalesQuotation = recSet.Fields.Item("U_autCal2").Value.ToString().Trim().ToUpper() == "Y";
                    AutoCalculateDelivery = recSet.Fields.Item("U_autCal3").Value.ToString().Trim().ToUpper() == "Y";
                    AutoCalculateReturn = recSet.Fields.Item("U_autCal4").Value.ToString().Trim().ToUpper() == "Y";
                    AutoCalculateARInvoice = recSet.Fields.Item("U_autCal5").Value.ToString().Trim().ToUpper() == "Y";
                    AutoCalculateARCreditMemo = recSet.Fields.Item("U_autCal6").Value.ToString().Trim().ToUpper() == "Y";
                    AutoCalculateARDownPayment = recSet.Fields.Item("U_autCal7").Value.ToString().Trim().ToUpper() == "Y";
                    AutoCalculateReturnRequest = recSet.Fields.Item("U_autCal8").Value.ToString().Trim().ToUpper() == "Y";
                    AutoCalculationOffDisableWarning = recSet.Fields.Item("U_aucawr").Value.ToString().Trim().ToUpper() == "Y";

                    DisableReCalcAfterCalc = recSet.Fields.Item("U_reCalcAfterCalc").Value.ToString().Trim().ToUpper() == "Y";
                    SendGeoCoordinatesInAllTrx = recSet.Fields.Item("U_geocoalltrx").Value.ToString().Trim().ToUpper() == "Y";

                    MileageCalcEnabled = recSet.Fields.Item("U_miltaxenabled").Value.ToString().Trim().ToUpper() == "Y";
                    // Mileage columns are skipped entirely when the feature is off, so a malformed
                    // U_milper cannot stop Load in that case.
                    if (MileageCalcEnabled)
                    {
                        MileageItem = recSet.Fields.Item("U_militem").Value.ToString().Trim();
                        MileageShipToState = recSet.Fields.Item("U_milstst").Value.ToString().Trim();
                        MileageItemUDF = recSet.Fields.Item("U_militudf").Value.ToString().Trim();
                        MileageItemUDFValue = recSet.Fields.Item("U_militudfva").Value.ToString().Trim();
                        MileagePercent = Convert.ToDouble(recSet.Fields.Item("U_milper").Value);
                    }

                    // Upper-cased before matching, so "p", "u" and "a" also select Prompt, UDF and
                    // Automatic.
                    switch (recSet.Fields.Item("U_cfeemode").Value.ToString().Trim().ToUpper() )
                    {
                        case "P":
                            RetailDeliveryFeeMode = Models.Enums.RetailDeliveryFeeModeType.Prompt;
                            break;
                        case "U":
                            RetailDeliveryFeeMode = Models.Enums.RetailDeliveryFeeModeType.UDF;
                            break;
                        case "A":
                            RetailDeliveryFeeMode = Models.Enums.RetailDeliveryFeeModeType.Automatic;
                            break;
                        default:
                            RetailDeliveryFeeMode = Models.Enums.RetailDeliveryFeeModeType.Inactive;
                            break;
                    }
                    RetailDeliveryFeeUDF = recSet.Fields.Item("U_cfeeudf").Value.ToString().Trim();
                    RetailDeliveryFeeItem = recSet.Fields.Item("U_cfeeitcod").Value.ToString().Trim();
                    RetailDeliveryFeeColoradoEnabled = recSet.Fields.Item("U_rfco").Value.ToString().Trim().ToUpper() == "Y";
                    RetailDeliveryFeeMinnesotaEnabled = recSet.Fields.Item("U_rfmn").Value.ToString().Trim().ToUpper() == "Y";

                    #region LBSI
                    ShipViaLbsiFreightEnabled = recSet.Fields.Item("U_LbsiShVia").Value.ToString().Trim().ToUpper() == "Y"; ;//Lbsi freight enabled
                    #endregion

                    #region CHECK CINF SETTING VS FREIGHTS SETTING
                    // This query reuses recSet, so the settings row is gone after it. Every U_
                    // settings column has to be read above this point.
                    f = string.Format(Globals.dbRes.GetString("CINFSettings"));
                    recSet.DoQuery(f);
                    SAPUseSegmentationAccounts = recSet.Fields.Item("EnbSgmnAct").Value.ToString().Trim().ToUpper() == "Y";
                    
                    SAPManageFreights = recSet.Fields.Item("EnblExpns").Value.ToString().Trim().ToUpper() == "Y";
                    // Clearing SendFreight and FgtBox here overrides the values stored in the
                    // settings row whenever the company does not manage freights.
                    if (!SAPManageFreights){
                        SendFreight = false;
                        FgtBox = false;
                    }
                    #endregion
                    #region AVASOLV-5304 Freight to exclude  
                    if (SAPManageFreights)
                    {
                        // Assigning here replaces result, so a failed lookup becomes Load's return
                        // value even though Load continues.
                        result = Valrabex.AvataxLogic.Data.FreightsToExcludeGet();
                        if (result.succeed)
                        {
                            // The as cast yields null if returnObject is not a
                            // List<AdditionalExpenseModel>.
                            FreighsToExclude = result.returnObject as List<AdditionalExpenseModel>;

                        }
                    }
                    else
                    {
                        FreighsToExclude = new List<AdditionalExpenseModel>();

                    }
                    #endregion
                    #region AVASOLV-5315 Freight By Branch
                    // Reset before the branch check, so turning UseFreightByBranch off and
                    // reloading leaves an empty list instead of stale entries.
                    FreightByBranch = new List<AvataxSettingsBranchesModel>();
                    if (UseFreightByBranch)
                    {
                        f = string.Format(Globals.dbRes.GetString("FreightForBranchGetAll"));
                        recSet.DoQuery(f);
                        // One entry per row. int.Parse on U_BPLId throws on empty or non-numeric
                        // text, which aborts Load before the Service Layer settings are read.
                        while (!recSet.EoF)
                        {
                            FreightByBranch.Add(new AvataxSettingsBranchesModel
                            {
                                BranchId = int.Parse(recSet.Fields.Item("U_BPLId").Value.ToString().Trim()),
                                BranchName = recSet.Fields.Item("U_BPLName").Value.ToString().Trim(),
                                FreightCode = recSet.Fields.Item("U_ExpnsName").Value.ToString().Trim()
                            });
                            recSet.MoveNext();
                        }
                    }
                    #endregion

                }
                #endregion
                #region SERVICE LAYER SETTINGS
                // Separate query on the same Recordset; it runs whether or not the AvaTax settings
                // row was found.
                q = string.Format(Globals.dbRes.GetString("AtxServiceLayerSettGet"));
                recSet.DoQuery(q);
                // A missing row only produces a status bar message; ServiceLayerEnabled and
                // ServiceLayerSett keep their earlier values.
                if (recSet.RecordCount < 1)
                {
                    Globals.SBOApplication.StatusBar.SetText("Settings record not found. @VALRABEX_ATX_SLSETT", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                }
                else
                {
                    ServiceLayerEnabled = recSet.Fields.Item("U_Enabled").Value.ToString().Trim().ToUpper() == "Y";
                    // A new model object is built on each load, so code holding the old
                    // ServiceLayerSett reference keeps the old values.
                    ServiceLayerSett = new ServiceLayerSettingsModel()
                    {
                        URI = recSet.Fields.Item("U_URI").Value.ToString().Trim(),
                        UserName = recSet.Fields.Item("U_UserName").Value.ToString().Trim(),
                        Password = recSet.Fields.Item("U_Password").Value.ToString().Trim()
                    };
                }
                #endregion

                // Runs only when every step above completed without throwing, including when
                // either settings row was missing.
                SapCompanyUsesBranches = Data.CompanyUseBranches();
                return result;
            }
            catch (Exception ex)
            {
                // Logs the exception, then a fixed message telling the user to restart the add-on
                // or update the settings once the UDFs and UDOs exist.
                Globals.LogError(ex, true);
                Globals.LogError("AvaTax settings not successfully loaded. Wait until all UDFs and UDOs are created restart the AvaTax Add-on or open and update AvaTax Settings");
                // Passes the exception to result.SetFailed and returns that result; properties
                // assigned before the failure keep their new values.
                result.SetFailed(ex);
                return result;
            }
            finally
            {
                // Runs on every exit path, after a normal return or after the catch, and hands the
                // shared Recordset to Globals.ReleaseObject.
                Globals.ReleaseObject(recSet);
            }
        }
        #endregion
    }
}
