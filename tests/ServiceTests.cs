using System.Configuration;
using System.IO;
using System.Linq;
using EasyUpload.AmazonS3.WindowsApp.com.amazonaws.s3;
using EasyUpload.AmazonS3.WindowsApp.DataObjects;
using Xunit;

namespace S3Tests
{
	// Starts the stand-in on the address that App.config gives the proxy.
	public class StandIn
	{
		public const string AccessKeyId = "AKIDEXAMPLE";
		public const string SecretKey = "examplesecret";

		public StandIn()
		{
			// xUnit builds this fixture once for ServiceTests before its first test; the listener
			// runs on a background thread, so it ends with the test process.
			new S3SoapStub.S3Service(ConfigurationManager.AppSettings[typeof(AmazonS3).FullName], AccessKeyId, SecretKey).Start();
		}
	}

	public class ServiceTests : IClassFixture<StandIn>
	{
		private static readonly Group s_everyone = new Group { URI = "http://acs.amazonaws.com/groups/global/AllUsers" };
		private S3 m_s3 = new S3(StandIn.AccessKeyId, StandIn.SecretKey);

		[Fact]
		public void CreateBucket_IsListedAndCurrent()
		{
			Assert.Equal("created", m_s3.CreateBucket("created").BucketName);
			Assert.Equal("created", m_s3.CurrentBucket);
			Assert.Contains("created", m_s3.ListAllMyBuckets().Buckets.Select(bucket => bucket.Name));
		}

		[Fact]
		public void PutObjectInline_ThenGetObject_GivesBytesAndMetadata()
		{
			string path = Path.Combine(Path.GetTempPath(), "photo one.JPG");
			File.WriteAllBytes(path, new byte[] { 0, 1, 2, 255 });
			m_s3.CreateBucket("uploads");
			byte[] data = m_s3.FileContentsAsByteArray(path);
			m_s3.PutObjectInline("uploads", "photo one.JPG", data, m_s3.MimeTypeFromFileExtension(path));
			GetObjectResult result = m_s3.GetObject("uploads", "photo one.JPG");
			Assert.Equal(data, result.Data);
			// The space in the file name is expected back escaped as %20, and the upper-case JPG
			// extension still maps to image/jpeg.
			Assert.Equal("photo%20one.JPG", result.Metadata.Single(entry => entry.Name == "filename").Value);
			Assert.Equal("image/jpeg", result.Metadata.Single(entry => entry.Name == "Content-Type").Value);
		}

		[Fact]
		public void ListBucket_PagesByMaxKeysAndCommonPrefixes()
		{
			m_s3.CreateBucket("pages");
			foreach (string key in new[] { "c", "a/2", "b/1", "a/1" })
				m_s3.PutObjectInline("pages", key, new byte[1], "text/plain");
			// Keys are listed in ordinal order whatever the upload order, so the first two are a/1
			// and a/2 and the listing is truncated.
			Assert.Equal(new[] { "a/1", "a/2" }, m_s3.ListBucket("pages", null, null, null, 2).Contents.Select(entry => entry.Key));
			Assert.False(m_s3.AllItemsListed);
			ListBucketResult page = m_s3.ListBucket("pages", null, null, "/", 1);
			Assert.Equal("a/", m_s3.LastCommonPrefixInCollection(page));
			page = m_s3.ListBucket("pages", null, m_s3.LastCommonPrefixInCollection(page), "/", 1);
			Assert.Equal("b/", m_s3.LastCommonPrefixInCollection(page));
			Assert.Null(page.Contents);
			// A max of zero is expected to list all four keys and set AllItemsListed back to true.
			Assert.Equal(4, m_s3.ListBucket("pages", null, null, null, 0).Contents.Length);
			Assert.True(m_s3.AllItemsListed);
		}

		[Fact]
		public void GrantBucketPermissions_AreReadBackByGetObjectPermissions()
		{
			m_s3.CreateBucket("shared");
			m_s3.GrantBucketPermissions("shared", new[] { Permission.READ, Permission.WRITE_ACP }, s_everyone);
			Grant[] grants = m_s3.GetObjectPermissions("shared").AccessControlList;
			Assert.Equal(new[] { Permission.READ, Permission.WRITE_ACP }, grants.Select(grant => grant.Permission).ToArray());
			Assert.All(grants, grant => Assert.Equal(s_everyone.URI, ((Group)grant.Grantee).URI));
		}

		[Fact]
		public void GrantObjectPermissions_NeedsAnExistingKey()
		{
			m_s3.CreateBucket("sharedobject");
			m_s3.PutObjectInline("sharedobject", "key", new byte[1], "text/plain");
			m_s3.GrantObjectPermissions("sharedobject", "key", new[] { Permission.READ }, s_everyone);
			Assert.False(m_s3.ErrorReturned);
			m_s3.GrantObjectPermissions("sharedobject", "missing", new[] { Permission.READ }, s_everyone);
			Assert.Contains("key does not exist", m_s3.ErrorMessage);
		}

		[Fact]
		public void DeleteObject_ThenDeleteBucket_ClearsCurrentBucket()
		{
			m_s3.CreateBucket("deleted");
			m_s3.PutObjectInline("deleted", "key", new byte[1], "text/plain");
			Assert.NotNull(m_s3.DeleteObject("deleted", "key"));
			Assert.NotNull(m_s3.DeleteBucket("deleted"));
			Assert.Null(m_s3.CurrentBucket);
			Assert.Null(m_s3.ListBucket("deleted", null, null, null, 0));
		}

		[Fact]
		public void Failures_AreRecordedNotThrown()
		{
			S3 wrongSecret = new S3(StandIn.AccessKeyId, "wrong");
			Assert.Null(wrongSecret.ListAllMyBuckets());
			Assert.True(wrongSecret.ErrorReturned);
			Assert.Contains("signature", wrongSecret.ErrorMessage);

			m_s3.CreateBucket("full");
			m_s3.PutObjectInline("full", "a", new byte[1], "text/plain");
			m_s3.PutObjectInline("full", "b", new byte[1], "text/plain");
			m_s3.ListBucket("full", null, null, null, 1);
			// A null permission list must make the call report an error.
			m_s3.GrantObjectPermissions("full", "a", null, s_everyone);
			Assert.True(m_s3.ErrorReturned);
			Assert.NotNull(m_s3.GetObjectPermissions("missing"));
			Assert.Contains("bucket does not exist", m_s3.ErrorMessage);
			Assert.Null(m_s3.DeleteBucket("full"));
			Assert.Contains("not empty", m_s3.ErrorMessage);
			Assert.Null(m_s3.ListBucket("missing", null, null, null, 0));
			// After these failures CurrentBucket is expected to be null and AllItemsListed true,
			// although CreateBucket made full the current bucket and the one-key listing above was
			// truncated.
			Assert.Null(m_s3.CurrentBucket);
			Assert.True(m_s3.AllItemsListed);
		}
	}
}
