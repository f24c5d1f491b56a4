using System;

namespace BridaZo.Browser.Extension
{
    /// <summary>
    /// Base object to return transaction outcome details
    /// </summary>
    public class TxnResp
    {
        public bool IsSuccess { get; set; } = false;
        public string? TxnOutcome { get; set; }
    }

    /// <summary>
    /// Object that extents base txn outcome object and adds a T RespObj
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class TxnResp<T>: TxnResp
    {
        public T? RespObj { get; set; }
    }

}
