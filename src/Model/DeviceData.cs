/*
 * Plain row holding a device IP with connection and update status text.
 */
using System.Runtime.CompilerServices;

namespace DeviceManager.Model
{
    class DeviceData
    {
        public string DeviceIP { get; set; }
        public string CheckConnection { get; set; }
        public string UpdateState { get; set; }
    }

}
