/*
 * Writes AvaTax calculation results onto an SAP Business One document as externally calculated tax
 * jurisdictions. TaxResultSetAsExternal first removes lines added for the AvaTax line item (via
 * ItemLineTaxClear) and clears freight tax data. It then matches each response line to an open
 * item line, a line-level expense or a document expense through its ref2 tag. For every matched
 * entry it adds one jurisdiction row per jurisdiction type found, taking the code and type from
 * settings. Rates and tax amounts are summed into those rows, with amounts sign-flipped for
 * returns and routed to the local or foreign-currency field by
 * Sap10AddExternalJurisdictionTaxAmount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valrabex.Common;
using Valrabex.AvataxLogic.Models;
using Avalara.AvaTax.RestClient;
using SAPbobsCOM;
namespace Valrabex.AvataxLogic
{
    public partial class TaxBiz
    {
        /// <summary>
        /// Mutates doc in place and returns a FunctionResult. On success it is the result of the
        /// freight clear step; on an exception it is marked failed after logging. The caller saves
        /// doc afterwards; nothing here commits it.
        /// </summary>
        private static FunctionResult TaxResultSetAsExternal(SAPbobsCOM.Documents doc, TaxCalculationModel tax)
        {
            FunctionResult r = new FunctionResult();

            // Shared across all three sections and overwritten by the switch before each use, so
            // no value leaks from one jurisdiction row to the next.
            string externalJurisdictionName = "";
            int externalJurisdictionType = 0;
            // Multiplies every detail tax amount. It stays 1 for sales documents and becomes -1
            // for return invoices and return orders.
            int factor = 1;

            // Fixed order in which jurisdiction rows are added to each line: Country, State,
            // County, City, then Special.
            List<JurisdictionType> juri = new List<JurisdictionType>{ JurisdictionType.Country, JurisdictionType.State, JurisdictionType.County, JurisdictionType.City, JurisdictionType.Special}; ;
            try
            {
               // NOTE RETURN DOCUMENTS NEED TO FACTOR IN SIGN CHANGE
                if (tax.Request.type == DocumentType.ReturnInvoice || tax.Request.type == DocumentType.ReturnOrder) factor = -1;
                // Runs before any tax is written, so earlier AvaTax line-item lines are gone
                // before line indexes are walked. A failure stops the whole method with that
                // result.
                r = ItemLineTaxClear(doc);
                if (!r.succeed)
                    return r;

                // Company versions below this number take the SAP92 variant of the freight clear;
                // newer ones take the standard call.
                if (Globals.SBOCompany.Version < 930220)  // this method not supported in SAP 9.22 and below
                    r = FreightsToExcludeClearDataSAP92(doc);
                else
                    r = FreightsToExcludeClearData(doc);
                if (!r.succeed)
                    return r;

                // Any document currency other than the local currency after trimming counts as
                // foreign. This flag only matters when Globals.ForeignCurrencyAvailable is set.
                bool foreignCurrecy = false;
                if (doc.DocCurrency.Trim() != Globals.SapLocalCurrency)
                    foreignCurrecy = true;

                // Object Listing 
                List<TaxResponseLight> light = tax.Response.lines.ConvertAll(x => new TaxResponseLight(x));
                // Response lines are routed by their ref2 prefix into three working lists, and
                // lines with zero tax are dropped up front, so zero-tax lines never create
                // jurisdiction rows. Matched entries are later removed from these lists so a tag
                // is not applied twice.
                List<TaxResponseLight> LinesResult = light.Where(x => x.ref2.StartsWith("body") && x.tax != 0).ToList(); // pull all the item lines from response
                List<TaxResponseLight> LinesLineAddExp = light.Where(x => x.ref2.StartsWith("LineAddExp") && x.tax != 0).ToList(); // pull line expenses from response
                List<TaxResponseLight> LinesFreight = light.Where(x => x.ref2.StartsWith("freight") && x.tax != 0).ToList(); // pull any freights from response

                // Iterates by position but matches response lines by LineNum. For example, ref2
                // "body5" goes to the line whose LineNum is 5, wherever it sits in the collection.
                for (int j = 0; j < doc.Lines.Count; j++)
                {
                    // SetCurrentLine moves the cursor that all following doc.Lines property reads
                    // and writes apply to, including the nested TaxJurisdictions and Expenses
                    // collections.
                    doc.Lines.SetCurrentLine(j);

                    // DOCUMENT LINES SECTION, SET ALL TAXES FROM AVALARA CALCULATIONS
                    if (doc.Lines.LineStatus == BoStatus.bost_Close)
                        continue; // skip closed lines
                    // deal with classic multiple tax jurisdictions per line where we need both state, county, and district tracked separately.
                    IEnumerable<TaxResponseLight> WhereGuids = from x in LinesResult where x.ref2 == "body" + doc.Lines.LineNum.ToString() select x;
                    // Only the first response entry tagged for this LineNum is used. Lines with no
                    // nonzero-tax entry get no jurisdiction rows.
                    if (WhereGuids.Count() > 0)
                    {
                        TaxResponseLight GuidsItem = WhereGuids.First();

                        foreach (JurisdictionType juris in juri)
                        {
                            // Collects every detail of the current jurisdiction type. Several
                            // details of one type are merged into a single jurisdiction row below.
                            IEnumerable<TaxResponseLightDetail> Details = from x in GuidsItem.details where x.jurisdictionType == juris select x;
                            if (Details.Count() > 0)
                            {
                                // The switched value always equals juris, so the mapping follows
                                // the fixed list. Special, and any type without its own case,
                                // falls to the default settings.
                                switch(Details.FirstOrDefault().jurisdictionType)
                                {
                                    case JurisdictionType.Country:
                                        externalJurisdictionName = AvataxSettings.ExternalSTACountry;
                                        externalJurisdictionType = AvataxSettings.ExternalSTACountryType;
                                        break;
                                    case JurisdictionType.State:
                                        externalJurisdictionName = AvataxSettings.ExternalSTAState;
                                        externalJurisdictionType = AvataxSettings.ExternalSTAStateType;
                                        break;
                                    case JurisdictionType.County:
                                        externalJurisdictionName = AvataxSettings.ExternalSTACounty;
                                        externalJurisdictionType = AvataxSettings.ExternalSTACountyType;
                                        break;
                                    case JurisdictionType.City:
                                        externalJurisdictionName = AvataxSettings.ExternalSTACity;
                                        externalJurisdictionType = AvataxSettings.ExternalSTACityType;
                                        break;
                                    default:
                                        externalJurisdictionName = AvataxSettings.ExternalSTASpecial;
                                        externalJurisdictionType = AvataxSettings.ExternalSTASpecialType;
                                        break;
                                }

                                bool stateFound = false;
                                if (stateFound == false)
                                {
                                    // Appends a new jurisdiction row and makes it current, so the
                                    // following assignments and sums land on that row.
                                    doc.Lines.TaxJurisdictions.Add();
                                    doc.Lines.TaxJurisdictions.JurisdictionCode = externalJurisdictionName;
                                    doc.Lines.TaxJurisdictions.JurisdictionType = externalJurisdictionType;
                                }
                                // Sums the rates of all details of this type. For example, two
                                // State details at 0.04 and 0.01 add 0.05 to the row's rate; rates
                                // are not multiplied by factor.
                                doc.Lines.TaxJurisdictions.ExternalCalcTaxRate += Convert.ToDouble(Details.Sum(x => x.rate));
                                // Taxes are sign-adjusted before summing. With State taxes of 4
                                // and 1 on a return invoice, Totatax is (4 × -1) + (1 × -1) = -5.
                                var Totatax = Convert.ToDouble(Details.Sum(x => x.tax * factor));
                                // When foreign-currency fields exist, the amount goes through the
                                // helper, which picks the FC or local field. Otherwise it is
                                // always added to the local amount field.
                                if (Globals.ForeignCurrencyAvailable)
                                    Sap10AddExternalJurisdictionTaxAmount(foreignCurrecy,doc.Lines.TaxJurisdictions, Totatax);
                                else
                                    doc.Lines.TaxJurisdictions.ExternalCalcTaxAmount += Totatax;
                            }
                        }
                    }
                    // Drops this line's entries after processing. Entries for closed lines are
                    // never removed, because the continue above skips this step.
                    LinesResult.RemoveAll(x => x.ref2 == "body" + doc.Lines.LineNum.ToString());

                    // LINE ADDITIONAL EXPENSES DOCUMENT SECTION
                    string prefix = "LineAddExp" + doc.Lines.LineNum.ToString() + ".";
                    // Line expense tags have the form LineAddExp{LineNum}.{index}. The check skips
                    // walking expenses for lines that have no taxed expense.
                    if (LinesLineAddExp.Where(x => x.ref2.StartsWith(prefix)).Count() > 0)
                    {
                        // k is the expense's position within this line's Expenses collection, not
                        // a LineNum. So "LineAddExp3.0" targets the first expense of the line
                        // whose LineNum is 3.
                        for (int k = 0; k < doc.Lines.Expenses.Count; k++)
                        {
                            doc.Lines.Expenses.SetCurrentLine(k);
                            // The same query runs twice, once here and once just below. Only the
                            // first match for a tag is applied.
                            if (LinesLineAddExp.Where(x => x.ref2 == prefix + k.ToString()).Count() > 0)
                            {
                                TaxResponseLight LinesItem = LinesLineAddExp.Where(x => x.ref2 == prefix + k.ToString()).First();
                                if (LinesItem != null)
                                {
                                    foreach (JurisdictionType juris in juri)
                                    {
                                        // Same per-type grouping as for item lines, but rows are
                                        // added to the current line expense's TaxJurisdictions.
                                        IEnumerable<TaxResponseLightDetail> Details = from x in LinesItem.details where x.jurisdictionType == juris select x;
                                        if (Details.Count() > 0)
                                        {
                                            switch (Details.FirstOrDefault().jurisdictionType)
                                            {
                                                case JurisdictionType.Country:
                                                    externalJurisdictionName = AvataxSettings.ExternalSTACountry;
                                                    externalJurisdictionType = AvataxSettings.ExternalSTACountryType;
                                                    break;
                                                case JurisdictionType.State:
                                                    externalJurisdictionName = AvataxSettings.ExternalSTAState;
                                                    externalJurisdictionType = AvataxSettings.ExternalSTAStateType;
                                                    break;
                                                case JurisdictionType.County:
                                                    externalJurisdictionName = AvataxSettings.ExternalSTACounty;
                                                    externalJurisdictionType = AvataxSettings.ExternalSTACountyType;
                                                    break;
                                                case JurisdictionType.City:
                                                    externalJurisdictionName = AvataxSettings.ExternalSTACity;
                                                    externalJurisdictionType = AvataxSettings.ExternalSTACityType;
                                                    break;
                                                default:
                                                    externalJurisdictionName = AvataxSettings.ExternalSTASpecial;
                                                    externalJurisdictionType = AvataxSettings.ExternalSTASpecialType;
                                                    break;
                                            }

                                            bool stateFound = false;
                                            if (stateFound == false)
                                            {
                                                // Applies to the expense selected by
                                                // SetCurrentLine(k) on the current document line.
                                                doc.Lines.Expenses.TaxJurisdictions.Add();
                                                doc.Lines.Expenses.TaxJurisdictions.JurisdictionCode = externalJurisdictionName;
                                                doc.Lines.Expenses.TaxJurisdictions.JurisdictionType = externalJurisdictionType;
                                            }
                                            // Same accumulation and worked example as for item
                                            // lines: the rate sum is unsigned and the tax sum is
                                            // multiplied by factor.
                                            doc.Lines.Expenses.TaxJurisdictions.ExternalCalcTaxRate += Convert.ToDouble(Details.Sum(x => x.rate));
                                            var Totatax = Convert.ToDouble(Details.Sum(x => x.tax * factor));
                                            if (Globals.ForeignCurrencyAvailable)
                                                Sap10AddExternalJurisdictionTaxAmount(foreignCurrecy,doc.Lines.Expenses.TaxJurisdictions, Totatax);
                                            else
                                                doc.Lines.Expenses.TaxJurisdictions.ExternalCalcTaxAmount += Totatax;
                                        }
                                    }
                                    // Removes only this one entry from the working list, leaving
                                    // other expenses' tags available for later iterations.
                                    LinesLineAddExp.Remove(LinesItem);
                                }
                            }
                        }
                    }
                }

                // DOCUMENT ADDITIONAL EXPENSES DOCUMENT SECTION
                if (LinesFreight.Count() > 0)
                {
                    // Document-level expenses are matched by "freight" plus their own LineNum.
                    // This block runs once, after all item lines are done.
                    for (int k = 0; k < doc.Expenses.Count; k++)
                    {
                        doc.Expenses.SetCurrentLine(k);
                        // Rows with an ExpenseCode of zero or less are skipped and receive no
                        // jurisdiction data even if a matching freight tag exists.
                        if (doc.Expenses.ExpenseCode > 0)
                        {
                            if (LinesFreight.Where(x => x.ref2 == "freight" + doc.Expenses.LineNum.ToString()).Count() > 0)
                            {
                                // Takes the first freight entry with this tag; any duplicates with
                                // the same tag stay in the list unused.
                                TaxResponseLight LinesItem = LinesFreight.Where(x => x.ref2 == "freight" + doc.Expenses.LineNum.ToString()).First();
                                if (LinesItem != null)
                                {
                                    foreach (JurisdictionType juris in juri)
                                    {
                                        IEnumerable<TaxResponseLightDetail> Details = from x in LinesItem.details where x.jurisdictionType == juris select x;
                                        if (Details.Count() > 0)
                                        {
                                            // The same mapping table as in the two sections above.
                                            // A change to settings mapping has to be made in all
                                            // three switches to stay consistent.
                                            switch (Details.FirstOrDefault().jurisdictionType)
                                            {
                                                case JurisdictionType.Country:
                                                    externalJurisdictionName = AvataxSettings.ExternalSTACountry;
                                                    externalJurisdictionType = AvataxSettings.ExternalSTACountryType;
                                                    break;
                                                case JurisdictionType.State:
                                                    externalJurisdictionName = AvataxSettings.ExternalSTAState;
                                                    externalJurisdictionType = AvataxSettings.ExternalSTAStateType;
                                                    break;
                                                case JurisdictionType.County:
                                                    externalJurisdictionName = AvataxSettings.ExternalSTACounty;
                                                    externalJurisdictionType = AvataxSettings.ExternalSTACountyType;
                                                    break;
                                                case JurisdictionType.City:
                                                    externalJurisdictionName = AvataxSettings.ExternalSTACity;
                                                    externalJurisdictionType = AvataxSettings.ExternalSTACityType;
                                                    break;
                                                default:
                                                    externalJurisdictionName = AvataxSettings.ExternalSTASpecial;
                                                    externalJurisdictionType = AvataxSettings.ExternalSTASpecialType;
                                                    break;
                                            }

                                            bool stateFound = false;
                                            if (stateFound == false)
                                            {
                                                // Adds the row to the document expense currently
                                                // selected by doc.Expenses.SetCurrentLine(k).
                                                doc.Expenses.TaxJurisdictions.Add();
                                                doc.Expenses.TaxJurisdictions.JurisdictionCode = externalJurisdictionName;
                                                doc.Expenses.TaxJurisdictions.JurisdictionType = externalJurisdictionType;
                                            }
                                            doc.Expenses.TaxJurisdictions.ExternalCalcTaxRate += Convert.ToDouble(Details.Sum(x => x.rate));
                                            // Freight tax follows the same sign rule, so return
                                            // documents carry negative freight tax amounts.
                                            var Totatax = Convert.ToDouble(Details.Sum(x => x.tax * factor));
                                            if (Globals.ForeignCurrencyAvailable)
                                                Sap10AddExternalJurisdictionTaxAmount(foreignCurrecy,doc.Expenses.TaxJurisdictions, Totatax);
                                            else
                                                doc.Expenses.TaxJurisdictions.ExternalCalcTaxAmount += Totatax;
                                        }
                                    }
                                    // Removes the applied entry so a later expense row with the
                                    // same LineNum tag cannot pick it up again.
                                    LinesFreight.Remove(LinesItem);
                                }
                            }
                        }
                    }
                }

                // r still holds the freight clear result here, which had to have succeeded to
                // reach this point.
                return r;
            }
            catch (Exception err)
            {
                // Any exception from the SAP COM objects or the LINQ queries is logged and turned
                // into a failed result instead of being rethrown. Changes already made to doc stay
                // in place.
                Globals.LogError(err, true);
                r.SetFailed(err);
                return r;
            }
        }

        /// <summary>
        /// Adds val to the foreign-currency tax amount when the document is in a foreign currency,
        /// otherwise to the local amount. It works on whichever jurisdiction row is current in the
        /// collection passed in, and accumulates rather than replaces.
        /// </summary>
        private static void Sap10AddExternalJurisdictionTaxAmount(bool foreignCurrecy, TaxJurisdictions taxJurisdictions, double val)
        {
            if (foreignCurrecy)
                taxJurisdictions.ExternalCalcTaxAmountFC += val;
            else
                taxJurisdictions.ExternalCalcTaxAmount += val;
        }
        /// <summary>
        /// Deletes document lines that stand for the configured AvaTax line item. Comparison is
        /// case-insensitive and trims the line value but not the setting.
        /// </summary>
        static FunctionResult ItemLineTaxClear(SAPbobsCOM.Documents doc)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                for (int j = 0; j < doc.Lines.Count; j++)
                {
                    doc.Lines.SetCurrentLine(j);
                    // Item documents are matched on ItemCode. Service documents have no item code,
                    // so they are matched on the line's description instead.
                    if (doc.DocType == BoDocumentTypes.dDocument_Items)
                    {
                        if (doc.Lines.ItemCode.Trim().ToUpper() == AvataxSettings.AvataxLineItem.ToUpper())
                            doc.Lines.Delete();
                    }
                    else
                    {
                        if (doc.Lines.ItemDescription.Trim().ToUpper() == AvataxSettings.AvataxLineItem.ToUpper())
                            doc.Lines.Delete();
                    }
                }
                // Returns a default FunctionResult when no exception occurs, which
                // TaxResultSetAsExternal reads through its succeed flag.
                return r;
            }
            catch (Exception err)
            {
                // Errors are logged and returned as a failed result, which makes
                // TaxResultSetAsExternal stop before writing any tax.
                Globals.LogError(err, true);
                r.SetFailed(err);
                return r;
            }
        }
    }
}
