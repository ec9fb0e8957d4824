/*
 * Routes a parsed POST request to a handler and returns the response body bytes. The one-argument
 * overload serves addresses without a cache ID: it tests the requested name under the empty key,
 * plus the bbs.cgi path, in a fixed order, and anything unmatched falls to PageCreateProcessor.
 * The overload taking a Guid reads that cache's stored header and picks a handler by its web type.
 */
using System;
using System.Collections.Specialized;

namespace RinGOch {
    using PostProcessors;

	/// <summary>
	/// HTTPのPOSTメソッドによって送信されてきたデータを処理するクラスです。
	/// </summary>
	public class HttpPostDataProcessor {
        /// <summary>
		/// POSTされてきたデータを処理します
		/// </summary>
        public static byte[] Process(StringDictionary param) {
            // The empty key holds the requested file name, which HttpServer sets to index.html
            // when the address names no file.
            if (param[""].StartsWith("manage.p2p")) {
                return ManagementProcessor.Process(param);
            } else if (param["_path"] == "/test/bbs.cgi") {
                return TwoChPostProcessor.Process(param);
            } else if (param[""].StartsWith("trip.p2p")) {
                return TripGenerateProcessor.Process(param);
            } else if (param[""].StartsWith("chat.p2p")) {
                return ChatProcessor.Process(param);
            } else if (param[""].StartsWith("ignore.p2p")) {
                return ManagementProcessor.ProcessIgnore(param);
            } else if (param[""].StartsWith("delete.p2p")) {
                return ManagementProcessor.ProcessDelete(param);
            } else if (param[""].StartsWith("blogmgr.p2p")) {
                return HtmlGenerators.BlogEngine.ProcessManage(param);
            } else if (param[""].StartsWith("cachetools.p2p")) {
                string mime = "text/html";
                // Generate may change the MIME type through ref, but that value is dropped here
                // because the caller has already chosen one.
                return HtmlGenerators.MenuGenerator.Generate(param, ref mime);
			}
            return PageCreateProcessor.Process(param);
        }

		/// <summary>
		/// POSTされてきたデータを処理します。
		/// </summary>
        public static byte[] Process(Guid id, StringDictionary param) {
            WebHeaderInfo whi = WebCacheReader.ReadHeader(id);
            switch(whi.Type) {
                case WebType.TextOnlyBoard:
                case WebType.FileBoard:
                case WebType.ImageBoard:
                    if (param["_filename"] == "abon.p2p") {
                        return BbsProcessor.ProcessResAbon(whi, param);
                    } else {
                        return BbsProcessor.Process(whi, param);
                    }
				case WebType.Wiki:
					return WikiProcessor.Process(whi, param);
                case WebType.Blog:
                    return HtmlGenerators.BlogEngine.Process(whi, param);
            }
            // A null result reaches HttpServer, which sends it as an empty body.
            return null;
        }

	}
}
