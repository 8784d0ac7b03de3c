/*
 * Maps ServiceNow JSON onto plain objects with Newtonsoft.Json: attachment metadata, a generic
 * wrapper that reads the payload under the "result" key, and a user's name and email. Null
 * properties are left out when these objects are serialized.
 */
using Newtonsoft.Json;

namespace SalesforceDataSync.Model
{
    public class ServiceNowAttachment
    {
        [JsonProperty("file_name", NullValueHandling = NullValueHandling.Ignore)]
        public string fileName { get; set; }

        [JsonProperty("download_link", NullValueHandling = NullValueHandling.Ignore)]
        public string downloadLink { get; set; }

        /// <summary>
        /// Ignored when reading and when writing JSON, so only code ever sets or reads these bytes.
        /// </summary>
        [JsonIgnore]
        public byte[] encoded { get; set; }
    }
	/// <summary>
	/// E is whatever type the "result" element is deserialized into.
	/// </summary>
	class ServiceNowResponse<E>
	{
		[JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)]
		public E contents { get; set; }
	}

    public class ServiceNowUser
    {
		[JsonProperty("FirstName", NullValueHandling = NullValueHandling.Ignore)]
		public string firstName { get; set; }

		[JsonProperty("LastName", NullValueHandling = NullValueHandling.Ignore)]
		public string lastName { get; set; }

		[JsonProperty("Email", NullValueHandling = NullValueHandling.Ignore)]
		public string email { get; set; }

		[JsonProperty("Name", NullValueHandling = NullValueHandling.Ignore)]
		public string fullName { get; set; }
	}
}
