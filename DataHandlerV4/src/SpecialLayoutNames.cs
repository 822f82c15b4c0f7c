/*
 * Names the file extension and the name keywords of the list's file layout. LogManager uses the
 * length of KEYWORD_outbox to find the bucket number, while FileLayoutManagerForML writes the same
 * words as literals, so both must change together.
 */
namespace DataHandlerV4
{
	public class SpecialLayoutNames
	{
		public const string SpecialExt = ".ml4";
		
		public const string KEYWORD_etcoutbox = "etcoutbox"; //CheckFlagGetDirectoryを廃止し、ファイル名指定のライフに一貫する
		public const string KEYWORD_other_accesslog = "other_accesslog"; //CheckFlagGetDirectoryを廃するため
		public const string KEYWORD_outbox = "outbox";
		public const string KEYWORD_delmsg = "delmsg";
		public const string KEYWORD_inbox = "inbox"; //CheckFlagGetDirectoryを廃するため
		public const string KEYWORD_cmdinbox = "cmdinbox"; //CheckFlagGetDirectoryを廃するため
		public const string KEYWORD_accesslog = "accesslog";
		
		public const string KEYWORD_threads = "threads";
	}
}
