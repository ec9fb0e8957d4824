/*
 * Describes line data whose open and close tags depend on neighbouring lines.
 */
namespace RinGOch.WikiEngine.LineData {
	public interface ILineData {
		string Keyword {get;}
		string GetOpenTag(ILineData previous);
		string GetCloseTag(ILineData next);
		string GetHeading();
		string GetContent();
	}
}
