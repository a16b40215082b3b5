/*
 * Creates expiring presigned S3 URLs for uploading and downloading objects in one bucket, using a
 * single client built once from the given keys.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using System;

public class YandexObjectStoragePresigner
{
    private readonly IAmazonS3 _s3;
    private readonly string _bucket;

    public YandexObjectStoragePresigner(string keyId, string secret, string bucket)
    {
        _bucket = bucket;
        var creds = new BasicAWSCredentials(keyId, secret);
        // Path-style addressing puts the bucket in the URL path rather than the host name.
        var cfg = new AmazonS3Config { ServiceURL = "https://storage.yandexcloud.net", ForcePathStyle = true };
        _s3 = new AmazonS3Client(creds, cfg);
    }

    public string PresignPut(string objectKey, string mime, TimeSpan ttl)
    {
        var req = new GetPreSignedUrlRequest
        {
            BucketName = _bucket,
            Key = objectKey,
            Verb = HttpVerb.PUT,
            Expires = DateTime.UtcNow.Add(ttl),
            ContentType = mime
        };
        return _s3.GetPreSignedURL(req);
    }

    public string PresignGet(string objectKey, TimeSpan ttl)
    {
        var req = new GetPreSignedUrlRequest
        {
            BucketName = _bucket,
            Key = objectKey,
            Verb = HttpVerb.GET,
            Expires = DateTime.UtcNow.Add(ttl)
        };
        return _s3.GetPreSignedURL(req);
    }
}
