/*
 * Carries an HTTP status code, a reason text and extra response header fields out of request
 * handling as an exception. UnauthorizedException builds a new 401 instance on each access, with a
 * Basic authentication challenge header.
 */
using System;

using System.Collections.Specialized;

namespace RinGOch
{
	/// <summary>
	/// <br/>エラーでhttp通信を切るときのクラス
	/// <br/>AccessLoggerでExceptionがcatchされた時に探し始める
	/// 万が一落ちた時にクライアントに赤文字ログが返ることを願う
	/// </summary>
	public class HttpException : Exception
	{
		#region fields
		public  int ErrorNumber;
		public string ErrorMessage;
		
		#region accessors
		public static HttpException UnauthorizedException {
			get {
				return new HttpException(401,"Unauthorized",
					"WWW-Authenticate","Basic realm=\"RinGOchArea\"");
			}
		}
		#endregion

		public StringDictionary ResponseFields;
		
		#endregion

		//★章　以下コンストラクタ編★
		
		public HttpException(int error, string msg) {
			ErrorNumber = error;
			ErrorMessage = msg;

			this.ResponseFields = new StringDictionary();
		}

		public HttpException(int error,string msg,params string[] resFields) {
			ErrorNumber = error;
			ErrorMessage = msg;

			this.ResponseFields = new StringDictionary();
			// resFields is read as name/value pairs: index 0 is a header name, index 1 is its
			// value, and so on. Callers must pass an even count.
			for ( int i = 0;i < resFields.Length;i+= 2 ) {
				this.ResponseFields.Add(resFields[i],resFields[i + 1]);
			}
		}

		/// <summary>
		/// <br/>HTTPに送り返す情報ごと
		/// </summary>
		/// <param name="error"></param>
		/// <param name="msg"></param>
		/// <param name="res"></param>
		public HttpException(int error,string msg,StringDictionary res) {
			ErrorNumber = error;
			ErrorMessage = msg;

			this.ResponseFields = res;
		}
	}
}
