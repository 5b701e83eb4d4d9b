// Stand-in for the ERP's UI API (SAPbouiCOM): event argument types and event delegates.
namespace SAPbouiCOM
{
    public delegate void ItemEventHandler(string FormUID, ref ItemEvent pVal, out bool BubbleEvent);
    public delegate void MenuEventHandler(ref MenuEvent pVal, out bool BubbleEvent);
    public delegate void FormDataEventHandler(ref BusinessObjectInfo BusinessObjectInfo, out bool BubbleEvent);
    public delegate void RightClickEventHandler(ref ContextMenuInfo eventInfo, out bool BubbleEvent);
    public delegate void AppEventHandler(BoAppEventTypes EventType);

    /// <summary>What a choose-from-list event carries besides the item event fields.</summary>
    public interface IChooseFromListEvent
    {
        string ChooseFromListUID { get; }
        DataTable SelectedObjects { get; }
    }

    /// <summary>An item event; also the choose-from-list event (cast to IChooseFromListEvent).</summary>
    public class ItemEvent : IChooseFromListEvent
    {
        public string FormUID { get; set; } = "";
        public string FormTypeEx { get; set; } = "";
        public int FormType { get; set; }
        public int FormTypeCount { get; set; }
        public BoEventTypes EventType { get; set; }
        public bool BeforeAction { get; set; }
        public bool ActionSuccess { get; set; }
        public bool InnerEvent { get; set; }
        public string ItemUID { get; set; } = "";
        public string ColUID { get; set; } = "";
        public int Row { get; set; } = -1;
        public string ChooseFromListUID { get; set; } = "";
        public DataTable SelectedObjects { get; set; }
    }

    public class MenuEvent
    {
        public string MenuUID { get; set; } = "";
        public bool BeforeAction { get; set; }
        public bool InnerEvent { get; set; }
    }

    /// <summary>A form data event (add, update, load of a business object shown on a form).</summary>
    public class BusinessObjectInfo
    {
        public string FormUID { get; set; } = "";
        public string FormTypeEx { get; set; } = "";
        public BoEventTypes EventType { get; set; }
        public bool BeforeAction { get; set; }
        public bool ActionSuccess { get; set; }
        /// <summary>XML with the key, e.g. &lt;DocumentParams&gt;&lt;DocEntry&gt;5&lt;/DocEntry&gt;&lt;/DocumentParams&gt;.</summary>
        public string ObjectKey { get; set; } = "";
        /// <summary>The object type number as text, e.g. "13".</summary>
        public string Type { get; set; } = "";
    }

    public class ContextMenuInfo
    {
        public string FormUID { get; set; } = "";
        public string ItemUID { get; set; } = "";
        public bool BeforeAction { get; set; }
    }
}
