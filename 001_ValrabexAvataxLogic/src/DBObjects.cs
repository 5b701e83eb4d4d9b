/*
 * Registers a small tree of SAP Business One user-permission nodes under one root, creating each
 * node only when no node with that key exists, so calling it again adds nothing new. For each node
 * it gets a fresh UserPermissionTree object from the DI API company and looks it up by key. On a
 * miss it fills in ID, name, options and parent, then calls Add. A nonzero return code is logged
 * with the company's last error code and description rather than thrown. The root "Avatax" is
 * handled first because the five child nodes name it as their ParentID.
 */
using System;

namespace Valrabex.AvataxLogic
{
    public static class DBObjects
    {
        public static void UserPermissionsCreate()
        {
            // Initialized before the try so the finally block can reference it even when the first
            // GetBusinessObject call throws.
            SAPbobsCOM.UserPermissionTree m_permtree = default;
            try
            {
                m_permtree = (SAPbobsCOM.UserPermissionTree)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oUserPermissionTree);
                // A false result is treated as "not yet present" and leads to creating the node;
                // an existing node is left unchanged.
                if (!m_permtree.GetByKey("Avatax"))
                {
                    m_permtree.PermissionID = "Avatax";
                    m_permtree.Name = "Avatax";
                    // Lets an administrator assign this permission as Full, Read Only or No
                    // Authorization.
                    m_permtree.Options = SAPbobsCOM.BoUPTOptions.bou_FullReadNone;
                    m_permtree.IsItem = SAPbobsCOM.BoYesNoEnum.tNO;
                    m_permtree.ParentID = "";
                    var lRetCode = m_permtree.Add();
                    if (lRetCode != 0)
                    {
                        string msg = "Avatax. Error creating user permissions. " + Globals.SBOCompany.GetLastErrorCode() + " - " + Globals.SBOCompany.GetLastErrorDescription();
                        Globals.LogError(msg);
                    }
                }

                // A new object is requested for each node so field values and lookup state from
                // the previous node do not carry over into this Add.
                m_permtree = (SAPbobsCOM.UserPermissionTree)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oUserPermissionTree);
                if (!m_permtree.GetByKey("AvataxSettings"))
                {
                    m_permtree.PermissionID = "AvataxSettings";
                    m_permtree.Name = "Avatax Settings";
                    m_permtree.Options = SAPbobsCOM.BoUPTOptions.bou_FullReadNone;
                    m_permtree.IsItem = SAPbobsCOM.BoYesNoEnum.tNO;
                    // Depends on the "Avatax" root handled above; each child node uses the same
                    // parent.
                    m_permtree.ParentID = "Avatax";
                    var lRetCode = m_permtree.Add();
                    if (lRetCode != 0)
                    {
                        string msg = "Avatax. Error creating user permissions. " + Globals.SBOCompany.GetLastErrorCode() + " - " + Globals.SBOCompany.GetLastErrorDescription();
                        Globals.LogError(msg);
                    }
                }

                m_permtree = (SAPbobsCOM.UserPermissionTree)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oUserPermissionTree);
                if (!m_permtree.GetByKey("AvataxCertCapture"))
                {
                    m_permtree.PermissionID = "AvataxCertCapture";
                    m_permtree.Name = "CertCapture";
                    m_permtree.Options = SAPbobsCOM.BoUPTOptions.bou_FullReadNone;
                    m_permtree.IsItem = SAPbobsCOM.BoYesNoEnum.tNO;
                    m_permtree.ParentID = "Avatax";
                    var lRetCode = m_permtree.Add();
                    if (lRetCode != 0)
                    {
                        string msg = "Avatax. Error creating user permissions. " + Globals.SBOCompany.GetLastErrorCode() + " - " + Globals.SBOCompany.GetLastErrorDescription();
                        Globals.LogError(msg);
                    }
                }

                m_permtree = (SAPbobsCOM.UserPermissionTree)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oUserPermissionTree);
                if (!m_permtree.GetByKey("AvataxBulkAddress"))
                {
                    m_permtree.PermissionID = "AvataxBulkAddress";
                    m_permtree.Name = "BP Bulk Address Validator";
                    m_permtree.Options = SAPbobsCOM.BoUPTOptions.bou_FullReadNone;
                    m_permtree.IsItem = SAPbobsCOM.BoYesNoEnum.tNO;
                    m_permtree.ParentID = "Avatax";
                    // This is the only node that binds a form type through UserPermissionForms,
                    // tying the permission to that form.
                    m_permtree.UserPermissionForms.FormType = "VALRABEX_RENT_DOCS";
                    var lRetCode = m_permtree.Add();
                    if (lRetCode != 0)
                    {
                        string msg = "RentOne. Error creating user permissions. " + Globals.SBOCompany.GetLastErrorCode() + " - " + Globals.SBOCompany.GetLastErrorDescription();
                        Globals.LogError(msg);
                    }
                }

                m_permtree = (SAPbobsCOM.UserPermissionTree)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oUserPermissionTree);
                if (!m_permtree.GetByKey("AvataxDGW"))
                {
                    m_permtree.PermissionID = "AvataxDGW";
                    m_permtree.Name = "Document Generation Wizard";
                    m_permtree.Options = SAPbobsCOM.BoUPTOptions.bou_FullReadNone;
                    m_permtree.IsItem = SAPbobsCOM.BoYesNoEnum.tNO;
                    m_permtree.ParentID = "Avatax";
                    var lRetCode = m_permtree.Add();
                    if (lRetCode != 0)
                    {
                        string msg = "Avatax. Error creating user permissions. " + Globals.SBOCompany.GetLastErrorCode() + " - " + Globals.SBOCompany.GetLastErrorDescription();
                        Globals.LogError(msg);
                    }
                }

                m_permtree = (SAPbobsCOM.UserPermissionTree)Globals.SBOCompany.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oUserPermissionTree);
                if (!m_permtree.GetByKey("AvataxReconcile"))
                {
                    m_permtree.PermissionID = "AvataxReconcile";
                    m_permtree.Name = "Reconcile documents";
                    m_permtree.Options = SAPbobsCOM.BoUPTOptions.bou_FullReadNone;
                    m_permtree.IsItem = SAPbobsCOM.BoYesNoEnum.tNO;
                    m_permtree.ParentID = "Avatax";
                    var lRetCode = m_permtree.Add();
                    if (lRetCode != 0)
                    {
                        string msg = "Avatax. Error creating user permissions. " + Globals.SBOCompany.GetLastErrorCode() + " - " + Globals.SBOCompany.GetLastErrorDescription();
                        Globals.LogError(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception at any step skips every later node, while nodes already added stay
                // in place.
                Globals.LogError("UserPermissionsCreate", ex, true);
            }
            finally
            {
                // Releases whichever permission-tree object the variable holds at this point.
                Globals.ReleaseObject(m_permtree);
            }
        }
    }
}
