/*
 * Command-line sample of the S3 wrapper: it creates the bucket named by the first argument,
 * uploads each further file under its bare file name with a MIME type taken from its extension,
 * then prints each listed key and its size.
 */
using System;
using System.Configuration;
using System.IO;
using EasyUpload.AmazonS3.WindowsApp.com.amazonaws.s3;
using EasyUpload.AmazonS3.WindowsApp.DataObjects;

namespace Example
{
	// Example.exe bucket file...: creates the bucket, uploads each file to it and lists it.
	public class Program
	{
		public static void Main(string[] args)
		{
			S3 s3 = new S3(ConfigurationManager.AppSettings["AccessKeyId"], ConfigurationManager.AppSettings["SecretAccessKey"]);
			s3.CreateBucket(args[0]);
			PrintError(s3);
			for (int i = 1; i < args.Length; i++)
			{
				s3.PutObjectInline(args[0], Path.GetFileName(args[i]), s3.FileContentsAsByteArray(args[i]), s3.MimeTypeFromFileExtension(args[i]));
			}
			ListBucketResult list = s3.ListBucket(args[0], null, null, null, 0);
			PrintError(s3);
			// ListBucket returns null when the call failed, and Contents stays null when the reply
			// holds no keys, as ServiceTests expects; both checks keep the loop from throwing.
			if (list != null && list.Contents != null)
			{
				foreach (ListEntry entry in list.Contents)
				{
					Console.WriteLine("{0}\t{1} bytes", entry.Key, entry.Size);
				}
			}
		}

		private static void PrintError(S3 s3)
		{
			if (s3.ErrorReturned)
			{
				Console.WriteLine(s3.ErrorMessage);
			}
		}
	}
}
