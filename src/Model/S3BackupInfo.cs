/*
 * Describes one backup file in an S3 bucket: bucket, file name and size.
 */
using Newtonsoft.Json;

namespace test.Model
{
    public class S3BackupInfo
    {
        public string BucketName { get; set; }
        public string FileName { get; set; }
        public double FileSize { get; set; }
    }
}
