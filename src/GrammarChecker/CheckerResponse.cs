/*
 * Outcome of a text check; the default instance marks a failed request.
 */
namespace LorbeLia.GrammarChecker
{
	public class CheckerResponse
	{
		public bool IsSuccessed { get; set; }
		public bool IsTrial { get; set; }
		public int LimiteNbChar { get; set; }
		public string RawResponse { get; set; }
	}
}
