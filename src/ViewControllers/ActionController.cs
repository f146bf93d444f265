/*
 * Turns page script messages into editor actions. The constructor subscribes to the notificator,
 * and each message whose body is a dictionary with an ActionRequired entry is dispatched by name.
 * Copy, Download and Print fetch the plain text back from the page script. Paste and Import raise
 * events, carrying clipboard text or the chosen file, for subscribers to handle.
 */
using Foundation;
using LorbeLia;
using LorbeLia.Entities;
using LorbeLia.Interfaces;
using LorbeLia.Utils;
using System;
using System.Diagnostics;
using System.IO;

namespace LorbeLia.ViewControllers
{
	public class ActionController
	{
		private readonly IScriptMessageNotificator notificator;

		public event EventHandler<string> PasteRequiredEvent;

		public ActionController(IScriptMessageNotificator aNotificator)
		{
			notificator = aNotificator;
			// This class never removes the handler, so the notificator's event keeps a reference
			// to this controller.
			notificator.MessageEvent += OnMessage;
		}

		private void OnMessage(object sender, ScriptMessage e)
		{
			// Messages without a dictionary body or without the ActionRequired key are ignored,
			// and unknown action names fall through the switch.
			if (!(e.Message.Body is NSDictionary lData) || !lData.ContainsKey("ActionRequired".ToNSString()))
			{
				return;
			}

			switch ((string)(lData["ActionRequired"] as NSString))
			{
				case "Copy":
					Copy();
					break;
				case "Paste":
					Paste();
					break;
				case "Import":
					Import();
					break;
				// The page's Download action saves the plain text to a user-chosen file.
				case "Download":
					Export();
					break;
				case "Print":
					Print();
					break;
			}
		}

		private async void Copy()
		{
			var lText = await notificator.InvokeScriptAsync("getPlainText") as NSString;
			if (string.IsNullOrEmpty(lText))
			{
				return;
			}

			ClipBoard.SetToClipBoard(lText);
		}

		private void Paste()
		{
			RaisePasteRequiredEvent(ClipBoard.GetFromClipBoard());
		}

		private void Import()
		{
			var lUrl = FileDialogs.OpenFile();
			if (lUrl == null)
			{
				return;
			}

			RaiseImportRequiredEvent(new FileToLoadInfo(lUrl.Path));
		}

		/// <summary>
		/// The destination is asked for before the text, so cancelling the dialog skips the script
		/// call; empty text writes no file.
		/// </summary>
		private async void Export()
		{
			var lUrl = FileDialogs.SaveFile();
			if (lUrl == null)
			{
				return;
			}

			var lText = await notificator.InvokeScriptAsync("getPlainText") as NSString;
			if (string.IsNullOrEmpty(lText))
			{
				return;
			}

			await File.WriteAllTextAsync(lUrl.Path, lText);
		}

		private async void Print()
		{
			var lText = await notificator.InvokeScriptAsync("getPlainText") as NSString;
			if (string.IsNullOrEmpty(lText))
			{
				return;
			}

			// Any earlier print file at this path is deleted before the text is written; the path
			// is quoted so spaces keep it one lpr argument, and WaitForExit blocks until lpr ends.
			var lPath = AppConstants.GetTempFileForPrint();
			if (File.Exists(lPath))
			{
				File.Delete(lPath);
			}
			await File.WriteAllTextAsync(lPath, lText);

			var lStartInfo = new ProcessStartInfo();
			lStartInfo.FileName = "lpr";
			lStartInfo.Arguments = "\"" + lPath + "\"";

			using (var lProcess = Process.Start(lStartInfo))
			{
				lProcess.WaitForExit();
			}
		}

		private void RaisePasteRequiredEvent(string aSource)
		{
			PasteRequiredEvent?.Invoke(this, aSource);
		}

		public event EventHandler<FileToLoadInfo> ImportRequiredEvent;
		private void RaiseImportRequiredEvent(FileToLoadInfo aInfo)
		{
			ImportRequiredEvent?.Invoke(this, aInfo);
		}
	}
}
