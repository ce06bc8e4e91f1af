// Stand-in for the paid PDF library's actions and destinations (Aspose.Pdf.Annotations: NamedAction,
// PredefinedAction, ExplicitDestinationType). Only what the application calls.
namespace Aspose.Pdf.Annotations
{
	/// <summary>
	/// Viewer actions that can be named in a document.
	/// </summary>
	public enum PredefinedAction
	{
		Print
	}

	/// <summary>
	/// An action that runs a viewer command by name (written as /S /Named /N /&lt;name&gt;).
	/// </summary>
	public class NamedAction
	{
		public NamedAction(PredefinedAction action)
		{
			this.Action = action;
		}

		public PredefinedAction Action { get; private set; }
	}

	/// <summary>
	/// How a destination shows its page: whole page, page width, page height, or at a zoom factor.
	/// </summary>
	public enum ExplicitDestinationType
	{
		XYZ,
		Fit,
		FitH,
		FitV
	}
}
