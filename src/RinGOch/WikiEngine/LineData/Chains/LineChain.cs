/*
 * Base of the wiki line parsers. Each subclass tries one line format, SetNext links them into a
 * chain, and CreateFrom walks the chain until one link succeeds.
 */
namespace RinGOch.WikiEngine.LineData.Chains
{
	/// <summary>
	/// lineからILineDataを作る責務連鎖の1つ。
	/// 作れなければ次に回し、末尾まで誰も作れなければ段落にする。
	/// </summary>
	public abstract class LineChain
	{
		private LineChain next;

		/// <summary>
		/// 次のHandlerを設定し、それを返す。
		/// </summary>
		public LineChain SetNext( LineChain next )
		{
			this.next = next;
			// Returning the argument lets links be chained as a.SetNext(b).SetNext(c).
			return next;
		}

		/// <summary>
		/// lineに対応するILineDataを鎖の中から捜して生成する。nullは返さない。
		/// </summary>
		public ILineData CreateFrom( string line )
		{
			// A null line becomes an empty line without any link being asked.
			if ( line == null )
			{
				return new EmptyLineData();
			}
			ILineData data = CreateLineData( line );
			if ( data != null )
			{
				return data;
			}
			if ( next != null )
			{
				return next.CreateFrom( line );
			}
			return new ParagraphLineData( line );
		}

		/// <summary>
		/// lineを扱えればILineDataを、扱えなければnullを返す。
		/// </summary>
		protected abstract ILineData CreateLineData( string line );
	}
}
