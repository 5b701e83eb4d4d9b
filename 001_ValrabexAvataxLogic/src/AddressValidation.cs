/*
 * Validates addresses through AvaTax and writes the results back, either into open SAP Business
 * One forms or into stored business partner addresses. The form path reads an address from the
 * active form's controls and sends it to TaxBiz.ResolveAddress. On success it hands the result to
 * a setter that writes the first validated address back into the same controls. The AIS pair does
 * the same with the form's first DB data source and a companion form found by negated type. The
 * update methods pick the Service Layer or the DI API through AvataxSettings.ServiceLayerEnabled,
 * locate one address by card code, address name and type, and save the new values. The Service
 * Layer variants share Globals.serviceLayerSession, taking a session from Methods.GetConnection
 * and storing it back before reading and patching.
 */
using Valrabex.Common;
using Valrabex.AvataxLogic.FormHandlers;
using Valrabex.AvataxLogic.Models;
using SAPbobsCOM;
using SAPbouiCOM;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalara.AvaTax.RestClient;
using Valrabex.ServiceLayer;
using Valrabex.ServiceLayer.Models;
using Newtonsoft.Json;
using System.Data;

namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// Holds no state of its own; everything it reads or shares lives in Globals and
    /// AvataxSettings.
    /// </summary>
    public static class AddressValidation
    {
        #region AvaTax Address Validation
        /// <summary>
        /// Returns true only when the address was read, the country is US or CA, AvaTax resolved it
        /// and the setter wrote it back. Every other path shows a status bar message or logs the
        /// exception and returns false. The form type decides which item UIDs are read; any other
        /// form type reads nothing, leaves Country unset and so fails the country check below.
        /// </summary>
        public static bool InvokeAvalaraVerifyAddress(SAPbouiCOM.Form form)
        {
            AvataxAddressRequestModel parms = new AvataxAddressRequestModel();

            try
            {
                Globals.SBOApplication.StatusBar.SetText("Preparing data for AvaTax address validation", SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);

                SAPbouiCOM.Matrix oRow;
                SAPbouiCOM.EditText oItem;
                SAPbouiCOM.ComboBox oCombo;

                switch (form.TypeEx)
                {
                    case "62"://Multiple Addresses
                        // Line1 comes from item 72, city from 78, postal code from 75, region from
                        // combo 79 and country from combo 82. SetValidatedAddress writes back to
                        // the same UIDs, so both methods must change together.
                        oItem = (SAPbouiCOM.EditText)form.Items.Item("72").Specific;
                        parms.Line1 = oItem.String;
                        // Line2 is sent only when the street-number setting is on; otherwise it
                        // keeps the request model's default.
                        if (AvataxSettings.SendStreetNoAddressValidation)
                        {
                            oItem = (SAPbouiCOM.EditText)form.Items.Item("480002015").Specific;
                            parms.Line2 = oItem.String;
                        }
                        oItem = (SAPbouiCOM.EditText)form.Items.Item("78").Specific;
                        parms.City = oItem.String;
                        oItem = (SAPbouiCOM.EditText)form.Items.Item("75").Specific;
                        parms.PostalCode = oItem.String;
                        oCombo = (SAPbouiCOM.ComboBox)form.Items.Item("79").Specific;
                        parms.Region = oCombo.Selected.Value;
                        oCombo = (SAPbouiCOM.ComboBox)form.Items.Item("82").Specific;

                        parms.Country = oCombo.Selected.Value;
                        break;
                    case "134"://Business Partner Master Form
                        // Business partner addresses are read from row 1 of matrix 178, using
                        // columns 2, 2003, 4, 5, 7 and 8 for the same fields in the same order as
                        // above.
                        oRow = (SAPbouiCOM.Matrix)form.Items.Item("178").Specific;

                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("2").Cells.Item(1).Specific;
                        parms.Line1 = oItem.String;
                        if (AvataxSettings.SendStreetNoAddressValidation)
                        {
                            oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("2003").Cells.Item(1).Specific;
                            parms.Line2 = oItem.String;
                        }
                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("4").Cells.Item(1).Specific;
                        parms.City = oItem.String;
                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("5").Cells.Item(1).Specific;
                        parms.PostalCode = oItem.String;
                        oCombo = (SAPbouiCOM.ComboBox)oRow.Columns.Item("7").Cells.Item(1).Specific;
                        parms.Region = oCombo.Selected.Value;
                        oCombo = (SAPbouiCOM.ComboBox)oRow.Columns.Item("8").Cells.Item(1).Specific;

                        parms.Country = oCombo.Selected.Value;
                        break;
                    case "13000000"://Warehouse Master Form
                        // Warehouse addresses come from row 1 of matrix 10000003; no Line2 is sent
                        // for this form, whatever the street-number setting says.
                        oRow = (SAPbouiCOM.Matrix)form.Items.Item("10000003").Specific;

                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("10000003").Cells.Item(1).Specific;
                        parms.Line1 = oItem.String;
                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("10000011").Cells.Item(1).Specific;
                        parms.City = oItem.String;
                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("10000013").Cells.Item(1).Specific;
                        parms.PostalCode = oItem.String;
                        oCombo = (SAPbouiCOM.ComboBox)oRow.Columns.Item("10000017").Cells.Item(1).Specific;
                        parms.Region = oCombo.Selected.Value;
                        // The country cell is cast with as, so a cell that is not a combo box
                        // yields null and stops here with a message instead of throwing into the
                        // catch.
                        oCombo = oRow.Columns.Item("10000019").Cells.Item(1).Specific as SAPbouiCOM.ComboBox;
                        if (oCombo == null)
                        {
                            Globals.SBOApplication.StatusBar.SetText("Missing Country Code", SAPbouiCOM.BoMessageTime.bmt_Long, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                            return false;
                        }

                        parms.Country = oCombo.Selected.Value;
                        break;
                    default:
                        break;
                }

                // The comparison is exact and case-sensitive, so a value such as "us", an empty
                // country, or a form type not handled above is rejected here before any call to
                // AvaTax.
                if (parms.Country != "US" && parms.Country != "CA")
                {
                    Globals.SBOApplication.StatusBar.SetText("Address validation is only supported for US and Canadian Addresses", SAPbouiCOM.BoMessageTime.bmt_Long, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                    return false;
                }

                // The setting chooses upper-case or mixed-case output from AvaTax, and that casing
                // is what later lands in the form fields.
                if (AvataxSettings.CapitalsInAddVal)
                    parms.TextCase = TextCase.Upper;
                else
                    parms.TextCase = TextCase.Mixed;

                Globals.SBOApplication.StatusBar.SetText("Invoking AvaTax validation. Please wait some seconds...", SAPbouiCOM.BoMessageTime.bmt_Long, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);

                FunctionResult fr = TaxBiz.ResolveAddress(parms, null);

                if (fr.succeed)
                {
                    // A false return from the setter covers both a rejection by the
                    // FH_AddressValidation check and an exception while writing; neither case
                    // shows the completion message.
                    if (!SetValidatedAddress(form, fr.returnObject as AddressResolutionModel))
                        return false;
                    Globals.SBOApplication.StatusBar.SetText("Address validation completed", SAPbouiCOM.BoMessageTime.bmt_Long, SAPbouiCOM.BoStatusBarMessageType.smt_Success);
                }
                else
                {
                    Globals.SBOApplication.StatusBar.SetText(fr.error, SAPbouiCOM.BoMessageTime.bmt_Long, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception lands here and yields false, including a missing item UID or a
                // control that does not match the cast type.
                Globals.LogError(ex, true);
                return false;
            }
        }
        /// <summary>
        /// Writes the first validated address back into the controls the invoke method read, one
        /// field group per switch, in this order: city, region, postal code, coordinates, the
        /// business partner date and tax code, and the street last. It returns false without
        /// touching the form when the FH_AddressValidation check turns the result down. It also
        /// returns false on any exception, and fields written before that point keep their new
        /// values.
        /// </summary>
        private static bool SetValidatedAddress(SAPbouiCOM.Form form, AddressResolutionModel resp)
        {
            try
            {
                // The check runs only when AskAddressValidation is set; otherwise the result is
                // applied without asking.
                if (AvataxSettings.AskAddressValidation)
                {
                    FH_AddressValidation fh = new FH_AddressValidation();
                    if (!fh.Validate(resp))
                        return false;
                }


                SAPbouiCOM.Matrix oRow;
                SAPbouiCOM.EditText oItem;
                SAPbouiCOM.ComboBox oCombo;

                // Only the first validated address is used; an empty or null list throws and the
                // catch below returns false.
                ValidatedAddressInfo validatedAddress = resp.validatedAddresses[0];

                // Street lines are joined with ", " and empty ones are skipped, so line1 "100 Main
                // St", line2 "Suite 5" and an empty line3 give "100 Main St, Suite 5". The joined
                // text goes into the single street field, and no value is written to the
                // street-number field Line2 was read from.
                string fullAddress = validatedAddress.line1;
                if (!string.IsNullOrEmpty(validatedAddress.line2))
                    fullAddress += ", " + validatedAddress.line2;
                if (!string.IsNullOrEmpty(validatedAddress.line3))
                    fullAddress += ", " + validatedAddress.line3;
                // Form types other than the three listed fall through every switch below and leave
                // the form untouched, yet the method still returns true.
                switch (form.TypeEx)
                {
                    case "62"://Multiple Addresses
                        oItem = (SAPbouiCOM.EditText)form.Items.Item("78").Specific;
                        oItem.String = validatedAddress.city;
                        break;
                    case "134"://Business Partner Master Form
                        oRow = (SAPbouiCOM.Matrix)form.Items.Item("178").Specific;
                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("4").Cells.Item(1).Specific;
                        oItem.String = validatedAddress.city;
                        break;
                    case "13000000"://Warehouse Master Form
                        oRow = (SAPbouiCOM.Matrix)form.Items.Item("10000003").Specific;
                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("10000011").Cells.Item(1).Specific;
                        oItem.String = validatedAddress.city;
                        break;
                }
                switch (form.TypeEx)
                {
                    case "62"://Multiple Addresses
                        oCombo = (SAPbouiCOM.ComboBox)form.Items.Item("79").Specific;
                        // Select by value throws when the returned region code is not among the
                        // combo's values. The empty catch lets the method go on to postal code and
                        // street, and the earlier selection stays in place.
                        try
                        {
                            oCombo.Select(validatedAddress.region, SAPbouiCOM.BoSearchKey.psk_ByValue);
                        }
                        catch (Exception) { }
                        break;
                    case "134"://Business Partner Master Form

                        oRow = (SAPbouiCOM.Matrix)form.Items.Item("178").Specific;
                        oCombo = (SAPbouiCOM.ComboBox)oRow.Columns.Item("7").Cells.Item(1).Specific;
                        try
                        {
                            // Same tolerance as above for the business partner state column.
                            oCombo.Select(validatedAddress.region, SAPbouiCOM.BoSearchKey.psk_ByValue);
                        }
                        catch (Exception) { }
                        break;
                    case "13000000"://Warehouse Master Form
                        oRow = (SAPbouiCOM.Matrix)form.Items.Item("10000003").Specific;
                        oCombo = (SAPbouiCOM.ComboBox)oRow.Columns.Item("10000017").Cells.Item(1).Specific;
                        try
                        {
                            // Same tolerance as above for the warehouse state column.
                            oCombo.Select(validatedAddress.region, SAPbouiCOM.BoSearchKey.psk_ByValue);
                        }
                        catch (Exception) { }
                        break;
                }
                switch (form.TypeEx)
                {
                    case "62"://Multiple Addresses
                        oItem = (SAPbouiCOM.EditText)form.Items.Item("75").Specific;
                        // Postal code goes back into item 75, the field it was read from.
                        oItem.String = validatedAddress.postalCode;
                        break;
                    case "134"://Business Partner Master Form
                        oRow = (SAPbouiCOM.Matrix)form.Items.Item("178").Specific;
                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("5").Cells.Item(1).Specific;
                        oItem.String = validatedAddress.postalCode;
                        break;
                    case "13000000"://Warehouse Master Form
                        oRow = (SAPbouiCOM.Matrix)form.Items.Item("10000003").Specific;
                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("10000013").Cells.Item(1).Specific;
                        oItem.String = validatedAddress.postalCode;
                        break;
                }

                switch (form.TypeEx)
                {
                    // Coordinates go into the LAT and LON user-defined columns of the business
                    // partner row, converted with ToString().
                    case "134"://Business Partner Master Form
                        oRow = (SAPbouiCOM.Matrix)form.Items.Item("178").Specific;

                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("U_VALRABEX_LAT").Cells.Item(1).Specific;
                        oItem.String = validatedAddress.latitude.ToString();
                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("U_VALRABEX_LON").Cells.Item(1).Specific;
                        oItem.String = validatedAddress.longitude.ToString();
                        break;
                    case "13000000":
                        // The warehouse LAT/LON columns are only written when the company
                        // version is above 1000000; below that the coordinates are not written to
                        // the warehouse row.
                        if (Globals.SBOCompany.Version > 1000000)
                        {
                            oRow = (SAPbouiCOM.Matrix)form.Items.Item("10000003").Specific;

                            oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("U_VALRABEX_LAT").Cells.Item(1).Specific;
                            oItem.String = validatedAddress.latitude.ToString();
                            oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("U_VALRABEX_LON").Cells.Item(1).Specific;
                            oItem.String = validatedAddress.longitude.ToString();
                        }
                        break;
                }

                // Only business partner rows get a validation date, formatted by Data.ToSAPDate
                // from the current local time.
                if (form.TypeEx == "134")//Business Partner Master Form
                {
                    oRow = (SAPbouiCOM.Matrix)form.Items.Item("178").Specific;

                    oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("U_VALRABEX_VALDATE").Cells.Item(1).Specific;
                    oItem.String = Data.ToSAPDate(DateTime.Now);

                    // The AvaTax tax code goes into column 12 only for a US-localized company with
                    // AddressValidationSetTax on. A failure while writing that column is ignored,
                    // so the date, focus and street steps still run.
                    if (AvataxSettings.AddressValidationSetTax && Globals.SapCompanyLocalization == Globals.CompanyLocalization.US)
                    {
                        try
                        {
                            oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("12").Cells.Item(1).Specific;
                            oItem.String = AvataxSettings.AvataxTaxCode;
                        }
                        catch (Exception) { }
                    }
                    oRow.Columns.Item("1").Cells.Item(1).Click();//this returns the focus to that row
                }

                // The joined street is written last, into the same control Line1 was read from,
                // after the row click above.
                switch (form.TypeEx)
                {
                    case "62"://Multiple Addresses
                        oItem = (SAPbouiCOM.EditText)form.Items.Item("72").Specific;
                        oItem.String = fullAddress;
                        break;
                    case "134"://Business Partner Master Form
                        oRow = (SAPbouiCOM.Matrix)form.Items.Item("178").Specific;
                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("2").Cells.Item(1).Specific;
                        oItem.String = fullAddress;
                        break;
                    case "13000000":
                        oRow = (SAPbouiCOM.Matrix)form.Items.Item("10000003").Specific;
                        oItem = (SAPbouiCOM.EditText)oRow.Columns.Item("10000003").Cells.Item(1).Specific;
                        oItem.String = fullAddress;
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }
        #endregion

        #region AIS Address Validation
        /// <summary>
        /// Reads the address from row 0 of the form's first DB data source, using the user fields
        /// U_AISStreet, U_AISCity, U_AISZip, U_AISState and U_AISCntry, each trimmed. Unlike the
        /// form path, it applies no country restriction, sends no Line2 and runs no
        /// FH_AddressValidation check. Any exception, such as a data source lacking those fields,
        /// also shows a hint that the AIS add-on may be missing.
        /// </summary>
        public static bool InvokeAvalaraVerifyAddressAIS(SAPbouiCOM.Form form)
        {
            AvataxAddressRequestModel parms = new AvataxAddressRequestModel();

            try
            {
                Globals.SBOApplication.StatusBar.SetText("Preparing data for AvaTax address validation. Using AIS", SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);

                SAPbouiCOM.DBDataSource oDataSource;
                oDataSource = form.DataSources.DBDataSources.Item(0);


                parms.Line1 = oDataSource.GetValue("U_AISStreet", 0).ToString().Trim();
                parms.City = oDataSource.GetValue("U_AISCity", 0).ToString().Trim();
                parms.PostalCode = oDataSource.GetValue("U_AISZip", 0).ToString().Trim();
                parms.Region = oDataSource.GetValue("U_AISState", 0).ToString().Trim();
                parms.Country = oDataSource.GetValue("U_AISCntry", 0).ToString().Trim();

                // Same casing rule as the form path.
                if (AvataxSettings.CapitalsInAddVal)
                    parms.TextCase = TextCase.Upper;
                else
                    parms.TextCase = TextCase.Mixed;

                FunctionResult fr = TaxBiz.ResolveAddress(parms, null);

                if (fr.succeed)
                {
                    // The result is written through SetValidatedAddressAIS, which targets the
                    // companion form rather than the form passed here.
                    if (!SetValidatedAddressAIS(form, fr.returnObject as AddressResolutionModel))
                        return false;
                    Globals.SBOApplication.StatusBar.SetText("Address validation completed", SAPbouiCOM.BoMessageTime.bmt_Long, SAPbouiCOM.BoStatusBarMessageType.smt_Success);
                }
                else
                {
                    Globals.SBOApplication.StatusBar.SetText(fr.error, SAPbouiCOM.BoMessageTime.bmt_Long, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                Globals.SBOApplication.StatusBar.SetText("You have AIS address validation enabled. Confirm you have AIS add-on installed", BoMessageTime.bmt_Long, BoStatusBarMessageType.smt_Error);
                return false;
            }
        }
        /// <summary>
        /// Writes the first validated address into the AIS fields of a second form, found by the
        /// negated type and the same type count, so the form passed in only serves to locate it. It
        /// sets Value rather than String and also writes the returned country. A missing form or
        /// item throws, is logged, and gives false.
        /// </summary>
        public static bool SetValidatedAddressAIS(SAPbouiCOM.Form form, AddressResolutionModel resp)
        {
            try
            {
                SAPbouiCOM.Form oForm;
                SAPbouiCOM.EditText oItem;

                ValidatedAddressInfo validatedAddress = resp.validatedAddresses[0];
                // For a form of type 134 with type count 2, this looks up the form of type -134
                // with type count 2.
                oForm = Globals.SBOApplication.Forms.GetFormByTypeAndCount(form.Type * -1, form.TypeCount);
                oItem = (SAPbouiCOM.EditText)oForm.Items.Item("U_AISStreet").Specific;
                oItem.Value = validatedAddress.line1;
                oItem = (SAPbouiCOM.EditText)oForm.Items.Item("U_AISCity").Specific;
                oItem.Value = validatedAddress.city;
                oItem = (SAPbouiCOM.EditText)oForm.Items.Item("U_AISState").Specific;
                oItem.Value = validatedAddress.region;
                oItem = (SAPbouiCOM.EditText)oForm.Items.Item("U_AISZip").Specific;
                oItem.Value = validatedAddress.postalCode;
                oItem = (SAPbouiCOM.EditText)oForm.Items.Item("U_AISCntry").Specific;
                oItem.Value = validatedAddress.country;
                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                return false;
            }
        }
        #endregion

        #region Address Update
        /// <summary>
        /// Sets only the tax code and/or the entity use code of an existing address and leaves its
        /// street and other lines alone. Both paths report the outcome for the address through
        /// validAddress.updateSucceed and updateMessage. The returned FunctionResult carries
        /// exceptions and, on the Service Layer path, connection or read failures, so callers need
        /// to check both.
        /// </summary>
        public static async Task<FunctionResult> BpAddressTaxCodeEuCodeUpdate(AddressValidationModel validAddress, bool setTaxCode, bool setEntityUseCode, string entityUseCode)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                if (AvataxSettings.ServiceLayerEnabled)
                    return await BpAddressTaxCodeEuCodeUpdateServiceLayer(validAddress, setTaxCode, setEntityUseCode, entityUseCode);
                else
                   return BpAddressTaxCodeEuCodeUpdateDIAPI(validAddress, setTaxCode, setEntityUseCode, entityUseCode);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetSucceed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Loads the business partner by card code and scans its addresses for the first whose name
        /// and type match. When the partner is missing, a message is appended and hit stays false,
        /// so nothing is saved but fr still ends through SetSucceed(). When the partner exists but
        /// no address matches, nothing is written and no message is added.
        /// </summary>
        private static FunctionResult BpAddressTaxCodeEuCodeUpdateDIAPI(AddressValidationModel validAddress, bool setTaxCode, bool setEntityUseCode, string entityUseCode)
        {
            FunctionResult fr = new FunctionResult();
            bool hit = false;
            string addressType;
            BusinessPartners bp = null;
            try
            {
                bp = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.oBusinessPartners) as BusinessPartners;
                if (bp.GetByKey(validAddress.cardCode))
                {
                    //search complicated because maybe more than one adress with same code (old dataimports)
                    hit = false;
                    // The break leaves the address collection positioned on the matched row. That
                    // is what makes the TaxCode and user field writes below apply to that address
                    // rather than another.
                    for (int j = 0; j < bp.Addresses.Count; j++)
                    {
                        bp.Addresses.SetCurrentLine(j);
                        // Any type other than ship-to counts as "Bill to", so
                        // validAddress.addressType must be exactly "Ship to" or "Bill to" to
                        // match.
                        if (bp.Addresses.AddressType == BoAddressType.bo_ShipTo)
                            addressType = "Ship to";
                        else
                            addressType = "Bill to";

                        if (bp.Addresses.AddressName == validAddress.addressCode && validAddress.addressType == addressType)
                        {
                            hit = true;
                            break;
                        }
                    }
                }
                else
                {
                    validAddress.updateSucceed = false;
                    validAddress.updateMessage += string.Format("Address '{0}' not found for BP '{1}'. ", validAddress.addressCode, validAddress.cardCode);
                }

                if (hit)
                {
                    // Only the positioned address's TaxCode and entity code field are changed
                    // before bp.Update saves the partner.
                    if (setTaxCode)
                        bp.Addresses.TaxCode = AvataxSettings.AvataxTaxCode;
                    if (setEntityUseCode)
                        bp.Addresses.UserFields.Fields.Item("U_VALRABEX_ENTITYCODE").Value = entityUseCode;

                    // Update returns 0 on success, and then one note per applied change is
                    // appended. On failure, the DI API's last error text replaces whatever
                    // updateMessage held.
                    if (bp.Update() == 0)
                    {
                        validAddress.updateSucceed = true;
                        //pass back the update info messages
                        if (setTaxCode)
                            validAddress.updateMessage += "TaxCode updated to " + AvataxSettings.AvataxTaxCode + ". ";
                        if (setEntityUseCode)
                            validAddress.updateMessage += "Entity Use Code updated to " + entityUseCode + ". ";
                    }
                    else
                    {
                        validAddress.updateSucceed = false;
                        validAddress.updateMessage = string.Format("Update failed: {0}. ", Globals.SBOCompany.GetLastErrorDescription());
                    }
                }
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetSucceed(ex);
                return fr;
            }
            finally
            {
                // The business partner COM object is released in finally on every path, including
                // when GetByKey found nothing.
                Globals.ReleaseObject(bp);
            }
        }
        /// <summary>
        /// Connects, reads the whole business partner as JSON, narrows its BPAddresses list to the
        /// matching address, sets the codes on it, and patches the partner with the whole object
        /// serialized back to JSON. The card code is escaped for the OData key in both the read and
        /// the patch.
        /// </summary>
        private static async Task<FunctionResult> BpAddressTaxCodeEuCodeUpdateServiceLayer(AddressValidationModel validAddress, bool setTaxCode, bool setEntityUseCode, string entityUseCode)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                // Credentials come from AvataxSettings.ServiceLayerSett and the company database
                // from Globals, rebuilt on each call.
                LoginReq loginReq = new LoginReq
                {
                    CompanyDB = Globals.SAPCompanyDB,
                    Password = AvataxSettings.ServiceLayerSett.Password,
                    UserName = AvataxSettings.ServiceLayerSett.UserName
                };

                fr = await Methods.GetConnection(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, loginReq);
                if (!fr.succeed)
                    return fr;
                // The returned session replaces the shared one, so later Service Layer calls from
                // any of these methods pass it to GetConnection.
                Globals.serviceLayerSession = fr.returnObject as SessionData;

                //get data
                string query = $"BusinessPartners('{EscapeODataKey(validAddress.cardCode)}')";
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, query);
                if (!fr.succeed)
                    return fr;
                // The body returned by Methods.Get is turned back into text with ToString and
                // deserialized into the Service Layer business partner model.
                Models.ServiceLayer.BusinessPartner oBJ_Psnum = JsonConvert.DeserializeObject<Models.ServiceLayer.BusinessPartner>(fr.returnObject.ToString());

                // Maps the display type to the Service Layer enum text; anything but "Ship to"
                // becomes bo_BillTo.
                string addressType = validAddress.addressType == "Ship to" ? "bo_ShipTo" : "bo_BillTo";
                var filteredData = oBJ_Psnum.BPAddresses
                .Where(x => x.AddressType == addressType && x.AddressName == validAddress.addressCode);
                // With no match, the not-found message is appended and fr is set through
                // SetSucceed(), so the caller sees the problem only in validAddress.
                if (filteredData.Count() == 0)
                {
                    validAddress.updateSucceed = false;
                    validAddress.updateMessage += string.Format("Address '{0}' not found for BP '{1}'. ", validAddress.addressCode, validAddress.cardCode);
                    fr.SetSucceed();
                    return fr;
                }
                var address = filteredData.FirstOrDefault();
                // Every address other than the first match is dropped, including duplicates with
                // the same name and type, so the PATCH body carries only this address along with
                // the other partner fields that were read.
                oBJ_Psnum.BPAddresses.RemoveAll(x => x != address);

                if (setTaxCode)
                    address.TaxCode = AvataxSettings.AvataxTaxCode;
                if (setEntityUseCode)
                    address.U_VALRABEX_ENTITYCODE = entityUseCode;

                // A failed patch sets updateSucceed false and replaces updateMessage with text
                // from Globals.SBOCompany.GetLastErrorDescription. fr is still finished through
                // SetSucceed() below.
                fr = await Methods.Patch(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"BusinessPartners('{EscapeODataKey(validAddress.cardCode)}')", JsonConvert.SerializeObject(oBJ_Psnum));
                if (!fr.succeed)
                {
                    validAddress.updateSucceed = false;
                    validAddress.updateMessage = string.Format("Address TaxCode update failed: {0}. ", Globals.SBOCompany.GetLastErrorDescription());
                }
                else
                {
                    validAddress.updateSucceed = true;
                    //pass back the update info messages
                    if (setTaxCode)
                        validAddress.updateMessage += "TaxCode updated to " + AvataxSettings.AvataxTaxCode + ". ";
                    if (setEntityUseCode)
                        validAddress.updateMessage += "Entity Use Code updated to " + entityUseCode + ". ";
                }

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetSucceed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Full address update: it overwrites street, zip, city, state, country, coordinates and
        /// validation date with the first address in item.resp, plus the optional tax and entity
        /// use codes. Dispatch and result handling follow BpAddressTaxCodeEuCodeUpdate.
        /// </summary>
        public static async Task<FunctionResult> BpAddressUpdate(AddressValidationModel item, bool setTaxCode, bool setEntityUseCode, string entityUseCode)
        {
            FunctionResult fr = new FunctionResult();
            try
            {

                if (AvataxSettings.ServiceLayerEnabled)
                    return await BpAddressUpdateServiceLayer(item, setTaxCode, setEntityUseCode, entityUseCode);
                else
                    return BpAddressUpdateDIAPI(item, setTaxCode, setEntityUseCode, entityUseCode);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetSucceed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Same row search as the tax-code DI API variant, but a missing business partner and a
        /// missing address each return early with their own message, so nothing is saved in either
        /// case.
        /// </summary>
        private static FunctionResult BpAddressUpdateDIAPI(AddressValidationModel item, bool setTaxCode, bool setEntityUseCode, string entityUseCode)
        {
            FunctionResult fr = new FunctionResult();
            bool hit;
            string addressType;
            BusinessPartners bp = null;
            try
            {
                bp = Globals.SBOCompany.GetBusinessObject(BoObjectTypes.oBusinessPartners) as BusinessPartners;
                if (bp.GetByKey(item.cardCode))
                {
                    //search complicated because maybe more than one adress with same code (old dataimports)
                    hit = false;
                    for (int j = 0; j < bp.Addresses.Count; j++)
                    {
                        // As in the tax-code variant, the break below leaves the collection on the
                        // matched row that the field writes target.
                        bp.Addresses.SetCurrentLine(j);

                        if (bp.Addresses.AddressType == BoAddressType.bo_ShipTo)
                            addressType = "Ship to";
                        else
                            addressType = "Bill to";

                        if (bp.Addresses.AddressName == item.addressCode && item.addressType == addressType)
                        {
                            hit = true;
                            break;
                        }
                    }
                }
                else
                {
                    item.updateSucceed = false;
                    item.updateMessage += string.Format("Business Partner '{0}' not found. ", item.cardCode);
                    fr.SetSucceed();
                    return fr;
                }

                if (!hit)
                {
                    item.updateSucceed = false;
                    item.updateMessage += string.Format("Address '{0}' not found for BP '{1}'. ", item.addressCode, item.cardCode);
                    fr.SetSucceed();
                    return fr;
                }

                // item.resp must hold at least one validated address; an empty list throws and is
                // reported through the catch.
                ValidatedAddressInfo validatedAddress = item.resp.validatedAddresses[0];
                // The validation date field gets a DateTime value here, whereas the Service Layer
                // path sends a yyyy-MM-dd string.
                bp.Addresses.UserFields.Fields.Item("U_VALRABEX_VALDATE").Value = DateTime.Now;
                bp.Addresses.Street = validatedAddress.line1;
                bp.Addresses.ZipCode = validatedAddress.postalCode;
                bp.Addresses.City = validatedAddress.city;
                bp.Addresses.State = validatedAddress.region;
                bp.Addresses.Country = validatedAddress.country;
                bp.Addresses.UserFields.Fields.Item("U_VALRABEX_LAT").Value = validatedAddress.latitude.ToString();
                bp.Addresses.UserFields.Fields.Item("U_VALRABEX_LON").Value = validatedAddress.longitude.ToString();
                if (setEntityUseCode)
                    bp.Addresses.UserFields.Fields.Item("U_VALRABEX_ENTITYCODE").Value = entityUseCode;
                if (setTaxCode)
                    bp.Addresses.TaxCode = AvataxSettings.AvataxTaxCode;

                // On success a note is appended; on failure the DI API error text replaces earlier
                // content of updateMessage.
                if (bp.Update() == 0)
                {
                    item.updateSucceed = true;
                    item.updateMessage += "Address update succeed. ";
                }
                else
                {
                    item.updateSucceed = false;
                    item.updateMessage = string.Format("Address update failed: {0}. ", Globals.SBOCompany.GetLastErrorDescription());
                }

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetSucceed(ex);
                return fr;
            }
            finally
            {
                Globals.ReleaseObject(bp);
            }
        }
        /// <summary>
        /// Follows the same connect, read, filter and patch sequence as the tax-code Service Layer
        /// variant. It also copies the address lines, coordinates and a yyyy-MM-dd validation date
        /// from the first address in item.resp.
        /// </summary>
        private static async Task<FunctionResult> BpAddressUpdateServiceLayer(AddressValidationModel item, bool setTaxCode, bool setEntityUseCode, string entityUseCode)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                LoginReq loginReq = new LoginReq
                {
                    CompanyDB = Globals.SAPCompanyDB,
                    Password = AvataxSettings.ServiceLayerSett.Password,
                    UserName = AvataxSettings.ServiceLayerSett.UserName
                };

                fr = await Methods.GetConnection(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, loginReq);
                if (!fr.succeed)
                    return fr;
                Globals.serviceLayerSession = fr.returnObject as SessionData;

                //get data
                string query = $"BusinessPartners('{EscapeODataKey(item.cardCode)}')";
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, query);
                if (!fr.succeed)
                    return fr;
                Models.ServiceLayer.BusinessPartner oBJ_Psnum = JsonConvert.DeserializeObject<Models.ServiceLayer.BusinessPartner>(fr.returnObject.ToString());

                string addressType = item.addressType == "Ship to" ? "bo_ShipTo" : "bo_BillTo";
                var filteredData = oBJ_Psnum.BPAddresses
                .Where(x => x.AddressType == addressType && x.AddressName == item.addressCode);

                // A missing address ends with a message on item and fr set through SetSucceed();
                // the partner is not patched.
                if (filteredData.Count() == 0)
                {
                    item.updateSucceed = false;
                    item.updateMessage += string.Format("Address '{0}' not found for BP '{1}'. ", item.addressCode, item.cardCode);
                    fr.SetSucceed();
                    return fr;
                }

                var address = filteredData.FirstOrDefault();
                // Narrowing the list to the matched address keeps the partner's other addresses
                // out of the PATCH body.
                oBJ_Psnum.BPAddresses.RemoveAll(x => x != address);

                var validatedAddress = item.resp.validatedAddresses[0];
                address.Street = validatedAddress.line1;
                address.ZipCode = validatedAddress.postalCode;
                address.City = validatedAddress.city;
                address.State = validatedAddress.region;
                address.Country = validatedAddress.country;
                address.U_VALRABEX_LAT = validatedAddress.latitude.ToString();
                address.U_VALRABEX_LON = validatedAddress.longitude.ToString();
                address.U_VALRABEX_VALDATE = DateTime.Now.ToString("yyyy-MM-dd");
                if (setEntityUseCode)
                    address.U_VALRABEX_ENTITYCODE = entityUseCode;
                if (setTaxCode)
                    address.TaxCode = AvataxSettings.AvataxTaxCode;


                fr = await Methods.Patch(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"BusinessPartners('{EscapeODataKey(item.cardCode)}')", JsonConvert.SerializeObject(oBJ_Psnum));
                if (!fr.succeed)
                {
                    item.updateSucceed = false;
                    // On patch failure the message is built from the DI API company's last error
                    // description and replaces earlier text.
                    item.updateMessage = string.Format("Address TaxCode update failed: {0}. ", Globals.SBOCompany.GetLastErrorDescription());
                }
                else
                {
                    item.updateSucceed = true;
                    // Only a generic success note is appended, unlike the tax-code variant, which
                    // lists each applied change.
                    item.updateMessage += "Address TaxCode update succeed. ";
                }

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetSucceed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Doubles single quotes so the value fits inside a quoted OData key: card code C'01
        /// becomes C''01, giving BusinessPartners('C''01'). A null input returns null.
        /// </summary>
        private static string EscapeODataKey(string value)
        {
            return value?.Replace("'", "''");
        }

        #endregion
    }
}
