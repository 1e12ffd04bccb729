/*
 * Holds a list of raw telemetry records together with a long row id; the list is null until set.
 */
using System.Collections.Generic;

namespace DrataNix.Api.Model
{
    public class DeviceDataRawTelemetryResponseModel
    {        
        public List<DeviceDataRawTelemetryModel> DeviceDataRawTelemetry { get; set; }
        public long RowId { get; set; }       
    }
}
