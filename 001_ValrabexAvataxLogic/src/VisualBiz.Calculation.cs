/*
 * Checks whether a sales document open in an SAP Business One form may be tax-calculated, builds
 * an AvaTax CreateTransactionModel from the loaded SapDocument, and sends it to the AvaTax
 * service. VisualFormValidateBeforeCalculation walks through the static AvataxSettings and the
 * form's matrix columns and stops at the first reason to skip. PrecalculateProcess applies the
 * retail delivery fee step to the document. TaxCalculate fills the request headers, addresses,
 * exemptions, lines, freight and overrides in a fixed order, then creates the transaction and logs
 * it. Every method reports through a FunctionResult, whose returnObject carries the client,
 * addresses or the final TaxCalculationModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valrabex.Common;

namespace Valrabex.AvataxLogic
{
    public partial class VisualBiz
    {
        /// <summary>
        /// Puts the cursor on column 1 of the last visible row of the document matrix. Item
        /// documents use matrix "38" and service documents use "39". Any exception, such as a
        /// missing item or an empty matrix, is swallowed, and the fresh FunctionResult is returned
        /// unchanged.
        /// </summary>
        private static FunctionResult FormFocusLastMatrixCell(SAPbouiCOM.Form form, Models.SapDocument sapDoc)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                SAPbouiCOM.Matrix oMat;
                if (!sapDoc.IsService)
                {
                    oMat = form.Items.Item("38").Specific as SAPbouiCOM.Matrix;
                }
                else
                {
                    oMat = form.Items.Item("39").Specific as SAPbouiCOM.Matrix;
                }
                // VisualRowCount is used as the row index, so a matrix showing 4 rows gets focus
                // on row 4.
                oMat.SetCellFocus(oMat.VisualRowCount, 1);
                return fr;

            }
            catch (Exception)
            {
                return fr;
            }
        }

        /// <summary>
        /// Returns a succeeded result only when every check passes; otherwise it returns the first
        /// failing check with its message. The checks run in this order: series, country/state, the
        /// skip-calculation UDF, the skip-commit UDF, service documents, form editability, the line
        /// UDF columns, the Item-mode columns, and whether the tax code is present. Any unexpected
        /// exception is logged and returned as a failure.
        /// </summary>
        private static FunctionResult VisualFormValidateBeforeCalculation(Models.SapDocument sapDoc, SAPbouiCOM.Form form, bool commit, bool cancelInvoice, bool isDraftToInvoice, bool isPreview)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // The series filter is skipped when cancelling an invoice, so a cancellation is
                // sent even if its series was later disabled.
                if (cancelInvoice == false)
                {
                    // Only form types "133" and "65300" are filtered by series. Every other form
                    // type passes this step.
                    switch (form.TypeEx)
                    {
                        case "133":
                            //AR invoice and Credit Notes
                            if ((AvataxSettings.AllSeries == false && !AvataxSettings.EnabledSeries.Contains("13," + sapDoc.Series)))
                            {
                                fr.SetFailed($"Document series {sapDoc.Series} for A/R Invoices is not configured to calculate tax. Skipping calculation.", true);
                                return fr;
                            }
                            break;

                        case "65300":
                            //AR down payment invoice
                            if (AvataxSettings.AllSeries == false && !AvataxSettings.EnabledSeries.Contains("203," + sapDoc.Series))
                            {
                                fr.SetFailed($"Document series {sapDoc.Series} for A/R Down Payment Invoices is not configured to calculate tax. Skipping calculation.", true);
                                return fr;
                            }
                            break;
                    }
                }
                
                // An empty EnabledStates list turns the filter off. When the list has entries, a
                // ship-to with a blank country or state still passes, because the lookup only runs
                // when both are filled.
                if (AvataxSettings.EnabledStates.Count > 0)
                {
                    if (!string.IsNullOrEmpty(sapDoc.ShipToAddress.Country) && !string.IsNullOrEmpty(sapDoc.ShipToAddress.State))
                    {
                        //Filtro por país y estado activo, en base a la configuración del addon
                        if (!(AvataxSettings.EnabledStates.Contains($"{sapDoc.ShipToAddress.Country},{sapDoc.ShipToAddress.State}")))
                        {
                            fr.SetFailed($"Document Country/State disabled for tax calculation. Avatax will not calculate on this document. Country {sapDoc.ShipToAddress.Country}. State {sapDoc.ShipToAddress.State}", true);
                            return fr;
                        }
                    }
                }

                // Runs only when the setting is on and a UDF name is configured. Any non-empty
                // value in the document's skip UDF stops the calculation.
                if (AvataxSettings.SkipTaxCalculation && AvataxSettings.SkipTaxCalculationCheckUDF.Trim() != "")
                {
                    try
                    {
                        // An exception while reading UdfSkipCalculation is taken to mean the
                        // configured UDF does not exist on the document. It is reported by the
                        // catch below instead of being rethrown.
                        if (sapDoc.UdfSkipCalculation != "")
                        {
                            fr.SetFailed($"Skip tax calculation is enabled. Avatax will not calculate on this document. UDF {AvataxSettings.SkipTaxCalculationCheckUDF} is not empty.", true);
                            return fr;
                        }
                    }
                    catch (Exception)
                    {
                        fr.SetFailed($"Skip tax calculation is enabled. But configured UDF is not found: {AvataxSettings.SkipTaxCalculationCheckUDF}", false);
                        return fr;
                    }
                }

                // Applies only to committing calls. A preview or uncommitted calculation ignores
                // the skip-commit UDF entirely.
                if (commit && AvataxSettings.SkipCommitPostableDocument && AvataxSettings.SkipCommitPostableDocumentCheckUDF.Trim() != "")
                {
                    try
                    {
                        // The UDFs indexer is read with the configured name. A name missing from
                        // the document throws, and the catch reports it as "UDF not found".
                        if (!string.IsNullOrEmpty(sapDoc.UDFs[AvataxSettings.SkipCommitPostableDocumentCheckUDF]))
                        {
                            fr.SetFailed($"Skip commit for postable document enabled. This document UDF {AvataxSettings.SkipCommitPostableDocumentCheckUDF} has a value. Skipping commit", true);
                            return fr;
                        }
                    }
                    catch (Exception)
                    {
                        fr.SetFailed($"Skip commit for postable document is enabled. But configured UDF is not found: {AvataxSettings.SkipCommitPostableDocumentCheckUDF}", false);
                        return fr;
                    }
                }

                // Service-type documents are rejected before any matrix work when
                // SkipServiceDocuments is set.
                if (AvataxSettings.SkipServiceDocuments && sapDoc.IsService)
                {
                    fr.SetFailed($"Skip tax calculation for service-type documents is enabled. Skipping tax calculation for this document.", true);
                    return fr;
                }

                // The editability check applies only to a normal interactive calculation.
                // Previews, draft-to-invoice conversions and cancellations skip it.
                if (!isPreview && !isDraftToInvoice && !cancelInvoice)
                {
                    // When form items "3" and "29" are both disabled, the document cannot be
                    // changed. The message then depends on whether the form is in Add mode.
                    if (form.Items.Item("3").Enabled == false && form.Items.Item("29").Enabled == false)
                    {
                        if (form.Mode == SAPbouiCOM.BoFormMode.fm_ADD_MODE)
                        {
                            fr.SetFailed("Skipping calculation for this document on Add mode", true);
                            return fr;
                        }
                        else
                        {
                            fr.SetFailed("Document is not editable for AvaTax. Skipping calculation.", true);
                            return fr;
                        }
                    }
                }

                SAPbouiCOM.Matrix oMat;
                // The matrix is chosen the same way as in FormFocusLastMatrixCell: "39" for
                // service documents and "38" for item documents.
                if (sapDoc.IsService)
                {
                    oMat = form.Items.Item("39").Specific as SAPbouiCOM.Matrix;
                }
                else
                {
                    oMat = form.Items.Item("38").Specific as SAPbouiCOM.Matrix;
                }
                SAPbouiCOM.Columns oCols = oMat.Columns;

                // When line tax info must be saved, all three U_VALRABEX tax columns must be both
                // editable and visible. If any one of the six flags is false, the calculation
                // fails.
                if (AvataxSettings.MustSaveLineInfo)
                {
                    if (!(oCols.Item("U_VALRABEX_TAXRATE").Editable && oCols.Item("U_VALRABEX_TAXRATE").Visible && oCols.Item("U_VALRABEX_TAXTAXT").Editable && oCols.Item("U_VALRABEX_TAXTAXT").Visible && oCols.Item("U_VALRABEX_TAXCODE").Editable) || !oCols.Item("U_VALRABEX_TAXCODE").Visible)
                    {
                        fr.SetFailed("Save tax line info is enabled. Avatax line user defined fields must be visible and editable. Skipping calculation.", false);
                        return fr;
                    }
                }

                // Only Item mode writes a tax line into the matrix, so only this mode needs the
                // item column "1" and the price-related columns to be usable.
                if (AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.Item)
                {
                    if (oCols.Item("1").Editable == false || oCols.Item("1").Visible == false)
                    {
                        fr.SetFailed($"Document matrix is disabled or the Tax Line Item is closed. Can't set Avatax Tax Item", false);
                        return fr;
                    }
                    else if (!sapDoc.IsService)
                    {
                        if (oCols.Item("11").Editable == false || oCols.Item("11").Visible == false)
                        {
                            fr.SetFailed($"Column Quantity is not visible or editable. Can't add Avatax tax Item line", false);
                            return fr;
                        }
                        if (oCols.Item("15").Editable == false || oCols.Item("15").Visible == false)
                        {
                            fr.SetFailed($"Column Discount Percent is not visible or editable. Can't add Avatax tax Item line", false);
                            return fr;
                        }
                        if (oCols.Item("14").Editable == false || oCols.Item("14").Visible == false)
                        {
                            fr.SetFailed($"Column Unit Price is not visible or editable. Can't add Avatax tax Item line", false);
                            return fr;
                        }
                        // The line-total check passes if either of the two line-total columns
                        // ("21" or "23") is both editable and visible. It fails only when neither
                        // is usable.
                        if ((oCols.Item("21").Editable == false || oCols.Item("21").Visible == false) && (oCols.Item("23").Editable == false || oCols.Item("23").Visible == false))
                        {
                            fr.SetFailed($"Column Line Total not visible or editable. Can't add Avatax tax Item line", false);
                            return fr;
                        }
                    }
                    else
                    {
                        // Service documents use a different column set ("6", "5", and "12" or
                        // "14") for the same discount, price and line-total checks as item
                        // documents.
                        if (oCols.Item("6").Editable == false || oCols.Item("6").Visible == false)
                        {
                            fr.SetFailed($"Column Discount Percent is not visible or editable. Can't add Avatax tax Item line", false);
                            return fr;
                        }
                        if (oCols.Item("5").Editable == false || oCols.Item("5").Visible == false)
                        {
                            fr.SetFailed($"Column Unit Price is not visible or editable. Can't add Avatax tax Item line", false);
                            return fr;
                        }
                        if ((oCols.Item("12").Editable == false || oCols.Item("12").Visible == false) && (oCols.Item("14").Editable == false || oCols.Item("14").Visible == false))
                        {
                            fr.SetFailed($"Column Line Total is not visible or editable. Can't add Avatax tax Item line", false);
                            return fr;
                        }
                    }

                }

                // ExternalTax mode uses its own tax code; Item and Freight modes the Avatax tax code
                // (as Data.AvalaraTaxCodeGet and the request lines do).
                String taxCode = "";
                // The default branch covers every mode except ExternalTax, so a mode added later
                // also falls back to AvataxTaxCode.
                switch (AvataxSettings.AvataxMode)
                {
                    default:
                        taxCode = AvataxSettings.AvataxTaxCode;
                        break;

                    case AvataxSettings.AvataxModeType.ExternalTax:
                        taxCode = AvataxSettings.ExternalTaxCode;
                        break;
                }
                // The calculation proceeds only if the chosen tax code appears on a line, a line
                // freight or a document additional expense, as the failure message states.
                if (sapDoc.IsAvataxTaxable(taxCode) == false)
                {
                    fr.SetFailed($"Tax code {taxCode} not found on any line, line freight or document additional expense. Skipping calculation.", true);
                    return fr;
                }

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                // Unexpected errors, such as a missing form item or column, end up here. They are
                // logged and returned as a failure instead of being thrown to the caller.
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Runs the retail delivery fee adjustment on the document passed by ref. Whatever
        /// FunctionResult that step returns is marked succeeded before it is returned. A failure
        /// therefore reaches the caller only when an exception is thrown.
        /// </summary>
        private static FunctionResult PrecalculateProcess(ref Models.SapDocument sapDoc, SAPbouiCOM.Form form)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = VisualCustomProcesses.RetailDeliveryFee(ref sapDoc, form);
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Builds and sends one CreateTransactionModel. Its commit flag starts from the commit
        /// argument, but the PostAsCommittedOrUncommitted setting can force it off. On success,
        /// returnObject is a TaxCalculationModel holding both the request and the AvaTax response.
        /// If the service call or any later step fails, the model still holds the request. The fr
        /// variable is reassigned by each helper call, so every early return passes that helper's
        /// failure through unchanged.
        /// </summary>
        public static FunctionResult TaxCalculate(Models.SapDocument sapDoc, bool commit, SAPbouiCOM.Form sapForm, int docNum, bool cancelInvoice)
        {
            FunctionResult fr = new FunctionResult();
            Avalara.AvaTax.RestClient.TransactionModel transaction = null;
            Models.TaxCalculationModel taxCalc = new Models.TaxCalculationModel();
            try
            {
                //Client
                fr = AvataxCommon.AvataxClientGet();
                // Stops before any request is built if no AvaTax client can be obtained.
                if (!fr.succeed) return fr;
                Avalara.AvaTax.RestClient.AvaTaxClient client = fr.returnObject as Avalara.AvaTax.RestClient.AvaTaxClient;

                //Tax Request Create
                Avalara.AvaTax.RestClient.CreateTransactionModel transactionRequest = new Avalara.AvaTax.RestClient.CreateTransactionModel();
                transactionRequest.commit = commit;
                transactionRequest.addresses = new Avalara.AvaTax.RestClient.AddressesModel();
                transactionRequest.lines = new List<Avalara.AvaTax.RestClient.LineItemModel>();
                transactionRequest.taxOverride = new Avalara.AvaTax.RestClient.TaxOverrideModel();

                //Document Type
                switch (sapDoc.FormType)
                {
                    case "133":
                    case "60090":
                    case "60091":
                    case "65300":
                        if (commit) transactionRequest.type = Avalara.AvaTax.RestClient.DocumentType.SalesInvoice;
                        else transactionRequest.type = Avalara.AvaTax.RestClient.DocumentType.SalesOrder;
                        break;

                    case "139":
                    case "140":
                    case "149":
                        //documentos de Venta " & Interlocutor COrtesia
                        transactionRequest.type = Avalara.AvaTax.RestClient.DocumentType.SalesOrder;
                        break;

                    case "179":
                        if (commit) transactionRequest.type = Avalara.AvaTax.RestClient.DocumentType.ReturnInvoice;
                        else transactionRequest.type = Avalara.AvaTax.RestClient.DocumentType.ReturnOrder;
                        break;

                    case "180":
                    //retorno Interlocutor cortesía
                    case "234234567":
                        transactionRequest.type = Avalara.AvaTax.RestClient.DocumentType.ReturnOrder;
                        break;

                    default:
                        break;
                }

                // This only shows a status bar warning. The tax-included and reverse-calculation
                // flags are not used anywhere else in this method.
                if (sapDoc.TaxIncludedUDF)
                {
                    if (Globals.SBOApplication != null)
                    {
                        if (sapDoc.ReverseCalculationUDF)
                        {
                            Globals.SBOApplication.StatusBar.SetText("Avatax. Calculating with tax included in the document and reverse calculation", SAPbouiCOM.BoMessageTime.bmt_Medium, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);
                        }
                        else
                        {
                            Globals.SBOApplication.StatusBar.SetText("Avatax. Calculating with tax included in the document", SAPbouiCOM.BoMessageTime.bmt_Medium, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);
                        }
                    }
                }

                // The transaction code is built from a prefix and a number. Worked example: docNum
                // 0, DocNum "1045", form type 65300 and cancelInvoice true give "DP1045", then
                // "CDP1045". A non-zero docNum, such as 2210, is used in place of the document's
                // DocNum.
                if (docNum != 0) { transactionRequest.code = docNum.ToString(); }
                else { transactionRequest.code = sapDoc.DocNum; }
                if (sapDoc.FormType == "65300")
                {
                    transactionRequest.code = "DP" + transactionRequest.code;
                }
                if (cancelInvoice)
                {
                    transactionRequest.code = "C" + transactionRequest.code;
                }
                transactionRequest.date = sapDoc.DocDate;

                transactionRequest.customerUsageType = sapDoc.CustomerUsageTypeUDF;

                if (AvataxSettings.SendDocReference)
                {
                    if (!string.IsNullOrEmpty(AvataxSettings.SendDocReferenceField))
                    {
                        // The referenceCode is read from the Fields dictionary using the
                        // configured field name. It is sent only when both the setting and the
                        // field name are set.
                        transactionRequest.referenceCode = sapDoc.Fields[AvataxSettings.SendDocReferenceField];
                    }
                }

                //Tax Request Document Addresses
                fr = TaxRequestGetDestinationAddress(sapDoc, transactionRequest);
                if (!fr.succeed) return fr;
                Avalara.AvaTax.RestClient.AddressLocationInfo destinationLocation = fr.returnObject as Avalara.AvaTax.RestClient.AddressLocationInfo;
                // Because && binds tighter than ||, the destination is accepted when it has a
                // country and a city, or when it has non-zero latitude and longitude. For example,
                // coordinates 39.7, -104.9 with a blank city are accepted. A destination that
                // meets neither test leaves shipTo null.
                if (!string.IsNullOrEmpty(destinationLocation.country) && !string.IsNullOrEmpty(destinationLocation.city) || destinationLocation.latitude.HasValue && destinationLocation.latitude != 0 && destinationLocation.longitude.HasValue && destinationLocation.longitude != 0)
                {
                    transactionRequest.addresses.shipTo = destinationLocation;
                }

                //Tax Request Avalara VAT Europe Version
                if (AvataxSettings.VATEuropeEnabled)
                {
                    // VAT Europe builds its additional addresses before the other header fields. A
                    // failure here ends the calculation.
                    fr = TaxRequestSetAdditionalAddresses(ref transactionRequest, sapDoc);
                    if (!fr.succeed)
                    {
                        return fr;
                    }
                }

                //Tax Request Exemption number
                if (AvataxSettings.ExemptionMode == AvataxSettings.ExemptionModeType.Sap)
                {
                    // Exemption numbers are assigned in three places, and each later one
                    // overwrites the earlier: first the bill-to address here, then the business
                    // partner's VAT status, then the document exemption UDF. A bill-to address
                    // marked exempt with no number is sent as "BillTo Exempt".
                    if (sapDoc.BillToAddress.Exempt)
                    {
                        if (sapDoc.BillToAddress.ExemptionNo != "")
                            transactionRequest.exemptionNo = sapDoc.BillToAddress.ExemptionNo;
                        else
                            transactionRequest.exemptionNo = "BillTo Exempt";
                    }
                }
                if (sapDoc.ShipToAddress.EntityUse != "")
                {
                    transactionRequest.entityUseCode = sapDoc.ShipToAddress.EntityUse;
                }

                //Tax Request Customer Code
                switch (AvataxSettings.CustomerCodeField.ToUpper())
                {
                    case "CARDCODE":
                        transactionRequest.customerCode = sapDoc.CardCode;
                        break;

                    case "CARDNAME":
                        transactionRequest.customerCode = sapDoc.BusinessPartner.CardName;
                        break;

                    default:
                        transactionRequest.customerCode = Data.BpGetField(AvataxSettings.CustomerCodeField, sapDoc.CardCode);
                        break;
                }

                // A non-empty value in the configured document field replaces the customer code
                // chosen above. An empty value keeps that code.
                if (AvataxSettings.SendCustomerCodeField && !string.IsNullOrEmpty(AvataxSettings.SendCustomerCodeFieldName))
                {
                    if (!string.IsNullOrEmpty(sapDoc.Fields[AvataxSettings.SendCustomerCodeFieldName]))
                        transactionRequest.customerCode = sapDoc.Fields[AvataxSettings.SendCustomerCodeFieldName];
                }

                var poref = sapDoc.NumAtCard;
                // The customer reference is cut to its first 50 characters before it is sent. For
                // example, a 62-character reference keeps only the first 50.
                if (poref.Length > 50) poref = poref.Substring(0, 50);
                transactionRequest.purchaseOrderNo = poref;

                //Tax Location Code
                if (!string.IsNullOrEmpty(sapDoc.ReportingLocationCode))
                    transactionRequest.reportingLocationCode = sapDoc.ReportingLocationCode;
                //Tax Request Delto not send ship to if location is provided
                if (AvataxSettings.DoNotSendShipToIfLocationProvided)
                {
                    // When a ship-to location code exists, the ship-to is reduced to that code.
                    // Every address field is blanked and the coordinates are zeroed, so the
                    // location code alone identifies the destination. A null ship-to is created
                    // first so the code can be stored.
                    if (!string.IsNullOrEmpty(sapDoc.ShipToLocation))
                    {
                        if (transactionRequest.addresses.shipTo == null) transactionRequest.addresses.shipTo = new Avalara.AvaTax.RestClient.AddressLocationInfo();
                        transactionRequest.addresses.shipTo.locationCode = sapDoc.ShipToLocation;
                        transactionRequest.addresses.shipTo.city = "";
                        transactionRequest.addresses.shipTo.country = "";
                        transactionRequest.addresses.shipTo.postalCode = "";
                        transactionRequest.addresses.shipTo.region = "";
                        transactionRequest.addresses.shipTo.line1 = "";
                        transactionRequest.addresses.shipTo.line2 = "";
                        transactionRequest.addresses.shipTo.line3 = "";
                        transactionRequest.addresses.shipTo.latitude = 0;
                        transactionRequest.addresses.shipTo.longitude = 0;
                    }
                }

                if (AvataxSettings.VATEuropeEnabled)
                {
                    transactionRequest.isSellerImporterOfRecord = sapDoc.AvataxIsSellerImporterOfRecord;
                    // The parameters list is replaced with a new one. It then receives nine named
                    // VAT Europe parameters, all taken from Avatax fields on the document.
                    transactionRequest.parameters = new List<Avalara.AvaTax.RestClient.TransactionParameterModel>();

                    transactionRequest.parameters.Add(new Avalara.AvaTax.RestClient.TransactionParameterModel()
                    {
                        name = "Transport",
                        value = sapDoc.AvataxTrasport
                    });

                    transactionRequest.parameters.Add(new Avalara.AvaTax.RestClient.TransactionParameterModel()
                    {
                        name = "MiddlemanVatId",
                        value = sapDoc.AvataxMiddlemanVatId
                    });

                    transactionRequest.parameters.Add(new Avalara.AvaTax.RestClient.TransactionParameterModel()
                    {
                        name = "IsTriangulation",
                        value = sapDoc.AvataxIsTriangulation
                    });

                    transactionRequest.parameters.Add(new Avalara.AvaTax.RestClient.TransactionParameterModel()
                    {
                        name = "IsGoodsSecondHand",
                        value = sapDoc.AvataxIsGoodsSecondHand
                    });

                    transactionRequest.parameters.Add(new Avalara.AvaTax.RestClient.TransactionParameterModel()
                    {
                        name = "IsSelfBilling",
                        value = sapDoc.AvataxIsSelfBilling
                    });

                    transactionRequest.parameters.Add(new Avalara.AvaTax.RestClient.TransactionParameterModel()
                    {
                        name = "IsSellerNotOptedOrBelowDistanceThreshold",
                        value = sapDoc.AvataxIsSellerNotOptedOrBelowDistanceThreshold
                    });

                    transactionRequest.parameters.Add(new Avalara.AvaTax.RestClient.TransactionParameterModel()
                    {
                        name = "IsCustomerRegisteredThroughFiscalRep",
                        value = sapDoc.AvataxCustomerFiscalRepresentative
                    });

                    transactionRequest.parameters.Add(new Avalara.AvaTax.RestClient.TransactionParameterModel()
                    {
                        name = "IsRegisteredThroughFiscalRep",
                        value = sapDoc.AvataxClientFiscalRepresentative
                    });

                    transactionRequest.parameters.Add(new Avalara.AvaTax.RestClient.TransactionParameterModel()
                    {
                        name = "IsImportVatDeferment",
                        value = sapDoc.AvataxIsImportVatDeferment
                    });
                }

                //Tax Request Headers
                transactionRequest.currencyCode = sapDoc.IsoCurrency;
                // DocRate is converted to decimal for the exchange rate. Currency and business
                // identification number come straight from the document and the business partner.
                transactionRequest.exchangeRate = Convert.ToDecimal(sapDoc.DocRate);
                transactionRequest.businessIdentificationNo = sapDoc.BusinessPartner.VATId;
                switch (sapDoc.FormType)
                {
                    case "65300":
                        //no discount for down payments because of errors on the transaction when sent to Avatax
                        break;

                    default:
                        transactionRequest.discount = sapDoc.DiscSum;
                        break;
                }
                // The discount is made negative for a ReturnInvoice or ReturnOrder that is not a
                // cancellation, and for a SalesInvoice that is a cancellation. For example, a
                // committed credit memo (form 179) with DiscSum 25 sends a discount of -25. A
                // ReturnOrder that is a cancellation keeps a positive discount.
                if (transactionRequest.type == Avalara.AvaTax.RestClient.DocumentType.ReturnInvoice && cancelInvoice == false ||
                    transactionRequest.type == Avalara.AvaTax.RestClient.DocumentType.SalesInvoice && cancelInvoice == true ||
                    transactionRequest.type == Avalara.AvaTax.RestClient.DocumentType.ReturnOrder && cancelInvoice == false)
                {
                    transactionRequest.discount = transactionRequest.discount * -1;
                }

                //Exemption Number
                if (AvataxSettings.ExemptionMode == AvataxSettings.ExemptionModeType.Sap)
                {
                    // In SAP exemption mode, a business partner with VATStatus "N" overrides any
                    // bill-to exemption set above. A partner without an exemption number is sent
                    // as "Exempt".
                    if (sapDoc.BusinessPartner.VATStatus == "N")
                    {
                        if (sapDoc.BusinessPartner.ExemptNo != "")
                            transactionRequest.exemptionNo = sapDoc.BusinessPartner.ExemptNo;
                        else
                            transactionRequest.exemptionNo = "Exempt";
                    }
                }

                if (AvataxSettings.ExemptDocumentUdf)
                {
                    // A non-empty document exemption UDF wins over both earlier exemption sources,
                    // because it is assigned last.
                    if (sapDoc.UdfExempt != "")
                        transactionRequest.exemptionNo = sapDoc.UdfExempt;
                }

                //Origin address for service documents
                if (sapDoc.IsService)
                {
                    fr = Data.CompanyAddressGet();
                    if (!fr.succeed) return fr;
                    transactionRequest.addresses.shipFrom = fr.returnObject as Avalara.AvaTax.RestClient.AddressLocationInfo;
                }

                //Commit mode
                if (AvataxSettings.PostAsCommittedOrUncommitted.Trim().ToUpper() == "U") transactionRequest.commit = false;

                //Tax Request Salesperson
                transactionRequest.salespersonCode = sapDoc.SalesPersonCode;

                //Tax Request Company Code
                if (AvataxSettings.UseCompanyCodeFromUDF)
                {
                    transactionRequest.companyCode = sapDoc.UDFs["U_VALRABEX_ATCOMCOD"];
                }
                else
                {
                    transactionRequest.companyCode = AvataxSettings.CompanyCode;
                }
                // An empty or null company code from the UDF falls back to the configured
                // CompanyCode. When the UDF is not used, the configured value is assigned twice.
                if (string.IsNullOrEmpty(transactionRequest.companyCode)) transactionRequest.companyCode = AvataxSettings.CompanyCode;

                //Tax Request Lines
                fr = TaxRequestLoadBodyLines(ref transactionRequest, sapForm, sapDoc, cancelInvoice);
                if (!fr.succeed) return fr;

                // The document origin is taken from the first request line's shipFrom.
                if (transactionRequest.lines.Count > 0)
                    transactionRequest.addresses.shipFrom = transactionRequest.lines[0].addresses.shipFrom;

                //FreigtLine
                if (AvataxSettings.SendFreight)
                {
                    // Freight lines are added after the body lines, so the tax amount override and
                    // the address fallbacks below also see them.
                    fr = TaxRequestLoadFreights(ref transactionRequest, sapDoc, cancelInvoice);
                    if (!fr.succeed) return fr;
                }

                //Tax Amount Override
                if (AvataxSettings.AvataxMode == AvataxSettings.AvataxModeType.Item && AvataxSettings.TaxAmountOverride && AvataxSettings.TaxAmountOverrideCheckUDF != "")
                {
                    try
                    {
                        if (sapDoc.UDFs[AvataxSettings.TaxAmountOverrideCheckUDF].Trim() != "")
                        {
                            // The first document line whose ItemCode matches AvataxLineItem,
                            // ignoring case, supplies the total tax amount. For example, a tax
                            // line with Amount 18.40 forces the tax to 18.40. If no such line
                            // exists, no override is set.
                            Models.SapDocumentLine taxLineItem = sapDoc.Lines.Where(x => x.ItemCode.ToLower() == AvataxSettings.AvataxLineItem.ToLower()).FirstOrDefault();
                            if (taxLineItem != null)
                            {
                                transactionRequest.taxOverride.type = Avalara.AvaTax.RestClient.TaxOverrideType.TaxAmount;
                                transactionRequest.taxOverride.taxAmount = taxLineItem.Amount;
                                transactionRequest.taxOverride.reason = "Overrided. UDF override enabled";
                            }
                        }
                    }
                    catch (Exception)
                    {
                        fr.SetFailed($"Override total tax is enabled. But configured UDF is not found: {AvataxSettings.TaxAmountOverrideCheckUDF}");
                        return fr;
                    }
                }

                // The tax date override applies only when no other override reason is set yet. A
                // tax amount override therefore takes precedence over a tax date override.
                if (sapDoc.TaxOverrideDate != null)
                {
                    if (transactionRequest.taxOverride.reason == null || transactionRequest.taxOverride.reason == "")
                    {
                        transactionRequest.taxOverride.type = Avalara.AvaTax.RestClient.TaxOverrideType.TaxDate;
                        transactionRequest.taxOverride.taxDate = sapDoc.TaxOverrideDate;
                        transactionRequest.taxOverride.reason = "Tax date override";
                    }
                }

                // Only the first line whose itemCode matches the retail delivery fee item is
                // moved. Matching ignores case.
                var retailDeliveryFeeItems = (from x in transactionRequest.lines where (string.Equals(x.itemCode, AvataxSettings.RetailDeliveryFeeItem, StringComparison.OrdinalIgnoreCase)) select x);
                if (retailDeliveryFeeItems.Count() > 0)
                {
                    var retailDeliveryFeeItem = retailDeliveryFeeItems.FirstOrDefault();
                    // This reads addresses.shipTo on the fee line without a null check. It relies
                    // on the fee line carrying a ship-to by this point.
                    if (retailDeliveryFeeItem.addresses.shipTo.country == "US" && retailDeliveryFeeItem.addresses.shipTo.region != "CO")
                    {
                        //Document Destination in CO, all retadilDeliveryFeeItem must be in Co
                        if (transactionRequest.addresses.shipTo != null && transactionRequest.addresses.shipTo.region == "CO" && transactionRequest.addresses.shipTo.country == "US")
                        {
                            retailDeliveryFeeItem.addresses.shipTo = transactionRequest.addresses.shipTo;
                        }
                        else
                        {
                            //Find first item wiht shipTo in CO, Co-State only
                            if ((from x in transactionRequest.lines where x.addresses.shipTo != null && x.addresses.shipTo.region == "CO" && x.addresses.shipTo.country == "US" select x).Count() > 0)
                                retailDeliveryFeeItem.addresses.shipTo = (from x in transactionRequest.lines where (x.addresses.shipTo != null && x.addresses.shipTo.region == "CO" && x.addresses.shipTo.country == "US") select x).FirstOrDefault().addresses.shipTo;
                        }
                    }

                }

                //v22.6 Workaround pq no envía la dirección del doc si solo es envío por ubicación fiscal. 
                if (transactionRequest.addresses.shipTo == null && transactionRequest.lines.Count > 0)
                {
                    // The document ship-to falls back to the first line's ship-to only when the
                    // document has none. It is left null if that line has none either.
                    if (transactionRequest.lines[0].addresses.shipTo != null)
                    {
                        transactionRequest.addresses.shipTo = transactionRequest.lines[0].addresses.shipTo;
                    }
                }

                // The mixed-sign check and the ship-to validation run on the fully built request,
                // after all address fallbacks, and just before it is sent.
                TaxBiz.AvataxTransactionCheckForMixedSigns(transactionRequest);

                //11.0 audit procedure
                fr = CommonBiz.ValidateShipToAddresses(transactionRequest);
                if (!fr.succeed) return fr;

                // The request is stored before the call, so every failure result below still
                // carries what was sent.
                taxCalc.Request = transactionRequest;

                try
                {
                    // The first argument is passed as an empty string, and the second is the built
                    // request.
                    transaction = client.CreateTransaction("", transactionRequest);
                }
                catch (Avalara.AvaTax.RestClient.AvaTaxError ex)
                {
                    // When the service error has details, the first detail's description becomes
                    // the message. Otherwise the top-level error message is used. The error code,
                    // message and request are also logged.
                    if (ex.error.error.details != null && ex.error.error.details.Count > 0)
                    {
                        fr.SetFailed($"Avatax service error. {ex.error.error.details[0].description}", taxCalc);
                    }
                    else
                    {
                        fr.SetFailed($"Avatax service error. {ex.error.error.message}", taxCalc);
                    }
                    Globals.LogError("Avatax error", ex, false);
                    Error.Logger.Info("ErrorCode: " + ex.error.error.code.ToString());
                    Error.Logger.Info("ErrorMsg :" + ex.error.error.message);
                    Error.Logger.Info(transactionRequest.ToString());
                    return fr;
                }

                // The request and response are logged with the source "Manual". A logging failure
                // only shows a status bar error and does not stop a successful calculation.
                fr = LogAvaTaxTransaction(sapDoc, "Manual", transactionRequest, transaction);
                if (!fr.succeed)
                {
                    Globals.SBOApplication.StatusBar.SetText($"Error saving tax request and response log", SAPbouiCOM.BoMessageTime.bmt_Medium, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                }

                taxCalc.Response = transaction;

                // On success, returnObject is the TaxCalculationModel holding both the request and
                // the response.
                fr.SetSucceed(taxCalc);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex, taxCalc);
                return fr;
            }
        }
    }
}
