/*
 * Client proxy for the S3 SOAP interface. Each operation packs its arguments, in declared order,
 * into an object array for SoapHttpClientProtocol.Invoke. Invoke serializes them as a
 * document-literal request whose child elements take the parameter names, posts it to Url, and
 * deserializes the reply, whose first item is the result. The types below map field names to XML
 * element names in the S3 namespace through XmlSerializer, so renaming a field or a parameter
 * changes the wire format. The constructor sets Url once from configuration.
 */
using System;
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Web-service proxy for the Amazon S3 SOAP API 2006-03-01, in the shape of the one that a web
// reference generates, with only the operations and types that S3.cs uses.
namespace EasyUpload.AmazonS3.WindowsApp.com.amazonaws.s3
{
	[WebServiceBinding(Name = "AmazonS3SoapBinding", Namespace = AmazonS3.c_sNamespace)]
	public class AmazonS3 : SoapHttpClientProtocol
	{
		#region Constants
		/// <summary>
		/// Every request and type below is qualified with this namespace, and S3Service declares
		/// the same string; elements in any other namespace would not match these types' fields.
		/// </summary>
		public const string c_sNamespace = "http://s3.amazonaws.com/doc/2006-03-01/";
		#endregion

		#region Constructor
		// A dynamic URL: the appSettings key named by this type's full name, else the public endpoint.
		public AmazonS3()
		{
			// The tests' StandIn reads this same key to start the in-memory service, so setting
			// the key in App.config points the proxy at that listener.
			string urlSetting = ConfigurationManager.AppSettings[typeof(AmazonS3).FullName];
			if (urlSetting != null)
			{
				this.Url = urlSetting;
			}
			else
			{
				this.Url = "https://s3.amazonaws.com/soap";
			}
		}
		#endregion

		#region Operations
		/// <summary>
		/// An empty SOAPAction is sent. RequestNamespace wraps the parameters in an element named
		/// after the method, and the reply must hold CreateBucketResponse with a CreateBucketReturn
		/// child, which is how S3Service.Serve builds it.
		/// </summary>
		[SoapDocumentMethod("", RequestNamespace = c_sNamespace, ResponseNamespace = c_sNamespace)]
		[return: XmlElement("CreateBucketReturn")]
		public CreateBucketResult CreateBucket(string Bucket, [XmlArrayItem(IsNullable = false)] Grant[] AccessControlList, string AWSAccessKeyId, DateTime Timestamp, [XmlIgnore] bool TimestampSpecified, string Signature)
		{
			// Invoke returns the return value followed by any out parameters, so index 0 is the
			// result. The array order must match the parameter list, and TimestampSpecified, being
			// XmlIgnore, only decides whether the Timestamp element is written.
			return (CreateBucketResult)Invoke("CreateBucket", new object[] {Bucket, AccessControlList, AWSAccessKeyId, Timestamp, TimestampSpecified, Signature})[0];
		}

		[SoapDocumentMethod("", RequestNamespace = c_sNamespace, ResponseNamespace = c_sNamespace)]
		[return: XmlElement("DeleteBucketResponse")]
		public Status DeleteBucket(string Bucket, string AWSAccessKeyId, DateTime Timestamp, [XmlIgnore] bool TimestampSpecified, string Signature, string Credential)
		{
			return (Status)Invoke("DeleteBucket", new object[] {Bucket, AWSAccessKeyId, Timestamp, TimestampSpecified, Signature, Credential})[0];
		}

		[SoapDocumentMethod("", RequestNamespace = c_sNamespace, ResponseNamespace = c_sNamespace)]
		[return: XmlElement("ListAllMyBucketsResponse")]
		public ListAllMyBucketsResult ListAllMyBuckets(string AWSAccessKeyId, DateTime Timestamp, [XmlIgnore] bool TimestampSpecified, string Signature)
		{
			return (ListAllMyBucketsResult)Invoke("ListAllMyBuckets", new object[] {AWSAccessKeyId, Timestamp, TimestampSpecified, Signature})[0];
		}

		[SoapDocumentMethod("", RequestNamespace = c_sNamespace, ResponseNamespace = c_sNamespace)]
		[return: XmlElement("ListBucketResponse")]
		public ListBucketResult ListBucket(string Bucket, string Prefix, string Marker, int MaxKeys, [XmlIgnore] bool MaxKeysSpecified, string Delimiter, string AWSAccessKeyId, DateTime Timestamp, [XmlIgnore] bool TimestampSpecified, string Signature, string Credential)
		{
			return (ListBucketResult)Invoke("ListBucket", new object[] {Bucket, Prefix, Marker, MaxKeys, MaxKeysSpecified, Delimiter, AWSAccessKeyId, Timestamp, TimestampSpecified, Signature, Credential})[0];
		}

		[SoapDocumentMethod("", RequestNamespace = c_sNamespace, ResponseNamespace = c_sNamespace)]
		[return: XmlElement("GetBucketAccessControlPolicyResponse")]
		public AccessControlPolicy GetBucketAccessControlPolicy(string Bucket, string AWSAccessKeyId, DateTime Timestamp, [XmlIgnore] bool TimestampSpecified, string Signature, string Credential)
		{
			return (AccessControlPolicy)Invoke("GetBucketAccessControlPolicy", new object[] {Bucket, AWSAccessKeyId, Timestamp, TimestampSpecified, Signature, Credential})[0];
		}

		/// <summary>
		/// No return value is read, so an empty response element is enough; a SOAP fault still
		/// surfaces from Invoke as a SoapException.
		/// </summary>
		[SoapDocumentMethod("", RequestNamespace = c_sNamespace, ResponseNamespace = c_sNamespace)]
		public void SetBucketAccessControlPolicy(string Bucket, [XmlArrayItem(IsNullable = false)] Grant[] AccessControlList, string AWSAccessKeyId, DateTime Timestamp, [XmlIgnore] bool TimestampSpecified, string Signature, string Credential)
		{
			Invoke("SetBucketAccessControlPolicy", new object[] {Bucket, AccessControlList, AWSAccessKeyId, Timestamp, TimestampSpecified, Signature, Credential});
		}

		[SoapDocumentMethod("", RequestNamespace = c_sNamespace, ResponseNamespace = c_sNamespace)]
		public void SetObjectAccessControlPolicy(string Bucket, string Key, [XmlArrayItem(IsNullable = false)] Grant[] AccessControlList, string AWSAccessKeyId, DateTime Timestamp, [XmlIgnore] bool TimestampSpecified, string Signature, string Credential)
		{
			Invoke("SetObjectAccessControlPolicy", new object[] {Bucket, Key, AccessControlList, AWSAccessKeyId, Timestamp, TimestampSpecified, Signature, Credential});
		}

		/// <summary>
		/// Metadata is written as one unwrapped Metadata element per entry and Data as base64 text.
		/// AccessControlList becomes a wrapper holding one Grant element per non-null entry, and
		/// StorageClass is sent only when StorageClassSpecified is true.
		/// </summary>
		[SoapDocumentMethod("", RequestNamespace = c_sNamespace, ResponseNamespace = c_sNamespace)]
		[return: XmlElement("PutObjectInlineResponse")]
		public PutObjectResult PutObjectInline(string Bucket, string Key, [XmlElement("Metadata")] MetadataEntry[] Metadata, [XmlElement(DataType = "base64Binary")] byte[] Data, long ContentLength, [XmlArrayItem(IsNullable = false)] Grant[] AccessControlList, StorageClass StorageClass, [XmlIgnore] bool StorageClassSpecified, string AWSAccessKeyId, DateTime Timestamp, [XmlIgnore] bool TimestampSpecified, string Signature, string Credential)
		{
			return (PutObjectResult)Invoke("PutObjectInline", new object[] {Bucket, Key, Metadata, Data, ContentLength, AccessControlList, StorageClass, StorageClassSpecified, AWSAccessKeyId, Timestamp, TimestampSpecified, Signature, Credential})[0];
		}

		/// <summary>
		/// GetMetadata and GetData choose which parts the reply carries; a part that is left out
		/// arrives as a null field in GetObjectResult.
		/// </summary>
		[SoapDocumentMethod("", RequestNamespace = c_sNamespace, ResponseNamespace = c_sNamespace)]
		[return: XmlElement("GetObjectResponse")]
		public GetObjectResult GetObject(string Bucket, string Key, bool GetMetadata, bool GetData, bool InlineData, string AWSAccessKeyId, DateTime Timestamp, [XmlIgnore] bool TimestampSpecified, string Signature, string Credential)
		{
			return (GetObjectResult)Invoke("GetObject", new object[] {Bucket, Key, GetMetadata, GetData, InlineData, AWSAccessKeyId, Timestamp, TimestampSpecified, Signature, Credential})[0];
		}

		[SoapDocumentMethod("", RequestNamespace = c_sNamespace, ResponseNamespace = c_sNamespace)]
		[return: XmlElement("DeleteObjectResponse")]
		public Status DeleteObject(string Bucket, string Key, string AWSAccessKeyId, DateTime Timestamp, [XmlIgnore] bool TimestampSpecified, string Signature, string Credential)
		{
			return (Status)Invoke("DeleteObject", new object[] {Bucket, Key, AWSAccessKeyId, Timestamp, TimestampSpecified, Signature, Credential})[0];
		}
		#endregion
	}

	#region Types
	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class CreateBucketResult
	{
		public string BucketName;
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class Status
	{
		public int Code;
		public string Description;
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class ListAllMyBucketsResult
	{
		[XmlArrayItem("Bucket", IsNullable = false)]
		public ListAllMyBucketsEntry[] Buckets;
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class ListAllMyBucketsEntry
	{
		public string Name;
		public DateTime CreationDate;
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class ListBucketResult
	{
		public string Name;
		public string Prefix;
		public string Marker;
		public int MaxKeys;
		public bool IsTruncated;
		/// <summary>
		/// Contents and CommonPrefixes repeat unwrapped under the result; when none appear the
		/// array stays null, which ServiceTests checks for a page that holds only prefixes.
		/// </summary>
		[XmlElement("Contents")]
		public ListEntry[] Contents;
		[XmlElement("CommonPrefixes")]
		public PrefixEntry[] CommonPrefixes;
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class ListEntry
	{
		public string Key;
		public DateTime LastModified;
		public string ETag;
		public long Size;
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class PrefixEntry
	{
		public string Prefix;
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class AccessControlPolicy
	{
		[XmlArrayItem(IsNullable = false)]
		public Grant[] AccessControlList;
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class Grant
	{
		public Grantee Grantee;
		public Permission Permission;
	}

	/// <summary>
	/// XmlInclude lets the serializer read and write a Grantee whose runtime type is Group, marked
	/// by xsi:type; Group is the only concrete grantee type here.
	/// </summary>
	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	[XmlInclude(typeof(Group))]
	public abstract class Grantee
	{
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class Group : Grantee
	{
		public string URI;
	}

	/// <summary>
	/// The member names are the literal XML values, so renaming one changes what is sent and
	/// accepted.
	/// </summary>
	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public enum Permission
	{
		READ,
		WRITE,
		READ_ACP,
		WRITE_ACP,
		FULL_CONTROL,
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public enum StorageClass
	{
		TEMP,
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class MetadataEntry
	{
		public string Name;
		public string Value;
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class PutObjectResult
	{
		public string ETag;
		public DateTime LastModified;
	}

	[XmlType(Namespace = AmazonS3.c_sNamespace)]
	public class GetObjectResult
	{
		[XmlElement("Metadata")]
		public MetadataEntry[] Metadata;
		[XmlElement(DataType = "base64Binary")]
		public byte[] Data;
		public DateTime LastModified;
		public string ETag;
	}
	#endregion
}
