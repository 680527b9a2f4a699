/*
 * Appends timestamped lines to a file, reopening the file for each line under a lock that every
 * Log instance shares.
 */
using System;
using System.IO;
using System.Text;

namespace BelrorixNetwork
{
	/// <summary>
	/// 日時付きの行をファイルへ書き出すログ
	/// </summary>
	public class Log
	{
		//UIスレッドとワーカーが同じファイルへ書くため、書き込みは一つずつ
		private static readonly object _lockObject = new object();
		/// <summary>
		/// This flag is per instance, so each new Log with IsAppend false truncates the file on its
		/// own first line.
		/// </summary>
		private bool _isWritten = false;

		public string FileName { get; set; }
		public bool IsAppend { get; set; }
		public Encoding Encoding { get; set; } = Encoding.UTF8;

		public void WriteLine(string text)
		{
			lock (_lockObject)
			{
				//IsAppendがfalseなら最初の一行でファイルを作り直す
				using (StreamWriter writer = new StreamWriter(FileName, IsAppend || _isWritten, Encoding))
				{
					writer.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + text);
				}
				_isWritten = true;
			}
		}
	}
}
