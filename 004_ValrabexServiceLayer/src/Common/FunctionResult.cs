using System;

namespace Valrabex.Common
{
    //------------------------------------------------------------------------------
    /// <summary>
    /// Result of a call: succeed, the error text on failure and the object the call hands back.
    /// A new result stands as succeeded until SetFailed is called; the callers rely on it
    /// (e.g. a step that has nothing to do returns the result as created).
    /// </summary>
    public class FunctionResult
    {
        public bool succeed { get; private set; }
        public string error { get; private set; }
        public object returnObject { get; private set; }

        public FunctionResult() : this(true) { }

        public FunctionResult(bool succeed)
        {
            this.succeed = succeed;
            error = "";
        }

        public FunctionResult(Exception ex)
        {
            SetFailed(ex);
        }

        public void SetSucceed()
        {
            SetSucceed(null);
        }

        public void SetSucceed(object returnObject)
        {
            succeed = true;
            error = "";
            this.returnObject = returnObject;
        }

        public void SetFailed(string error, object returnObject = null)
        {
            succeed = false;
            this.error = error;
            this.returnObject = returnObject;
        }

        public void SetFailed(Exception ex, object returnObject = null)
        {
            SetFailed(ex.Message, returnObject);
        }
    }
}
