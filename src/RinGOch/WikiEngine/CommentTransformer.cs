/*
 * Renders the comment thread attached to one wiki id. It collects the posts whose FileName is a
 * NUL character followed by the id, sorts them with WebPostInfoComparer and keeps at most num of
 * them. It then writes them between header and footer templates. Each comment body is escaped and
 * run through an InlineReplacer with embedding turned off before it fills the per-comment
 * template.
 */
using System;
using System.Text;
using RinGOch.HtmlGenerators;

namespace RinGOch.WikiEngine
{
	public class CommentTransformer
	{
		public static string Transform( string id, string snum, WebHeaderInfo header, WebPostInfo disp, WebPostInfo[] posts )
		{
			StringBuilder sb = new StringBuilder();

			int num = 0;
			// A snum that is not numeric, is zero or is negative means no limit (Int32.MaxValue).
			if( TextUtility.IsNumeric( snum ) )
			{
				num = int.Parse( snum );
			}
			if( num <= 0 )
			{
				num = Int32.MaxValue;
			}

			string resHeader =
				HttpHtmlGenerator.ReadTemplateFile(
				@"template\wiki\wiki_comment_header.html" );
			string resRes =
				HttpHtmlGenerator.ReadTemplateFile(
				@"template\wiki\wiki_comment_res.html" );
			string resFooter =
				HttpHtmlGenerator.ReadTemplateFile(
				@"template\wiki\wiki_comment_footer.html" );

			// 当該IDに関する記事を選び出す
			System.Collections.ArrayList al = new System.Collections.ArrayList();
			foreach( WebPostInfo p in posts )
			{
				if( p.FileName == ( '\0' + id ) )
				{
					al.Add( p );
				}
			}

			// 記事の数がnumを超えていたら先頭から削る
			al.Sort( new WebPostInfoComparer() );
			// Entries are removed from the front, so the last num in comparer order remain. For
			// example, five posts with snum "3" keep the final three.
			while( al.Count > num )
			{
				al.RemoveAt( 0 );
			}

			// コメントのヘッダを挿入する
			sb.Append(
				TemplateFieldReplacer.ReplaceCommonPostFields(
					TemplateFieldReplacer.ReplaceCommonHeaderFields(
					TemplateFieldReplacer.ReplaceField( resHeader, "%_wiki_comment_id%", id ),
					header ), disp ) );

			// 当該IDのレスを挿入する
			InlineReplacer replacer = new InlineReplacer( "", header, posts, disp );
			replacer.enableEmbedded = false;
			foreach( WebPostInfo p in al )
			{
				// A new WebPostInfo carries the rendered body and passes the other fields through,
				// so p itself is not modified here.
				WebPostInfo np = new WebPostInfo(
					p.Name, replacer.ReplaceInline( new RinGOch.WikiEngine.LineData.EmptyLineData( ContentsTransformer.ReplaceSpecialChars( p.Body ) ), InlineReplacer.ReplaceType.Contents ),
					p.Posted, p.GUID, p.Trip, p.Signature, p.FileName, p.Data );
				
				sb.Append(
					TemplateFieldReplacer.ReplaceCommonPostFields(
							resRes, np ) );
			}

			// フッダを挿入して終了
			sb.Append(
				TemplateFieldReplacer.ReplaceCommonPostFields(
					TemplateFieldReplacer.ReplaceCommonHeaderFields(
					TemplateFieldReplacer.ReplaceField( resFooter, "%_wiki_comment_id%", id ),
					header ), disp ) );
			return sb.ToString();
		}
	}
}
