/*
 * Runs one SSH shell session driven by lines read from standard input, and reports progress to
 * standard output with the status markers from Constants. Main collects settings lines until a
 * command, sshtest or sshexecwait arrives. It then connects, opens a shell stream and, for each
 * command, sends it followed by an echo of an end marker, copying shell output to the console
 * until that marker's output returns. OrgReadLine runs on a second thread and passes single keys
 * through orgReadChar and whole lines through orgReadLine, so break keys are seen while the shell
 * runs. OutBreakCode writes break lines and the end marker to the shell.
 */
using System;
using System.IO;
using System.Threading;
using Renci.SshNet;

namespace sshCommand
{
    class Program
    {
        /// <summary>
        /// The single shell opened after connecting. Its Length is polled to learn how many bytes
        /// wait unread, and both stdInStreamWriter and reader wrap it.
        /// </summary>
        public static ShellStream shellStream;
        /// <summary>
        /// Stays null until the shell exists, and OutBreakCode checks for that before writing
        /// anything.
        /// </summary>
        public static StreamWriter stdInStreamWriter;
        public static StreamReader reader;

        public static SshClient sshClient;

        private static string url;
        private static int port;
        private static string username;
        private static string password;
        private static bool fPrivateKey;
        private static string privatekeyFileName;
        /// <summary>
        /// Set by sshtest. The command text itself is never sent, only the end marker, and the
        /// session ends after that marker comes back.
        /// </summary>
        private static bool fConnectTest;
        private static bool fFirstCommand;
        /// <summary>
        /// Sent as one line to the shell right after it opens, and again each time sshsetenv
        /// arrives after connecting.
        /// </summary>
        private static string env;

        /// <summary>
        /// Handshake slot for single keys. The main thread writes SETREADCHAR when it wants a key
        /// or PASSREADCHAR when it does not, and the input thread replaces SETREADCHAR with the
        /// code it read. The main thread resets the slot after acting on it, and volatile keeps
        /// each thread seeing the other's writes.
        /// </summary>
        private static volatile Int32 orgReadChar;
        /// <summary>
        /// Hand-off slot for whole lines. The input thread waits until it is null before storing a
        /// line, and the main thread sets it back to null once it has copied the line.
        /// </summary>
        private static volatile string orgReadLine;
        /// <summary>
        /// Set by the input thread after a line ends with Ctrl+C or Ctrl+Z. While it is true, that
        /// thread stops calling Console.Read and keeps offering the same break key until the main
        /// thread clears it after handling the break.
        /// </summary>
        private static volatile bool fEOF;

        /// <summary>
        /// Each return path below first aborts orgReadLineThread before leaving.
        /// </summary>
        static void Main(string[] args)
        {
            string[] strara;
            string recvStr;
            // Number of characters carried in strbf from earlier reads that have not been printed
            // yet.
            Int32 nextwrite = 0;
            Int32 readno, i, j, k;
            Char[] tmpchar;
            String strbf;
            bool fSetEnd = false;

            // fBreak records that a break key was already handled for the current command, so
            // later copies of the same key are only consumed and not acted on again.
            bool fBreak = fEOF = false;
            // While the slot holds PASSREADCHAR, the input thread keeps typed keys for the line
            // only and hands none over.
            orgReadChar = Constants.PASSREADCHAR;
            orgReadLine = null;
            Thread orgReadLineThread = new Thread(OrgReadLine);

            // 別スレッドでConsoleからの入力待受を開始する。
            orgReadLineThread.Start();

            fConnectTest = false;
            fFirstCommand = true;
            // Decides whether shell output is copied to the console. It is cleared while waiting
            // for the next line and set again when a command is sent.
            bool fConsoleOut = true;
            bool fEXECWait = false;

            // 接続情報の初期値
            port = 22;
            url = "192.168.0.0";
            username = "";
            password = "";
            env = "";
            fPrivateKey = false;
            privatekeyFileName = "";

            // 環境構築受け取り待ち
            // 待受終了後、SSHサーバに接続する。
            do
            {
                // 入力待受
                while (orgReadLine == null)
                {
                    // 入力文字を読むスレッドは入力文字を読んだら入力文字格納変数にセットし、未読状態到達まで待機する。  
                    // しかし、本プログラムが一度も当該文字を読んでいない場合で、BreakKeyを受けた場合には以下の通り処理する。
                    if (orgReadChar == Constants.PASSREADCHAR)
                        orgReadChar = Constants.SETREADCHAR;

                    // A value other than SETREADCHAR here is a key the input thread just
                    // delivered. Ordinary keys are only acknowledged by resetting the slot, since
                    // their text also arrives in the line.
                    switch (orgReadChar)
                    {
                        // Ctrl+D before connecting ends at once. OutBreakCode writes nothing
                        // because stdInStreamWriter is still null, and no status marker is
                        // written.
                        case 0x04: // Ctrl+D or EndKey
                            OutBreakCode();
                            orgReadLineThread.Abort();
                            return;
                        // Ctrl+Z or Ctrl+C before connecting reports SSH_M_STOP and waits
                        // SENDWAIT_TIME (200 ms) before ending.
                        case 0x1a: // Ctrl+Z or Break
                        case 0x03: // Ctrl+c
                            OutBreakCode();
                            Console.Write(Constants.SSH_M_STOP);
                            Console.Out.Flush();
                            Thread.Sleep(Constants.SENDWAIT_TIME);
                            orgReadLineThread.Abort();
                            return;
                        default:
                            if (orgReadChar != Constants.SETREADCHAR)
                                orgReadChar = Constants.SETREADCHAR;
                            else
                                Thread.Sleep(1);
                            break;
                    }
                }

                // Stringに設定
                recvStr = orgReadLine;
                // Cleared right after copying, so that the input thread, which waits for null, can
                // post the next line.
                orgReadLine = null;
                // An empty line, such as the one a break key ends, is passed over, so that the
                // switch above can report the break key.
                if (recvStr == "")
                    continue;

                // 文字列整理
                Console.Out.Flush();

                // 文字列splitその１
                strara = recvStr.Split(' ');

                // 受け取り簡易チェック
                switch (strara[0])
                {
                    // テストコネクション用コマンドチェック
                    case Constants.SSH_CONNECT_TEST:
                        // sshtest ends the setup phase. recvStr keeps the text "sshtest", but the
                        // send step skips it because fConnectTest is set.
                        fConnectTest = true;
                        fConsoleOut = true;
                        fSetEnd = true;
                        break;

                    // 終了コマンドチェック
                    case Constants.SSH_EXIT:
                    // "\x4" is the line the input thread posts when Console.Read reaches end of
                    // input.
                    case "\x4": // 入力の終端
                        Console.Write(Constants.SSH_M_EXIT);
                        Console.Out.Flush();
                        orgReadLineThread.Abort();
                        return;

                    // EXECwaitコマンドチェック。
                    case Constants.SSH_EXECWAIT:
                        // sshexecwait also ends setup. An empty line is sent in its place, so the
                        // shell runs only the end marker, and SSH_M_EXECWAIT reports when it
                        // returns.
                        fEXECWait = true;
                        fConsoleOut = true;
                        fSetEnd = true;
                        break;

                    // サーバへの接続先を受信
                    case Constants.SSH_SETURL:
                        // Only the first space-separated word is kept, as for port, user name and
                        // password. A password containing a space is therefore cut at the space,
                        // unlike the key file name below, which keeps the rest of the line.
                        url = strara[1];
                        break;

                    // サーバへの接続ポートを受信
                    case Constants.SSH_SETPORT:
                        // Parsed as decimal text; for example, "sshsetport 2222" sets 2222.
                        port = Int32.Parse(strara[1]);
                        break;

                    // ユーザ名を受信
                    case Constants.SSH_SETUSERNAME:
                        username = strara[1];
                        break;

                    // ユーザのパスワードを受信
                    case Constants.SSH_SETPASSWORD:
                        password = strara[1];
                        break;

                    // 秘密鍵を投げるか？受信
                    case Constants.SSH_SETPRIVATEKEY:
                        // Only the exact text "1" turns key authentication on; any other value
                        // turns it off.
                        if (strara[1] == "1")
                        {
                            fPrivateKey = true;
                        }
                        else
                        {
                            fPrivateKey = false;
                        }
                        break;

                    // 秘密鍵のファイル名受信
                    case Constants.SSH_SETPRIVATEKEYFN:
                        // ファイル名にスペースが含まれていた場合対応。
                        privatekeyFileName = recvStr.Substring(strara[0].Length + 1);
                        break;

                    // サーバ側で実施する環境設定
                    case Constants.SSH_ENV:
                        // A line with no argument sets an empty environment command.
                        env = recvStr.Substring(Math.Min(recvStr.Length, strara[0].Length + 1));
                        break;

                    // それ以外はコマンドとして接続を開始する。
                    default:
                        // Any other line is the first command. It leaves the loop with recvStr
                        // still holding it, and that text is what gets sent first.
                        fSetEnd = true;
                        break;
                }
            } while (!fSetEnd);

            // コマンド入力通知。
            Console.Write(Constants.SSH_M_START);
            // SSH_M_START comes before connecting, so a failure in any step below follows it with
            // SSH_M_ERROR.
            Console.Out.Flush();

            // プライベートキー認証
            ConnectionInfo connectionInfo;
            PasswordAuthenticationMethod passwordAuthenticationMethod;
            PrivateKeyAuthenticationMethod privateKeyAuthenticationMethod;

            try
            {
                // With a key, the password becomes the key file's passphrase, and a password
                // method with a placeholder is offered alongside it. PrivateKeyFile reads the file
                // here, so a missing or unreadable key ends in the catch below.
                if (fPrivateKey)
                {
                    passwordAuthenticationMethod = new PasswordAuthenticationMethod(username, "0"); // 空欄だと秘密鍵認証出来ない。。。なのでダミーを。

                    privateKeyAuthenticationMethod = new PrivateKeyAuthenticationMethod(
                    username, new PrivateKeyFile(privatekeyFileName, password));

                    connectionInfo = new ConnectionInfo(url, port, username,
                    passwordAuthenticationMethod, privateKeyAuthenticationMethod);
                }
                else
                {
                    connectionInfo = new ConnectionInfo(url, port, username,
                    new PasswordAuthenticationMethod(username, password));
                }
            }
            catch (Exception)
            {
                //コンソール出力・・・・
                Console.WriteLine("");
                Console.WriteLine("SSH接続に失敗しました。");

                Console.WriteLine("ホスト = " + url);
                Console.WriteLine("ユーザー名 = " + username);
                Console.WriteLine("ポート = " + port);

                Console.WriteLine("");

                // 失敗通知
                Console.Write(Constants.SSH_M_ERROR);
                Console.Out.Flush();
                orgReadLineThread.Abort();
                return;
            }

            connectionInfo.Timeout = new TimeSpan(0, 1, 0); // 1分だったら何かエラーでしょ？
            try
            {
                sshClient = new SshClient(connectionInfo);

                // サーバへの接続
                sshClient.Connect();
            }
            catch (Exception)
            {
                // fConsoleOut is still true at this point, because nothing before connecting
                // clears it.
                if (fConsoleOut)
                {
                    // コンソール出力・・・・
                    Console.WriteLine("");
                    Console.WriteLine("SSH接続に失敗しました。");
                    Console.WriteLine("ホスト = " + url);
                    Console.WriteLine("ユーザー名 = " + username);
                    Console.WriteLine("ポート = " + port);
                    Console.WriteLine("");

                    Console.WriteLine("ターミナルソフト等でSSH接続できるかをご確認下さい。");
                    Console.WriteLine("");

                    // 失敗通知
                    Console.Write(Constants.SSH_M_ERROR);
                    Console.Out.Flush();
                }
                orgReadLineThread.Abort();
                return;
            }

            // Shellの取得。ただのコマンド実行だとカレントディレクトリ情報等が持続しないため、本プラグインではシェルストリームを取得し、
            // この上でコマンド実行する形としている。
            try
            {
                // Requests terminal name "console", 80 columns, 1 row, 800×600 pixels and a
                // 1024-byte buffer. The stream's Length later tells how many bytes wait unread.
                shellStream = sshClient.CreateShellStream("console", 80, 1, 800, 600, 1024);
                // stdin,stdout,stderr用のリーダー・ライター
                // StreamWriterは継続して持つ必要があるため、大域変数に置いている。
                stdInStreamWriter = new StreamWriter(shellStream);
                // AutoFlush is off, so each WriteLine is followed by an explicit Flush and a 200
                // ms pause to let the shell take the line.
                stdInStreamWriter.AutoFlush = false;
                reader = new StreamReader(shellStream);
            }
            catch (Exception)
            {
                Console.WriteLine("ストリーム作成に失敗しました。");

                // 失敗通知
                Console.Write(Constants.SSH_M_ERROR);
                Console.Out.Flush();
                orgReadLineThread.Abort();
                return;
            }

            try
            {
                // The env line goes to the same shell that later runs the commands, so its effects
                // carry over to them. An empty env sends nothing.
                if (env.Length > 0)
                {
                    if (fConnectTest)
                        fConsoleOut = true;
                    stdInStreamWriter.WriteLine(env);
                    stdInStreamWriter.Flush();
                    Thread.Sleep(Constants.SENDWAIT_TIME);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("環境設定に失敗しました。");
                // 失敗通知
                Console.Write(Constants.SSH_M_ERROR);
                Console.Out.Flush();
                orgReadLineThread.Abort();
                return;
            }

            // ここからコマンドの送信
            while (true)
            {
                // fFirstCommand becomes false when the input loop takes a command, so the banner
                // prints only before the first command.
                if (fFirstCommand)
                {
                    Console.WriteLine("");
                    Console.WriteLine("SSH接続に成功しました。");
                    Console.WriteLine("ホスト = " + sshClient.ConnectionInfo.Host);
                    Console.WriteLine("ユーザー名 = " + sshClient.ConnectionInfo.Username);
                    Console.WriteLine("ポート = " + sshClient.ConnectionInfo.Port);
                    Console.WriteLine("");
                    Console.Out.Flush();
                }

                // On the first pass recvStr is the line that ended setup; on later passes it is
                // the command taken at LINE_WAIT.
                string sendcommand = recvStr;

                if (fEXECWait)
                {
                    sendcommand = "";
                }

                // This body runs once per command: the send, the read until the end marker, the
                // status marker and the wait for the next line. Only an sshsetenv line jumps back
                // to LINE_WAIT inside it, and every other outcome returns or breaks out.
                while (true)
                {
                    try
                    {
                        // The end marker follows the command as its own line, so the shell prints
                        // it only after the command finishes. For sshtest, only the marker is
                        // sent.
                        if (!fConnectTest)
                        {
                            // fConsoleOut was cleared while waiting for the line. It is set again
                            // here for a normal command but not for sshexecwait.
                            if ((!fConsoleOut) && (!fEXECWait))
                                fConsoleOut = true;

                            stdInStreamWriter.WriteLine(sendcommand);
                            stdInStreamWriter.Flush();
                            Thread.Sleep(Constants.SENDWAIT_TIME);
                        }

                        // コマンド実行後にresult出力命令が実行されるように指示を送信する。読み取り制御・・・
                        stdInStreamWriter.WriteLine(Constants.SSH_COMMAND_END);
                        stdInStreamWriter.Flush();
                        Thread.Sleep(Constants.SENDWAIT_TIME);
                    }
                    catch (Exception)
                    {
                        Console.Write(Constants.SSH_M_ERROR);
                        Console.Out.Flush();
                        orgReadLineThread.Abort();
                        return;
                    }

                    try
                    {
                        // シェルに対して実行させたコマンドや戻りの結果はシェルストリーム上にキャラクがある。
                        // これを全て読みだす。
                        strbf = "";
                        nextwrite = 0;
                        // Each pass waits for data, appends it to strbf, strips the markers and
                        // prints complete lines. It leaves through goto CONTINUE2 when the end
                        // marker's output appears or the wait runs out.
                        while (shellStream.CanRead)
                        {
                            // shellStream Length <--入っているデータ量を確認
                            //何故か受信したデータ量を調べる方法が無い為・・・
                            // 1 処理できる量のデーターが来るまでwait
                            // 2 データーが来たら取得
                            i = j = 0;
                            // Up to TIMEOUT_TOP polls of shellStream.Length, each sleeping
                            // SENDWAIT_TIME when nothing waits: 300 × 200 ms is about 60 s of
                            // silence. A pass that only acknowledges a key is undone by i--, so
                            // typing does not use up the wait.
                            for (i = 0; i < Constants.TIMEOUT_TOP; i++)
                            {
                                // 入力文字を読むスレッドは入力文字を読んだら入力文字格納変数にセットし、未読状態到達まで待機する。  
                                // しかし、本プログラムが一度も当該文字を読んでいない場合で、BreakKeyを受けた場合には以下の通り処理する。
                                if (orgReadChar == Constants.PASSREADCHAR)
                                    orgReadChar = Constants.SETREADCHAR;

                                switch (orgReadChar)
                                {
                                    // Ctrl+D during a command sends the break lines, disconnects
                                    // and exits without any status marker.
                                    case 0x04: // Ctrl+D or EndKey
                                        OutBreakCode();
                                        sshClient.Disconnect();
                                        orgReadLineThread.Abort();
                                        return;
                                    case 0x1a: // かっこ[Ctrl+Z]or Break
                                    case 0x03: // Ctrl+c
                                        if (fBreak == true)
                                        {
                                            // The key is consumed, so that the next passes poll
                                            // the shell again until the end marker arrives.
                                            orgReadChar = Constants.SETREADCHAR;
                                            Thread.Sleep(10);
                                            continue;
                                        }
                                        // The first break key of a command calls OutBreakCode,
                                        // which also queues the end marker, and clears fEOF so the
                                        // input thread reads again. j is still 0 here, since any
                                        // nonzero length would already have jumped, so the read
                                        // block is skipped and polling resumes until the marker
                                        // returns.
                                        OutBreakCode();
                                        fEOF = false;
                                        fBreak = true;
                                        goto SECURE_NEXTREAD;
                                    default:
                                        if (orgReadChar != Constants.SETREADCHAR)
                                        {
                                            orgReadChar = Constants.SETREADCHAR;
                                            i--;
                                        }
                                        else
                                        {
                                            // readno is -1 right before the test, so the condition
                                            // reduces to j == 0.
                                            readno = -1;
                                            // Length counts bytes buffered in the shell stream.
                                            // The value is cast to int and used as the number of
                                            // characters to read.
                                            j = (int)shellStream.Length;
                                            if ((readno < 0) && (j == 0))
                                                Thread.Sleep(Constants.SENDWAIT_TIME);
                                            else
                                                goto SECURE_NEXTREAD;
                                        }
                                        break;
                                }
                            }
                            // Reached only when every poll found nothing. The command then counts
                            // as finished, and CONTINUE2 reports its status.
                            if (i >= Constants.TIMEOUT_TOP)
                                goto CONTINUE2;
                        SECURE_NEXTREAD:
                            if (j != 0)
                            {
                                readno = j;
                                // Holds the nextwrite carried characters followed by room for j
                                // new ones. For example, 3 carried characters and 5 waiting bytes
                                // give 8 slots, with the carry copied to the front.
                                tmpchar = new Char[readno + nextwrite];
                                if (nextwrite > 0)
                                {
                                    try { strbf.CopyTo(0, tmpchar, 0, nextwrite); } catch (Exception) { }
                                }
                                try
                                {
                                    k = 0;
                                    if (readno > 0)
                                    {
                                        // StreamReader decodes UTF-8 by default, so a multi-byte
                                        // character yields fewer chars than j bytes. Unused tail
                                        // slots stay '\0'.
                                        k = reader.Read(tmpchar, nextwrite, readno);
                                    }
                                }
                                catch (Exception)
                                {
                                    Console.Write(Constants.SSH_M_ERROR);
                                    Console.Out.Flush();
                                    orgReadLineThread.Abort();
                                    return;
                                }
                                // The filter below copies only the first nextwrite + k slots and
                                // skips '\0', which drops both the unused tail and any null
                                // characters the shell sent.
                                strbf = new String(tmpchar);
                                // null文字を削除
                                if ((nextwrite + k) > 0)
                                {
                                    string wstr = "";
                                    for (i = 0; i < (nextwrite + k); i++)
                                    {
                                        if (strbf[i] != '\0')
                                            wstr += strbf[i];
                                    }
                                    strbf = wstr;
                                }

                                nextwrite = strbf.Length;
                                k = 0;

                                //送信制御コマンドが有るか確認する。
                                while (true)
                                {
                                    // Removes each complete start echo line. Text before it is
                                    // printed when fConsoleOut is set, and the loop repeats for
                                    // the next one.
                                    i = strbf.IndexOf(Constants.SSH_COMMAND_START);   //コマンド処理開始命令？
                                    if (i >= 0)
                                    {
                                        // Start命令以前のコマンド受信結果を表示する。
                                        if (fConsoleOut)
                                        {
                                            Console.WriteLine(strbf.Substring(0, i));
                                            Console.Out.Flush();
                                        }

                                        // 開始からバッファ末までの新しい文字配列を作る。
                                        strbf = strbf.Substring(i + Constants.SSH_COMMAND_START.Length);

                                        // 文字列読み込み文字列を破棄。
                                        nextwrite = strbf.Length;
                                        k = 0;
                                    }
                                    else
                                        break;
                                }

                                // バッファに出力有りだったら$$も確実に出力されているはず。
                                // $$が部分的に送信されてくるとき有り、それは表示しないこととする。
                                i = strbf.IndexOf(Constants.SSH_COMMAND_START.Substring(Constants.SSH_COMMAND_START.IndexOf(' ') + 1));   //コマンド処理開始命令？
                                // A bare ":ssh]start[" (the part after the space, which the echo
                                // prints) is cut out once, and finding it turns console output
                                // back on.
                                if (i >= 0)
                                {
                                    // 開始からバッファ末までの新しい文字配列を作る。
                                    strbf = strbf.Substring(0, i) + strbf.Substring(i + (Constants.SSH_COMMAND_START.Length - (Constants.SSH_COMMAND_START.IndexOf(' ') + 1)));

                                    // 文字列読み込み文字列を破棄。
                                    nextwrite = strbf.Length;
                                    k = 0;
                                }


                                if (i >= 0)
                                    fConsoleOut = true;

                                // 最後まで読み終わったときの準備指示あるか？
                                i = strbf.IndexOf(Constants.SSH_COMMAND_END);
                                // The whole echo line is removed before the search below.
                                // ":ssh]end[" also occurs inside the echoed "echo :ssh]end[", so
                                // leaving it would end the read as soon as the shell echoed the
                                // typed marker, before the command's output.
                                if (i >= 0)
                                {
                                    int deleteLength;

                                    // 最後まで読み終わったときの準備指示コマンド送信を検知したら、受信分を表示し、recieveの抜け出し
                                    // echo :ssh]end[改行を、;に変えると受取は;だけになる。
                                    deleteLength = DeleteEndCommandMessage(i, strbf);
                                    // A positive length removes the echo line with its line end. A
                                    // result of 0 means the echo did not stand cleanly on its own
                                    // line, so only the 14 marker characters go.
                                    if (deleteLength <= 0)
                                    {
                                        // 表示文字列はecho :ssh]end[+改行のみであった。
                                        strbf = strbf.Substring(0, i) + strbf.Substring(i + Constants.SSH_COMMAND_END.Length);
                                    }
                                    else
                                    {
                                        strbf = strbf.Substring(0, i) + strbf.Substring(i + deleteLength);
                                    }

                                    // 文字列読み込み文字列を破棄。
                                    nextwrite = strbf.Length;
                                    k = 0;

                                    // 文字列破棄のため上段インデクスは作り直し。
                                    // この結果上段を実行しないとき、次の分岐は実施しない。
                                    i = -1;
                                }

                                // The marker's own output means the command has finished. The text
                                // before it is the last output, and the rest of the buffer is
                                // dropped.
                                i = strbf.IndexOf(Constants.SSH_COMMAND_END.Substring(Constants.SSH_COMMAND_END.IndexOf(' ') + 1));
                                if (i >= 0)
                                {
                                    // 開始からバッファ末までの新しい文字配列を作る。
                                    // stdin・・・・なんで。。。break挿入入れても切り抜けられないのでわけわからん！
                                    // ユーザが変なものを入力してBreakを入力しやがったらstdinにBreakが飛んできたためこっちで表示・・・
                                    if (fConsoleOut)
                                    {
                                        // Prints the characters before the marker one by one while
                                        // polling keys, so a break key pressed during a long final
                                        // chunk still stops the output.
                                        orgReadChar = Constants.SETREADCHAR;

                                        for (j = 0; j < i; j++)
                                        {
                                            switch (orgReadChar)
                                            {
                                                case 0x04: // Ctrl+D or EndKey
                                                    OutBreakCode();
                                                    sshClient.Disconnect();
                                                    orgReadLineThread.Abort();
                                                    return;
                                                case 0x1a: // かっこ[Ctrl+Z]or Break
                                                case 0x03: // Ctrl+c
                                                    if (fBreak == true)
                                                    {
                                                        // The key is consumed, and j-- keeps it
                                                        // from using up one output character.
                                                        orgReadChar = Constants.SETREADCHAR;
                                                        j--;
                                                        Thread.Sleep(10);
                                                        continue;
                                                    }
                                                    // A first break key stops printing at once: setting
                                                    // j to i ends the loop.
                                                    OutBreakCode();
                                                    fEOF = false;
                                                    fBreak = true;
                                                    // 表示ループを抜ける。
                                                    j = i;
                                                    break;
                                                default:
                                                    // An ordinary key is only acknowledged. j-- repeats
                                                    // the same position, so no output character is
                                                    // skipped.
                                                    if (orgReadChar != Constants.SETREADCHAR)
                                                    {
                                                        orgReadChar = Constants.SETREADCHAR;
                                                        j--;
                                                    }
                                                    else
                                                    {
                                                        // A 0x04 character in the output ends the session
                                                        // the same way Ctrl+D does.
                                                        if (strbf[j] == 0x04)
                                                        {
                                                            OutBreakCode();
                                                            sshClient.Disconnect();
                                                            orgReadLineThread.Abort();
                                                            return;
                                                        }
                                                        Console.Write(strbf[j]);
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                    Console.Out.Flush();
                                    strbf = "";
                                    // 文字列読み込み文字列を破棄。
                                    nextwrite = 0;
                                    k = 0;
                                    // strbf is cleared, so output after the marker in the same
                                    // read is not printed.
                                    goto CONTINUE2;
                                }

                                nextwrite += k;

                                // Only complete lines are printed. The partial last line stays in
                                // strbf, so a marker split across two reads is still found once
                                // the rest arrives. For example, "ab\ncd" prints "ab\n" (j = 3)
                                // and keeps "cd" with nextwrite 2.
                                j = strbf.LastIndexOf("\n");
                                if (j >= 0) // 改行一致したらその文字列Point迄
                                { // 改行コードは表示
                                    j++;

                                    // stdin・・・・なんで。。。break挿入入れても切り抜けられないのでわけわからん！
                                    // ユーザが変なものを入力してBreakを入力しやがったらstdinにBreakが飛んできたためこっちで表示・・・
                                    if (fConsoleOut)
                                    {
                                        // A 0x04 anywhere in the buffer prints the text before it
                                        // and ends the session instead of printing the lines.
                                        i = strbf.IndexOf("\x04");
                                        if (i >= 0)
                                        {
                                            Console.Write(strbf.Substring(0, i));
                                            OutBreakCode();
                                            sshClient.Disconnect();
                                            orgReadLineThread.Abort();
                                            return;
                                        }
                                        else
                                        {
                                            Console.Write(strbf.Substring(0, j));
                                            Console.Out.Flush();
                                        }
                                    }

                                    // バッファが読取り終端であるか検証
                                    // 読んだ量よりバッファの長さの方が長い場合には繰越読取り分があるなので
                                    // バッファの末尾を捨てて次の要素に値を設定。
                                    if (nextwrite > j)
                                    {
                                        strbf = strbf.Substring(j);
                                        nextwrite -= j;
                                    }
                                    else
                                    {
                                        strbf = "";
                                        nextwrite = 0;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception while reading ends here with SSH_M_ERROR, including one
                        // from the last write in OutBreakCode.
                        Console.WriteLine("タイムアウト！！");
                        // 失敗通知
                        Console.Write(Constants.SSH_M_ERROR);
                        Console.Out.Flush();
                        orgReadLineThread.Abort();
                        return;
                    }
                // Reached when the end marker's output was seen or the wait ran out. Exactly one
                // status marker follows for the command.
                CONTINUE2:
                    // 接続チェックの場合はここで終了する。
                    if (fConnectTest)
                    {
                        OutBreakCode();
                        sshClient.Disconnect();

                        // 成功通知
                        Console.Write(Constants.SSH_M_TESTOK);
                        Console.Out.Flush();
                        orgReadLineThread.Abort();
                        return;
                    }

                    // 通常終了通知
                    if (fEXECWait)
                    {
                        // fEXECWait holds only for the first pass, so later commands report
                        // SSH_M_NORMAL or SSH_M_STOP.
                        fEXECWait = false;

                        // 終了通知
                        Console.Write(Constants.SSH_M_EXECWAIT);
                        Console.Out.Flush();
                    }
                    else if (fBreak)
                    {
                        // fBreak was set by a break key while reading, so the command reports
                        // SSH_M_STOP. It is cleared when the next command is taken.
                        Console.Write(Constants.SSH_M_STOP);
                        Console.Out.Flush();
                    }
                    else
                    {
                        Console.Write(Constants.SSH_M_NORMAL);
                        Console.Out.Flush();
                    }

                    // ここから入力待ち・・・
                LINE_WAIT:
                    do
                    {
                        // Shell output is not copied while waiting for the next line; the send
                        // step turns it back on.
                        fConsoleOut = false;

                        // 入力待受
                        orgReadChar = Constants.PASSREADCHAR;
                        orgReadLine = null;

                        while (orgReadLine == null)
                        {
                            // 入力文字を読むスレッドは入力文字を読んだら入力文字格納変数にセットし、未読状態到達まで待機する。  
                            // しかし、本プログラムが一度も当該文字を読んでいない場合で、BreakKeyを受けた場合には以下の通り処理する。
                            if (orgReadChar == Constants.PASSREADCHAR)
                                orgReadChar = Constants.SETREADCHAR;

                            switch (orgReadChar)
                            {
                                case 0x04: // Ctrl+D or EndKey
                                    OutBreakCode();
                                    sshClient.Disconnect();
                                    orgReadLineThread.Abort();
                                    return;
                                case 0x1a: // Ctrl+z or Break
                                case 0x03: // Ctrl+c
                                    // A break key while idle sends the break lines, lets the input
                                    // thread read again and leaves the inner wait. If no line has
                                    // arrived, the do loop starts over.
                                    OutBreakCode();
                                    fEOF = false;
                                    goto LINE_WAIT_LOOP_OUT;
                                default:
                                    if (orgReadChar != Constants.SETREADCHAR)
                                        orgReadChar = Constants.SETREADCHAR;
                                    else
                                        Thread.Sleep(1);
                                    break;
                            }
                        }
                    LINE_WAIT_LOOP_OUT:
                        recvStr = orgReadLine;
                    } while ((recvStr == null) || (recvStr == ""));
                    orgReadLine = null;

                    // 文字列整理
                    strara = recvStr.Split(' ');

                    // 受け取り簡易チェック
                    switch (strara[0])
                    {
                        // sshsetenv after connecting is written to the running shell, and no
                        // status marker is written for it.
                        case Constants.SSH_ENV:
                            // An environment setting after connecting is sent to the shell as the
                            // one before connecting is, and the wait for the next line goes on.
                            env = recvStr.Substring(Math.Min(recvStr.Length, strara[0].Length + 1));
                            // For a line of just "sshsetenv", Math.Min(9, 10) above gives 9, so
                            // env is empty and an empty line is sent. "sshsetenv X=1" starts at
                            // index 10 and sends "X=1".
                            stdInStreamWriter.WriteLine(env);
                            stdInStreamWriter.Flush();
                            Thread.Sleep(Constants.SENDWAIT_TIME);
                            goto LINE_WAIT;
                        case Constants.SSH_EXIT:
                        case "\x4": // Client側でBreak Key 受けた
                            // OutBreakCode writes its lines and the end marker before
                            // disconnecting, and their output is never read.
                            OutBreakCode();
                            sshClient.Disconnect();
                            // 終了通知
                            Console.Write(Constants.SSH_M_EXIT);
                            Console.Out.Flush();
                            orgReadLineThread.Abort();
                            return; // Yes、このReturnは正解よ。。
                        default:
                            // Taking a command clears fFirstCommand, so the success banner does
                            // not repeat, and clears fBreak, so the new command starts with no
                            // pending break.
                            fFirstCommand = false;
                            fBreak = false;

                            // ここまで来たら、既にシェル側からの受信文字は無いはずだがもしあったら掃除して終了する。
                            // 読み取り残しがあったら次のループで受信バッファとして注入され原因不明になり死亡するためストリームそこまでとなる。
                            readno = (int)shellStream.Length;
                            // Bytes still waiting in the shell are read and discarded, so they are
                            // not printed as part of the next command's output.
                            if (readno > 0)
                            {
                                tmpchar = new Char[readno];
                                reader.Read(tmpchar, 0, readno);
                            }
                            // 実行準備出来たよ通知
                            Console.Write(Constants.SSH_M_START);
                            Console.Out.Flush();
                            break;
                    }

                    // 環境設定以外は新しいコマンドとして送信する。
                    if (strara[0] != Constants.SSH_ENV)
                        break;
                } // while
            }
        }

        /// <summary>
        /// Writes EXIT_CODE_STR, then a line "Y", then the end marker to the shell, pausing 100 ms,
        /// 100 ms and 200 ms. The end marker lets the read loop see ":ssh]end[" and finish the
        /// interrupted command.
        /// </summary>
        private static void OutBreakCode()
        {
            // 接続前はシェルが無いので何も送らない。
            if (stdInStreamWriter == null)
                return;

            // ここから終了処理・・・
            for (Int32 i = 0; i < 1; i++)
            {
                // The loop runs exactly once. Errors from these two writes are ignored, so the end
                // marker is still attempted.
                try
                {
                    stdInStreamWriter.WriteLine(Constants.EXIT_CODE_STR);
                    stdInStreamWriter.Flush();
                }
                catch (Exception)
                {

                }

                Thread.Sleep(100);

                try
                {
                    // エンター送っとく・・・
                    stdInStreamWriter.WriteLine("Y");       //redhat系にはぼんやりしたものを送って出力を受けておく
                    //ubuntu系には<CR>で出力を受けておく、これで・・一旦終了はOK
                    stdInStreamWriter.Flush();
                }
                catch (Exception)
                {
                }

                Thread.Sleep(100);
            }

            // This last write is outside any try, so a failure propagates to the caller; in the
            // read loop, that catch reports SSH_M_ERROR.
            stdInStreamWriter.WriteLine(Constants.SSH_COMMAND_END);
            stdInStreamWriter.Flush();
            Thread.Sleep(Constants.SENDWAIT_TIME);
        }

        // 入力がありそうだったら別スレッドで受ける。
        private static void OrgReadLine()
        {
            // Runs on its own thread for the life of the process. Each key from Console.Read is
            // offered to the main thread through orgReadChar if it is waiting for one and added to
            // the current line if it is not a control key. The line is posted through orgReadLine
            // at a line feed, Ctrl+C, Ctrl+Z or end of input.
            Int32 ai = 0 ; 
            string recvStr = "";

            // 入力で<EOF>認識後 キャラクタのクリア漏れとかないように再初期化
            ai = 0 ;
            fEOF = false ;

            while (true)
            {
                // 入力文字を読んだ場合にはTrueにセットする。
                bool fRead = false ;

                // fEOFを見てEOF後は読み取らないようする。
                if (! fEOF)
                {
                    // Console.Read blocks until a key arrives. The call is skipped while fEOF is
                    // set, so no new keys are read after a break.
                    ai = Console.Read();
                    fRead = true ;
                }

                // メインスレッドが文字を受け取れる状態になるまで待つ。
                // 受け取り不要(PASSREADCHAR)の場合は文字を渡さない。
                bool fRetry = false ;
                // While the slot is not PASSREADCHAR, this waits until the main thread asks with
                // SETREADCHAR and then hands it ai. During fEOF no new key is read, so ai still
                // holds the break key and it is handed over again each time; the fBreak checks in
                // Main consume these repeats.
                while (orgReadChar != Constants.PASSREADCHAR)
                {
                    // EOF後にEOFが解除されたら読み直す。
                    if (!fRead && !fEOF)
                    {
                        Thread.Sleep(10);
                        fRetry = true ;
                        break ;
                    }

                    if (orgReadChar == Constants.SETREADCHAR)
                    {
                        // 読んだ文字をメインスレッドへ通知
                        orgReadChar = ai ;
                        break ;
                    }

                    Thread.Sleep(1);
                }
                if (fRetry)
                    continue;

                // During fEOF the key was not newly read, so it must not be added to the line a
                // second time.
                if (fEOF)
                {
                    Thread.Sleep(10);
                    continue;
                }

                // 制御文字と改行以外を行に追加する。
                switch (ai)
                {
                    // Carriage returns and line feeds are dropped, so a line ending in "\r\n"
                    // arrives without them.
                    case -1:            //<NO LINE>
                    case 0x03:          //<Ctrl_C>
                    case 0x0a:
                    case 0x0d:
                    case 0x1a:
                        break;
                    default:
                        // Each Console.Read result is taken as one UTF-16 unit and appended as one
                        // character.
                        recvStr += System.Convert.ToChar(ai).ToString();
                        break;
                }

                // 改行か<Ctrl_C>,<Ctrl_Z>で一行をメインスレッドへ渡す。
                // At the end of input each read returns -1, and the line "\x4", which ends the
                // session, is passed on again whenever the slot is free.
                switch (ai)
                {
                    // -1 equals PASSREADCHAR, so handing it over through orgReadChar looks to the
                    // main thread like no key at all.
                    case -1:
                    case 0x0a:
                    case 0x03:
                    case 0x1a:

                        // Waits until the main thread has taken the previous line, so posted lines
                        // are never overwritten.
                        for(  ;orgReadLine != null ; )
                            Thread.Sleep(1);

                        orgReadLine = (ai == -1) ? "\x4" : recvStr;
                        recvStr = "";

                        // <EOF>認識・・・
                        if ((ai == 0x1a) || (ai == 0x03))
                            fEOF = true;
                        break;
                    default:
                        // Any other key just continues the current line.
                        continue;
                }
            }
        }

        /*
         * 出力される接続先側の出力でECHOバック表示されたコマンド文字列を削除する
         * str = 元文字列
         * loc = ECHOバック表示されたコマンド文字列の位置
         * return = 削除するECHOバック表示された文字列の長さ
         */
        private static Int32 DeleteEndCommandMessage(Int32 loc, string str)
        {
            // Returns how many characters to remove at loc: the echo line "echo :ssh]end[\r\n"
            // (16), plus 2 if another "\r\n" follows (18). It returns 0 when loc is not the first
            // such line or is not at a line start. Example: in "ls\r\necho :ssh]end[\r\n\r\nx"
            // with loc 4, position is 4, str[3] is '\n', next is 4 + 16 = 20, and str[20..21] is
            // "\r\n", so the result is 18.
            Int32 next, position, end;
            string endLine;

            /* この文字列と一致していたら検証終了 */
            endLine = Constants.SSH_COMMAND_END + "\r\n" ;

            /* 開始位置を検索　合致していない*/
            if ( ( (position = str.IndexOf(endLine)) != loc)  )
                return 0 ;

            /* 開始位置が行頭であることを確認している・・・ */
            if (loc == 0 || str[loc-1] =='\n')
            {
                end = next = endLine.Length;

                /* 改行CR文字大丈夫？ */
                next += position ;
                if ( next + 1 < str.Length && str[next] == '\r' && str[next + 1] == '\n')
                    end += 2 ;

                return( end ) ;
            }
            return( 0 ) ;
        }
    };
}
