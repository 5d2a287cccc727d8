namespace MelraDex.Media.S3
{
    using Amazon;
    using System.Configuration;

    /// <summary>
    /// S3 Media Configuration Section
    /// </summary>
    public class S3MediaConfiguration : ConfigurationSection
    {
        /// <summary>
        /// Read once per process from the "s3MediaConfiguration" section; the field is null when
        /// the section is absent, so every caller of Settings gets null, not an exception.
        /// </summary>
        private static S3MediaConfiguration _s3MediaConfiguration = ConfigurationManager.GetSection("s3MediaConfiguration") as S3MediaConfiguration;
        
        /// <summary>
        /// Gets the s3 media configuration.
        /// </summary>
        /// <value>
        /// The s3 media configuration.
        /// </value>
        public static S3MediaConfiguration Settings
        {
            get
            {
                return _s3MediaConfiguration;
            }
        }
        
        /// <summary>
        /// Gets or sets the name of the bucket.
        /// </summary>
        /// <value>
        /// The name of the bucket.
        /// </value>
        [ConfigurationProperty("bucketName", IsRequired = true)]
        public string BucketName
        {
            get
            {
                return (string)base["bucketName"];
            }
            set
            {
                base["bucketName"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the access key.
        /// </summary>
        /// <value>
        /// The access key.
        /// </value>
        [ConfigurationProperty("accessKey", IsRequired = false)]
        public string AccessKey
        {
            get
            {
                return (string)base["accessKey"];
            }
            set
            {
                base["accessKey"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the secret key.
        /// </summary>
        /// <value>
        /// The secret key.
        /// </value>
        [ConfigurationProperty("secretKey", IsRequired = false)]
        public string SecretKey
        {
            get
            {
                return (string)base["secretKey"];
            }
            set
            {
                base["secretKey"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the region.
        /// </summary>
        /// <value>
        /// The region.
        /// </value>
        [ConfigurationProperty("region", IsRequired = true)]
        public string Region
        {
            get
            {
                return (string)base["region"];
            }
            set
            {
                base["region"] = value;
            }
        }

        /// <summary>
        /// Resolved on each read from the Region string; a region name the SDK does not know fails
        /// here, when a client is built, not at load.
        /// </summary>
        public RegionEndpoint RegionEndpoint
        {
            get
            {
                // Expects a system name such as "us-east-1", not a display name.
                return RegionEndpoint.GetBySystemName(this.Region);
            }
        }
    }
}
