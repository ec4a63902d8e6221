/*
 * Copies into an output folder every file under the new folder that is missing from the old folder
 * or differs from it byte for byte, keeping each file's path relative to its root. Main checks
 * three arguments, gathers both trees into dictionaries keyed by relative path with GetFiles, then
 * DiffCopy walks the new tree, using Diff to compare and Copy to create folders and copy. The
 * first copy failure stops the walk, and its message is printed with exit code 3. Exit code 1
 * means wrong arguments and 2 a missing input folder. Files found only in the old folder are
 * ignored.
 */
using System;
using System.IO;
using System.Collections.Generic;

/**
フォルダ以下を比較して差分のみコピーする。
*/
namespace diffcp
{
    class Program
    {
        /// <summary>
        /// メインエントリー
        /// </summary>
        static int Main(string[] args)
        {
            // 引数チェック
            if (args.Length != 3)
            {
                Usage();
                return 1;
            }

            // ファルダ取得
            string sFldOld = args[0];
            string sFldNew = args[1];
            // The output folder is not checked here; Copy creates it and any subfolders when a
            // file is copied.
            string sFldOut = args[2];           

            // ファルダ存在チェック
            if (!Directory.Exists(sFldOld))
            {
                Console.WriteLine("比較元ファルダ―が存在しません。: {0}", sFldOld);
                return 2;
            }
            if (!Directory.Exists(sFldNew))
            {
                Console.WriteLine("コピー元ファルダ―が存在しません。: {0}", sFldNew);
                return 2;
            }
           
            // フルパス取得
            sFldOld = Path.GetFullPath(sFldOld);
            // Both roots are turned into full paths because GetFiles cuts the root's length off
            // each listed file path, so keys from the old and new trees can then match.
            sFldNew = Path.GetFullPath(sFldNew);
            sFldOut = Path.GetFullPath(sFldOut);
    
            // 対象フォルダーのファイル一覧の取得 (無条件全ファイル)
            Dictionary<string, string> listOld = new Dictionary<string, string>();
            Dictionary<string, string> listNew = new Dictionary<string, string>();
            GetFiles(sFldOld, sFldOld, ref listOld);
            GetFiles(sFldNew, sFldNew, ref listNew);

            // 差分処理とコピー
            string sEr = null;
            if ((sEr = DiffCopy(sFldOld, sFldNew, sFldOut, listOld, listNew)) != null)
            {
                Console.WriteLine("コピーエラー：" + sEr);
                return 3;
            }

            return 0;
        }

        /// <summary>
        /// 使い方表示
        /// </summary>
        static void Usage()
        {
            Console.WriteLine("使い方: diffcp 比較元ファルダー コピー元ファルダー コピー先フォルダー");
        }

        /// <summary>
        /// フォルダー配下すべてのファイルリスト取得
        /// </summary>
        /// <param name="i_sBase">基点フォルダー</param>
        /// <param name="i_sDir">対象フォルダー</param>
        /// <param name="o_list">ルートフォルダーからの相対パスでのファイルリスト</param>
        static void GetFiles(string i_sBase, string i_sDir, ref Dictionary<string, string> o_list)
        {
            string[] sFiles = Directory.GetFiles(i_sDir);
            string[] sDirs = Directory.GetDirectories(i_sDir);

            // このフォルダのファイル
            for (int i = 0; i < sFiles.Length; i++)
            {
                // The key is the path after the root: root "C:\old" and file "C:\old\sub\a.txt"
                // give key "\sub\a.txt", and the value keeps the full path.
                o_list.Add(sFiles[i].Substring(i_sBase.Length), sFiles[i]);
            }

            // サブフォルダのファイル
            for (int i = 0; i < sDirs.Length; i++)
            {
                // The same root is passed down so that files in nested folders still get keys
                // relative to the top folder.
                GetFiles(i_sBase, sDirs[i], ref o_list);
            }
        }

        /// <summary>
        /// 差分判定してコピー
        /// </summary>
        /// <param name="i_sOldBase">古いファイルのフォルダ</param>
        /// <param name="i_sNewBase">新しいファイルのフォルダ</param>
        /// <param name="i_sOutBase">コピー先フォルダー</param>
        /// <param name="i_listOld">古いファイルリスト</param>
        /// <param name="i_listNew">新しいファイルリスト</param>
        static string DiffCopy(string i_sOldBase, string i_sNewBase, string i_sOutBase, Dictionary<string,string> i_listOld, Dictionary<string,string> i_listNew)
        {
            string sEr = null;
            foreach (var pair in i_listNew)
            {
                // A null result marks a file that exists only in the new tree, so it is always
                // copied.
                string sFileOld = i_listOld.ContainsKey(pair.Key) ? i_listOld[pair.Key] : null;

                if (sFileOld == null) // 旧データにない場合
                {
                    // The output path is built by plain string joining of the output root, a
                    // separator and the relative key.
                    sEr = Copy(pair.Value, i_sOutBase + Path.DirectorySeparatorChar + pair.Key);
                }
                else // あるけど差分判定
                {
                    if (Diff(sFileOld, pair.Value))
                    {
                        sEr = Copy(pair.Value, i_sOutBase + Path.DirectorySeparatorChar + pair.Key);
                    }
                }
                // Files copied before the failing one stay in the output folder.
                if (sEr != null)
                {
                    break;
                }
            }
            return sEr;
        }


        /// <summary>
        /// 差分判定
        /// </summary>
        static bool Diff(string sSrc, string sDst)
        {
            // ファイルパスが同じなら差分なし
            if (sSrc == sDst)
            {
                // Both paths can be the same only when the old and new folders are the same
                // folder.
                return false;
            }
            
            // バイト単位で差分判定
            using (FileStream fsSrc = new FileStream(sSrc, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream fsDst = new FileStream(sDst, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // ファイルサイズが違えば差分あり
                if (fsSrc.Length != fsDst.Length)
                {
                    // Files of different size are reported as different without reading any bytes.
                    return true;
                }

                // ファイルを1バイトずつ比較して差分があれば差分あり
                int srcByte, dstByte;
                // Both files have the same length here, so the loop stops at the first unequal
                // byte or when both reads return -1 together. The result after the loop is true
                // only in the first case.
                do
                {
                    srcByte = fsSrc.ReadByte();
                    dstByte = fsDst.ReadByte();
                    // ストリームの終わり(EOF)なら -1 が返ってくる
                } while ((srcByte == dstByte) && (srcByte != -1));

                // 差分があるかどうか
                return ((srcByte - dstByte) != 0);
            }
        }

        /// <summary>
        /// コピー
        /// </summary>
        /// <param name="sSrc">コピー元ファイル</param>
        /// <param name="sDst">コピー先ファイル</param>
        static string Copy(string sSrc, string sDst)
        {
            // File.Copy is called without overwrite, so a target that already exists raises an
            // exception, which is returned below as the error.
            try
            {
                // 存在しないコピー先フォルダー作ってから
                string sFld = Path.GetDirectoryName(sDst);
                if (!Directory.Exists(sFld))
                {
                    Directory.CreateDirectory(sFld);
                }

                // コピーする
                File.Copy(sSrc, sDst);

                return null;
            }
            catch (Exception e) 
            {
                // The exception message becomes the error string that DiffCopy passes back to
                // Main.
                return e.Message;
            }
        }
    }
}
