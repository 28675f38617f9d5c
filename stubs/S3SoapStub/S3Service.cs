// Stand-in for the Amazon S3 SOAP endpoint (API 2006-03-01), for running and testing S3.cs here:
// one account's buckets, objects and access lists, kept in memory and served on HttpListener.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace S3SoapStub
{
	public class S3Service
	{
		#region Constants
		private static readonly XNamespace c_nsS3 = "http://s3.amazonaws.com/doc/2006-03-01/";
		private static readonly XNamespace c_nsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
		private static readonly XNamespace c_nsXsi = "http://www.w3.org/2001/XMLSchema-instance";
		#endregion

		#region Private Variables
		private HttpListener m_listener = new HttpListener();
		private string m_sAccessKeyId;
		private string m_sSecretAccessKey;
		private SortedDictionary<string, Bucket> m_buckets = new SortedDictionary<string, Bucket>(StringComparer.Ordinal);
		#endregion

		#region Stored data
		private class Bucket
		{
			public DateTime Created = DateTime.UtcNow;
			public List<XElement> Grants;
			public SortedDictionary<string, StoredObject> Objects = new SortedDictionary<string, StoredObject>(StringComparer.Ordinal);
		}

		private class StoredObject
		{
			public byte[] Data;
			public List<XElement> Metadata;
			public List<XElement> Grants;
			public DateTime Modified = DateTime.UtcNow;
			public string ETag;
		}

		// An error that the request gets as a SOAP fault, with faultcode Client.Code.
		private class S3Fault : Exception
		{
			public string Code;
			public S3Fault(string code, string message) : base(message)
			{
				Code = code;
			}
		}
		#endregion

		#region Constructor
		public S3Service(string prefix, string accessKeyId, string secretKey)
		{
			m_listener.Prefixes.Add(prefix);
			m_sAccessKeyId = accessKeyId;
			m_sSecretAccessKey = secretKey;
		}
		#endregion

		public static void Main(string[] args)
		{
			new S3Service(args[0], args[1], args[2]).Start();
			Console.WriteLine("S3 SOAP stand-in listening on " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			m_listener.Start();
			Thread thread = new Thread(Serve);
			thread.IsBackground = true;
			thread.Start();
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context = m_listener.GetContext();
				XElement request = XDocument.Load(context.Request.InputStream).Root.Element(c_nsSoap + "Body").Elements().First();
				string operation = request.Name.LocalName;
				string key = (string)request.Element(c_nsS3 + "Key");
				XElement response;
				string outcome = "ok";
				try
				{
					object content = Handle(operation, request);
					response = Element(operation + "Response", operation == "CreateBucket" ? Element("CreateBucketReturn", content) : content != null ? Element(operation + "Response", content) : null);
				}
				catch (S3Fault fault)
				{
					outcome = fault.Code;
					context.Response.StatusCode = 500;
					response = new XElement(c_nsSoap + "Fault", new XElement("faultcode", "soap:Client." + fault.Code), new XElement("faultstring", fault.Message));
				}
				Console.WriteLine("{0} {1}{2} {3}", operation, (string)request.Element(c_nsS3 + "Bucket"), key != null ? "/" + key : "", outcome);
				XElement envelope = new XElement(c_nsSoap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", c_nsSoap),
					new XAttribute(XNamespace.Xmlns + "xsi", c_nsXsi), new XAttribute("xmlns", c_nsS3), new XElement(c_nsSoap + "Body", response));
				byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		// Checks a request's account and signature, carries out its operation and returns what its result holds.
		private object Handle(string operation, XElement request)
		{
			if ((string)request.Element(c_nsS3 + "AWSAccessKeyId") != m_sAccessKeyId)
				throw new S3Fault("InvalidAccessKeyId", "The AWS Access Key Id you provided does not exist in our records.");
			// Only the HMAC is checked here; the public S3 service also rejects a Timestamp too
			// far from its own clock with RequestTimeTooSkewed, which this stub never does.
			if ((string)request.Element(c_nsS3 + "Signature") != Signature(operation, (string)request.Element(c_nsS3 + "Timestamp")))
				throw new S3Fault("SignatureDoesNotMatch", "The request signature we calculated does not match the signature you provided.");

			string bucketName = (string)request.Element(c_nsS3 + "Bucket");
			string key = (string)request.Element(c_nsS3 + "Key");
			if (operation == "ListAllMyBuckets")
			{
				return Element("Buckets", m_buckets.Select(pair => Element("Bucket", Element("Name", pair.Key), Element("CreationDate", pair.Value.Created))));
			}
			if (operation == "CreateBucket")
			{
				// This stub accepts any non-empty name, whereas the public service also enforces
				// bucket naming rules on length and characters.
				if (string.IsNullOrEmpty(bucketName))
					throw new S3Fault("InvalidBucketName", "The specified bucket is not valid.");
				if (m_buckets.ContainsKey(bucketName))
					throw new S3Fault("BucketAlreadyExists", "The named bucket you tried to create already exists.");
				m_buckets[bucketName] = new Bucket { Grants = Grants(request) };
				return Element("BucketName", bucketName);
			}

			Bucket bucket;
			if (!m_buckets.TryGetValue(bucketName ?? "", out bucket))
				throw new S3Fault("NoSuchBucket", "The specified bucket does not exist.");
			StoredObject stored = null;
			if (key != null && operation != "PutObjectInline" && !bucket.Objects.TryGetValue(key, out stored))
				throw new S3Fault("NoSuchKey", "The specified key does not exist.");
			switch (operation)
			{
				case "DeleteBucket":
				case "DeleteObject":
					if (key != null)
						bucket.Objects.Remove(key);
					else if (bucket.Objects.Count > 0)
						throw new S3Fault("BucketNotEmpty", "The bucket you tried to delete is not empty.");
					else
						m_buckets.Remove(bucketName);
					return new[] { Element("Code", 204), Element("Description", "No Content") };
				case "ListBucket":
					return ListBucket(bucketName, bucket, request);
				case "GetBucketAccessControlPolicy":
					// This stub replies with the grant list only, while the public service's
					// AccessControlPolicy also carries an Owner element; stored grants here never
					// limit any later request.
					return Element("AccessControlList", bucket.Grants);
				case "SetBucketAccessControlPolicy":
					bucket.Grants = Grants(request);
					return null;
				case "SetObjectAccessControlPolicy":
					stored.Grants = Grants(request);
					return null;
				case "PutObjectInline":
					stored = new StoredObject { Data = Convert.FromBase64String((string)request.Element(c_nsS3 + "Data")), Grants = Grants(request) };
					stored.Metadata = request.Elements(c_nsS3 + "Metadata").ToList();
					stored.ETag = "\"" + BitConverter.ToString(MD5.Create().ComputeHash(stored.Data)).Replace("-", "").ToLowerInvariant() + "\"";
					bucket.Objects[key] = stored;
					return new[] { Element("ETag", stored.ETag), Element("LastModified", stored.Modified) };
				case "GetObject":
					return new object[] { (bool)request.Element(c_nsS3 + "GetMetadata") ? stored.Metadata : null,
						(bool)request.Element(c_nsS3 + "GetData") ? Element("Data", Convert.ToBase64String(stored.Data)) : null,
						Element("LastModified", stored.Modified), Element("ETag", stored.ETag) };
			}
			throw new S3Fault("NotImplemented", "The stand-in does not serve " + operation + ".");
		}

		// Keys after Marker that start with Prefix; those that share the text up to a Delimiter roll up into one common prefix.
		private object[] ListBucket(string bucketName, Bucket bucket, XElement request)
		{
			string prefix = (string)request.Element(c_nsS3 + "Prefix") ?? "";
			string marker = (string)request.Element(c_nsS3 + "Marker") ?? "";
			string delimiter = (string)request.Element(c_nsS3 + "Delimiter");
			int maxKeys = (int?)request.Element(c_nsS3 + "MaxKeys") ?? 1000;
			List<XElement> contents = new List<XElement>();
			List<string> commonPrefixes = new List<string>();
			bool truncated = false;
			foreach (KeyValuePair<string, StoredObject> pair in bucket.Objects)
			{
				if (!pair.Key.StartsWith(prefix, StringComparison.Ordinal))
					continue;
				int end = string.IsNullOrEmpty(delimiter) ? -1 : pair.Key.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
				string name = end < 0 ? pair.Key : pair.Key.Substring(0, end + delimiter.Length);
				if (string.CompareOrdinal(name, marker) <= 0 || commonPrefixes.Contains(name))
					continue;
				if (contents.Count + commonPrefixes.Count == maxKeys)
				{
					truncated = true;
					break;
				}
				if (end >= 0)
					commonPrefixes.Add(name);
				else
					contents.Add(Element("Contents", Element("Key", pair.Key), Element("LastModified", pair.Value.Modified),
						Element("ETag", pair.Value.ETag), Element("Size", pair.Value.Data.Length)));
			}
			return new object[] { Element("Name", bucketName), Element("Prefix", prefix), Element("Marker", marker),
				Element("MaxKeys", maxKeys), Element("IsTruncated", truncated), contents,
				commonPrefixes.Select(common => Element("CommonPrefixes", Element("Prefix", common))) };
		}

		private static XElement Element(string name, params object[] content)
		{
			return new XElement(c_nsS3 + name, content);
		}

		// A copy of the request's grants; a grantee's xsi:type loses the request's prefix, for a response's default namespace.
		private static List<XElement> Grants(XElement request)
		{
			List<XElement> grants = request.Elements(c_nsS3 + "AccessControlList").Elements().Select(grant => new XElement(grant)).ToList();
			foreach (XAttribute type in grants.Descendants().Attributes(c_nsXsi + "type"))
				type.Value = type.Value.Substring(type.Value.IndexOf(':') + 1);
			return grants;
		}

		private string Signature(string operation, string timestamp)
		{
			string utc = XmlConvert.ToDateTime(timestamp, XmlDateTimeSerializationMode.Utc).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
			HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(m_sSecretAccessKey));
			return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("AmazonS3" + operation + utc)));
		}
	}
}
