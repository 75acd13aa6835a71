/*
 * Declares a named tracker that holds field values, set one at a time or in bulk, and records
 * ILogData actions asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Kea.Shared
{
    public interface ITracker
    {
        string Name { get; }
        List<string> FieldNames { get; }
        void SetFieldValue(string key, string value);
        void SetFieldValues(Dictionary<string, string> fieldsAndValues);

        Task TrackAction(ILogData logData);
    }
}
