/*
 * Runs S3Network against the S3-compatible server named by AWS_ENDPOINT_URL_S3 and seeds objects
 * through a separate anonymous client. The tests cover listing by prefix and downloading into a
 * local folder. They also cover listing across more than one page and the connect check against an
 * address with no server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using BelrorixNetwork;
using Xunit;

namespace FenveVex.Tests
{
	//AWS_ENDPOINT_URL_S3はプロセス全体の設定なので、S3のテストは一つのクラスで順に実行する
	public class S3NetworkTests
	{
		private static Log NewLog()
		{
			return new Log { FileName = Path.GetTempFileName(), IsAppend = true };
		}

		private static void Put(string key, string content)
		{
			// ServiceURL is read from the same variable, so the seeded objects reach the server
			// that S3Network talks to.
			AmazonS3Config config = new AmazonS3Config
			{
				ServiceURL = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3"),
				ForcePathStyle = true,
			};
			using (AmazonS3Client client = new AmazonS3Client(new AnonymousAWSCredentials(), config))
			{
				client.PutObjectAsync(new PutObjectRequest { BucketName = S3Network.UPDATE_BUCKET_NAME, Key = key, ContentBody = content }).GetAwaiter().GetResult();
			}
		}

		[Fact]
		public void InstallFolderIsListedAndDownloadedAsMainWindowDoes()
		{
			Dictionary<string, string> files = new Dictionary<string, string>
			{
				{ "install/BelrorixApp.exe", "exe" },
				{ "install/lib/BelrorixWMHook.dll", "dll" },
			};
			foreach (KeyValuePair<string, string> file in files)
			{
				Put(file.Key, file.Value);
			}
			// This key lies outside the prefix, and the listing must leave it out.
			Put("other/readme.txt", "outside");

			S3Network s3Network = new S3Network(NewLog(), S3Network.BucketType.UPDATE);
			s3Network.connect(S3Network.AccessMode.NONE, false);
			Assert.Equal(HttpStatusCode.OK, s3Network.getHttpStatusConnectCheck());

			List<string> paths = s3Network.getS3List("install/");
			Assert.Equal(new SortedSet<string>(files.Keys), new SortedSet<string>(paths));

			string tempFolderPath = Path.Combine(Path.GetTempPath(), "BelrorixApp" + Guid.NewGuid().ToString());
			foreach (string path in paths)
			{
				// Maps each key to the local layout. For example, install/lib/BelrorixWMHook.dll
				// becomes BelrorixApp/lib/BelrorixWMHook.dll under the temp folder, as the check
				// after the loop confirms.
				string outPath = Path.Combine(tempFolderPath, path.Replace("install/", "BelrorixApp/"));
				s3Network.downloadBucket(path, outPath);
				Assert.Equal(files[path], File.ReadAllText(outPath));
			}
			Assert.True(File.Exists(Path.Combine(tempFolderPath, "BelrorixApp", "lib", "BelrorixWMHook.dll")));
			Directory.Delete(tempFolderPath, true);
		}

		[Fact]
		public void ListingFollowsEveryPage()
		{
			//一ページは1000キーまで
			for (int i = 0; i < 1001; i++)
			{
				// Keys paged/0 to paged/1000 overflow one page by a single key, which forces a
				// continuation request.
				Put("paged/" + i, string.Empty);
			}

			S3Network s3Network = new S3Network(NewLog(), S3Network.BucketType.UPDATE);
			s3Network.connect(S3Network.AccessMode.NONE, false);
			// Counting distinct keys means that a first page read twice cannot make up for a
			// missing second page.
			Assert.Equal(1001, new HashSet<string>(s3Network.getS3List("paged/")).Count);
		}

		[Fact]
		public void ConnectCheckWithoutServerIsNotOk()
		{
			string endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3");
			// Port 1 on the loopback address is expected to refuse connections, so the check takes
			// its no-response path.
			Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:1");
			try
			{
				S3Network s3Network = new S3Network(NewLog(), S3Network.BucketType.UPDATE);
				s3Network.connect(S3Network.AccessMode.NONE, false);
				Assert.NotEqual(HttpStatusCode.OK, s3Network.getHttpStatusConnectCheck());
			}
			finally
			{
				// Restoring the variable keeps later tests pointed at the server that holds the
				// seeded objects.
				Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", endpoint);
			}
		}
	}
}
