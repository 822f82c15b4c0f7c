/*
 * Converts between a single line of comma-separated text and its fields. BuildCSVLine quotes each
 * value through buildCSVSafeString and joins the results with commas. ParseCSVLine walks the line
 * and calls cutNextCSVItem once per field; that call fills a StringBuilder and returns the index
 * of the comma or line end that closes the field, so the caller can step past it.
 */
using System;
using System.Collections;
using System.Text;

namespace LTUtil
{
	public class CSV
	{
		#region literal formatter
		/// <summary>
		/// Text holding a double quote is wrapped in quotes with each inner quote doubled, and text
		/// holding only a comma is just wrapped; for example a"b becomes "a""b" and a,b becomes
		/// "a,b", while other text comes back unchanged.
		/// </summary>
		static private string buildCSVSafeString(object target){
			string itemText = target.ToString();
			if (itemText.IndexOf("\"")!=-1){
				StringBuilder result = new StringBuilder("");
				int p=0;
				result.Append("\"");
				while(true){
					if (p>=itemText.Length)break;
					if (itemText[p]=='"')
						result.Append("\"\"");
					else
						result.Append(itemText[p]);
					p++;
				}
				result.Append("\"");
				return result.ToString();
			} else if (itemText.IndexOf(",")!=-1){
				return "\""+itemText+"\"";
			} else {
				return itemText;
			}
		}
		/// <summary>
		/// オブジェクトの配列を 一つのCSVに整形します。
		/// </summary>
		/// <param name="values"></param>
		/// <returns></returns>
		static public string BuildCSVLine(object[] values){
			// An empty array is refused with ArgumentOutOfRangeException instead of yielding an
			// empty line.
			if (values.Length==0)
				throw new ArgumentOutOfRangeException("values","ゼロ個のデータをCSVに書式化することはできません。");
			StringBuilder result = new StringBuilder();
			bool head = true;
			foreach(object obj in values){
				if (head){
					head = false;
				} else {
					result.Append(',');
				}
				result.Append(buildCSVSafeString(obj));
			}
			return result.ToString();
		}
		#endregion
		#region Literal Extractor
		/// <summary>
		/// p から読み始めて、次のアイテム開始位置をreturnし、引数itemに抽出した文字列をかき込みます。
		/// </summary>
		/// <param name="line">解析する行</param>
		/// <param name="p">解析を開始する位置</param>
		/// <param name="item">抽出された文字列が格納される StringBuilder </param>
		/// <returns>"2つ目のDQ"を指す</returns>
		static private int cutNextCSVItem(string line,int p,StringBuilder item){
			// Trace of "a,b",c from p=0: the opening quote is skipped and inDQ set, the inner
			// comma is kept as text, and the quote at index 4 is followed by a comma, so 5 is
			// returned with item holding a,b.
			bool inDQ = false; // "  " の内部
			// 1文字目から始める。
			if (line[p]=='"'){
				// 初めは DQ 
				p++; // skip "
				inDQ = true;
			}
			while(true){
				// p----|
				//		V
				// ------ + ------- "位置。
				if (p>=line.Length){
					break;
				} else if (p+1<line.Length && line[p]=='"' && line[p+1]=='"'){
					// ""を検出
					item.Append('"');
					p+=2;
				} else {
					// A closing quote inside a quoted field returns the index just past it, which
					// is the comma or the line end, so that quote is never appended; a doubled
					// quote was already turned into one quote above, inside or outside quotes.
					if (p+1==line.Length && line[p]=='"') { // inDQだと一発で返るので一個短い
						// 最後が 0x22で終わったらDQ終了。
						if (inDQ){
							// 文字列の終端を発見
							return p+1;
						}
					}
					if (p+1<line.Length && line[p]=='"' && line[p+1]==','){
						// DQのおわり
						if (inDQ){
							// 文字列の終端を発見
							return p+1;
						}
					}
					if (line[p]==',' && !inDQ) {
						// 文字列の終端を発見
						return p;
					}
					item.Append(line[p]);
					p++;
				}
			}
			return p;
		}
		static public string[] ParseCSVLine(string csvLine){
			ArrayList result = new ArrayList();
			int p=0;
			while(true){
				// Only reached when the line is empty or the previous field ended on a trailing
				// comma, so an empty line gives one empty field and a, gives a and an empty field.
				if (p>=csvLine.Length){
					result.Add("");
					break;
				} else {
					StringBuilder item = new StringBuilder("");
					p = cutNextCSVItem(csvLine,p,item);
					result.Add(item.ToString());
					if (p>=csvLine.Length){
						break;
					} else {
						// この時点で、pはカンマを指している。
						// ここでカンマを読み飛ばして+1をしていないのは、
						// 行末で、カンマが存在せず、文字列だけのときに、
						// 行末が戻っている可能性があり、次の周回があるか否かの判断のため。
						p++;
					}
				}
			}
			return (string[])result.ToArray(typeof(string));
		}
		#endregion
	}
}
