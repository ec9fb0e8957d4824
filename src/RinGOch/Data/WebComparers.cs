/*
 * Supplies sort orders and display data for pages and posts. It has a comparer of posts by posting
 * time, a header comparer chosen by field and direction, display names for page types and a fixed
 * category list.
 */
using System;
using System.Collections;

namespace RinGOch
{
	/// <summary>
	/// ポストを投稿日時の昇順に並べます。
	/// </summary>
	public class WebPostInfoComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			// Both arguments must be WebPostInfo, or the cast throws.
			return ((WebPostInfo)x).Posted.CompareTo(((WebPostInfo)y).Posted);
		}
	}

	/// <summary>
	/// ヘッダを指定の項目で並べます。descendingがtrueなら新しい・大きい・後のものが先です。
	/// </summary>
	public class WebHeaderComparer : IComparer
	{
		WebHeaderComparerField _field;
		bool _descending;

		public WebHeaderComparer(WebHeaderComparerField field, bool descending)
		{
			_field = field;
			_descending = descending;
		}

		public int Compare(object x, object y)
		{
			WebHeaderInfo a = (WebHeaderInfo)x;
			WebHeaderInfo b = (WebHeaderInfo)y;
			int r;
			// Update is the default case, so it covers any field value not listed. MgrUpdate sorts
			// by Created.
			switch (_field)
			{
				// Titles and categories compare ignoring case under the current culture.
				case WebHeaderComparerField.Title: r = string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase); break;
				case WebHeaderComparerField.Size: r = a.Size.CompareTo(b.Size); break;
				case WebHeaderComparerField.Posts: r = a.Posts.CompareTo(b.Posts); break;
				case WebHeaderComparerField.MgrUpdate: r = a.Created.CompareTo(b.Created); break;
				case WebHeaderComparerField.Type: r = a.Type.CompareTo(b.Type); break;
				case WebHeaderComparerField.Category: r = string.Compare(a.Category, b.Category, StringComparison.CurrentCultureIgnoreCase); break;
				case WebHeaderComparerField.Guid: r = a.GUID.CompareTo(b.GUID); break;
				default: r = a.Update.CompareTo(b.Update); break;
			}
			// Negation flips the order. Sizes 100 and 200 give r = -1; with descending true the
			// result is 1, so 200 sorts first.
			return _descending ? -r : r;
		}
	}

	/// <summary>
	/// ページの種類の表示名です。
	/// </summary>
	public class WebTypeToString
	{
		public static string ToString(WebType type)
		{
			switch (type)
			{
				case WebType.TextOnlyBoard: return "テキスト掲示板";
				case WebType.ImageBoard: return "画像掲示板";
				case WebType.FileBoard: return "ファイル掲示板";
				case WebType.Wiki: return "Wiki";
				case WebType.Blog: return "ブログ";
				// Any type not listed shows as a generic page.
				default: return "ページ";
			}
		}
	}

	/// <summary>
	/// ページのカテゴリです。
	/// </summary>
	public class WebCategories
	{
		public static readonly string[] Categories = new string[] { "ニュース", "雑談", "趣味", "技術", "創作", "その他" };
	}
}
