/*
 * Line data for table rows. Consecutive lines share one table, and each line's content is split
 * like CSV into cells and written as a tr of td elements. A cell holding just "==" is merged into
 * the cell before it through colspan. Leading spaces right-align a cell, and spaces on both sides
 * center it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// HTMLのtableタグで表化するLineの情報を保持するクラス。
	/// </summary>
	public class TableLineData : StructuredLineData
	{
		private const string TAG_TABLE = "table";

		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="keyword">行頭文字列</param>
		/// <param name="content">行の値</param>
		public TableLineData( string keyword, string content )
			: base( keyword, content, TAG_TABLE, "" )
		{
		}

		public override string GetContent()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append( "<tr>" );
			System.Collections.ArrayList tableDataCollection = new System.Collections.ArrayList();
			// The appended comma terminates the last cell too, so the cell regex finds it. For
			// example, "a,b" becomes "a,b," and gives cells a and b.
			string workContent = _content + ",";
			// cvs風の構造なので、","で区切る。ダブルクォーテーションでくくることで
			// データ内に","を含めることができる（ことにしておく）
			// 本来 でも ”は２つ並べて記述することで ” として認識するが、
			// 最初に &quot; に変換されているので、"に戻す。
			workContent = Regex.Replace( workContent, "&quot;", "\"" );

			// データの中に "" があっても区切りとして認識しちゃうので、
			// 無理やり""以外のデータか ""以外の""の２つならんでる""""データ"" ,か　「, 」で区切る
			for ( Match m = Regex.Match( workContent, @"(?<td>""[^""]*(?:""""[^""]*)*""|[^,]*)," ); m.Success; m = m.NextMatch() )
			{
				// Each match is either a quoted cell, in which doubled quotes stand for one quote,
				// or any run of non-comma text. For example, a,"b,c", gives cells a and "b,c".
				tableDataCollection.Add( new TableData( m.Groups[ "td" ].Value ) );
			}

			TableData[] tableDatas = new TableData[ tableDataCollection.Count ];
			tableDataCollection.CopyTo( tableDatas );

			for ( int i = 0; i < tableDatas.Length; i++ )
			{
				// == の場合は前のセルに結合する
				if ( tableDatas[ i ].ColSpan > 0 )
				{
					// A real cell absorbs each "==" that directly follows it. For cells x,==,==,y,
					// the span of x goes 1 → 2 → 3 and stops at y. "==" cells have span 0 and are
					// never written themselves, so a leading "==" is dropped.
					while ( ( ( ( i + tableDatas[ i ].ColSpan ) < tableDatas.Length ) && "==" == tableDatas[ i + tableDatas[ i ].ColSpan ].Data ) )
					{
						tableDatas[ i ].IncrementColSpan();
					}
					// Appending the object writes its ToString markup.
					sb.Append( tableDatas[ i ] );
				}
			}
			sb.Append( "</tr>\r\n" );

			return sb.ToString();
		}
		#region tableDataを扱うクラス
		private class TableData
		{
			public const string EQUAL = "==";
			private const string ALIGN_CENTER = "center";
			private const string ALIGN_RIGHT = "right";

			private string data;
			private int colSpan;
			private string align;

			public TableData( string data )
			{
				// A cell wrapped in quotes is unquoted, and each doubled quote becomes a single
				// quote. For example, "say ""hi""" gives say "hi".
				Match m = Regex.Match( data, @"^""(?<data>.*)""$" );
				if ( m.Success )
				{
					this.data = Regex.Replace( m.Groups[ "data" ].Value, @"""{2}", "\"" );
				}
				else
				{
					this.data = data;
				}
				// GetAlign must run after data is set, because it reads this.data and may trim it.
				this.align = GetAlign();
				// == の場合colspan 無し
				this.colSpan = ( data == EQUAL ) ? 0 : 1;
			}

			private string GetAlign()
			{
				// Spaces on both sides center the cell, so " abc " gives abc centered. The text
				// itself may not contain whitespace, so " a b " matches neither pattern and keeps
				// no alignment.
				Match m = Regex.Match( this.data, @"^\s+(?<data>[^\s]*)\s+$" );
				if ( m.Success )
				{
					this.data = m.Groups[ "data" ].Value;
					return ALIGN_CENTER;
				}
				else
				{
					// Leading spaces only right-align the cell, so "  42" gives 42 right-aligned.
					m = Regex.Match( this.data, @"^\s+(?<data>[^\s]+)$" );
					if ( m.Success )
					{
						this.data = m.Groups[ "data" ].Value;
						return ALIGN_RIGHT;
					}
				}
				return string.Empty;
			}

			public int ColSpan
			{
				get { return this.colSpan; }
			}

			public string Data
			{
				get { return this.data; }
			}

			public void IncrementColSpan()
			{
				this.colSpan++;
			}

			public override string ToString()
			{
				// The align attribute is written only when an alignment was found, and colspan
				// only when the span is above 1.
				string alignClause = ( this.align.Length > 0 ) ? string.Format( " align=\"{0}\"", this.align ) : string.Empty;
				string colSpanClause = ( this.colSpan > 1 ) ? string.Format( " colspan=\"{0}\"", this.colSpan.ToString() ) : string.Empty;
				// Quotes restored while parsing are escaped again as &quot; for the HTML output.
				string wk = Regex.Replace( this.data, "\"", "&quot;" );
				return string.Format( "<td{0}{1}>{2}</td>", alignClause, colSpanClause, wk );
			}
		}
		#endregion

	}
}
