using System.Collections.Generic;

namespace NortaRo;

public sealed partial class IdevJournalHtml
{
	/// <summary>
	/// Class names of the styles marked for the next title or content part.
	/// </summary>
	private List<string> m_styles;
}
