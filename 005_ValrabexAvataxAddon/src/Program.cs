using SAPbouiCOM;
using System;
using System.Threading;
using Valrabex.AvataxLogic;

namespace Valrabex.AvataxAddon
{
    /// <summary>
    /// The add-on's start. The ERP starts it with the connection string as the first argument; it
    /// connects to the ERP client, sets the logic going and stays alive until the ERP's app event
    /// (shutdown, company or language change) ends the process.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "");
            new ManualResetEvent(false).WaitOne();
        }

        public static Application Start(string connectionString)
        {
            log4net.Config.XmlConfigurator.Configure();

            var sboGuiApi = new SboGuiApi();
            sboGuiApi.Connect(connectionString);
            Application application = sboGuiApi.GetApplication(-1);

            Globals.SBOApplication = application;
            Globals.Init((SAPbobsCOM.Company)application.Company.GetDICompany());
            AvataxSettings.Load();
            Cache.CachedWarehousesClear();
            DBObjects.UserPermissionsCreate();

            application.Menus.Item("43525").SubMenus.Add("VALRABEX_ATX_SLSETT", "Avatax Service Layer Settings", BoMenuType.mt_STRING, -1);

            application.AppEvent += SBOApplicationEventHandler.AppEvent;
            application.MenuEvent += SBOApplicationEventHandler.MenuEvent;
            application.ItemEvent += SBOApplicationEventHandler.ItemEvent;
            application.RightClickEvent += SBOApplicationEventHandler.RightClickEvent;
            application.FormDataEvent += SBOApplicationEventHandler.FormDataEvent;

            AvataxLogic.Biz.Events.PostInitEvent();
            return application;
        }
    }
}
