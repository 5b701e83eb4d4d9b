// Replacement for the AvaTax client and service: the error the service raises, as the callers read it.
using System;
using System.Collections.Generic;

namespace Avalara.AvaTax.RestClient
{
    /// <summary>Thrown by every service call that fails; read as error.error.message/code/details.</summary>
    public class AvaTaxError : Exception
    {
        public ErrorResult error { get; private set; }

        public AvaTaxError(string code, string message, string description = null)
            : base(message)
        {
            error = new ErrorResult
            {
                error = new ErrorInfo
                {
                    code = code,
                    message = message,
                    details = new List<ErrorDetail> { new ErrorDetail { code = code, message = message, description = description ?? message } }
                }
            };
        }
    }

    /// <summary>The error body.</summary>
    public class ErrorResult
    {
        public ErrorInfo error { get; set; }
    }

    /// <summary>Code, message and at least one detail.</summary>
    public class ErrorInfo
    {
        public string code { get; set; }
        public string message { get; set; }
        public List<ErrorDetail> details { get; set; }
    }

    /// <summary>One detail of an error.</summary>
    public class ErrorDetail
    {
        public string code { get; set; }
        public string message { get; set; }
        public string description { get; set; }
    }
}
