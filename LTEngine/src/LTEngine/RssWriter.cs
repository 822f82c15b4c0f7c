/*
 * Writes an RSS 1.0 (RDF) feed of the newest logged messages, at most 15, for the list chosen by
 * paramTable, using an XmlTextWriter over the caller's TextWriter. The channel header carries the
 * title, link and dc metadata, plus a dc:date taken from the newest message. A descending list of
 * message numbers is built once and walked twice: first for the rdf:Seq of li resources, then for
 * one item per message. Messages that throw FileNotFoundException or have unparseable dates drop
 * only the affected parts. The outer finally only flushes, leaving the TextWriter open for the
 * caller.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;

using DataHandlerV4;
using LTUtil;

namespace LTEngine
{
	public class RssUtility
	{
		public static string FormatRssDate(DateTime datetime)
		{
			// Converts to UTC first, then formats with literal T and Z; for example, 09:30:00
			// local time in a UTC+9 zone becomes 00:30:00Z.
			return datetime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
		}
	}
	public static class RSS
	{
		private const string rss10ns = "http://purl.org/rss/1.0/";
		private const string rdfns = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
		private const string dcns = "http://purl.org/dc/elements/1.1/";

		public static void WriteRss(MLBody ml3Body,TextWriter textWriter,Hashtable paramTable)
		{
			ML4OneML mldb = ml3Body.GetOneML(paramTable);

			if(mldb == null)
			{
				throw new LTMacroException("MLIDエラー");
			}

			XmlTextWriter x;

			x = new XmlTextWriter(textWriter);
			try
			{
				//要素の開始タグを作成する
				//ここでは<rdf:RDF>
				x.Formatting = Formatting.Indented;
				// The RSS 1.0 default namespace and the dc prefix are declared on the root, so the
				// channel and item elements below use them without redeclaring.
				x.WriteStartElement("rdf", "RDF", rdfns);
				x.WriteAttributeString("xmlns", null, rss10ns);
				x.WriteAttributeString("xmlns", "dc", null, dcns);
				x.WriteAttributeString("xml", "lang", null, "ja");
			
				x.WriteStartElement("channel", rss10ns);
				string url = mldb.GetURL(ml3Body.ContentsObj.OnePortDB);
				x.WriteAttributeString("about", rdfns, url);
				x.WriteElementString("title", rss10ns, (mldb.BasicInfoDB.GetProperty("mlname")??"") + " Update Information");
				x.WriteElementString("link", rss10ns, mldb.GetURL(ml3Body.ContentsObj.OnePortDB));
				x.WriteElementString("title", dcns, mldb.BasicInfoDB.GetProperty("mlname") ?? "");
				x.WriteElementString("creator", dcns, mldb.BasicInfoDB.GetProperty("mladmin") ?? "");

				// The channel date comes from the Date header of the highest-numbered message.
				int dateMessageid = mldb.Log.GetMaxMessageCount();
			
				try
				{
					LTUtil.MailHeaders header = mldb.Log.GetContentHeader(dateMessageid);
					DateTime date = RFC2822.getDateFromMailDate(header["Date"]);

					x.WriteElementString("date", dcns, RssUtility.FormatRssDate(date));
				}
				catch(FileNotFoundException)
				{
					//メッセージが一件も存在しない時はここに来る
				}
				catch(System.FormatException)
				{
					// An unparseable Date header leaves only the channel's dc:date out.
				}
			
				x.WriteElementString("language", dcns, "ja");
				x.WriteElementString("description", rss10ns, "このRSSデータは、指定リスト板の最近の更新15コンテンツです。");

				//items
				x.WriteStartElement("items", rss10ns);
			
				//item seq
				x.WriteStartElement("Seq", rdfns);
			
				int maxid = mldb.Log.GetMaxMessageCount();
				// This keeps a window of 15; for example, max 40 and min 1 give 26..40. Max 10
				// gives -4, which is raised to the log's minimum.
				int minid = maxid - 15 + 1;
				if(minid < mldb.Log.GetMinMessageCount())
					minid = mldb.Log.GetMinMessageCount();

				// With no messages the open rdf:Seq, items, channel and RDF are closed before the
				// early return; the finally block only flushes.
				if(minid < 0 || maxid < 0)
				{
					x.WriteEndDocument();
					return;
				}

				ArrayList list = new ArrayList();
				// The list runs newest first, and the condition i > minid - 1 keeps minid itself.
				for(int i = maxid;i > minid - 1;i--)
					list.Add(i);
			
				//先にlogに対するitemを全部書く
				foreach(int i in list)
				{
					try
					{
						string uri = mldb.GetURLBase(ml3Body.ContentsObj.OnePortDB) + "log.html?MLID=" + mldb.BasicInfoDB.IDName + "&N=" + i.ToString();

						x.WriteStartElement("li", rdfns);
						x.WriteAttributeString("rdf", "resource", rdfns, uri);
						x.WriteEndElement();
					}
					catch(FileNotFoundException)
					{
						//endMessageまでの間にメッセージが削除された場合はここに来る
						continue;
					}
				}

				// RSS/RDFのheaderの終了タグを書く
				x.WriteEndElement();
				// Together with the preceding call, these close rdf:Seq, items and channel in that
				// order, so the items that follow become siblings of channel.
				x.WriteEndElement();
		
				x.WriteEndElement();
				foreach(int i in list)
				{
					string uri = mldb.GetURLBase(ml3Body.ContentsObj.OnePortDB) + "log.html?MLID=" + mldb.BasicInfoDB.IDName + "&N=" + i.ToString();

					x.WriteStartElement("item", rss10ns);
					x.WriteAttributeString("rdf", "about", rdfns, uri);
					
					try
					{
						LTUtil.MailHeaders header = mldb.Log.GetContentHeader(i);
						LTUtil.MIME.DecodeMimeHeader(header["From"]);
						string subject = LTUtil.MIME.DecodeMimeHeader(header["Subject"]);
						// Descriptions are cut to the first 100 characters of the first text body;
						// a shorter body is kept whole through Math.Min.
						string body = mldb.Log.GetFirstTextBody(i).Substring(0,Math.Min(mldb.Log.GetFirstTextBody(i).Length,100));

						x.WriteElementString("title", rss10ns, subject);
						x.WriteElementString("link", rss10ns, uri);
						x.WriteElementString("description", rss10ns, body);
				
						try
						{
							// An unparseable Date header leaves out only this item's dc:date; the
							// subject is still written.
							x.WriteElementString("date", dcns, RssUtility.FormatRssDate(RFC2822.getDateFromMailDate(header["Date"])));
						}
						catch(System.FormatException)
						{
						}

						x.WriteElementString("subject", dcns, subject);
					}
					catch(FileNotFoundException)
					{
						//メッセージが削除された場合はここに来る
						continue;
					}
					finally
					{
						// This runs even when the catch continues, so an item for a deleted
						// message still closes, holding only its rdf:about.
						x.WriteEndElement();
					}
				}

				// 終了要素を出力
				// </items>
				x.WriteEndElement();
			}
			finally
			{
				x.Flush();
			}
		}
	}

}
