/*
 * Wraps an anonymous S3 client for the update bucket. connect must run first because it is the
 * only place that creates the client. The other methods block on the SDK's async calls and log
 * each result. getS3List returns the keys under a prefix, and callers pass each key to
 * downloadBucket with a local path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace BelrorixNetwork
{
	/// <summary>
	/// S3バケットとの通信
	/// </summary>
	public class S3Network
	{
		public enum BucketType
		{
			UPDATE,
		}

		public enum AccessMode
		{
			NONE,
		}

		//インストーラーのファイルを置くバケット
		public const string UPDATE_BUCKET_NAME = "belrorix-update";
		public const string REGION_NAME = "ap-northeast-1";

		private Log _log;
		private string _bucketName;
		private AmazonS3Client _client;

		public S3Network(Log log, BucketType bucketType)
		{
			_log = log;
			_bucketName = UPDATE_BUCKET_NAME;
		}

		//エンドポイントはSDKの既定、またはAWS_ENDPOINT_URL_S3の指定先
		public void connect(AccessMode accessMode, bool isAccelerate)
		{
			AmazonS3Config config = new AmazonS3Config();
			config.RegionEndpoint = RegionEndpoint.GetBySystemName(REGION_NAME);
			// Path-style addressing puts the bucket name in the URL path rather than in the host
			// name.
			config.ForcePathStyle = true;
			config.UseAccelerateEndpoint = isAccelerate;

			//NONEはアクセスキーなし（公開バケット）
			_client = new AmazonS3Client(new AnonymousAWSCredentials(), config);
			_log.WriteLine("S3 Connect Bucket:" + _bucketName + " AccessMode:" + accessMode);
		}

		public HttpStatusCode getHttpStatusConnectCheck()
		{
			try
			{
				// One key is enough to show that the bucket answers, and the returned keys are
				// ignored.
				ListObjectsV2Request request = new ListObjectsV2Request { BucketName = _bucketName, MaxKeys = 1 };
				HttpStatusCode code = _client.ListObjectsV2Async(request).GetAwaiter().GetResult().HttpStatusCode;
				_log.WriteLine("S3 ConnectCheck Status:" + code);
				return code;
			}
			catch (AmazonServiceException e) when (e.StatusCode != 0)
			{
				_log.WriteLine("S3 ConnectCheck Error Status:" + e.StatusCode + " " + e.Message);
				return e.StatusCode;
			}
			catch (Exception e)
			{
				_log.WriteLine("S3 ConnectCheck Error: " + e.Message);
				// An endpoint that cannot be reached, such as one that refuses the connection, is
				// reported as 503.
				return HttpStatusCode.ServiceUnavailable;
			}
		}

		public List<string> getS3List(string folder)
		{
			List<string> keys = new List<string>();
			ListObjectsV2Request request = new ListObjectsV2Request { BucketName = _bucketName, Prefix = folder };
			ListObjectsV2Response response;
			do
			{
				response = _client.ListObjectsV2Async(request).GetAwaiter().GetResult();
				// A page with no objects may carry a null list, which is treated as empty here.
				foreach (S3Object s3Object in response.S3Objects ?? new List<S3Object>())
				{
					keys.Add(s3Object.Key);
				}
				// The token from each response requests the next page, so 1001 keys take two
				// calls, one of 1000 keys and one of 1.
				request.ContinuationToken = response.NextContinuationToken;
			}
			while (response.IsTruncated == true);

			_log.WriteLine("S3 List Folder:" + folder + " Count:" + keys.Count);
			return keys;
		}

		public void downloadBucket(string key, string outPath)
		{
			//フォルダだけのキーはフォルダを作る
			if (key.EndsWith("/"))
			{
				Directory.CreateDirectory(outPath);
				_log.WriteLine("S3 Download Folder:" + key);
				return;
			}

			Directory.CreateDirectory(Path.GetDirectoryName(outPath));
			using (GetObjectResponse response = _client.GetObjectAsync(_bucketName, key).GetAwaiter().GetResult())
			using (FileStream file = File.Create(outPath))
			{
				response.ResponseStream.CopyTo(file);
			}
			_log.WriteLine("S3 Download Key:" + key + " -> " + outPath);
		}
	}
}
