using Valrabex.EventsClient;
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Reflection;
using Valrabex.AvataxLogic.Models;

namespace Valrabex.AvataxLogic.Biz
{
    internal class Events
    {       //truyền các báo cáo sự kiện của plugin

        /// <summary>
        /// get new basic event data
        /// </summary>
        /// <param name="evType">event type</param>
        /// <returns>event object</returns>
        internal static EventModel GetEvent(EventType evType)
        {
            EventModel _event = new EventModel();   //tạo mô hình sự kiện để gửi đi
            _event.AppName = "Avatax Addon";  //tên ứng dụng
            // This is local machine time, not UTC.
            _event.Date = DateTime.Now; //ngày 
            _event.Event = evType;  //sự kiện
            _event.AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();//phiên bản ứng dụng
            _event.AvataxCompany = AvataxSettings.CompanyCode;  //tên công ty trên avatax
            _event.AvataxEnvironment = AvataxSettings.AvataxEnvironment.ToString(); //môi trường avatax
            // The account field holds the account number in ByAccount mode and the user name in
            // every other mode.
            if (AvataxSettings.AvataxSecurityMode == AvataxSettings.AvataxSecurityModeType.ByAccount) _event.AvataxAccount = AvataxSettings.AccountNumber; else _event.AvataxAccount = AvataxSettings.AccountUserName;   //tài khoản avatax
            _event.AvataxTaxMode = AvataxSettings.AvataxMode.ToString();   //chế độ avatax
            _event.SapUserName = Globals.SBOCompany.UserName;   //tên người dùng sap
            _event.SapDatabase = Globals.SBOCompany.DbServerType.ToString(); //sap database
            _event.SapCompanyName = Globals.SBOCompany.CompanyName; //tên công ty sap
            _event.SapLocalization = Globals.SBOApplication.Company.Localization;   //vùng sap
            _event.SapVersion = Globals.SBOCompany.Version.ToString(); //phiên bản sap
            _event.MachineName = Environment.MachineName;   //tên máy tính

            // Settings are attached only to error and start-up events; tax calculation events
            // carry the transaction data instead.
            if (evType == EventType.Error || evType == EventType.AppInit)
            {   //nếu lỗi hoặc khởi tạo plugin
                JObject jObject = new JObject();   //tạo đối tượng json
                // Only public static properties of AvataxSettings are read, and properties whose
                // value is null are left out of the JSON.
                PropertyInfo[] propertyInfos = typeof(AvataxSettings).GetProperties(BindingFlags.Public | BindingFlags.Static);   //lấy các thuộc tính 
                foreach (var prop in propertyInfos)
                {   //duyệt qua các thuộc tính
                    // The check ignores case and matches any property whose name contains
                    // "password", so only those properties are left out of the report.
                    if (prop.Name.ToLower().Contains("password")) continue;
                    var propValue = prop.GetValue(null);    //lấy giá trị thuộc tính
                    if (propValue != null) jObject.Add(new JProperty(prop.Name, JToken.FromObject(propValue)));   //nếu giá trị thuộc tính không null thì thêm vào json
                }
                _event.Settings = jObject.ToString();  //gán chuỗi json cho thông số
            }

            return _event;  //trả về sự kiện
        }

        /// <summary>
        /// báo sự kiện khởi tạo plugin
        /// </summary>
        internal static void PostInitEvent()
        {
            // Start-up reporting is wrapped so that a reporting failure is only written to the
            // debugger and never stops the add-on from starting. The other Post methods have no
            // such guard, so their exceptions reach the caller.
            try
            {
                if (Globals.EventsReport)
                {   //nếu bật report sự kiện
                    EventModel _event = GetEvent(EventType.AppInit);    //lấy mô hình sự kiện thông qua phương thức get event đã tạo với loại sự kiện là khởi tạo plugin
                    Event.PostEvent(_event);    //gửi sự kiện
                }
            }
            catch(Exception e)
            {   //nếu xảy ra lỗi
                Debug.Write(e.Message);   //hiển thị lỗi ra trình gỡ lỗi
            }
        }

        /// <summary>
        /// gửi sự kiện lỗi 
        /// </summary>
        /// <param name="data"></param>
        /// <param name="ex"></param>
        internal static void PostErrorEvent(object data, Exception ex)
        {
            if (Globals.EventsReport)
            {   //nếu bật report sự kiện
                EventModel _event = GetEvent(EventType.Error);  //lấy mô hình sự kiện thông qua phương thức get event đã tạo với loại sự kiện là lỗi
                // A null argument serializes to the JSON text "null".
                _event.Data = JsonConvert.SerializeObject(data);    //gán chuỗi json của tham số
                _event.Error = JsonConvert.SerializeObject(ex); //gán chuỗi json của lỗi
                Event.PostEvent(_event);    //gửi sự kiện
            }
        }
        /// <summary>
        /// gửi sự kiện tại thời điểm tính thuế
        /// </summary>
        /// <param name="trx"></param>
        internal static void PostTaxCalculation(TaxCalculationModel trx)
        {
            if (Globals.EventsReport)
            {   //nếu bật report sự kiện
                EventModel _event = GetEvent(EventType.TaxCalculation);  //lấy mô hình sự kiện thông qua phương thức get event đã tạo với loại sự kiện là tính toán thuế
                // Serializing and then parsing into a JObject lets Formatting.None produce compact
                // single-line JSON.
                _event.Data = JObject.Parse(JsonConvert.SerializeObject(trx)).ToString(Formatting.None);
                // This replaces the configured company code with the transaction's own, so the
                // event names the company that was actually taxed.
                _event.AvataxCompany = trx.Request.companyCode; //lấy mã công ty từ yêu cầu của trx
                Event.PostEvent(_event);    //gửi sự kiện
            }
        }
    }
}
