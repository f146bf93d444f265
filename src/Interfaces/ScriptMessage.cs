/*
 * Pairs a WebKit content controller with its script message; a non-string body makes MessageText
 * null.
 */
using WebKit;
using Foundation;

namespace LorbeLia.Interfaces
{
	public class ScriptMessage
	{
		#region P
		public WKUserContentController Controller { get; private set;}
		public WKScriptMessage Message 	{ get; private set;}
		public NSString MessageText		{ get { return Message.Body as NSString; } }
		#endregion


		#region M
		public ScriptMessage (WKUserContentController aController, WKScriptMessage aMsg)
		{
			Controller = aController;
			Message = aMsg;
		}
		#endregion
	}
}
