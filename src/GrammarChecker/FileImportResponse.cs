/*
 * Outcome of a file import; IsSuccessed is false without text.
 */
namespace LorbeLia.GrammarChecker
{
	public class FileImportResponse
	{
		public bool IsSuccessed { get; set; }
		public bool IsCharLimit { get; set; }
		public string Text { get; set; }
	}
}
