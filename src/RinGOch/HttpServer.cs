/*
 * Runs a minimal HTTP server on a raw socket where each accepted connection carries one request,
 * which is parsed, dispatched, answered and then closed. Header fields are stored under their
 * names with an underscore prefix, alongside synthetic keys such as _method, _path, _directory,
 * _filename and _ip, and query or form parameters are stored under their own names. GET and HEAD
 * go through HttpHtmlGenerator and POST goes through HttpPostDataProcessor. A cache Guid found in
 * the address selects the per-cache handler instead of the menu. HttpServerLogger appends one
 * access line per request to a daily file.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Reflection;
using System.IO;
using System.Web;

namespace RinGOch {
	/// <summary>
	/// HTTPサーバーの動作を実装しているクラスです。
	/// </summary>
	public class HttpServer {
		internal class ProcessClass {
			private Socket _sock;

			public ProcessClass( Socket sock ) {
				_sock = sock;
			}

			public void Invoke() {
				HttpServer.HttpServer_Process( _sock );
			}
		}

		private static Socket _listener;
		/// <summary>
		/// Count of connections currently being served inside AcceptCallback; it is changed only
		/// through Interlocked, so concurrent callbacks keep it exact.
		/// </summary>
		private static int _working = 0;

		public static int ActiveConnections {
			get { return _working; }
		}

		/// <summary>
		/// サーバを開始します
		/// </summary>
		public static void StartServer() {
			WebCertificationCache.Initialize();
			WatchThread.Start();
			try {
				_listener = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
				if ( HttpServerSetting.AcceptRemote == true ) {
					_listener.Bind( new IPEndPoint( IPAddress.Parse( "0.0.0.0" ), HttpServerSetting.ServerPort ) );
				} else {
					_listener.Bind( new IPEndPoint( IPAddress.Parse( "127.0.0.1" ), HttpServerSetting.ServerPort ) );
				}
				_listener.Listen( 4096 );
				_listener.BeginAccept( new AsyncCallback( AcceptCallback ), null );
			} catch ( Exception ex ) {
				MessageBox.Show( "バインドに失敗しました。ポートがすでに使用されている可能性があります\r\n" + ex.ToString() );
			}
		}

		/// <summary>
		/// サーバを終了します
		/// </summary>
		public static void StopServer() {
			WebCertificationCache.SaveData();
			// Closing the listener completes the pending accept, so EndAccept throws inside
			// AcceptCallback, the exception is swallowed and client stays null.
			_listener.Close();
			WatchThread.Stop();
		}
		/// <summary>
		/// 接続を受け付けて処理します
		/// </summary>
		private static void AcceptCallback( IAsyncResult ar ) {
			Socket client = null;
			if ( _listener == null ) return;
			try {
				client = _listener.EndAccept( ar );
			} catch { }
			try {
				// The next accept is issued before this request is handled, so another connection
				// can be taken on another thread while this one is served synchronously here.
				_listener.BeginAccept( new AsyncCallback( AcceptCallback ), null );
			} catch { }
			if ( client == null ) return;
			try {
				Interlocked.Increment( ref _working );
				if ( client != null && client.Connected ) {
					HttpServer_Process( client );
				} else {
					client.Close();
				}
			} catch {
			} finally {
				Interlocked.Decrement( ref _working );
			}
		}

		/// <summary>
		/// 1リクエストを処理するメソッドです
		/// </summary>
		private static void HttpServer_Process( object osock ) {
			// Six characters of a new Guid; only the GET path passes this on to GeneratePage.
			string trace_id = System.Guid.NewGuid().ToString().Substring(0,6);
			StringDictionary parameters = null;

			Socket mySocket = osock as Socket;
			try {
				StringDictionary sresponse = new StringDictionary();

				//リクエストを解析
				byte[] brequest = new byte[3 * 1024 * 1024];
				// ReceiveHttpHeaders stops at the blank line, so any POST body is still unread on
				// the socket when ReceivePostData runs.
				int re_len = ReceiveHttpHeaders(mySocket, brequest);
				string input = Encoding.ASCII.GetString(brequest, 0, re_len);
				AnalyzeHttpHeader(input, out parameters);
				// _ip is added after parsing so that IsNeedAuthority can compare the client
				// address; a request header named ip would make this Add throw and end the request
				// as a 500 page.
				parameters.Add("_ip", ((IPEndPoint)mySocket.RemoteEndPoint).Address.ToString());
				// With AlwaysAuthorize on, IsNeedAuthority returns true, so every request must
				// carry matching Basic credentials; with it off, this method performs no check of
				// its own.
				if (HttpServerSetting.AlwaysAuthorize == true && HasAuthority(parameters) == false) {
					throw HttpException.UnauthorizedException;
				}
				string msg = "404 Not found";
				string mime = "";
				byte[] outData;
				if (parameters["_method"] == "GET") {
					outData = ProcessGetMethod(mySocket, parameters, out msg, out mime, trace_id, sresponse);
				} else if (parameters["_method"] == "POST") {
					outData = ProcessPostMethod(mySocket, parameters, out msg, out mime);
				} else if (parameters["_method"] == "HEAD"){
					outData = ProcessGetMethod(mySocket, parameters, out msg, out mime, trace_id, sresponse);
				} else {
					mime = "*/*";
					msg = "405 Method not allowed";
					outData = null;
				}

				int out_len = 0;
				if (outData == null) {
					outData = new byte[0];
				}
				// Gzip is applied only to text/ types with a non-empty body, and only when the
				// setting is on and Accept-Encoding mentions gzip in any letter case. Because
				// outData is replaced before SendHeader runs, Content-Length carries the
				// compressed size.
				if (mime.StartsWith("text/") == true && HttpServerSetting.UseGzipDeflate == true && outData.Length > 0 && parameters.ContainsKey("_accept-encoding") == true && parameters["_accept-encoding"].ToLower().IndexOf("gzip") >= 0) {
					outData = Compress(outData);
					sresponse.Add("Content-Encoding", "gzip");
				}
				// out_len adds up the header and body bytes actually sent, and that total is the
				// size written to the log.
				out_len = SendHeader(
					parameters["_version"],
					outData.Length,
					mime,
					sresponse,
					msg,
					mySocket
				);
				if (outData.Length > 0 && parameters["_method"] != "HEAD") {
					out_len += SendToBrowser(outData, mySocket);
				}
				if (HttpServerSetting.LoggingMode == true) {
					HttpServerLogger.AppendLog(mySocket, parameters, msg, out_len);
				}
			} catch (HttpException ex) {
				// An HttpException gets an HTTP/1.0 header with zero length and an empty content
				// type; its status line comes from ErrorNumber and ErrorMessage, and its
				// ResponseFields are added.
				try {
					int out_len = SendHeader(
						"HTTP/1.0",
						0,
						"",
						ex.ResponseFields,
						ex.ErrorNumber + " " + ex.ErrorMessage,
						mySocket
					);
					if (HttpServerSetting.LoggingMode == true) {
						// parameters is still null when the failure happened before
						// AnalyzeHttpHeader ran, and the logger reads fields from it.
						if (parameters == null) parameters = new StringDictionary();
						HttpServerLogger.AppendLog(mySocket, parameters, ex.ErrorNumber, out_len);
					}
				} catch {
				}
			} catch (Exception ex) {
				try {
					byte[] body = RinGOch.HtmlGenerators.ErrorHtml.Generate("Internal Server Error", ex);
					int out_len = SendHeader(
						"HTTP/1.0",
						body.Length,
						"text/html",
						null,
						"500 Internal Error",
						mySocket
					);
					out_len += SendToBrowser(body, mySocket);
					if (HttpServerSetting.LoggingMode == true) {
						if (parameters == null) parameters = new StringDictionary();
						HttpServerLogger.AppendLog(mySocket, parameters, 500, out_len, ex);
					}
				} catch {
				}
			} finally {
				try {
					// Shutting down and closing here in finally ends every connection after one
					// response, which matches the Connection: close header.
					mySocket.Shutdown(SocketShutdown.Both);
					mySocket.Close();
				} catch {
				}
			}
		}

		/// <summary>
		/// DataをGZipで圧縮します
		/// </summary>
		public static byte[] Compress( byte[] data ) {
			using ( MemoryStream ms = new MemoryStream() ) {
				// Closing the gzip stream writes its trailer, and MemoryStream.ToArray still
				// returns the bytes after the stream is closed.
				ICSharpCode.SharpZipLib.GZip.GZipOutputStream gzip = new ICSharpCode.SharpZipLib.GZip.GZipOutputStream( ms );
				gzip.Write( data, 0, data.Length );
				gzip.Close();
				ms.Close();
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Socketからすべてのヘッダを受け取ります
		/// </summary>
		private static int ReceiveHttpHeaders( Socket sock, byte[] buffer ) {
			// Reads one byte per Receive so that reading stops exactly at the end of the headers,
			// and returns the byte count; the count is smaller if the peer closes first.
			int position = 0;
			int received = 0;
			do {
				// The loop needs more than four bytes before it tests the last four for CR LF CR
				// LF. For example, GET / HTTP/1.0 followed by two CRLFs returns 18.
				received = sock.Receive( buffer, position, 1, SocketFlags.None );
				if ( received == 0 ) {
					break;
				} else {
					position += received;
				}
			} while ( position <= 4 || //最短で4バイト受け取ります。
				buffer[position - 1] != '\n' || 
				buffer[position - 2] != '\r' ||
				buffer[position - 3] != '\n' ||
				buffer[position - 4] != '\r'
			);
			return position;
		}

		/// <summary>
		/// Socketから送られてくるデータを受け取りアナライズします
		/// </summary>
		private static void AnalyzeHttpHeader( string request, out StringDictionary parameter ) {
			// StringDictionary lowercases its keys, so a Content-Length header lands as
			// _content-length whatever case the client used.
			parameter = new StringDictionary();
			string[] lines = request.Split( new Char [] {'\n'} );
			if ( lines.Length > 0 ) {
				parameter.Add( "_firstline", lines[0] );
			}
			// The request line is split at its first and last spaces. GET /a/b.html?x=1 HTTP/1.1
			// gives method GET, path /a/b.html?x=1 and version HTTP/1.1 with its CR trimmed, so
			// _path keeps the query string.
			string method = lines[0].Substring( 0, lines[0].IndexOf( " " ) );
			string path = lines[0].Substring( method.Length + 1, lines[0].LastIndexOf( " " ) - method.Length - 1 );
			string version = lines[0].Substring( lines[0].LastIndexOf( " " ) + 1 ).TrimEnd( new char[] { '\r' } );
			parameter.Add( "_method", method );
			parameter.Add( "_path", path );
			parameter.Add( "_version", version );

			for ( int offset = 1 ; offset < lines.Length ; offset++ ) {
				// Each header line is split at its first colon only, so Host: h:8080 keeps the
				// port in the value. Lines without a colon, such as the blank end line, are
				// skipped, and a repeated header name makes Add throw.
				string[] field = lines[offset].Trim().Split( new char[] { ':' }, 2 );
				if ( field.Length == 2 ) {
					parameter.Add( "_" + field[0].Trim(), field[1].Trim() );
				}
			}

			path = path.Replace( "\\", "/" );
			if ( path.IndexOf( "?" ) >= 0 ) {
				// TxtEnc inspects the percent-decoded request line, and its Codec names the
				// encoding used for query keys and values; paths ending in chat.p2p use shift-jis
				// instead.
				TxtEnc enc = new TxtEnc();
				enc.CodeBreak = false;
				enc.MaxRead = 0;
				byte[] byteArray = HttpUtility.UrlDecodeToBytes( lines[0] );
				enc.SetByteArray( ref byteArray );
				Encoding codec = Encoding.GetEncoding( enc.Codec );
				string getparam = path.Substring( path.IndexOf( "?" ) + 1 );
				string[] parts = getparam.Split( new char[] { '&' } );
				path = path.Substring( 0, path.IndexOf( "?" ) );
				if ( path.ToLower().EndsWith( "chat.p2p" ) == true ) {
					codec = Encoding.GetEncoding( "shift-jis" );
				}
				foreach ( string param in parts ) {
					string[] kv = param.Split( new char[] { '=' }, 2 );
					// Only key=value pairs are taken, and an existing key is never replaced. So
					// ?a=1&a=2&b yields only a=1, and a query cannot override _method or any
					// header key.
					if ( kv.Length == 2 && parameter.ContainsKey( HttpUtility.UrlDecode( kv[0], codec ) ) == false ) {
						parameter.Add( HttpUtility.UrlDecode( kv[0], codec ), HttpUtility.UrlDecode( kv[1], codec ) );
					}
				}
			}
			// For /1234/sub/x.html this gives filename x.html and directory /1234/sub/; a path
			// with a single slash gets directory /.
			int fi = path.LastIndexOf( "/" ) + 1;
			string filename   = path.Substring( fi );
			string directory = "";
			if ( path.IndexOf("/") < path.LastIndexOf("/") ) {
				directory = path.Substring( path.IndexOf("/"), path.LastIndexOf("/") - path.IndexOf("/") + 1 );
			} else {
				directory = "/";
			}
			// Each value is percent-decoded to raw bytes and then turned into text by
			// TxtEnc.AutoConvert; _path is decoded with its query still attached.
			parameter.Add( "_directory", TxtEnc.AutoConvert( HttpUtility.UrlDecodeToBytes( directory, Encoding.ASCII ) ) );
			parameter.Add( "_filename", TxtEnc.AutoConvert( HttpUtility.UrlDecodeToBytes( filename, Encoding.ASCII ) ) );
			parameter["_path"] = TxtEnc.AutoConvert( HttpUtility.UrlDecodeToBytes( parameter["_path"], Encoding.ASCII ) );
		}
		
		/// <summary>
		/// ヘッダーを送ります
		/// </summary>
		private static int SendHeader( string sHttpVersion, int iTotBytes, string sMIMEHeader, StringDictionary otherParam, string sStatusCode, Socket mySocket ) {
			// Builds the status line, then Accept-Ranges, Content-Type, Content-Length and
			// Connection: close unless the trimmed status contains a newline, then each extra
			// field. It returns the number of bytes sent.
			string sBuffer = "";
			if ( sStatusCode != null ) {
				sStatusCode = sStatusCode.Trim();
			}
			sBuffer = sBuffer + sHttpVersion + " " + sStatusCode + "\r\n"; 
			if ( sStatusCode.IndexOf( "\n" ) < 0 ) {
				sBuffer = sBuffer + "Accept-Ranges: bytes\r\n"; 
				sBuffer = sBuffer + "Content-Type: " + sMIMEHeader + "\r\n"; 
				sBuffer = sBuffer + "Content-Length: " + iTotBytes + "\r\n"; 
				sBuffer += "Connection: close\r\n";
			}
			if ( otherParam != null ) {
				foreach ( DictionaryEntry field in otherParam ) {
					sBuffer += field.Key + ": " + field.Value + "\r\n";
				}
			}
			// Trailing CRLFs are trimmed so that the header block ends with exactly one blank
			// line.
			sBuffer = sBuffer.TrimEnd( '\r', '\n' );
			sBuffer += "\r\n\r\n";
			byte[] bSendData = Encoding.ASCII.GetBytes( sBuffer );
			
			return SendToBrowser( bSendData, mySocket );
		}

		/// <summary>
		/// サーバからデータを送ります
		/// </summary>
		private static int SendToBrowser( string sData, Socket mySocket ) {
			return SendToBrowser( Encoding.ASCII.GetBytes( sData ), mySocket );
		}

		/// <summary>
		/// ブラウザに送ります
		/// </summary>
		private static int SendToBrowser( byte[] bSendData, Socket mySocket ) {
			try {
				// Returns the count that Send reports, or 0 on any socket error, so callers can
				// still log the request.
				return mySocket.Send( bSendData, bSendData.Length, 0 );
			} catch {
				return 0;
			}
		}

		/// <summary>
		/// ファイルの名前からMIMEタイプを決定します
		/// </summary>
		public static string GetMimeType( string sRequestedFile ) {
			string sLine = "";
			string sExt = "";

			sRequestedFile = sRequestedFile.ToLower();
			int iStartPos = sRequestedFile.LastIndexOf( "." );

			if ( iStartPos < 0 ) {
				return "*/*";
			}

			sExt = sRequestedFile.Substring( iStartPos ).Replace( ".", "" );
			try {
				using (StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("RinGOch.mime.txt"), Encoding.GetEncoding("shift-jis"))) {
					while ((sLine = sr.ReadLine()) != null) {
						sLine.Trim();
						if (sLine.Length > 0) { //空行無視
							int pos = sLine.IndexOf(";");
							sLine = sLine.ToLower();
							string mime = sLine.Substring(0, pos);
							string ext = sLine.Substring(pos + 1);
							string[] exts = ext.ToLower().Split(',');
							if (Array.IndexOf(exts, sExt) >= 0) {
								return mime;
							}
						}
					}
				}
			} catch {
			}
			return "*/*";
		}

		/// <summary>
		/// GETメソッドを処理します
		/// </summary>
		private static byte[] ProcessGetMethod( Socket sock, StringDictionary parameters, out string msg, out string mime, string trace_id, StringDictionary response) {
			mime = "";
			msg = "";
			Guid id = ExtractGuidFromAddress( parameters );
			if ( id.Equals( Guid.Empty ) == true ) {
				try {
					// The empty key carries the requested name, which becomes index.html when the
					// path ends in a slash.
					parameters.Add( "", (parameters["_filename"] == "" ? "index.html" : parameters["_filename"]) );
					msg = "200 OK";
					mime = GetMimeType( parameters[""] );
					// chat.p2p with a hash parameter is served with the MIME type mapped to .png.
					if ( parameters["_filename"].Replace( "/", "" ).ToLower() == "chat.p2p" && parameters["hash"] != null ) {
						mime = GetMimeType( "TEST.png" );
					}
					return HttpHtmlGenerator.GenerateMenu( parameters, ref mime, response );
				} catch ( HttpException ) {
					throw;
				} catch ( Exception ) {
					// Failures other than HttpException are reported here as 400, not 500.
					throw new HttpException( 400, "Bad Request" );
				}
			} else {
				string path = "";
				try {
					// The page path drops the first directory segment, which holds the ID:
					// directory /id/img/ with file a.png gives img/a.png. The result is then
					// URL-decoded once more.
					path = Path.Combine( parameters["_directory"].Substring( parameters["_directory"].IndexOf( "/", 1 ) + 1 ), parameters["_filename"] );
				} catch {
					throw new HttpException( 400, "Bad Request" );
				}
				path = HttpUtility.UrlDecode( path );
				parameters.Add( "", path );
				msg = "200 OK";
				try {
					return HttpHtmlGenerator.GeneratePage( id, parameters, out mime, trace_id, response );
				} catch ( HttpException ) {
					throw;
				} catch ( Exception ex ) {
					msg = "500 Internal Error";
					return HtmlGenerators.ErrorHtml.Generate( "GETメソッドの処理中に例外が発生しました", ex );
				}
			}
		}

		/// <summary>
		/// POSTメソッドを処理します
		/// </summary>
		private static byte[] ProcessPostMethod( Socket sock, StringDictionary parameters, out string msg, out string mime ) {
			msg = "";
			mime = "text/html";

			// The body is read first, so form fields are already in parameters when either handler
			// runs.
			ReceivePostData( sock , parameters );

			Guid id = ExtractGuidFromAddress( parameters );
			if ( id.Equals( Guid.Empty ) == true ) {
				try {
					parameters.Add( "", (parameters["_filename"] == "" ? "index.html" : parameters["_filename"]) );
					mime = GetMimeType( parameters[""] );
					// The leading space does no harm, because SendHeader trims the status.
					msg = " 200 OK";
					return HttpPostDataProcessor.Process( parameters );
				} catch ( HttpException ) {
					throw;
				} catch ( Exception ex ) {
					msg = "500 Internal Error";
					return HtmlGenerators.ErrorHtml.Generate( "POSTデータの処理中に例外が発生しました", ex );
				}
			} else {
				try {
					// Only an exception from this call matters here: invalid path characters, for
					// instance, produce a 400 error page before dispatch.
					Path.Combine( parameters["_directory"].Substring( parameters["_directory"].IndexOf( "/", 1 ) + 1 ), parameters["_filename"] );
				} catch ( Exception ex ) {
					msg = "400 Bad request";
					return HtmlGenerators.ErrorHtml.Generate( "無効なPOSTパラメータ", ex );
				}
				try {
					msg = " 200 OK";
					return HttpPostDataProcessor.Process( id, parameters );
				} catch ( HttpException ) {
					throw;
				} catch ( Exception ex ) {
					msg = "500 Internal Error";
					return HtmlGenerators.ErrorHtml.Generate( "POSTデータの処理中に例外が発生しました", ex );
				}
			}
		}

		/// <summary>
		/// POSTメソッドでサーバに送られてくるデータを受け取ります
		/// </summary>
		private static void ReceivePostData( Socket sock, StringDictionary parameter ) {
			// Reads up to Content-Length bytes into a 3 MiB buffer and stops early if the peer
			// closes; a missing or unparsable length counts as 0.
			byte[] buffer = new byte[3 * 1024 * 1024];
			int pos = 0;
			int tot_size = 0;

			try {
				tot_size = parameter["_content-length"] == null ? 0 : Int32.Parse( parameter["_content-length"].Trim() );
			} catch {}
			
			int received = 0;
			while ( pos < tot_size ) {
				received = sock.Receive( buffer, pos, buffer.Length - pos, SocketFlags.None );
				if ( received == 0 ) {
					break;
				} else {
					pos += received;
				}
			}
			// multipart/form-data bodies go to LoadProc with the whole buffer; any other body is
			// treated as key=value pairs joined by &.
			if ( parameter["_content-type"] != null && parameter["_content-type"].StartsWith( "multipart/form-data" ) == true ) {
				//マルチパートリクエスト
				LoadProc( buffer, parameter );
			} else {
				TxtEnc enc = new TxtEnc();
				enc.MaxRead = 0;
				enc.CodeBreak = false;
				// As with the query string, TxtEnc picks the encoding from the decoded body. For
				// example, name=a%20b&x=1 gives name "a b" and x "1", and keys already present are
				// skipped.
				byte[] byteArray = HttpUtility.UrlDecodeToBytes( buffer, 0, tot_size );
				enc.SetByteArray( ref byteArray );
				Encoding codec = Encoding.GetEncoding( enc.Codec );
				string body = Encoding.ASCII.GetString( buffer, 0, tot_size );
				string[] parts = body.Split( new char[] { '&' } );
				foreach ( string param in parts ) {
					string[] kv = param.Split( new char[] { '=' }, 2 );
					if ( kv.Length == 2 && parameter.ContainsKey( HttpUtility.UrlDecode( kv[0], codec ) ) == false ) {
						parameter.Add( HttpUtility.UrlDecode( kv[0], codec ), HttpUtility.UrlDecode( kv[1], codec ) );
					}
				}
			}
		}

		/// <summary>
		/// マルチパートリクエストを処理します
		/// </summary>
		private static void LoadProc( byte[] data, StringDictionary parameter ) {
			// Expects the body to start with the boundary line: the bytes before the first CR
			// become the separator, and scanning starts after its CRLF.
			byte[] target_header = Encoding.ASCII.GetBytes( "Content-Disposition" );
			int pos = Array.IndexOf( data, (byte) '\r' );
			byte[] separator = new byte[pos];
			Array.Copy( data, 0, separator, 0, separator.Length );
			//区切り文字 + 改行 までを区切りとします
			int current = pos + 2;
			for ( int i = current ; i < data.Length ; i++ ) {
				if ( ArrayEqual( data, i, target_header, 0, target_header.Length ) == true ) {
					//発見
					int item_start = i;
					int item_end = i;
					int item_start_drop = i;
					int item_end_drop = MoveNextLine( data, i ) - 2;
					while ( i < data.Length ) {
						// When i sits on the empty line that ends a part's headers, the four bytes
						// from i-2 are CR LF CR LF; adding two then puts i on the first data byte.
						if ( ArrayEqual( data, i - 2, new byte[] { (byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n' }, 0, 4 ) == true ) {
							//データ開始
							i += 2;
							item_start = i;
							break;
						}
						i = MoveNextLine( data, i );
					}

					while ( i < data.Length ) {
						if ( ArrayEqual( data, i, separator, 0, separator.Length ) == true ) {
							// Subtracting two drops the CRLF that precedes the separator, so the
							// value does not include it.
							item_end = i - 2;
							break;
						}
						i = MoveNextLine( data, i );
					}
					//データ開始からデータ終わりまでを読み取ります
					Encoding enc = HttpServerSetting.HtmlEncoding;
					string opt = enc.GetString( data, item_start_drop, item_end_drop - item_start_drop );
					//opt の中にname="ほげ"があるので、"を見つけます
					int fpos = opt.IndexOf( "name=\"" ) + 6;
					string parameter_name = opt.Substring( fpos, opt.IndexOf( "\"", fpos ) - fpos );
					//opt の中にfilename="ほげ"があるので、"を見つけます
					int fw = opt.IndexOf( "filename=\"" );
					string file_name = "";
					if ( fw >= 0 ) {
						fw += "filename=\"".Length;
						file_name = opt.Substring( fw, opt.IndexOf( "\"", fw ) - fw );
					}
					if ( file_name != "" ) {
						//ファイルだった
						parameter.Add( parameter_name, Convert.ToBase64String( data, item_start, item_end - item_start ) );
						parameter.Add( "filename", file_name );
					} else {
						//パラメータだった
						parameter.Add( parameter_name, enc.GetString( data, item_start, item_end - item_start ) );
					}
				}
			}
		}

		/// <summary>
		/// 配列を次の行に進めます
		/// </summary>
		private static int MoveNextLine( byte[] data, int pos ) {
			for ( int i = pos ; i < data.Length ; i++ ) {
				// Returns the index just past the next CRLF, or data.Length when no CRLF is found.
				if ( data[i] == '\r' && data[i + 1] == '\n' ) {
					return i + 2;
				}
			}
			return data.Length;
		}
		/// <summary>
		/// 配列の内容が等しいかどうか調べます
		/// </summary>
		private static bool ArrayEqual( byte[] a, int ia, byte[] b, int ib, int len ) {
			for ( int i = 0 ; i < len ; i++ ) {
				if ( a[ia + i] != b[ib + i] ) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// パラメータからキャッシュIDを探し出します
		/// </summary>
		private static Guid ExtractGuidFromAddress( StringDictionary parameters ) {
			// For /id/x.html the ID is the text between the first two slashes; for the root
			// directory the file name itself is parsed. Anything that is not a valid Guid gives
			// Guid.Empty, which sends the request to the menu handlers.
			try {
				if ( 
					parameters["_directory"] != null && 
					parameters["_directory"] != "/" 
				) {
					return new Guid( parameters["_directory"].Substring( 1, parameters["_directory"].IndexOf( "/", 1 ) - 1 ) );
				} else if ( parameters["_directory"] == "/" ) {
					return new Guid( parameters["_filename"] );
				} else {
					return Guid.Empty;
				}
			} catch {
				return Guid.Empty;
			}
		}

		/// <summary>
		/// BASIC認証を通過できるかどうかを調べます。
		/// </summary>
		public static bool HasAuthority( StringDictionary param ) {
			// Returns true when no check is required. Otherwise the text after basic in the
			// Authorization header is Base64-decoded with Encoding.Default and compared, trimmed,
			// with BasicPassword. An empty or ":" setting rejects every request that needs
			// authority, and invalid Base64 throws to the caller.
			if ( IsNeedAuthority( param ) == true ) {
				if ( param.ContainsKey( "_authorization" ) == true ) {
					string auth = param["_authorization"].Trim();
					auth = auth.Substring( auth.ToLower().IndexOf( "basic" ) + 5 );
					string rs = Encoding.Default.GetString( Convert.FromBase64String( auth ) );
					if ( HttpServerSetting.BasicPassword == ":" || HttpServerSetting.BasicPassword == "" ) {
						return false;
					} else if ( rs.Trim() == HttpServerSetting.BasicPassword ) {
						return true;
					} else {
						return false;
					}
				} else {
					return false;
				}
			} else {
				return true;
			}
		}

		/// <summary>
		/// BASIC認証が必要かどうか判断します
		/// </summary>
		private static bool IsNeedAuthority( StringDictionary param ) {
			if ( HttpServerSetting.AlwaysAuthorize == true ) {
				return true;
			} else if ( HttpServerSetting.AuthorizeLocalAccess == true ) {
				return true;
			} else if ( HttpServerSetting.PublicMode == true ) {
				if ( param["_ip"] == "127.0.0.1" || param["_ip"] == NetworkAddress.LocalAddress.ToString() ) {
					return false;
				} else {
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// HTTPサーバのアクセスログは出力するのに使います
	/// </summary>
	public class HttpServerLogger {
		/// <summary>
		/// Takes the status code from the first three characters when they are numeric and more
		/// text follows, so 404 Not found logs 404; any other text logs 500.
		/// </summary>
		public static void AppendLog( Socket sock, StringDictionary param, string msg, int dataSize ) {
			int ret = 500;
			string status = msg.Trim();
			if ( status == "" ) {
				ret = 500;
			}
			if ( 
				status.Length > 3 &&
				TextUtility.IsNumeric( status.Substring( 0, 3 ) ) == true 
			) {
				ret = Int32.Parse( status.Substring( 0, 3 ) );
			}
			AppendLog( sock, param, ret, dataSize );
		}

		/// <summary>
		/// Writes the same line as the overload below, except that the exception message, with its
		/// newlines removed, goes inside the user-agent field.
		/// </summary>
		public static void AppendLog( Socket sock, StringDictionary param, int retValue, int dataSize, Exception ex ) {
			StringBuilder sb = new StringBuilder();
			try {
				sb.Append( ( (IPEndPoint)sock.RemoteEndPoint ).Address.ToString() );
			} catch {
				sb.Append( "UnknownIP" );
			}
			sb.Append( " " );
			sb.Append( "- -" );
			sb.Append( " " );
			sb.Append( "[" );
			sb.Append( DateTime.Now.ToString( "dd\\/MMM\\/yyyy\\:HH\\:mm\\:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo ) );
			sb.Append(" +0900]" );
			sb.Append( " " );
			sb.Append( "\"" );
			try {
				sb.Append( param["_method"].TrimEnd( "\r\"".ToCharArray() ) );
			} catch {
				sb.Append( "Unknown" );
			}
			sb.Append( " " );
			try {
				sb.Append( param["_path"].TrimEnd( "\r\"".ToCharArray() ) );
			} catch {
				sb.Append( "Unknown" );
			}
			sb.Append( " " );
			try {
				sb.Append( param["_version"].TrimEnd( "\r\"".ToCharArray() ) );
			} catch {
				sb.Append( "Unknown" );
			}
			sb.Append( " " );
			sb.Append( "\"" );
			sb.Append( " " );
			sb.Append( retValue.ToString() );
			sb.Append( " " );
			sb.Append( dataSize.ToString() );
			sb.Append( " " );
			if ( param.ContainsKey( "_referer" ) == true ) {
				sb.Append( "\"" + param["_referer"] + "\"" );
			} else {
				sb.Append( "\"\"" );
			}
			sb.Append( " " );
			if ( param.ContainsKey( "_user-agent" ) == true ) {
				sb.Append( "\"" + param["_user-agent"] + " " + ex.Message.Replace( "\n","" ).Replace( "\r","" ) + "\"" );
			} else {
				sb.Append( "\" " + ex.Message.Replace( "\n","" ).Replace( "\r","" ) + "\"" );
			}
			sb.Append( "\r\n" );
			AppendLog( sb.ToString() );
		}

		/// <summary>
		/// Builds a combined-style line: client IP, "- -", the time in brackets, then method, path
		/// and version in quotes, status, size, quoted referer and quoted user agent. The +0900
		/// offset is fixed text whatever the machine's time zone.
		/// </summary>
		public static void AppendLog( Socket sock, StringDictionary param, int retValue, int dataSize ) {
			StringBuilder sb = new StringBuilder();
			try {
				sb.Append( ( (IPEndPoint)sock.RemoteEndPoint ).Address.ToString() );
			} catch {
				sb.Append( "UnknownIP" );
			}
			sb.Append( " " );

			sb.Append( "- -" );
			sb.Append( " " );

			sb.Append( "[" );
			sb.Append( DateTime.Now.ToString( "dd\\/MMM\\/yyyy\\:HH\\:mm\\:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo ) );
			sb.Append(" +0900]" );
			sb.Append( " " );

			sb.Append( "\"" );
			try {
				// A missing field makes TrimEnd throw on null, and Unknown is written instead.
				sb.Append( param["_method"].TrimEnd( "\r\"".ToCharArray() ) );
			} catch {
				sb.Append( "Unknown" );
			}
			sb.Append( " " );
			try {
				sb.Append( param["_path"].TrimEnd( "\r\"".ToCharArray() ) );
			} catch {
				sb.Append( "Unknown" );
			}
			sb.Append( " " );
			try {
				sb.Append( param["_version"].TrimEnd( "\r\"".ToCharArray() ) );
			} catch {
				sb.Append( "Unknown" );
			}
			sb.Append( " " );
			sb.Append( "\"" );

			sb.Append( " " );

			sb.Append( retValue.ToString() );
			sb.Append( " " );

			sb.Append( dataSize.ToString() );
			sb.Append( " " );

			if ( param.ContainsKey( "_referer" ) == true ) {
				sb.Append( "\"" + param["_referer"] + "\"" );
			} else {
				sb.Append( "\"\"" );
			}
			sb.Append( " " );

			if ( param.ContainsKey( "_user-agent" ) == true ) {
				sb.Append( "\"" + param["_user-agent"] + "\"" );
			} else {
				sb.Append( "\"\"" );
			}
			sb.Append( "\r\n" );
			AppendLog( sb.ToString() );
		}

		
		/// <summary>
		/// ログファイルへの書き込みを排他制御します
		/// </summary>
		private static System.Threading.AutoResetEvent _done = new System.Threading.AutoResetEvent( true );

		/// <summary>
		/// _done starts signalled and works as a lock, so only one thread appends at a time; Set in
		/// finally releases it even when the write fails.
		/// </summary>
		private static void AppendLog( string line ) {
			try {
				_done.WaitOne();
				// One file per day, named yyyyMMdd.log under LogFilePath. The line is encoded with
				// Encoding.Default, and write errors are printed to the console and dropped.
				string file = Path.Combine( HttpServerSetting.LogFilePath, DateTime.Now.ToString( "yyyyMMdd" ) ) + ".log";
				if ( !File.Exists( file ) ) {
					File.Create( file ).Close();
				}
				using ( FileStream fs = new FileStream( file, FileMode.Append, FileAccess.Write, FileShare.Read) ) {
					byte[] data = Encoding.Default.GetBytes( line );
					fs.Write( data, 0, data.Length );
					fs.Close();
				}
			} catch ( Exception ex ) {
				Console.WriteLine( ex.ToString() );
			} finally {
				_done.Set();
			}
		}
	}
}
