/*
 * Bridge to the page script: runs scripts either awaitably or with a WebKit callback, raises
 * MessageEvent for incoming ScriptMessage values, and toggles a busy state.
 */
using System;
using System.Threading.Tasks;
using Foundation;
using Newtonsoft.Json.Linq;
using WebKit;

namespace LorbeLia.Interfaces
{
    public interface IScriptMessageNotificator
    {
        Task<NSObject> InvokeScriptAsync(string aScriptName, params object[] args);

        void InvokeScript(string aScript, WKJavascriptEvaluationResult aCallBack, params object[] args);

        event EventHandler<ScriptMessage> MessageEvent;

        Task SetIsBusy(bool aIsBusy);
    }
}
