/*
 * Turns a saved draft into a real document in two ways: DraftPostAsDocumentSL goes through the
 * Service Layer REST API with JSON, and DraftPostAsDocument goes through the DI API with an XML
 * export. Both read the draft by its entry number, strip or rewrite fields the new document must
 * not carry, create the document, and delete the draft only after creation succeeded. Both report
 * through a FunctionResult whose success value is the new document's key. Both catch every
 * exception, log it, and return it as a failed result instead of throwing. The REST path shares
 * Globals.serviceLayerSession with other callers and replaces it with each new connection.
 */
using Valrabex.Common;
using Valrabex.ServiceLayer;
using Valrabex.ServiceLayer.Models;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;

namespace Valrabex.AvataxLogic.Biz
{
    public static class Drafts
    {
        /// <summary>
        /// Steps run in a fixed order: connect, read Drafts(draftEntry) as JSON, clean the JSON,
        /// POST it to the endpoint named by the draft's own DocObjectCode, then DELETE the draft. A
        /// failed connect, read or POST returns at once, so the draft stays in place unless the
        /// POST succeeded.
        /// </summary>
        public static async Task<FunctionResult> DraftPostAsDocumentSL(int draftEntry)
        {
            FunctionResult r = new FunctionResult();
            JArray dpmsToDraw;
            try
            {
                LoginReq loginReq = new LoginReq()
                {
                    CompanyDB = Globals.SAPCompanyDB,
                    Password = AvataxSettings.ServiceLayerSett.Password,
                    UserName = AvataxSettings.ServiceLayerSett.UserName
                };

                // GetConnection receives the stored session, and its returnObject becomes the
                // session for the Get, Post and Delete calls below, so it must be stored before
                // them.
                r = await Valrabex.ServiceLayer.Methods.GetConnection(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, loginReq);
                if (!r.succeed)
                    return r;

                Globals.serviceLayerSession = r.returnObject as SessionData;
                r = await Valrabex.ServiceLayer.Methods.Get(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, String.Format("Drafts({0})", draftEntry));
                if (!r.succeed) return r;
                var docJson = JObject.Parse(r.returnObject.ToString());

                Error.DebugLog(String.Format("Getting draft to post as document"));
                Error.DebugLog($"{docJson}");
                List<string> listToRemove = new List<string> { "DocEntry", "DocNum", "DocFreightEBooksDetails", "COGSAccountCode" };
                // DocEntry, DocNum and the other listed names are removed at every depth, lines
                // included, so the POST does not carry the draft's own keys; properties under
                // DownPaymentsToDraw keep them because there DocEntry identifies the down payment
                // to draw.
                docJson.Descendants().OfType<JProperty>()
                    .Where(attr => listToRemove.Contains(attr.Name) && !attr.Path.Contains("DownPaymentsToDraw")).ToList()
                    .ForEach(attr => attr.Remove());

                // DownPaymentsToDraw
                dpmsToDraw = docJson["DownPaymentsToDraw"] as JArray;
                List<string> keepProperties = new List<string> { "DocEntry", "AmountToDraw" };

                foreach (var item in dpmsToDraw)
                {
                    // Names are copied into a list first because removing properties while
                    // enumerating Children would change the collection being iterated.
                    List<string> itemProperties = new List<string> { };
                    foreach (JProperty prop in item.Children<JProperty>())
                        itemProperties.Add(prop.Name);

                    // The names come from this entry only, so each item[p] is present.
                    foreach (string p in itemProperties)
                        if (!keepProperties.Contains(p))
                            item[p].Parent.Remove();
                }

                string targetEndpoint = docJson["DocObjectCode"].ToString();
                // Drops the first character of DocObjectCode, so a value such as "oOrders" becomes
                // "Orders", the entity set the POST is sent to.
                targetEndpoint = targetEndpoint.Substring(1, targetEndpoint.Length - 1);

                Error.DebugLog($"Document to be posted to {targetEndpoint}");
                Error.DebugLog($"{docJson}");
                r = await Valrabex.ServiceLayer.Methods.Post(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, string.Format("{0}", targetEndpoint), docJson.ToString());

                if (!r.succeed)
                {
                    r.SetFailed(String.Format("Error posting Draft entry {0}. {1}", draftEntry, r.error));
                    Error.DebugLog(String.Format("Error on Service Layer POST. {0}", targetEndpoint));
                    Error.DebugLog($"{docJson}");
                    return r;
                }
                else
                {

                    // The POST response is the created document; its DocEntry becomes the success
                    // value, while DocNum is only logged.
                    var retJson = JObject.Parse(r.returnObject.ToString());
                    var newDocEntryNum = int.Parse(retJson["DocEntry"].ToString());
                    var newDocNum = int.Parse(retJson["DocNum"].ToString());


                    r.SetSucceed(newDocEntryNum);
                    Error.DebugLog(String.Format("Posting Draft to Document Succeed. Endpoint {0}. DocEntry {1}. DocNum {2}", targetEndpoint, newDocEntryNum, newDocNum));
                    Error.DebugLog($"{retJson}");

                    // The Delete result is not assigned, so r keeps the new DocEntry set at
                    // SetSucceed.
                    await Valrabex.ServiceLayer.Methods.Delete(AvataxSettings.ServiceLayerSett, Globals.serviceLayerSession, String.Format("Drafts({0})", draftEntry));
                    if (!r.succeed)
                        return r;
                }

                return r;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                r.SetFailed(ex);
                return r;
            }
        }

        /// <summary>
        /// DI API variant: the draft is exported to draft.xml beside the executing assembly, edited
        /// in place, reloaded into targetDocument, and then converted with SaveDraftToDocument; on
        /// success the new object key is returned and the draft removed.
        /// </summary>
        public static FunctionResult DraftPostAsDocument(int draftEntry)
        {
            FunctionResult r = new FunctionResult();
            SAPbobsCOM.Documents draft = null;

            SAPbobsCOM.Documents targetDocument;
            // Timestamp text used as a prefix for the DeepLog copy file names, so separate runs
            // write separate files.
            string fileUid = DateTime.Now.ToString("yyMmddHhmmssfff");
            try
            {
                // Set before SaveXML so the draft is exported in the import/export mode that
                // GetBusinessObjectFromXML reads back.
                Globals.SBOCompany.XmlExportType = SAPbobsCOM.BoXmlExportTypes.xet_ExportImportMode;

                draft = Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oDrafts) as SAPbobsCOM.Documents;

                if (!draft.GetByKey(draftEntry))
                {
                    r.SetFailed(Globals.SBOCompany.GetLastErrorCode().ToString() + " - " + Globals.SBOCompany.GetLastErrorDescription());
                    return r;
                }

                var draftFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\draft.xml";
                //[1] Exort Draft as XML to draft file to be converted to document
                string filePath = draftFileName;
                draft.SaveXML(ref filePath);

                // Only when the DeepLog app setting equals "true" in any letter case is an extra
                // timestamped copy of the unedited export written.
                if (ConfigurationManager.AppSettings["DeepLog"].ToString().ToLower() == "true")
                {
                    string backupFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + fileUid + "draft.xml";
                    filePath = backupFileName;
                    draft.SaveXML(ref filePath);
                }

                //[2] Load Draft XML file to a Xml document object
                XmlDocument srcXml = new XmlDocument();
                // No external resources are resolved while the exported file is loaded.
                srcXml.XmlResolver = null;
                srcXml.Load(draftFileName);
                string sapDocObjCode = XmlUtils.GetNodeValue(srcXml, "DocObjectCode");
                // Copies the DocObjectCode value into the Object node, so the edited XML names the
                // document type stored in the draft rather than the draft object.
                XmlUtils.SetNodeValue(srcXml, "Object", sapDocObjCode);
                XmlUtils.RemoveNode(srcXml, "ReqType");
                XmlUtils.RemoveNode(srcXml, "Revision");
                XmlUtils.RemoveNode(srcXml, "IssuingReason");
                XmlUtils.RemoveNode(srcXml, "EDocType");
                XmlUtils.RemoveNode(srcXml, "EnableReturnCost");
                XmlUtils.RemoveNode(srcXml, "ReturnCost");
                XmlUtils.RemoveNode(srcXml, "LineVendor");
                XmlUtils.RemoveNode(srcXml, "FCEAsPaymentMeans");
                XmlUtils.RemoveNode(srcXml, "ReturnAction");
                XmlUtils.RemoveNode(srcXml, "ReturnReason");

                // Overwrites draft.xml, so the file read next holds the edited XML, not the raw
                // export.
                srcXml.Save(draftFileName);

                targetDocument = Globals.SBOCompany.GetBusinessObjectFromXML(draftFileName, 0) as SAPbobsCOM.Documents;

                if (ConfigurationManager.AppSettings["DeepLog"].ToString().ToLower() == "true")
                {
                    string finalFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + fileUid + "targetDoc.xml";
                    filePath = finalFileName;
                    draft.SaveXML(ref filePath);
                }

                // SaveDraftToDocument returns 0 on success, and GetNewObjectKey then gives the
                // created document's key; any other value is reported with the company's last
                // error code and text.
                var drftRetval = ((SAPbobsCOM.Documents)draft).SaveDraftToDocument();
                if (drftRetval == 0)
                {
                    r.SetSucceed(Globals.SBOCompany.GetNewObjectKey());
                    draft.Remove();
                }
                else
                    r.SetFailed(Globals.SBOCompany.GetLastErrorCode().ToString() + " - " + Globals.SBOCompany.GetLastErrorDescription());

                return r;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex);
                r.SetFailed(ex);
                return r;
            }
            finally
            {
                // Runs on every path, including the early return when the draft is not found, so
                // the draft COM object is released each time.
                Globals.ReleaseObject(draft);
            }
        }
    }
}
