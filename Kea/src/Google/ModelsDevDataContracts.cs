/*
 * Data contracts for the models list response, from which only each model's name, such as
 * "models/abc", is read.
 */
using System.Runtime.Serialization;

namespace Kea.Google
{
    // Developer / API-key ListModels
    [DataContract]
    internal class ListDevModelsResponse
    {
        [DataMember(Name = "models")]
        public DevModelInfo[] Models { get; set; }
    }

    [DataContract]
    internal class DevModelInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
