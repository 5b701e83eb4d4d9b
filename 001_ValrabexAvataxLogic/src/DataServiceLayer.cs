/*
 * Reads business partner, document, item, warehouse, company, currency and parameter data from an
 * OData-style REST service and maps the JSON responses into model objects for tax requests. Each
 * async method sends its requests through Methods.Get or Methods.Post with
 * AvataxSettings.ServiceLayerSett and the shared Globals.serviceLayerSession. It returns a
 * FunctionResult: a failed request result is passed back unchanged, an exception is logged through
 * Globals.LogError and turned into a failed result, and on success the mapped object is the return
 * object. Several lookups use a named saved SQL query that is created from Globals.dbResSL the
 * first time fetching it fails, then run through its List endpoint. DocumentInfoGet instead totals
 * already loaded document JSON, and FreightsCacheLoad fills the shared Cache.cachedFreights list.
 */
using Valrabex.AvataxLogic.Models;
using Valrabex.Common;
using Valrabex.ServiceLayer;
using Avalara.AvaTax.RestClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Valrabex.AvataxLogic
{
    public class DataServiceLayer
    {
        // ******** Get BP field ******** 
        public static async Task<FunctionResult> BpGetField(string field, string cardCode)
        {
            // Reads a single business partner property by putting it in $select, so only that
            // property comes back. On success the value is returned as a string; a response
            // without the property fails, with the field name passed as the extra argument to
            // SetFailed.
            FunctionResult fr = new FunctionResult();
            try
            {
                // The card code is escaped so that a quote inside it becomes two quotes within the
                // key literal, for example O'Neil becomes 'O''Neil'. The field name is inserted as
                // given and must be a valid property name.
                string query = $"BusinessPartners('{EscapeString(cardCode)}')?$select={field}";
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, query);
                if (!fr.succeed)
                    return fr;

                // The body is parsed from the string form of returnObject. A property absent from
                // the parsed object gives a C# null from the indexer, and that null drives the
                // failure branch below.
                JObject json = JObject.Parse(fr.returnObject.ToString());
                if (json[field] == null)
                    fr.SetFailed($"Field {field} not found on Business Partner", field);
                else
                    fr.SetSucceed(json[field].ToString());

                return fr;
            }
            catch (Exception ex)
            {
                // Any exception, including a JSON parse error, is logged and returned as a failed
                // result rather than thrown. Every async method in this class handles errors this
                // way.
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get Business Partner ******** 
        public static async Task<FunctionResult> BusinessPartnerGet(string cardCode)
        {
            // Loads the full business partner record and maps it into a BusinessPartnerModel,
            // including every U_ user field and every address with its tax-related user fields and
            // optional coordinates.
            FunctionResult fr = new FunctionResult();
            // The model is attached to the result only after all mapping succeeds. If an exception
            // occurs part way through, the partly filled model is dropped and the caller gets only
            // the failure.
            BusinessPartnerModel ret = new BusinessPartnerModel();
            try
            {
                string query = $"BusinessPartners('{EscapeString(cardCode)}')";
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, query);
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                // A field read with a plain indexer followed by ToString is required. If the
                // response lacks it, the indexer yields null and ToString throws, which ends in
                // the catch as a failed result. Fields with a null guard, such as FatherCard
                // below, fall back to "" instead.
                ret.Address = json["Address"].ToString();
                // Address2 is always blank here. The partner record is never read for it.
                ret.Address2 = "";
                ret.BillToDef = json["BilltoDefault"].ToString();
                ret.CardCode = json["CardCode"].ToString();
                ret.CardName = json["CardName"].ToString();
                ret.ShipToDef = json["ShipToDefault"].ToString();
                ret.FatherCard = json["FatherCard"] == null ? "" : json["FatherCard"].ToString();
                // VatLiable is true only for the exact value "vLiable". Any other value, including
                // an empty string, gives false.
                ret.VatLiable = json["VatLiable"].ToString() == "vLiable" ? true : false;
                ret.ExemptNum = json["ExemptNum"].ToString();
                ret.Email = json["EmailAddress"].ToString();
                // The id field is the OCRD column named in settings; on the Service Layer LicTradNum
                // is FederalTaxID, a user field keeps its name.
                ret.VATId = json[AvataxSettings.BusinessPartnerIdNoField == "LicTradNum" ? "FederalTaxID" : AvataxSettings.BusinessPartnerIdNoField].ToString();
                // Every top-level property whose name starts with U_ is copied as a string into
                // UDFs, keyed by its property name. JObject property names are unique, so Add
                // cannot meet a duplicate key. UDFs is not assigned here, so it must already exist
                // on the model.
                foreach(var udf in json.Properties().Where(x => x.Name.StartsWith("U_")))
                    ret.UDFs.Add(udf.Name, json[udf.Name].ToString());

                // The address list is replaced with a new list on each call, so only addresses
                // from this response are returned.
                ret.BPAddresses = new List<SapAddress>();
                // If BPAddresses is missing or not an array, the cast gives null and the foreach
                // throws. The call then ends as a failed result.
                JArray addresses = json["BPAddresses"] as JArray;
                foreach (var address in addresses)
                {
                    // AddressType becomes BillTo for "bo_BillTo" and ShipTo for any other value.
                    // Absent text fields become "". Exempt is true only for "YES" and IsDropShip
                    // only for "Y"; both are compared after upper-casing, so "yes" and "y" also
                    // match.
                    SapAddress item = new SapAddress()
                    {
                        AddressName = address["AddressName"].ToString(),
                        AddressType = address["AddressType"].ToString() == "bo_BillTo" ? SapAddress.AddressTypeEnum.BillTo : SapAddress.AddressTypeEnum.ShipTo,
                        Street = (address["Street"] == null ? "" : address["Street"].ToString()),
                        Block = (address["Block"] == null ? "" : address["Block"].ToString()),
                        City = (address["City"] == null ? "" : address["City"].ToString()),
                        State = (address["State"] == null ? "" : address["State"].ToString()),
                        County = (address["County"] == null ? "" : address["County"].ToString()),
                        Country = (address["Country"] == null ? "" : address["Country"].ToString()),
                        ZipCode = (address["ZipCode"] == null ? "" : address["ZipCode"].ToString()),
                        ItemTaxCodeOverride = address["U_VALRABEX_CODOVERRIDE"] == null ? "" : address["U_VALRABEX_CODOVERRIDE"].ToString(),
                        ExemptionNo = address["U_VALRABEX_ADDEXCODE"] == null ? "" : address["U_VALRABEX_ADDEXCODE"].ToString(),
                        EntityUse = address["U_VALRABEX_ENTITYCODE"] == null ? "" : address["U_VALRABEX_ENTITYCODE"].ToString(),
                        Exempt = address["U_VALRABEX_EXEMPT"] != null && address["U_VALRABEX_EXEMPT"].ToString().ToUpper() == "YES",
                        IsDropShip = address["U_VALRABEX_DROPSHIP"] != null && address["U_VALRABEX_DROPSHIP"].ToString().ToUpper() == "Y",
                    };

                    // Coordinates are read for every address when SendGeoCoordinatesInAllTrx is
                    // on. Otherwise they are read only when both Street and ZipCode are empty, so
                    // they are the only location data. Example with the setting off: Street "" and
                    // ZipCode "" read coordinates, while Street "1 Main" skips them.
                    if (AvataxSettings.SendGeoCoordinatesInAllTrx || (string.IsNullOrEmpty(item.Street) && string.IsNullOrEmpty(item.ZipCode)))
                    {
                        // Both LAT and LON must parse as doubles; TryParse here uses the current
                        // culture's number format. Neither property is null-checked, so an address
                        // without them throws on ToString and fails the whole call.
                        if (double.TryParse(address["U_VALRABEX_LAT"].ToString().Trim(), out double lat) && double.TryParse(address["U_VALRABEX_LON"].ToString().Trim(), out double lng))
                        {
                            // A zero in either coordinate counts as unset. A pair such as 0 and
                            // 12.5 leaves both Latitude and Longitude at their defaults.
                            if(lat != 0 && lng != 0)
                            {
                                item.Latitude = Convert.ToDecimal(lat);
                                item.Longitude = Convert.ToDecimal(lng);
                            }
                        }
                    }
                    ret.BPAddresses.Add(item);
                }

                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get Shipping Addresses from Business Partner by Base Document Type and Key ******** 
        public static async Task<FunctionResult> ShipToFromBPBaseDocument(int docEntry, int objType)
        {
            // Loads a document with its business partner expanded and returns all of that
            // partner's addresses, bill-to and ship-to alike. The addresses are mapped the same
            // way BusinessPartnerGet maps them.
            FunctionResult fr = new FunctionResult();
            List<SapAddress> ret = new List<SapAddress>();
            string query = "";
            try
            {
                // Object type codes map to entity sets: 203 DownPayments, 13 Invoices, 14
                // CreditNotes, 15 DeliveryNotes, 16 Returns, 17 Orders, 23 Quotations, and
                // 234000031 ReturnRequest. Any other code fails before a request is sent.
                switch (objType)
                {
                    case (203):
                        query = $"DownPayments({docEntry})";
                        break;

                    case (13):
                        query = $"Invoices({docEntry})";
                        break;
                    case (14):
                        query = $"CreditNotes({docEntry})";
                        break;
                    case (15):
                        query = $"DeliveryNotes({docEntry})";
                        break;
                    case (16):
                        query = $"Returns({docEntry})";
                        break;
                    case (17):
                        query = $"Orders({docEntry})";
                        break;
                    case (23):
                        query = $"Quotations({docEntry})";
                        break;
                    case (234000031):
                        query = $"ReturnRequest({docEntry})";
                        break;
                    default:
                        fr.SetFailed($"Object type {objType} not supported. Contact support");
                        return fr;
                }

                // When a company object exists and its Version is above 1000160, the expand
                // narrows the partner to BPAddresses. Otherwise the whole partner is expanded.
                // Either way only BusinessPartner/BPAddresses is read below.
                if(Globals.SBOCompany != null && Globals.SBOCompany.Version > 1000160)
                    query += "?$expand=BusinessPartner($select=BPAddresses)";
                else
                    query += "?$expand=BusinessPartner";

                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, query);
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                // A response without BusinessPartner makes the first indexer return null, and the
                // second indexer then throws; the catch turns this into a failed result.
                JArray addresses = json["BusinessPartner"]["BPAddresses"] as JArray;
                foreach (var address in addresses)
                {
                    // The mapping rules match BusinessPartnerGet. "bo_BillTo" becomes BillTo and
                    // other types ShipTo, absent text fields become "", Exempt is set on "YES" and
                    // IsDropShip on "Y", both case-insensitive.
                    SapAddress item = new SapAddress()
                    {
                        AddressName = address["AddressName"].ToString(),
                        AddressType = address["AddressType"].ToString() == "bo_BillTo" ? SapAddress.AddressTypeEnum.BillTo : SapAddress.AddressTypeEnum.ShipTo,
                        Street = (address["Street"] == null ? "" : address["Street"].ToString()),
                        Block = (address["Block"] == null ? "" : address["Block"].ToString()),
                        City = (address["City"] == null ? "" : address["City"].ToString()),
                        State = (address["State"] == null ? "" : address["State"].ToString()),
                        County = (address["County"] == null ? "" : address["County"].ToString()),
                        Country = (address["Country"] == null ? "" : address["Country"].ToString()),
                        ZipCode = (address["ZipCode"] == null ? "" : address["ZipCode"].ToString()),
                        ItemTaxCodeOverride = address["U_VALRABEX_CODOVERRIDE"] == null ? "" : address["U_VALRABEX_CODOVERRIDE"].ToString(),
                        ExemptionNo = address["U_VALRABEX_ADDEXCODE"] == null ? "" : address["U_VALRABEX_ADDEXCODE"].ToString(),
                        EntityUse = address["U_VALRABEX_ENTITYCODE"] == null ? "" : address["U_VALRABEX_ENTITYCODE"].ToString(),
                        Exempt = address["U_VALRABEX_EXEMPT"] != null && address["U_VALRABEX_EXEMPT"].ToString().ToUpper() == "YES",
                        IsDropShip = address["U_VALRABEX_DROPSHIP"] != null && address["U_VALRABEX_DROPSHIP"].ToString().ToUpper() == "Y",
                    };

                    // The coordinate rule matches BusinessPartnerGet. Coordinates are read always
                    // when the setting is on, otherwise only when Street and ZipCode are both
                    // empty.
                    if (AvataxSettings.SendGeoCoordinatesInAllTrx || (string.IsNullOrEmpty(item.Street) && string.IsNullOrEmpty(item.ZipCode)))
                    {
                        if (double.TryParse(address["U_VALRABEX_LAT"].ToString().Trim(), out double lat) && double.TryParse(address["U_VALRABEX_LON"].ToString().Trim(), out double lng))
                        {
                            // As above, a zero latitude or longitude leaves both coordinates
                            // unset.
                            if (lat != 0 && lng != 0)
                            {
                                item.Latitude = Convert.ToDecimal(lat);
                                item.Longitude = Convert.ToDecimal(lng);
                            }
                        }
                    }
                    // Addresses are kept in response order with no filtering by type, so callers
                    // choose the ship-to entries themselves.
                    ret.Add(item);
                }

                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get Ship To Address ******** 
        public static async Task<FunctionResult> ShipToFromDocument(int docEntry, int objType)
        {
            // Returns one ship-to address for a document. When header-level UDF addressing
            // applies, the address comes from configured header user fields; otherwise it comes
            // from the ship-to fields of the document's AddressExtension.
            FunctionResult fr = new FunctionResult();
            SapAddress ret = new SapAddress();
            string query = "";
            try
            {
                // Only invoices, delivery notes, orders and quotations are mapped here, by codes
                // 13, 15, 17 and 23.
                switch (objType)
                {
                    case (13):
                        query = $"Invoices({docEntry})";
                        break;
                    case (15):
                        query = $"DeliveryNotes({docEntry})";
                        break;
                    case (17):
                        query = $"Orders({docEntry})";
                        break;
                    case (23):
                        query = $"Quotations({docEntry})";
                        break;
                }

                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, query);
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                // UDF addressing is used only when UseAddressFromUdf is on and
                // UseAddressFromUdfLineLevel is off. In line-level mode the header address below
                // is returned.
                if (AvataxSettings.UseAddressFromUdf && !AvataxSettings.UseAddressFromUdfLineLevel)
                {
                    // When a flag UDF name is configured, that property must be present in the
                    // document JSON. If it is missing, the call fails at once instead of falling
                    // back to AddressExtension.
                    if (!string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag))
                        if (json[AvataxSettings.UseAddressFromUdfUdfFlag] == null)
                        {
                            fr.SetFailed($"ShipTo from UDF. UDF '{AvataxSettings.UseAddressFromUdfUdfFlag}' not found at document level");
                            return fr;
                        }


                    // With no flag configured, the UDF address is always used. With a flag, it is
                    // used only when the flag's trimmed value is non-blank. Example: a flag
                    // holding " " falls through to AddressExtension, while a flag holding "Y"
                    // returns the UDF fields.
                    if (string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag) || json[AvataxSettings.UseAddressFromUdfUdfFlag].ToString().Trim() != "")
                    {
                        // Each configured address UDF name must exist in the document. A missing
                        // one makes the indexer return null, ToString throws, and the call ends as
                        // a failed result.
                        ret.Street = json[AvataxSettings.AddressUdfLine].ToString();
                        ret.City = json[AvataxSettings.AddressUdfCity].ToString();
                        ret.State = json[AvataxSettings.AddressUdfState].ToString();
                        ret.Country = json[AvataxSettings.AddressUdfCountry].ToString();
                        ret.ZipCode = json[AvataxSettings.AddressUdfZip].ToString();
                        fr.SetSucceed(ret);
                        return fr;
                    }
                }

                // AddressExtension and its five ship-to properties are required. If any is absent,
                // the indexer returns null and the call ends in the catch.
                var addressExtension = json["AddressExtension"];
                ret.Street = addressExtension["ShipToStreet"].ToString();
                ret.City = addressExtension["ShipToCity"].ToString();
                ret.State = addressExtension["ShipToState"].ToString();
                ret.Country = addressExtension["ShipToCountry"].ToString();
                ret.ZipCode = addressExtension["ShipToZipCode"].ToString();
                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get Ship To Address for Freight (recursive) ******** 
        public static async Task<FunctionResult> ShipToFromDocumentFreight(int docEntry, int objType, int freightLine)
        {
            // Works like ShipToFromDocument and also handles credit notes, returns and return
            // requests. When the ship-to address has neither a country nor a zip code, it follows
            // the given freight line's base document link and repeats the lookup on that document.
            FunctionResult fr = new FunctionResult();
            SapAddress ret = new SapAddress();
            string query = "";
            try
            {
                // Object type codes map as in ShipToFromBPBaseDocument, apart from down payments,
                // which are not mapped here.
                switch (objType)
                {
                    case (13):
                        query = $"Invoices({docEntry})";
                        break;
                    case (14):
                        query = $"CreditNotes({docEntry})";
                        break;
                    case (15):
                        query = $"DeliveryNotes({docEntry})";
                        break;
                    case (16):
                        query = $"Returns({docEntry})";
                        break;
                    case (234000031):
                        query = $"ReturnRequest({docEntry})";
                        break;
                    case (17):
                        query = $"Orders({docEntry})";
                        break;
                    case (23):
                        query = $"Quotations({docEntry})";
                        break;
                }

                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, query);
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                // The UDF rules match ShipToFromDocument. A UDF address returns at once and never
                // starts the search of base documents.
                if (AvataxSettings.UseAddressFromUdf && !AvataxSettings.UseAddressFromUdfLineLevel)
                {
                    if (!string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag))
                        if (json[AvataxSettings.UseAddressFromUdfUdfFlag] == null)
                        {
                            fr.SetFailed($"ShipTo from UDF. UDF '{AvataxSettings.UseAddressFromUdfUdfFlag}' not found at document level");
                            return fr;
                        }


                    if (string.IsNullOrEmpty(AvataxSettings.UseAddressFromUdfUdfFlag) || json[AvataxSettings.UseAddressFromUdfUdfFlag].ToString().Trim() != "")
                    {
                        ret.Street = json[AvataxSettings.AddressUdfLine].ToString();
                        ret.City = json[AvataxSettings.AddressUdfCity].ToString();
                        ret.State = json[AvataxSettings.AddressUdfState].ToString();
                        ret.Country = json[AvataxSettings.AddressUdfCountry].ToString();
                        ret.ZipCode = json[AvataxSettings.AddressUdfZip].ToString();
                        fr.SetSucceed(ret);
                        return fr;
                    }
                }

                var addressExtension = json["AddressExtension"];
                ret.Street = addressExtension["ShipToStreet"].ToString();
                ret.City = addressExtension["ShipToCity"].ToString();
                ret.State = addressExtension["ShipToState"].ToString();
                ret.Country = addressExtension["ShipToCountry"].ToString();
                ret.ZipCode = addressExtension["ShipToZipCode"].ToString();

                // The search moves up only when both Country and ZipCode are empty. An address
                // with either value filled is treated as usable and returned.
                if (string.IsNullOrEmpty(ret.Country) && string.IsNullOrEmpty(ret.ZipCode)) // go one level up searchign for the address
                {
                    // The freight line is matched by comparing its LineNum with freightLine as
                    // strings. If DocumentAdditionalExpenses is absent, SelectToken returns null
                    // and Where throws, which ends as a failed result.
                    var additionalExpense = json.SelectToken("DocumentAdditionalExpenses").Where(x => x["LineNum"].ToString() == freightLine.ToString()).FirstOrDefault();
                    if(additionalExpense != null)
                    {
                        if (Convert.ToInt32(additionalExpense["BaseDocType"].ToString()) > 0)
                            return await ShipToFromDocumentFreight(Convert.ToInt32(additionalExpense["BaseDocEntry"].ToString()), Convert.ToInt32(additionalExpense["BaseDocType"].ToString()), Convert.ToInt32(additionalExpense["BaseDocLine"].ToString()));

                        // A base type of zero or below ends the chain, and the empty address found
                        // at this level is returned as a success.
                        fr.SetSucceed(ret);
                        return fr;
                    }
                }

                // This is reached when the address has a country or zip code, or when no freight
                // line matched. In both cases the search stops at this document.
                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get BP Ship to Default Address ******** 
        public static async Task<FunctionResult> BpDefaultShipToAddressGet(string cardCode)
        {
            // Finds a partner's default ship-to address through the query service. It cross-joins
            // BusinessPartners with their addresses and keeps the row whose AddressName equals the
            // partner's ShipToDefault and whose type is bo_ShipTo.
            AddressLocationInfo ret = new AddressLocationInfo();
            FunctionResult fr = new FunctionResult();
            try
            {
                // The payload is a JSON body with QueryPath and QueryOption. The line breaks and
                // indentation inside the verbatim string become part of the QueryOption text. The
                // filter joins partner and address on CardCode equal to BPCode.
                string payload;
                // Newer versions get a narrowed $select inside $expand; without a company object
                // the older query is used.
                if (Globals.SBOCompany != null && Globals.SBOCompany.Version > 1000160)
                    payload = $@"{{
                         ""QueryPath"": ""$crossjoin(BusinessPartners, BusinessPartners/BPAddresses)"",
                         ""QueryOption"": ""$expand=BusinessPartners/BPAddresses($select=AddressName,Street,ZipCode,
                                            City,County,State,Country)
                                            &$filter=BusinessPartners/CardCode eq BusinessPartners/BPAddresses/BPCode 
                                            and BusinessPartners/CardCode eq '{EscapeString(cardCode)}' 
                                            and BusinessPartners/BPAddresses/AddressName eq BusinessPartners/ShipToDefault 
                                            and BusinessPartners/BPAddresses/AddressType eq 'bo_ShipTo'""
                          }}";
                else
                    payload = $@"{{
                         ""QueryPath"": ""$crossjoin(BusinessPartners, BusinessPartners/BPAddresses)"",
                         ""QueryOption"": ""$expand=BusinessPartners/BPAddresses
                                            &$filter=BusinessPartners/CardCode eq BusinessPartners/BPAddresses/BPCode 
                                            and BusinessPartners/CardCode eq '{EscapeString(cardCode)}' 
                                            and BusinessPartners/BPAddresses/AddressName eq BusinessPartners/ShipToDefault 
                                            and BusinessPartners/BPAddresses/AddressType eq 'bo_ShipTo'""
                          }}";

                // The query service returns the matched rows under "value", which is read below.
                fr = await Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"QueryService_PostQuery", payload);
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                JArray array = json["value"] as JArray;
                // Only the first row is used. An empty result fails with a message naming the card
                // code.
                if (array.Count > 0)
                {
                    JToken address = array.First();
                    ret.city = address["City"] != null ? address["City"].ToString() : "";
                    ret.region = address["City"] != null ? address["State"].ToString() : "";
                    ret.country = address["City"] != null ? address["Country"].ToString() : "";
                    ret.postalCode = address["City"] != null ? address["ZipCode"].ToString() : "";
                    ret.line1 = address["City"] != null ? address["Street"].ToString() : "";

                    fr.SetSucceed(ret);
                }
                else
                    fr.SetFailed($"Default address not found for Business Partner {cardCode}");

                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }

        }

        // ******** Get BP Address Field ******** 
        public static async Task<FunctionResult> BpAddressGetField(string cardCode, string address, string adressType, string field)
        {
            // Reads one field of a named partner address through the same cross join, filtered by
            // card code, address name and address type, with the expand narrowed by $select to
            // that field. It returns the first match's value as a string.
            FunctionResult fr = new FunctionResult();
            try
            {
                // The card code and address name are escaped. The field and address type are
                // inserted as given; the address types used elsewhere in this class are bo_ShipTo
                // and bo_BillTo.
                string payload = $@"{{
                         ""QueryPath"": ""$crossjoin(BusinessPartners, BusinessPartners/BPAddresses)"",
                         ""QueryOption"": ""$expand=BusinessPartners/BPAddresses($select={field})
                           &$filter=BusinessPartners/CardCode eq BusinessPartners/BPAddresses/BPCode and 
                                    BusinessPartners/CardCode eq '{EscapeString(cardCode)}' and 
                                    BusinessPartners/BPAddresses/AddressName eq '{EscapeString(address)}' and 
                                    BusinessPartners/BPAddresses/AddressType eq '{adressType}'""
                          }}";

                fr = await Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"QueryService_PostQuery", payload);
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                JArray array = json["value"] as JArray;
                // Only the first matching row is read. No match fails with a message naming the
                // address and the card code. A row without the field throws and becomes a failed
                // result.
                if (array.Count > 0)
                    fr.SetSucceed(array.First()[field].ToString());
                else
                    fr.SetFailed($"Address {address} not found for BP Code {cardCode}");

                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get Company address ******** 
        public static async Task<FunctionResult> CompanyAddressGet()
        {
            // Reads the company address through a saved SQL query and maps its first row into an
            // AddressLocationInfo.
            FunctionResult fr = new FunctionResult();
            AddressLocationInfo ret = new AddressLocationInfo();
            try
            {
                // The same name identifies both the saved query on the server and the resource
                // string in Globals.dbResSL that holds its definition.
                string queryName = "ValrabexCompanyAddressGet";
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"SQLQueries('{queryName}')");
                // A failed fetch of the saved query is taken to mean it does not exist, and it is
                // created by posting its definition; a failed creation is returned as is. In
                // effect the first call creates the query and later calls find it.
                if (!fr.succeed)
                {
                    fr = await Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, "SQLQueries", Globals.dbResSL.GetString(queryName));
                    if (!fr.succeed)
                        return fr;
                }

                // Appending /List runs the saved query, and its rows come back under "value".
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"SQLQueries('{queryName}')/List");
                if (!fr.succeed)
                    return fr;

                JObject jobj = JObject.Parse(fr.returnObject.ToString());
                JArray queryRet = jobj["value"] as JArray;
                // With no rows the call still succeeds and returns an AddressLocationInfo whose
                // fields keep their defaults.
                if (queryRet.Count > 0)
                {
                    // These columns are read without null checks and trimmed. A missing column
                    // throws and ends as a failed result.
                    ret.line1 = queryRet[0]["Street"].ToString().Trim();
                    ret.line2 = queryRet[0]["Block"].ToString().Trim();
                    ret.city = queryRet[0]["City"].ToString().Trim();
                    ret.region = queryRet[0]["State"].ToString().Trim();
                    ret.country = queryRet[0]["Country"].ToString().Trim();
                    ret.postalCode = queryRet[0]["ZipCode"].ToString().Trim();
                }
                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get branch address from ID ******** 
        public static async Task<FunctionResult> BranchAddressGetById(int branchId)
        {
            // Reads a branch address through a saved SQL query, following the same
            // fetch-or-create-then-List steps as CompanyAddressGet.
            FunctionResult fr = new FunctionResult();
            AddressLocationInfo ret = new AddressLocationInfo();
            try
            {
                string queryName = "ValrabexBranchAddressGet";
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"SQLQueries('{queryName}')");
                if (!fr.succeed)
                {
                    fr = await Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, "SQLQueries", Globals.dbResSL.GetString(queryName));
                    if (!fr.succeed)
                        return fr;
                }

                // The branch id goes to the query as the branchId parameter. Since it is an int,
                // it needs no escaping.
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"SQLQueries('{queryName}')/List?branchId={branchId}");
                if (!fr.succeed)
                    return fr;

                JObject jobj = JObject.Parse(fr.returnObject.ToString());
                JArray queryRet = jobj["value"] as JArray;
                if (queryRet.Count > 0)
                {
                    // Each column is null-guarded to "" before trimming, so a missing column gives
                    // an empty value here instead of a failure.
                    ret.line1 = queryRet[0]["Street"] == null ? "" : queryRet[0]["Street"].ToString().Trim();  
                    ret.line2 = queryRet[0]["Block"] == null ? "" : queryRet[0]["Block"].ToString().Trim();
                    ret.city = queryRet[0]["City"] == null ? "" : queryRet[0]["City"].ToString().Trim();
                    ret.region = queryRet[0]["State"] == null ? "" : queryRet[0]["State"].ToString().Trim();
                    ret.country = queryRet[0]["Country"] == null ? "" : queryRet[0]["Country"].ToString().Trim();
                    ret.postalCode = queryRet[0]["ZipCode"] == null ? "" : queryRet[0]["ZipCode"].ToString().Trim();
                }
                // If no branch row matches, the call still succeeds and returns default address
                // fields.
                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get document info (base lines and total) ******** 
        public static SapDocumentInfo DocumentInfoGet(JObject docJson)
        {
            // Computes a document total in double arithmetic from loaded document JSON and
            // collects the distinct base documents its lines were copied from. Errors are logged,
            // not returned.
            double docTotal = 0;
            // On an exception, the method returns ret as filled so far. DocumentTotal stays 0
            // because docTotal is copied into it only at the end, and BaseLines may be partial.
            SapDocumentInfo ret = new SapDocumentInfo();
            try
            {
                ret.BaseLines = new List<SapDocumentBaseLine>();
                ret.DocumentTotal = 0;
                // DocumentLines is required. If it is missing, the cast yields null, the foreach
                // throws, and the catch returns the partial result.
                foreach (var line in (JArray)docJson["DocumentLines"])
                {
                    // Only lines that have both BaseEntry and BaseType add a reference. A line
                    // from the same base document as an earlier line adds nothing. Example: lines
                    // based on entry 120 type 15, entry 120 type 15, and entry 88 type 17 give two
                    // BaseLines.
                    if (line["BaseEntry"] != null && line["BaseType"] != null)
                    {
                        SapDocumentBaseLine newLine = new SapDocumentBaseLine()
                        {
                            BaseEntry = Int32.Parse(line["BaseEntry"].ToString()),
                            BaseType = Int32.Parse(line["BaseType"].ToString())
                        };
                        if (ret.BaseLines.Count(x => x.BaseEntry == newLine.BaseEntry && x.BaseType == newLine.BaseType) == 0)
                            ret.BaseLines.Add(newLine);
                    }

                    // Like freight below, a line uses its foreign-currency total when present and
                    // non-zero, so the sum stays in the document currency.
                    if (line["RowTotalFC"] != null && Double.Parse(line["RowTotalFC"].ToString()) != 0)
                        docTotal += Double.Parse(line["RowTotalFC"].ToString());
                    else
                        docTotal += Double.Parse(line["LineTotal"].ToString());

                    // Line-level expenses add their LineTotal with no foreign-currency choice,
                    // then their taxes. Each line expense must have a LineExpenseTaxJurisdictions
                    // array, or the foreach throws.
                    JArray lineAdditionalExpenses = line["DocumentLineAdditionalExpenses"] as JArray;
                    if (lineAdditionalExpenses != null)
                    {
                        foreach (var lineAdditionalExpense in lineAdditionalExpenses)
                        {
                            docTotal += Double.Parse(lineAdditionalExpense["LineTotal"].ToString());

                            // For each jurisdiction, ExternalCalcTaxAmountFC is used when it is
                            // present and above zero; otherwise ExternalCalcTaxAmount is used.
                            // TaxAmount, when present, is added on top. Example: FC 0,
                            // ExternalCalcTaxAmount 5.20 and TaxAmount 0 add 5.20.
                            foreach (var jurisdiction in (JArray)lineAdditionalExpense["LineExpenseTaxJurisdictions"])
                            {
                                if (jurisdiction["ExternalCalcTaxAmountFC"] != null)
                                {
                                    if (Double.Parse(jurisdiction["ExternalCalcTaxAmountFC"].ToString()) > 0)
                                        docTotal += Double.Parse(jurisdiction["ExternalCalcTaxAmountFC"].ToString());
                                    else
                                        docTotal += Double.Parse(jurisdiction["ExternalCalcTaxAmount"].ToString());
                                }
                                else
                                    docTotal += Double.Parse(jurisdiction["ExternalCalcTaxAmount"].ToString());

                                if(jurisdiction["TaxAmount"] != null)
                                    docTotal += Double.Parse(jurisdiction["TaxAmount"].ToString());
                            }
                        }
                    }

                    // Item line jurisdictions follow the same tax rule, and only when the line has
                    // a LineTaxJurisdictions array.
                    if (line["LineTaxJurisdictions"] != null)
                    {
                        JArray taxJurisdictions = line["LineTaxJurisdictions"] as JArray;
                        foreach (var jurisdiction in taxJurisdictions)
                        {
                            if (jurisdiction["ExternalCalcTaxAmountFC"] != null)
                            {
                                if (Double.Parse(jurisdiction["ExternalCalcTaxAmountFC"].ToString()) > 0)
                                    docTotal += Double.Parse(jurisdiction["ExternalCalcTaxAmountFC"].ToString());
                                else
                                    docTotal += Double.Parse(jurisdiction["ExternalCalcTaxAmount"].ToString());
                            }
                            else
                                docTotal += Double.Parse(jurisdiction["ExternalCalcTaxAmount"].ToString());

                            if (jurisdiction["TaxAmount"] != null)
                                docTotal += Double.Parse(jurisdiction["TaxAmount"].ToString());
                        }
                    }
                }


                // DocumentAdditionalExpenses is required. Document freight and its taxes are added
                // after all lines.
                foreach (var additionalExpense in (JArray)docJson["DocumentAdditionalExpenses"])
                {
                    // Document freight uses its foreign-currency total when present and non-zero,
                    // otherwise the local total, as item lines do.
                    if (additionalExpense["LineTotalFC"] != null && Double.Parse(additionalExpense["LineTotalFC"].ToString()) != 0)
                        docTotal += Double.Parse(additionalExpense["LineTotalFC"].ToString());
                    else
                        docTotal += Double.Parse(additionalExpense["LineTotal"].ToString());


                    // Freight jurisdictions follow the same tax rule as line jurisdictions.
                    if (additionalExpense["LineExpenseTaxJurisdictions"] != null)
                    {
                        JArray taxJurisdictions = additionalExpense["LineExpenseTaxJurisdictions"] as JArray;
                        foreach (var jurisdiction in taxJurisdictions)
                        {
                            if (jurisdiction["ExternalCalcTaxAmountFC"] != null)
                            {
                                if (Double.Parse(jurisdiction["ExternalCalcTaxAmountFC"].ToString()) > 0)
                                    docTotal += Double.Parse(jurisdiction["ExternalCalcTaxAmountFC"].ToString());
                                else
                                    docTotal += Double.Parse(jurisdiction["ExternalCalcTaxAmount"].ToString());
                            }
                            else
                                docTotal += Double.Parse(jurisdiction["ExternalCalcTaxAmount"].ToString());

                            if (jurisdiction["TaxAmount"] != null)
                                docTotal += Double.Parse(jurisdiction["TaxAmount"].ToString());
                        }
                    }
                }


                // TotalDiscount is subtracted once at the end. Example: one line with LineTotal
                // 100 and RowTotalFC 0, one jurisdiction with ExternalCalcTaxAmount 8, freight
                // LineTotal 10 with no jurisdictions, and TotalDiscount 5 give 100 + 8 + 10 - 5 =
                // 113.
                docTotal -= Double.Parse(docJson["TotalDiscount"].ToString());

                ret.DocumentTotal = docTotal;

                return ret;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                return ret;
            }
        }

        // ******** Get SAP currencies (with ISO codes) ******** 
        public static async Task<FunctionResult> SapCurrenciesGet()
        {
            // Builds a dictionary from currency code to SapCurrencyModel using a saved SQL query,
            // with a fallback to the Currencies entity.
            FunctionResult fr = new FunctionResult();
            Dictionary<string, SapCurrencyModel> ret = new Dictionary<string, SapCurrencyModel>();
            try
            {
                string queryName = "ValrabexIsoCurrenciesGet";
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"SQLQueries('{queryName}')");
                if (!fr.succeed)
                {
                    fr = await Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, "SQLQueries", Globals.dbResSL.GetString(queryName));
                    if (!fr.succeed)
                        return fr;
                }

                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"SQLQueries('{queryName}')/List");
                // If the saved query exists or was just created but running it fails,
                // SapCurrenciesGetWorkaround is used instead. A failure to create the query
                // returns that failure without trying the fallback.
                if (!fr.succeed)
                    return await SapCurrenciesGetWorkaround();

                JObject jobj = JObject.Parse(fr.returnObject.ToString());
                JArray queryRet = jobj["value"] as JArray;
                // Add throws on a repeated CurrCode, which ends the call as a failed result.
                foreach (var row in queryRet)
                {
                    ret.Add(row["CurrCode"].ToString(), new SapCurrencyModel()
                    {
                        CurrCode = row["CurrCode"].ToString(),
                        ISOCurrCod = row["ISOCurrCod"].ToString()
                    });
                }

                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get SAP currencies (with ISO codes) - WORKAROUND (reads the Currencies entity when the SQL query cannot be run) ******** 
        public static async Task<FunctionResult> SapCurrenciesGetWorkaround()
        {
            // Builds the same dictionary from the Currencies entity, taking Code as the key and
            // DocumentsCode as the ISO code.
            FunctionResult fr = new FunctionResult();
            Dictionary<string, SapCurrencyModel> ret = new Dictionary<string, SapCurrencyModel>();
            try
            {
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"Currencies");
                if (!fr.succeed)
                    return fr;

                JObject jobj = JObject.Parse(fr.returnObject.ToString());
                JArray queryRet = jobj["value"] as JArray;
                foreach (var row in queryRet)
                {
                    SapCurrencyModel newItem = new SapCurrencyModel()
                    {
                        CurrCode = row["Code"].ToString(),
                        ISOCurrCod = row["DocumentsCode"].ToString()
                    };

                    // Only the symbols € and $ are turned into EUR and USD. Any other
                    // DocumentsCode is kept as it is.
                    switch (newItem.ISOCurrCod)
                    {
                        case "€":
                            newItem.ISOCurrCod = "EUR";
                            break;
                        case "$":
                            newItem.ISOCurrCod = "USD";
                            break;
                    }

                    // A repeated Code makes Add throw, and the whole call fails.
                    ret.Add(newItem.CurrCode, newItem);
                }

                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get FatherCard ******** 
        public static async Task<FunctionResult> FatherCardGet(string cardCode, string fatherCardType)
        {
            // Finds the father card of a partner whose FatherType matches the given type, falling
            // back to the card code itself.
            FunctionResult fr = new FunctionResult();
            string ret = "";
            try
            {
                // A null card code is treated as "" before escaping. The father type is inserted
                // into the filter as given.
                string query = $"BusinessPartners?$select=FatherCard&$filter=CardCode eq '{EscapeString(cardCode ?? "")}' and FatherType eq '{fatherCardType}'";
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, query);
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                JArray array = json["value"] as JArray;
                // With no matching partner, or a null or empty FatherCard, the card code itself is
                // returned, so callers always get a usable code.
                if (array.Count > 0)
                    ret = string.IsNullOrEmpty(array.First()["FatherCard"]?.ToString()) ? cardCode : array.First()["FatherCard"].ToString();
                else
                    ret = cardCode;

                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Cache Freights ******** 
        public static async Task<FunctionResult> FreightsCacheLoad()
        {
            // Reloads the shared freight cache from the AdditionalExpenses entity. Later freight
            // lookups read Cache.cachedFreights rather than asking the service.
            FunctionResult fr = new FunctionResult();
            try
            {
                // The cache is cleared before the request. If the request or mapping fails, the
                // cache is left empty or partly filled, and earlier content is not kept.
                Cache.cachedFreights = new List<AdditionalExpenseModel>();
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, "AdditionalExpenses");
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                JArray array = json["value"] as JArray;
                foreach (var item in array)
                {
                    // ExpensCode, Name and U_VALRABEX_TAXCODE are required, and a missing one
                    // fails the load part way through. The five distribution rules default to "".
                    Cache.cachedFreights.Add(new AdditionalExpenseModel()
                    {
                        ExpnsCode = item["ExpensCode"].ToString(),
                        ExpnsName = item["Name"].ToString(),
                        TaxCode = item["U_VALRABEX_TAXCODE"].ToString(),
                        OcrCode = item["DistributionRule"] == null ? "" : item["DistributionRule"].ToString(),
                        OcrCode2 = item["DistributionRule2"] == null ? "" : item["DistributionRule2"].ToString(),
                        OcrCode3 = item["DistributionRule3"] == null ? "" : item["DistributionRule3"].ToString(),
                        OcrCode4 = item["DistributionRule4"] == null ? "" : item["DistributionRule4"].ToString(),
                        OcrCode5 = item["DistributionRule5"] == null ? "" : item["DistributionRule5"].ToString()
                    });
                }

                // Success carries no value, because the data lives in the cache.
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Escape quote strings ******** 
        public static string EscapeString(string str)
        {
            // Quotes are doubled for OData string literals, and # is percent-encoded so it stays
            // in the path instead of starting a URL fragment. Example: A'B#1 becomes A''B%231. A
            // null input throws, so callers that may pass null use ?? "" first.
            str = str.Replace("'", "''");
            str = str.Replace("#", "%23");
            return str;
        }

        // ******** Get Item Tax Info ******** 
        public static async Task<FunctionResult> ItemGetTaxInfo(string itemCode)
        {
            // Reads an item's own tax code, its item group's tax code and its VAT flag into an
            // ItemModel.
            FunctionResult fr = new FunctionResult();
            ItemModel ret = new ItemModel();
            string query = "";
            try
            {
                // When a company object exists and its Version is above 1000160, the request
                // selects only the item code, the VAT flag and the two tax-code fields. Otherwise
                // the whole item and group are returned.
                if (Globals.SBOCompany != null && Globals.SBOCompany.Version > 1000160)
                    query = $"Items('{EscapeString(itemCode)}')?$expand=ItemGroups&$select=ItemCode,VatLiable,U_VALRABEX_TAXCODE,ItemGroups/U_VALRABEX_TAXCODE";
                else
                    query = $"Items('{EscapeString(itemCode)}')?$expand=ItemGroups";

                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, query);
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                // The group tax code is read only when ItemGroups is present and not empty.
                // Otherwise ItemGroupTaxCode keeps the model's default.
                if (json["ItemGroups"] != null)
                    if (json["ItemGroups"].ToString() != "")
                        ret.ItemGroupTaxCode = json["ItemGroups"]["U_VALRABEX_TAXCODE"] == null ? "" : json["ItemGroups"]["U_VALRABEX_TAXCODE"].ToString();
                ret.TaxCode = json["U_VALRABEX_TAXCODE"] == null ? "" : json["U_VALRABEX_TAXCODE"].ToString();
                // VatLiable is true only for the exact value "tYES", and VatLiable is required.
                ret.VatLiable = json["VatLiable"].ToString() == "tYES";

                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                // The query is logged before the exception, so the failing item key appears in the
                // log.
                Globals.LogError(query);
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get the column to send as ItemCode in the avatax request ******** 
        public static async Task<FunctionResult> ItemCodeToSendGet(string itemCode)
        {
            // When ItemCodeField is "ItemCode", the given code is returned with no request. Any
            // other setting names an item field, which is fetched through ItemGetField; its
            // failure, such as a missing field, is returned as is.
            FunctionResult fr = new FunctionResult();
            try
            {
                switch (AvataxSettings.ItemCodeField)
                {
                    case "ItemCode":
                        fr.SetSucceed(itemCode);
                        break;
                    default:
                        fr = await ItemGetField(AvataxSettings.ItemCodeField, itemCode);
                        break;
                }

                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get Item field ******** 
        public static async Task<FunctionResult> ItemGetField(string field, string itemCode)
        {
            // Reads a single item property by $select and returns it as a string, failing with the
            // field name when the property is absent. It mirrors BpGetField.
            FunctionResult fr = new FunctionResult();
            try
            {
                string query = $"Items('{EscapeString(itemCode)}')?$select={field}";
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, query);
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                if (json[field] == null)
                    fr.SetFailed($"Field {field} not found on Item", field);
                else
                    fr.SetSucceed(json[field].ToString());

                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Payment terms ******** 
        public static async Task<FunctionResult> PaymentTermsGet(int groupNum)
        {
            // Reads a payment terms group's extra days, extra months and start rule into a
            // PaymentTermsModel.
            FunctionResult fr = new FunctionResult();
            PaymentTermsModel ret = new PaymentTermsModel();
            try
            {
                string query = $"PaymentTermsTypes({groupNum})?$select=NumberOfAdditionalMonths,NumberOfAdditionalDays,StartFrom";
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, query);
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                // The day and month counts must be present and parse as integers, or the call
                // fails.
                ret.ExtraDays = Int32.Parse(json["NumberOfAdditionalDays"].ToString());
                ret.ExtraMonths = Int32.Parse(json["NumberOfAdditionalMonths"].ToString());
                // Four StartFrom values are mapped. Any other value leaves StartFrom at the
                // model's default.
                switch (json["StartFrom"].ToString())
                {
                    case "pdt_None":
                        ret.StartFrom = PaymentTermsModel.StartFromEnum.SameDate;
                        break;
                    case "pdt_MonthStart":
                        ret.StartFrom = PaymentTermsModel.StartFromEnum.MonthBeginning;
                        break;
                    case "pdt_HalfMonth":
                        ret.StartFrom = PaymentTermsModel.StartFromEnum.MidMonth;
                        break;
                    case "pdt_MonthEnd":
                        ret.StartFrom = PaymentTermsModel.StartFromEnum.MonthEnd;
                        break;
                }

                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                fr.SetFailed(ex);
                Globals.LogError(ex);
                return fr;
            }
        }

        // ******** Get shipVia LBSi table parameters ******** 
        public static async Task<FunctionResult> ShipViaLbsiParamsGet()
        {
            // Reads the first record of the LBSIS_PARAMS user table into freight and handling
            // flags and the freight source setting.
            FunctionResult fr = new FunctionResult();
            ShipViaLbsiParamsModel ret = new ShipViaLbsiParamsModel();
            try
            {
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, "LBSIS_PARAMS");
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                JArray array = json["value"] as JArray;
                // An empty table fails with a message naming the table.
                if(array.Count < 1)
                    fr.SetFailed("ShipVia LBSi parameters record not found: table '@LBSIS_PARAMS'");
                else
                {
                    var item = array.FirstOrDefault();
                    // Each flag is true only for "Y", after trimming and upper-casing. The three
                    // columns are required.
                    ret.AddFreight = item["U_Add_Freight"].ToString().Trim().ToUpper() == "Y";
                    ret.AddHandlingCharges = item["U_Add_HandChg"].ToString().Trim().ToUpper() == "Y";
                    ret.GetFreightOn = item["U_GFB"].ToString().Trim();
                    fr.SetSucceed(ret);
                }
                return fr;
            }
            catch (Exception ex)
            {
                // The method name is logged with the exception to show where it came from.
                Globals.LogError("ShipViaLbsiParamsGet", ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get Warehouse address ******** 
        public static async Task<FunctionResult> WhseAddressLocationGet(string whseCode)
        {
            // Reads a warehouse address and its optional coordinates into an AddressLocationInfo.
            FunctionResult fr = new FunctionResult();
            AddressLocationInfo ret = new AddressLocationInfo();
            try
            {
                // A null warehouse code is treated as "". $select asks for the address fields and
                // the two coordinate user fields.
                string query = $"Warehouses('{EscapeString(whseCode ?? "")}')?$select=Street, Block, City, State, Country, ZipCode, U_VALRABEX_LAT, U_VALRABEX_LON";
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, query);
                if (!fr.succeed)
                    return fr;

                JObject json = JObject.Parse(fr.returnObject.ToString());
                ret.line1 = json["Street"] == null ? "" : json["Street"].ToString();
                ret.line2 = json["Block"] == null ? "" : json["Block"].ToString();
                ret.city = json["City"] == null ? "" : json["City"].ToString();
                ret.region = json["State"] == null ? "" : json["State"].ToString();
                ret.country = json["Country"] == null ? "" : json["Country"].ToString();
                ret.postalCode = json["ZipCode"] == null ? "" : json["ZipCode"].ToString();

                // The coordinate rule matches the partner addresses, using line1 and postalCode:
                // coordinates are read always when the setting is on, otherwise only when both are
                // empty.
                if (AvataxSettings.SendGeoCoordinatesInAllTrx || (string.IsNullOrEmpty(ret.line1) && string.IsNullOrEmpty(ret.postalCode)))
                {
                    if (json["U_VALRABEX_LAT"] != null && double.TryParse(json["U_VALRABEX_LAT"].ToString().Trim(), out double lat) && json["U_VALRABEX_LAT"] != null && double.TryParse(json["U_VALRABEX_LON"].ToString().Trim(), out double lng))
                    {
                        // A zero latitude or longitude leaves both coordinates unset.
                        if (lat != 0 && lng != 0)
                        {
                            ret.latitude = Convert.ToDecimal(lat);
                            ret.longitude = Convert.ToDecimal(lng);
                        }
                    }
                }

                fr.SetSucceed(ret);
                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // ******** Get next Code for VALRABEX_ATXLOG table ******** 
        public static async Task<FunctionResult> ValrabexAtxLogGetNextCode()
        {
            // Computes the next Code for the log table as one more than the Code the saved query
            // returns, starting from "1".
            FunctionResult fr = new FunctionResult();
            string ret = "1";
            try
            {
                // This uses the same fetch-or-create-then-List steps with a saved SQL query as
                // CompanyAddressGet.
                string queryName = "ValrabexAtxLogGetNextCode";
                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"SQLQueries('{queryName}')");
                if (!fr.succeed)
                {
                    fr = await Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, "SQLQueries", Globals.dbResSL.GetString(queryName));
                    if (!fr.succeed)
                        return fr;
                }

                fr = await Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, $"SQLQueries('{queryName}')/List");
                if (!fr.succeed)
                    return fr;

                JObject jobj = JObject.Parse(fr.returnObject.ToString());
                JArray queryRet = jobj["value"] as JArray;
                // The first row's Code plus one becomes the result; for example "41" becomes "42".
                // Which row comes first is set by the saved query's definition. With no rows the
                // result stays "1". A non-numeric Code throws and ends as a failed result.
                if (queryRet.Count > 0)
                    ret = Convert.ToString( Convert.ToInt32(queryRet[0]["Code"].ToString())+1 ).Trim();

                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
    }
}
