/*
 * Declares a single operation that turns wiki contents into another string.
 */
namespace RinGOch.WikiEngine {
	public interface IWikiTransformer {
		string Transform(string contents);
	}
}
