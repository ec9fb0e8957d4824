/*
 * Holds two IComparer classes for sorting BlogPostData items. The dir value multiplies each
 * result, so 1 gives ascending order and -1 descending. Items that are not BlogPostData make the
 * cast throw.
 */
using System.Collections;

namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// 投稿日時で並べます。dir = -1 で新しいものが先。
	/// </summary>
	public class BlogPostedDateComparer : IComparer
	{
		int _dir;

		public BlogPostedDateComparer(int dir)
		{
			_dir = dir;
		}

		public int Compare(object x, object y)
		{
			return _dir * ((BlogPostData)x).Posted.CompareTo(((BlogPostData)y).Posted);
		}
	}

	/// <summary>
	/// 記事の日付で並べ、同じ日付は投稿日時で並べます。dir = -1 で新しいものが先。
	/// </summary>
	public class BlogDateComparer : IComparer
	{
		int _dir;

		public BlogDateComparer(int dir)
		{
			_dir = dir;
		}

		public int Compare(object x, object y)
		{
			BlogPostData a = (BlogPostData)x;
			BlogPostData b = (BlogPostData)y;
			// Only the calendar day of Date counts, so entries on the same day fall through to
			// Posted.
			int r = a.Date.Date.CompareTo(b.Date.Date);
			if (r == 0) r = a.Posted.CompareTo(b.Posted);
			return _dir * r;
		}
	}
}
