/*
 * Holds constant strings for a mailing list's file layout: one file extension and the keywords for
 * outbox, inbox, command inbox, deleted-message, access-log and thread files.
 */
namespace DataHandlerV4 {
    public class SpecialLayoutNames {
        public const string SpecialExt = ".ml4";
        public const string KEYWORD_etcoutbox = "etcoutbox";
        public const string KEYWORD_other_accesslog = "other_accesslog";
        public const string KEYWORD_outbox = "outbox";
        public const string KEYWORD_delmsg = "delmsg";
        public const string KEYWORD_inbox = "inbox";
        public const string KEYWORD_cmdinbox = "cmdinbox";
        public const string KEYWORD_accesslog = "accesslog";
        public const string KEYWORD_threads = "threads";
    }
}
