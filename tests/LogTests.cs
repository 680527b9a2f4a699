/*
 * Checks that Log writes one timestamped line per call. It also checks that two instances can
 * share one file, and that IsAppend false discards old content only on the first write.
 */
using System.IO;
using System.Text;
using BelrorixNetwork;
using Xunit;

namespace FenveVex.Tests
{
	public class LogTests
	{
		[Fact]
		public void TwoLogsAppendToOneFileInUtf8()
		{
			string fileName = Path.GetTempFileName();
			Log first = new Log { FileName = fileName, IsAppend = true, Encoding = Encoding.UTF8 };
			Log second = new Log { FileName = fileName, IsAppend = true, Encoding = Encoding.UTF8 };

			first.WriteLine("Setup Click");
			second.WriteLine("[lib/BelrorixWMHook.dll] ダウンロードに失敗.");

			string[] lines = File.ReadAllLines(fileName, Encoding.UTF8);
			Assert.Equal(2, lines.Length);
			// Each line is the timestamp, a space and the text, so only the ending is compared.
			Assert.EndsWith(" Setup Click", lines[0]);
			Assert.EndsWith(" [lib/BelrorixWMHook.dll] ダウンロードに失敗.", lines[1]);
		}

		[Fact]
		public void WithoutAppendTheFirstLineStartsTheFileAfresh()
		{
			string fileName = Path.GetTempFileName();
			// This is content left from an earlier run, which the first write must discard.
			File.WriteAllText(fileName, "old run\n");
			Log log = new Log { FileName = fileName, IsAppend = false };

			log.WriteLine("first");
			log.WriteLine("second");

			string[] lines = File.ReadAllLines(fileName);
			Assert.Equal(2, lines.Length);
			Assert.EndsWith(" first", lines[0]);
			Assert.EndsWith(" second", lines[1]);
		}
	}
}
