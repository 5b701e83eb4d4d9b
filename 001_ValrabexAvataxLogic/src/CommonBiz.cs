/*
 * Checks the ship-to addresses of an AvaTax CreateTransactionModel before tax is calculated, as
 * the AddressValidationOnCalculation setting directs. The header ship-to and each line ship-to are
 * collected into one list without duplicates. Only US and CA addresses are kept, and each is
 * passed to TaxBiz.ResolveAddress. A failed address either stops the calculation (Mandatory), asks
 * the user whether to go on (Warning), or is passed over. The returned FunctionResult's succeed
 * flag tells the caller whether to continue.
 */
using Valrabex.Common;
using Avalara.AvaTax.RestClient;
using System;
using System.Collections.Generic;
using System.Linq;
using Valrabex.AvataxLogic.Models;

namespace Valrabex.AvataxLogic
{
    public class CommonBiz
    {

        public static FunctionResult ValidateShipToAddresses(CreateTransactionModel req)
        {
            FunctionResult fr = new FunctionResult();
            List<AvataxAddressRequestModel> validateShipToOnlyAddresses = new List<AvataxAddressRequestModel>();

            try
            {
                // With validation off, nothing is collected or resolved and the result is success.
                if (AvataxSettings.AddressValidationOnCalculation == AvataxSettings.ValidationModeType.None)
                {
                    fr.SetSucceed(); 
                    return fr;
                }

                if (AvataxSettings.AddressValidationOnCalculation != AvataxSettings.ValidationModeType.None)
                {
                    if (Globals.SBOApplication != null) Globals.SBOApplication.StatusBar.SetText("Validating ship-to addresses", SAPbouiCOM.BoMessageTime.bmt_Medium, SAPbouiCOM.BoStatusBarMessageType.smt_Warning);
                    // The header ship-to goes in first, so a line shipping to the same place
                    // matches it and is not resolved again.
                    if (req.addresses.shipTo != null) validateShipToOnlyAddresses.Add(new AvataxAddressRequestModel(req.addresses.shipTo));

                    foreach (var line in req.lines)
                    {
                        if (line.addresses.shipTo != null)
                        {
                            AvataxAddressRequestModel lineAddress = new AvataxAddressRequestModel(line.addresses.shipTo);
                            // Two addresses count as the same only when Line1, City, PostalCode,
                            // Region and Country all match exactly and case-sensitively. Other
                            // fields are ignored, so lines that differ only there are resolved
                            // once.
                            var ADFilter = validateShipToOnlyAddresses.Where(x => x.Line1 == lineAddress.Line1
                                                                        && x.City == lineAddress.City
                                                                        && x.PostalCode == lineAddress.PostalCode
                                                                        && x.Region == lineAddress.Region
                                                                        && x.Country == lineAddress.Country);
                            if (ADFilter.Count() == 0) validateShipToOnlyAddresses.Add(lineAddress);
                        }
                    }


                    // This filter runs after deduplication, so an address in any country other
                    // than US or CA is never sent for resolution.
                    validateShipToOnlyAddresses.RemoveAll(x => x.Country != "US" && x.Country != "CA");

                    //Validate the addresses
                    AvaTaxClient addressModels = null;
                    foreach (AvataxAddressRequestModel address in validateShipToOnlyAddresses)
                    {
                        fr = TaxBiz.ResolveAddress(address, addressModels);
                        if (!fr.succeed)
                        {
                            string msg = $"Error validating ship-to address. {fr.error} Address is {address.Line1}, {address.City}, {address.Region}, {address.PostalCode}, {address.Country}";
                            // In Warning mode the user is asked about each failing address. Yes
                            // moves on to the next one; with no UI, the failure is passed over
                            // without a prompt.
                            if (AvataxSettings.AddressValidationOnCalculation == AvataxSettings.ValidationModeType.Warning)
                            {
                                if (Globals.SBOApplication != null)
                                {
                                    if (Globals.SBOApplication.MessageBox(string.Format("{0}. Continue calculating?", msg), 2, "Yes", "No", "") == 2) //2 = no
                                    {
                                        fr.SetFailed(msg);
                                        return fr;
                                    }
                                }
                            }
                            else if (AvataxSettings.AddressValidationOnCalculation == AvataxSettings.ValidationModeType.Mandatory)
                            {
                                fr.SetFailed(msg);
                                return fr;
                            }
                        }
                    }
                }

                // This is reached once every address has resolved or had its failure accepted. It
                // reports success even if the last ResolveAddress call failed in Warning mode.
                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, true);
                fr.SetFailed(ex);
            }

            return fr;
        }
    }
}
