/*
 * Represents the outcome of an authentication check as an object with an HTTP status code, a short
 * name, body text and an optional extra header line. Authenticator subclasses pick one of these
 * outcomes. Each concrete class fixes its own status, and most append a caller-supplied reason
 * after an HTTP/1.0 status line in the body. Only UnauthorizeResult overrides the extra header,
 * adding a Basic authentication challenge.
 */
namespace LTEngineAuthenticator {

	public abstract class AuthenticateResult {
		public abstract int HTTPResultCode { get; }
		public abstract string SimpleName { get; }
		public abstract string TextBody { get; }

		/// <summary>
		/// An empty string means no extra header; overrides return a whole header line with no
		/// trailing line break.
		/// </summary>
		public virtual string AdditionalHeader { 
			get { return ""; }
		}
	}

	// 認証失敗時に返す401 Unauthorized 
	public class UnauthorizeResult : AuthenticateResult {
		private readonly string realmMessage;

		public override int HTTPResultCode { get { return 401; } }

		public override string SimpleName { get { return "Unauthrozied"; } }

		public override string TextBody {
			get { return "HTTP/1.0 401 Unauthorized"; }
		}

		public override string AdditionalHeader {
			get {
				// The realm is inserted as given between double quotes; for example, "X
				// Administrator" gives WWW-Authenticate: Basic realm="X Administrator".
				return "WWW-Authenticate: Basic realm=\"" + realmMessage +
					"\"";
			}
		}

		public UnauthorizeResult(string realmMessage) {
			this.realmMessage = realmMessage;
		}
	}

	public class ForbiddenResult : AuthenticateResult {
		private readonly string reasonMessage;
		public override int HTTPResultCode { get { return 403; } }

		public override string SimpleName { get { return "Forbidden"; } }

		public override string TextBody {
			// The reason follows the status line after a CRLF; a null reason concatenates as
			// empty.
			get { return "HTTP/1.0 403 Forbidden\r\n" + reasonMessage; }
		}

		public ForbiddenResult(string reasonMessage) {
			this.reasonMessage = reasonMessage;
		}
	}

	/// <summary>
	/// Returned when no mailing list matches the request parameters. Unlike NotFoundResult, its
	/// body has no status line.
	/// </summary>
	public class MLDBNotFoundResult : AuthenticateResult {
		public override int HTTPResultCode { get { return 404; } }

		public override string SimpleName { get { return "Not found"; } }

		public override string TextBody {
			get { return
					"Mailing List ID was not specified.\r\n" +
					"Please go start-page and click the links."
			;}
		}
	}

	// URL指定誤り404 Not Found
	public class NotFoundResult : AuthenticateResult {
		private readonly string reasonMessage;
		public override int HTTPResultCode { get { return 404; } }

		public override string SimpleName { get { return "Not found"; } }

		public override string TextBody {
			get { return "HTTP/1.0 404 Not found\r\n" + reasonMessage; }
		}

		public NotFoundResult(string reasonMessage) {
			this.reasonMessage = reasonMessage;
		}
	}

	// 未実装の場合501 Not implemented
	public class NotImplementedResult : AuthenticateResult {
		private readonly string reasonMessage;
		public override int HTTPResultCode { get { return 501; } }

		public override string SimpleName { get { return "Not implemented"; } }

		public override string TextBody {
			get { return "HTTP/1.0 501 Not implemented\r\n" + reasonMessage; }
		}

		public NotImplementedResult(string reasonMessage) {
			this.reasonMessage = reasonMessage;
		}
	}

	// 400 Bad Request
	public class BadRequestResult : AuthenticateResult {
		private readonly string reasonMessage;
		public override int HTTPResultCode { get { return 400; } }

		public override string SimpleName { get { return "Bad request"; } }

		public override string TextBody {
			get { return "HTTP/1.0 400 Bad request\r\n" + reasonMessage; }
		}

		public BadRequestResult(string reasonMessage) {
			this.reasonMessage = reasonMessage;
		}
	}

	// サービス未実行
	public class ServiceUnavailableResult : AuthenticateResult {
		private readonly string reasonMessage;
		public override int HTTPResultCode { get { return 503; } }

		public override string SimpleName { get { return "Service Unavailable"; } }

		public override string TextBody {
			get { return "HTTP/1.0 503 Service Unavailable\r\n" + reasonMessage; }
		}

		public ServiceUnavailableResult(string reasonMessage) {
			this.reasonMessage = reasonMessage;
		}

		/// <summary>
		/// The parameterless form supplies a fixed suspension message; UserWriteAuthenticator uses
		/// it for a ServiceUnavailable security code.
		/// </summary>
		public ServiceUnavailableResult() {
			this.reasonMessage = "List-Ban was suspended. Please try again later.";
		}
	}

	// サービス過負荷
	public class ServiceBusyResult : AuthenticateResult {
		/// <summary>
		/// Shares status 503 and SimpleName with ServiceUnavailableResult, but its body is fixed
		/// English and Japanese text with no status line, so the two can be told apart only by
		/// type.
		/// </summary>
		public override int HTTPResultCode { get { return 503; } }

		public override string SimpleName { get { return "Service Unavailable"; } }

		public override string TextBody {
			get { return "Server is too busy. Please try again later." +
					"\r\n" +
					"サーバーは混雑しています。時間をおいてから、" +
					"またお試し下さい。";
			}
		}
	}

	/// <summary>
	/// Success: status 200 with an empty name and body.
	/// </summary>
	public class OKResult : AuthenticateResult {
		public override int HTTPResultCode { get { return 200; } }

		public override string SimpleName { get { return ""; } }

		public override string TextBody { get { return ""; } }
	}
}
