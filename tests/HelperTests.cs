/*
 * Checks the S3 wrapper's local helpers without any network: timestamp formatting, request
 * signing, MIME type guessing and reading a whole file.
 */
using System;
using System.IO;
using EasyUpload.AmazonS3.WindowsApp.DataObjects;
using Xunit;

namespace S3Tests
{
	public class HelperTests
	{
		private static readonly DateTime s_timeStamp = new DateTime(2010, 3, 5, 13, 7, 9, 42, DateTimeKind.Utc);
		private S3 m_s3 = new S3("AKIDEXAMPLE", "examplesecret");

		[Fact]
		public void Aws_GetISOtimeStamp_WritesUtcWithMilliseconds()
		{
			// The 42 milliseconds must appear zero-padded as .042, and a local time for the same
			// instant must be written back in UTC with a Z.
			Assert.Equal("2010-03-05T13:07:09.042Z", m_s3.Aws_GetISOtimeStamp(s_timeStamp));
			Assert.Equal("2010-03-05T13:07:09.042Z", m_s3.Aws_GetISOtimeStamp(s_timeStamp.ToLocalTime()));
		}

		[Fact]
		public void Aws_GetSignature_IsHmacSha1OfServiceOperationAndTimestamp()
		{
			Assert.Equal("ryI9egK/4fgssZFpXV/S2ANUXEU=", m_s3.Aws_GetSignature("ListAllMyBuckets", s_timeStamp));
		}

		[Fact]
		public void MimeTypeFromFileExtension_KnowsJpegOnly()
		{
			Assert.Equal("image/jpeg", m_s3.MimeTypeFromFileExtension("photo.jpg"));
			// Extension matching ignores case and uses only the text after the last dot; a missing
			// extension or a null name falls back to application/octet-stream.
			Assert.Equal("image/jpeg", m_s3.MimeTypeFromFileExtension("my.photo.JPEG"));
			Assert.Equal("application/octet-stream", m_s3.MimeTypeFromFileExtension("notes.txt"));
			Assert.Equal("application/octet-stream", m_s3.MimeTypeFromFileExtension("README"));
			Assert.Equal("application/octet-stream", m_s3.MimeTypeFromFileExtension(null));
		}

		[Fact]
		public void FileContentsAsByteArray_ReadsTheWholeFile()
		{
			byte[] data = new byte[200000];
			new Random(1).NextBytes(data);
			string path = Path.GetTempFileName();
			File.WriteAllBytes(path, data);
			Assert.Equal(data, m_s3.FileContentsAsByteArray(path));
			// The read must have closed the file: opening it unshared would fail otherwise.
			new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
			File.Delete(path);
		}
	}
}
