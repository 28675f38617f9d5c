/*
 * Wraps a generated SOAP client for Amazon S3 so that every bucket, object and access-policy
 * request carries a fresh timestamp and a Base64 HMAC-SHA1 signature of "AmazonS3" plus the
 * operation name plus that timestamp, keyed with the secret key. Most operations catch failures
 * and record the outcome in shared fields, which ErrorReturned and ErrorMessage report until the
 * next call overwrites them. Bucket calls also update the current-bucket field. ListBucket records
 * whether its result was truncated, so AllItemsListed and LastCommonPrefixInCollection can drive
 * paging with a marker. Helper methods read a file into bytes and pick a MIME type for uploads.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;
using EasyUpload.AmazonS3.WindowsApp.com.amazonaws.s3;

namespace EasyUpload.AmazonS3.WindowsApp.DataObjects
{
	/// <summary>
	/// Summary description for S3.
	/// </summary>
	public class S3
	{
		#region Constants
		/// <summary>
		/// Keeps milliseconds and ends in a literal Z. It is only applied to values already
		/// converted to UTC, so the Z is accurate; 2:03:04.5 PM UTC prints as 14:03:04.500Z after
		/// the date and T.
		/// </summary>
		private const string c_sISODateFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";
		/// <summary>
		/// Prefix of every string to sign, and the value returned by Name.
		/// </summary>
		private const string c_sAmazonS3	= "AmazonS3";
		#endregion
		
		#region Private Variables  
		private string m_sAccessKeyId;
		private string m_sSecretAccessKey;
		private string m_bucketName;
		private bool m_bSoapError;
		private string m_sSoapErrorMessage;
		/// <summary>
		/// One proxy instance is shared by every request made through this object.
		/// </summary>
		private com.amazonaws.s3.AmazonS3 m_objS3		= new com.amazonaws.s3.AmazonS3();
		/// <summary>
		/// Written only by ListBucket and reset to false when a listing fails, so AllItemsListed
		/// then reports true.
		/// </summary>
		private bool m_IsTruncated 		= false;
		#endregion

		#region Constructor
		public S3(string sAccessKeyId, string sSecretKey)
		{
			m_sAccessKeyId 		= sAccessKeyId;
			m_sSecretAccessKey 	= sSecretKey;
		}
		#endregion

		//---------------------------------------------------------
		// Supporting functions
		//---------------------------------------------------------
		
		/// <summary>
		/// Since the underlying tool set don't support milliseconds I recreate a date stamp
		/// </summary>
		/// <returns></returns>
		public DateTime Aws_GetDatestamp()
		{
			// Rebuilding from components drops ticks below one millisecond, so the signed ISO
			// string and the timestamp sent with the request carry the same precision.
			DateTime localTime = System.DateTime.Now;
			return new DateTime(localTime.Year,localTime.Month,localTime.Day,localTime.Hour,localTime.Minute,localTime.Second ,localTime.Millisecond,DateTimeKind.Local);
		}

		public string Aws_GetISOtimeStamp(DateTime timeStamp) 
		{
			// A Local-kind value is shifted by the machine's UTC offset before formatting.
			return timeStamp.ToUniversalTime().ToString(c_sISODateFormat,CultureInfo.InvariantCulture);
		}

		public string Aws_GetSignature(string operation, DateTime timeStamp)
		{
			
			// For GetObject the string is AmazonS3GetObject followed directly by the UTC stamp,
			// with no separators.
			string stringToSign = c_sAmazonS3 + operation + Aws_GetISOtimeStamp(timeStamp); 	
			System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
			// The secret key is read on each call, so a change through SecretAccessKey affects the
			// next signature.
			System.Security.Cryptography.HMAC hmac = new System.Security.Cryptography.HMACSHA1 (encoding.GetBytes(m_sSecretAccessKey));	// Initialize the keyed hash object using the secret key as the key
			// The 20-byte SHA1 digest always encodes to a 28-character Base64 string.
			return System.Convert.ToBase64String(hmac.ComputeHash(encoding.GetBytes(stringToSign)));
				
		}

		public CreateBucketResult CreateBucket(string bucketName)
		{
			// The signature covers this exact timestamp, so the same value is passed to the
			// request below.
			DateTime timeStamp = Aws_GetDatestamp() ;
			string signature = Aws_GetSignature("CreateBucket", timeStamp);

			CreateBucketResult createBucketResult;
			
			try
			{
				createBucketResult = m_objS3.CreateBucket(bucketName, null, AccessKeyId, timeStamp, true, signature);
				m_bSoapError = false;
				m_sSoapErrorMessage = "";
			}
			catch (System.Web.Services.Protocols.SoapException soapEx)
			{
				m_sSoapErrorMessage = soapEx.Message;
				m_bSoapError 		= true;
				createBucketResult 	= null;
			}

			// Set whether or not creation succeeded, so CurrentBucket names the requested bucket
			// either way.
			m_bucketName = bucketName;
			return createBucketResult;

		}

		public Status DeleteBucket(string bucketName)
		{
			DateTime timeStamp = Aws_GetDatestamp() ;
			string signature = Aws_GetSignature("DeleteBucket", timeStamp);
			Status bucketStatus;
			try
			{
				bucketStatus = m_objS3.DeleteBucket(bucketName, AccessKeyId, timeStamp, true, signature, null);
				m_bSoapError = false;
				m_sSoapErrorMessage = "";
			}
			catch (System.Web.Services.Protocols.SoapException soapEx)
			{
				m_sSoapErrorMessage = soapEx.Message;
				m_bSoapError 		= true;
				bucketStatus		= null;
			}

			// Cleared whether or not the deletion succeeded.
			m_bucketName = null;

			return bucketStatus;

		}
		public ListAllMyBucketsResult ListAllMyBuckets()
		{
			DateTime timeStamp = Aws_GetDatestamp() ;
			string signature = Aws_GetSignature("ListAllMyBuckets", timeStamp);

			ListAllMyBucketsResult listAllMyBucketsResult;
			try
			{
				// Only SoapException is caught; any other exception from the proxy reaches the
				// caller and leaves the error fields unchanged.
				listAllMyBucketsResult = m_objS3.ListAllMyBuckets(AccessKeyId, timeStamp, true, signature);
				m_bSoapError = false;
				m_sSoapErrorMessage = "";
			}
			catch (System.Web.Services.Protocols.SoapException soapEx)
			{
				m_sSoapErrorMessage = soapEx.Message;
				m_bSoapError 		= true;
				listAllMyBucketsResult 	= null;
			}
			return listAllMyBucketsResult;
		}
	
		public ListBucketResult ListBucket(string bucketName, string prefix, string marker, string delimiter, int maxKeys)
		{

			DateTime timeStamp = Aws_GetDatestamp() ;
			string signature = Aws_GetSignature("ListBucket", timeStamp);
			ListBucketResult listBucketResult;
			
			try
			{
				// A maxKeys of zero or less is still passed, but its specified flag from
				// AreMaxKeysSpecified is false.
				listBucketResult = m_objS3.ListBucket(bucketName, prefix,marker,  maxKeys, AreMaxKeysSpecified(maxKeys), delimiter, AccessKeyId, timeStamp, true, signature, null);
				// Recorded for AllItemsListed; a caller wanting the next page passes a marker such
				// as the one from LastCommonPrefixInCollection.
				m_IsTruncated 		= listBucketResult.IsTruncated;
				m_bSoapError 		= false;
				m_sSoapErrorMessage = "";
				m_bucketName 		= bucketName;
			}
			catch (System.Web.Services.Protocols.SoapException soapEx)
			{
				m_sSoapErrorMessage = soapEx.Message;
				m_bSoapError 		= true;
				listBucketResult 	= null;
				// A failed listing clears both the current bucket and the truncation flag.
				m_bucketName 		= null;
				m_IsTruncated 		= false;
			}
			return listBucketResult;
		}

		/// <summary>
		/// Example: 100 gives true; 0 or -5 gives false.
		/// </summary>
		private bool AreMaxKeysSpecified(int KeyCount)
		{
			if (KeyCount > 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}


		public AccessControlPolicy GetObjectPermissions(string bucketName) 
		{
		DateTime timeStamp;
		// On failure the caller gets this empty policy rather than null, unlike the other methods,
		// and any exception type is caught.
		AccessControlPolicy ObjAccessControlPolicy=new AccessControlPolicy();
			timeStamp = Aws_GetDatestamp() ;
			try
			{
				string signature = Aws_GetSignature("GetBucketAccessControlPolicy", timeStamp);
				ObjAccessControlPolicy = m_objS3.GetBucketAccessControlPolicy(bucketName, m_sAccessKeyId, timeStamp, true, signature, null);
				m_bSoapError = false;
				m_sSoapErrorMessage = "";
			}
			catch(Exception ex)
			{
				m_bSoapError = true;
				m_sSoapErrorMessage = ex.Message;
			}
			return ObjAccessControlPolicy ;
		}

		public void GrantBucketPermissions(string bucketName, Permission[] requestedPermissions, Group grantee)
		{
			DateTime timeStamp = Aws_GetDatestamp() ;
			string signature = Aws_GetSignature("SetBucketAccessControlPolicy", timeStamp);					
			
			try
			{
				// One grant per requested permission, all for the same grantee; an empty array
				// yields an empty grant list, and a null array throws inside the try and is
				// recorded as an error.
				Grant[] grants = new Grant[requestedPermissions.Length];
				int i = 0 ;
				foreach(Permission requestedPermission in requestedPermissions)
				{
					grants[i] = new Grant() ;
					grants[i].Permission = requestedPermission;
					grants[i].Grantee = grantee;
					i = i + 1 ;
				}
				// Only exceptions are treated as failure; no result from this call is inspected.
				m_objS3.SetBucketAccessControlPolicy(bucketName, grants, m_sAccessKeyId, timeStamp, true, signature, null);
				m_bSoapError = false;
				m_sSoapErrorMessage = "";
			}
			catch (Exception ex)
			{
				m_bSoapError = true;
				m_sSoapErrorMessage = ex.Message;
			}
		} 

		public void GrantObjectPermissions(string bucketName, string objectKey, Permission[] requestedPermissions, Group grantee) 
		{
			DateTime timeStamp = Aws_GetDatestamp() ;
			string signature = Aws_GetSignature("SetObjectAccessControlPolicy", timeStamp);					
			
			try
			{
				// Same construction as GrantBucketPermissions, but the grants are sent for a
				// single object key.
				Grant[] grants = new Grant[requestedPermissions.Length];
				int i = 0 ;
				foreach(Permission requestedPermission in requestedPermissions)
				{
					grants[i] = new Grant() ;
					grants[i].Permission = requestedPermission;
					grants[i].Grantee = grantee;
					i = i + 1 ;
				}
				m_objS3.SetObjectAccessControlPolicy(bucketName, objectKey,grants, m_sAccessKeyId, timeStamp, true, signature, null);
				m_bSoapError = false;
				m_sSoapErrorMessage = "";
			}
			catch (Exception ex)
			{
				m_bSoapError = true;
				m_sSoapErrorMessage = ex.Message;
			}
		} 

		/// <param name="bucketName">Name of the bucket to insert the file into.</param>
		/// <param name="keyName">Name of the key i.e. filename.ext</param>
		/// <param name="abytAsciiEncodedValue">The contents of a file encoded into an array of bytes.</param>
		/// <param name="contentType">Mime type of the array of bytes</param>
		public PutObjectResult PutObjectInline(string bucketName, string keyName, 
			byte[] abytAsciiEncodedValue, string contentType)
		{
			DateTime timeStamp;
			string signature;
			PutObjectResult putObject;
			MetadataEntry objMetadataEntry;		// Holds record of metadata to assign to saved object
			// Exactly three entries are filled below: machine name, escaped key name and content
			// type.
			MetadataEntry[] objAobjMetaDataEntry = new MetadataEntry[3];

			timeStamp = Aws_GetDatestamp();
			signature = Aws_GetSignature("PutObjectInline", timeStamp);
			objMetadataEntry 			= new MetadataEntry();
			objMetadataEntry.Name 	= "SourceMachine";
			objMetadataEntry.Value 	= Environment.MachineName;  
			objAobjMetaDataEntry[0] 	= objMetadataEntry;
			objMetadataEntry 		= new MetadataEntry();
			objMetadataEntry.Name 	= "filename";
			// Spaces and similar characters are percent-encoded, so "my file.jpg" is stored as
			// "my%20file.jpg"; the object key itself is sent unescaped.
			objMetadataEntry.Value 	= Uri.EscapeUriString(keyName);
			objAobjMetaDataEntry[1] 	= objMetadataEntry;
			objMetadataEntry 		= new MetadataEntry();
			objMetadataEntry.Name 	= "Content-Type";
			objMetadataEntry.Value 	= contentType;
			objAobjMetaDataEntry[2] 	= objMetadataEntry;

			// There is no try here, so a SOAP fault reaches the caller and ErrorReturned and
			// ErrorMessage keep the previous call's values. The length sent is the whole array's
			// length.
			putObject = m_objS3.PutObjectInline(bucketName, keyName, objAobjMetaDataEntry, 
				abytAsciiEncodedValue, abytAsciiEncodedValue.Length, null, 
				StorageClass.TEMP,	  false, AccessKeyId, timeStamp, true, signature, null);
			return putObject ;
		}

		public GetObjectResult GetObject(string bucketName, string keyName)
		{
			DateTime timeStamp = Aws_GetDatestamp() ;
			string signature = Aws_GetSignature("GetObject", timeStamp);

			GetObjectResult getResults;

			try
			{
				getResults = m_objS3.GetObject(bucketName, keyName, true, true, true, AccessKeyId, timeStamp, true, signature, null); 
				m_bSoapError = false;
				m_sSoapErrorMessage = "";
			}
			catch (System.Web.Services.Protocols.SoapException soapEx)
			{
				m_sSoapErrorMessage = soapEx.Message;
				m_bSoapError 		= true;
				getResults 			= null;
			}

			// Null when a SOAP fault was caught.
			return getResults;

		}
		public Status DeleteObject(string bucketName, string keyName)
		{
			DateTime timeStamp = Aws_GetDatestamp() ;
			string signature = Aws_GetSignature("DeleteObject", timeStamp);
			Status objectStatus;
			
			try
			{
				objectStatus = m_objS3.DeleteObject(bucketName, keyName, AccessKeyId, timeStamp, true, signature, null); 
				m_bSoapError = false;
				m_sSoapErrorMessage = "";
			}
			catch (System.Web.Services.Protocols.SoapException soapEx)
			{
				m_sSoapErrorMessage = soapEx.Message;
				m_bSoapError 		= true;
				objectStatus 		= null;
			}

			return objectStatus;
		}
		//---------------------------------------------------------
		// Supporting Properties	
		//---------------------------------------------------------

		public string Name
		{
			get
			{
				return c_sAmazonS3;
			}
		}

		public string AccessKeyId
		{
			get
			{
				return m_sAccessKeyId;
			}
			set
			{
				// Each request reads AccessKeyId, so a change applies from the next call.
				m_sAccessKeyId = value;
			}
		}

		public string SecretAccessKey
		{
			get
			{
				return m_sSecretAccessKey;
			}
			set
			{
				m_sSecretAccessKey = value;
			}
		}

		/// <summary>
		/// Stores the results of the most recently run method
		/// </summary>
		public string ErrorMessage
		{
			get
			{
				// Empty after a successful call, and null before any call has been made.
				return m_sSoapErrorMessage;
			}
		}
		/// <summary>
		/// Stores the results of the most recently run method
		/// </summary>
		public bool ErrorReturned
		{
			get
			{
				return m_bSoapError;
			}
		}
		public string CurrentBucket
		{
			get
			{
				return m_bucketName;
			}
			set
			{
				// CreateBucket, DeleteBucket and ListBucket overwrite whatever is set here.
				m_bucketName = value;
			}
		}

		/// <summary>
		/// Stores the results of the most recently run method
		/// </summary>
		public bool AllItemsListed
		{
			get
			{
				// Also true before any listing has run.
				if (m_IsTruncated)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
		}


		public string MimeTypeFromFileExtension(string fileName)
		{
			string mime = "";
			string extension = "";
			// A name with no dot, or a null name, falls back to application/octet-stream.
			if(fileName != null && fileName.LastIndexOf(".") >= 0)
			{
				// Taken from the last dot and including it, so "photo.backup.JPG" gives ".JPG",
				// which lowercases to ".jpg" and maps to image/jpeg.
				extension = fileName.Substring(fileName.LastIndexOf("."));
				switch (extension.ToLower(System.Globalization.CultureInfo.CurrentCulture))
				{
					case ".jpg":
					case ".jpeg":
						mime = "image/jpeg";
						break;
					default:
						mime = "application/octet-stream";
						break;
				}
			}
			else
			{
				mime = "application/octet-stream";
			}
			return mime;
		}

		public byte[] FileContentsAsByteArray(string path)
        {
			// Opening throws if the file does not exist or cannot be read.
			using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, FileAccess.Read))
			{
				byte[] data = new byte[fs.Length];
				int offset = 0 ;
				int remaining = (int)fs.Length ;
				while(remaining > 0)
				{
				  // Read may return fewer bytes than requested, so the loop continues until the
				  // buffer is full; a zero return means the file ended before its reported length.
				  int read = fs.Read(data,offset,remaining);
				  if (read <= 0)
					throw new EndOfStreamException(String.Format("End of stream reached. Aborted with {0} bytes left to read", remaining));
				  remaining -= read;
				  offset += read;
				}
				return data;
			}
        }

		public string LastCommonPrefixInCollection(ListBucketResult objS3BucketResult)
		{
			string lastMarker = null ;
			if(objS3BucketResult.CommonPrefixes != null)
			{
				// Uses the last prefix in the array, so prefixes "a/" and "b/" give "b/"; the
				// result is null when the listing had no common prefixes.
				int iLastIndex = objS3BucketResult.CommonPrefixes.Length-1;
				lastMarker = objS3BucketResult.CommonPrefixes[iLastIndex].Prefix.ToString();
			}
			return lastMarker;
		}   
	}
}
