using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nordalix.AutoUpdate.ReleaseInfo {

    /// <summary>
    /// Typing of data from the release versions api-endpoint.
    /// </summary>
    public class ApiLatestVersion {

        /// <summary>
        /// Gets the path.
        /// </summary>
        public string Path
        {
            get { return AdditionalData["_links"].SelectToken("file.href").Value<string>(); }
        }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        [JsonProperty(PropertyName = "version")]
        public Version Version { get; set; }

        /// <summary>
        /// Other fields in response.
        /// </summary>
        /// <remarks>
        /// Follows the Newtonsoft.Json design by having a <see cref="JsonExtensionDataAttribute"/> capture
        /// all other aspects of the API response.
        /// </remarks>
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }


        /// <summary>
        /// If set by client code, this object was deserialized from the single
        /// dedicated API where recommended release is honoured, otherwise it was
        /// part of a downgrade.
        /// </summary>
        [JsonIgnore]
        public bool FoundOutsideList { get; set; }
    }
}
