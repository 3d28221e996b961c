/*
 * A text context bound to the web viewer id, adding nothing else.
 */
namespace Gurock.SmartInspect
{
	public class WebViewerContext : TextContext
	{
		public WebViewerContext() : base(ViewerId.Web)
		{
		}
	}
}
