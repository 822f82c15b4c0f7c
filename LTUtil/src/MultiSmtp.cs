/*
 * Spreads one mail's recipient list over several MultiSmtpThread workers, one per server. sendMail
 * cuts the list into chunks and hands each chunk to the next available worker in round-robin
 * order, sleeping one second after each pass. It then waits until no worker is busy, passing
 * pending resend requests to free workers. If every worker becomes disabled, it cancels all
 * requests and returns early. Afterwards the aggregate queries collect unknown recipients, error
 * state and error messages across the workers. Workers are added through the constructor or
 * addServer; their order sets the dispatch order.
 */
using System;
using System.Collections;

namespace LTUtil
{
	/// <summary>
    /// バッチ処理用メール送信クラス
	/// </summary>
	public class MultiSmtp
	{
        public const string crlf = "\r\n";
        /// <summary>
        /// Bounds on how many recipients one worker receives in a single dispatch.
        /// </summary>
        private const int minRecipient = 1;
        private const int maxRecipient = 100;

        // 複数スレッド対応メール送信クラスのリスト
        private ArrayList smtpThreads;

		/// <summary>
        /// コンストラクタ
		/// </summary>
        public MultiSmtp()
		{
            smtpThreads = new ArrayList();
		}

        /// <summary>
        /// トレースモードへの設定／解除
        /// </summary>
        public virtual void setVerbose(bool flag)
        {
            // Only the workers added so far are updated; the flag is not stored, so servers added
            // later are not affected.
            IEnumerator e = smtpThreads.GetEnumerator();
            while (e.MoveNext())
            {
                ((MultiSmtpThread)e.Current).setVerbose(flag);
            }
        }

		/// <summary>
		/// コンストラクタ
		/// </summary>
        /// <param name="smtpServers">サーバーのリスト</param>
        /// <param name="timeoutSecond">タイムアウトまでの秒数</param>
        /// <exception cref="FormatException">ポート番号の指定が不正な場合</exception>
        public MultiSmtp(ArrayList smtpServers, int timeoutSecond)
		{
            // スレッドのリストを初期化する。
            smtpThreads = new ArrayList();

            // Each entry is split into tokens: the first is the host and the second is the port,
            // which is 25 when absent. Further tokens are ignored, and an entry with no tokens
            // adds no server. A port that Int32.Parse rejects throws out of the constructor.
            IEnumerator e = smtpServers.GetEnumerator();
            while (e.MoveNext())
            {
                // 文字列表現を取り出す
                SupportClass.Tokenizer tok = new SupportClass.Tokenizer((string)e.Current);

                int port = 25;
                string server = null;

                if (tok.HasMoreTokens())
                {
                    // サーバー名を取り出す
                    server = tok.NextToken();
                }

                if (tok.HasMoreTokens())
                {
                    // ポート番号を取り出す。
                    port = Int32.Parse(tok.NextToken());
                }

                if (server != null)
                    addServer(server, port, timeoutSecond);
            }
		}


        /// <summary>
        /// サーバーを追加する。
        /// </summary>
        /// <param name="name">サーバーのホスト名</param>
        /// <param name="port">ポート番号</param>
        /// <param name="timeoutSecond">タイムアウトまでの秒数</param>
        public virtual void addServer(string name, int port, int timeoutSecond)

        {
            MultiSmtpThread mst = new MultiSmtpThread();
            mst.setServer(name, port, timeoutSecond);
            smtpThreads.Add(mst);
        }

        /// <summary>
        /// メールを送信する。
        /// </summary>
        /// <param name="amail">送るメール</param>
        /// <param name="fromAddress">送信元メールアドレス</param>
        /// <param name="toAddress">相手のメールアドレスのリスト</param>
        public virtual void sendMail(TransferSafeInetMail amail, string fromAddress, ArrayList toAddress)
        {
            // 一つの MultiSmtpThread がいくつの宛先を処理するかを
            // 計算する。

            int part = smtpThreads.Count == 0 ? 0 : (toAddress.Count + smtpThreads.Count - 1) / smtpThreads.Count;
            // part is the ceiling of recipients per worker, clamped to 1..100. For example, 250
            // recipients on 2 servers gives (250+1)/2 = 125, which is cut to 100, so chunks of
            // 100, 100 and 50 go out; with no servers part is 0 and becomes 1.
            if (part < minRecipient)
                part = minRecipient;
            if (part > maxRecipient)
                part = maxRecipient;

            // 入力されたすべてのメールアドレスが処理されるように
            // ループする。

            int beg = 0;
            // sno walks the workers round-robin, while beg is the index of the first recipient not
            // yet handed out.
            int sno = 0;

            while (beg < toAddress.Count)
            {
                // With no servers this is true at once, so an empty worker list returns here
                // instead of indexing smtpThreads.
                if (isAllDisabled())
                {
                    clearAllRequests();
                    return;
                }

                MultiSmtpThread mst = (MultiSmtpThread)smtpThreads[sno];
                // Busy workers are skipped; only an available one receives a chunk, copied into a
                // new list before it is handed over.
                if (mst.isAvailable())
                {
                    ArrayList arr = new ArrayList();

                    int n = part;

                    // メールアドレスの残り数が一度に処理すべき数より
                    // 少ない場合には、少ない方までにする。

                    if (n > (toAddress.Count - beg))
                        n = toAddress.Count - beg;

                    // メールアドレス配列にコピーする。

                    for (int i = 0; i < n; i++)
                        arr.Add(toAddress[beg + i]);

                    // 配列にコピーしたメールアドレスを MultiSmtpThread
                    // に渡して処理を起動する。

                    mst.sendMail(amail, fromAddress, arr);

                    beg += arr.Count;

                }

                sno++;
                // After each full pass over the workers the loop sleeps one second, whether or not
                // anything was dispatched; an interrupt is only logged and the loop goes on.
                if (sno >= smtpThreads.Count)
                {
                    sno = 0;
                    try
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(TimeSpan.TicksPerSecond));//1s
                    }
                    catch (System.Threading.ThreadInterruptedException ex)
                    {
                        Verbose.WriteLine(ex);
                    }

                }
            }

            // すべてのスレッドが待機状態になったかチェックする。
            // その際、Resend リクエストがかかったままのスレッドが
            // ないことも確認する。

            while (!isAllDone())
            {
                if (isAllDisabled())
                {
                    clearAllRequests();
                    return;
                }

                // Each pass gives every pending resend request to a free worker, blocking in
                // getFreeMST until one is available, or cancels the request when getFreeMST
                // returns null; workers without a request are cleared as well.
                IEnumerator e = smtpThreads.GetEnumerator();
                while (e.MoveNext())
                {
                    MultiSmtpThread mst = (MultiSmtpThread)e.Current;
                    if (mst.isResendRequested())
                    {
                        MultiSmtpThread free = getFreeMST();
                        if (free != null)
                            mst.resend(free);
                        else
                            mst.clearResend();
                    }
                    else
                        mst.clearResend();
                }

                try
                {
                    System.Threading.Thread.Sleep(new TimeSpan(TimeSpan.TicksPerSecond));//1s
                }
                catch (System.Threading.ThreadInterruptedException ex)
                {
                    Verbose.WriteLine(ex);
                }

            }
        }

        /// <summary>
        /// リスト中にある MultiSmtpThread で待機中のものを返す。
        /// リストをサーチしている間に disable になったら、
        /// null を返す。
        /// </summary>
        public virtual MultiSmtpThread getFreeMST()
        {
            // Polls the workers in order and sleeps one second after each full pass, so it can
            // wait as long as all workers stay busy but not disabled; with no workers it returns
            // null at once.
            int sno = 0;

            while (true)
            {
                if (isAllDisabled())
                    return null;

                MultiSmtpThread mst = (MultiSmtpThread)smtpThreads[sno];
                if (mst.isAvailable())
                    return mst;

                sno++;
                if (sno >= smtpThreads.Count)
                {
                    sno = 0;
                    try
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(TimeSpan.TicksPerSecond));//1s
                    }
                    catch (System.Threading.ThreadInterruptedException ex)
                    {
                        Verbose.WriteLine(ex);
                    }

                }
            }
        }

        /// <summary>
        /// Smtp サーバーに RCPT TO を行ったときに、相手が不明だった
        /// アドレスの一覧を返す。
        /// </summary>
        public virtual ArrayList getNoSuchUsers()
        {
            // Addresses are appended worker by worker, in the order the servers were added.
            ArrayList addr = new ArrayList();

            IEnumerator e = smtpThreads.GetEnumerator();
            while (e.MoveNext())
            {
                ArrayList sa = ((MultiSmtpThread)e.Current).getNoSuchUsers();

                IEnumerator ea = sa.GetEnumerator();
                while (ea.MoveNext())
                    addr.Add(ea.Current);
            }

            return addr;
        }


        /// <summary>
        /// すべての MultiSmtpThread の resend リクエストをキャンセルする。
        /// </summary>
        /// <returns>
        /// 常に true
        /// </returns>
        public virtual bool clearAllRequests()
        {
            IEnumerator e = smtpThreads.GetEnumerator();
            while (e.MoveNext())
            {
                MultiSmtpThread mst = (MultiSmtpThread)e.Current;
                mst.clearResend();
            }
            return true;
        }

        /// <summary>
        /// すべての MultiSmtpThread が待機状態になったら true を返す。
        /// </summary>
        public virtual bool isAllDone()
        {
            // One busy worker makes this false; with no workers it is true.
            IEnumerator e = smtpThreads.GetEnumerator();
            while (e.MoveNext())
            {
                MultiSmtpThread mst = (MultiSmtpThread)e.Current;
                if (mst.isWorking())
                    return false;
            }
            return true;
        }

		/// <summary>
        /// すべての MultiSmtpThread がサービス停止状態になったら
        /// true を返す。
		/// </summary>
        public virtual bool isAllDisabled()
        {
            // Vacuously true with no workers, which makes sendMail and getFreeMST return at once
            // when no server was added.
            IEnumerator e = smtpThreads.GetEnumerator();
            while (e.MoveNext())
                if (!((MultiSmtpThread)e.Current).isDisabled())
                    return false;
            return true;
        }

        /// <summary>
        /// サービス継続不能状態になったら true を返す。
        /// 現在は、すべての MultiSmtpThread がサービス停止状態に
        /// なったことをチェックしている。
        /// </summary>
        public virtual bool isFatalError()
        {
            return isAllDisabled();
        }

        /// <summary>
        /// 一つでも MultiSmtpThread にエラーがあったときに true を
        /// 返す。
        /// </summary>
        public virtual bool hasError()
        {
            IEnumerator e = smtpThreads.GetEnumerator();
            while (e.MoveNext())
                if (((MultiSmtpThread)e.Current).hasError())
                    return true;
            return false;
        }

        /// <summary>
        /// エラーメッセージを返す。
        /// </summary>
        public virtual string getErrMsg()
        {
            // Each failing worker adds its message followed by CRLF; the result is empty when none
            // failed.
            String s = "";

            IEnumerator e = smtpThreads.GetEnumerator();
            while (e.MoveNext())
            {
                MultiSmtpThread mst = (MultiSmtpThread)e.Current;

                if (mst.hasError())
                    s = s + mst.getErrMsg() + crlf;
            }

            return s;
        }
	}
}
